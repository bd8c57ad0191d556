// Stand-in for the Revit API (Autodesk.Revit.Creation: a document's, a family's and the application's factories; and the
// family editor's manager, types, parameters and connectors): plain behaviour so the add-in's code runs here.
// Each New* method makes the element, registers it in the document and returns it.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new() { Categories = categories };
        public TypeBinding NewTypeBinding(CategorySet categories) => new() { Categories = categories };
    }

    public class Document
    {
        readonly DB.Document doc;
        internal Document(DB.Document d) { doc = d; }

        /// An instance of an active type; its type's connectors come with it.
        FamilyInstance Instance(FamilySymbol s, Location at, ElementId level, StructuralType st = StructuralType.NonStructural)
        {
            if (!(s ?? throw Err.Arg("No family type.")).IsActive) throw Err.Op($"The type {s.FamilyName}: {s.Name} is not active.");
            var f = doc.Add(new FamilyInstance { TypeId = s.Id, LevelId = level ?? ElementId.InvalidElementId, Location = at, StructuralType = st }, s.Category?.BuiltInCategory ?? BuiltInCategory.OST_GenericModel);
            if (s.Pipes is { Count: > 0 } ks) { f.Model = new MEPModel(f); f.Model.ConnectorManager.Items.AddRange(ks.Select(k => { var c = k.For(f); c.At = ((LocationPoint)at).Point + k.At; return c; })); }
            if (at is LocationPoint lp) f.SetBuiltin(BuiltInParameter.INSTANCE_ELEVATION_PARAM, lp.Point.Z - f.LevelZ);
            f.SetBuiltin(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, 0.0);
            return f;
        }
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) => Instance(symbol, new LocationPoint(location), level?.Id, structuralType);
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) => Instance(symbol, new LocationCurve(curve), level?.Id, structuralType);
        /// An instance hosted by a wall or another element; in a wall it sits on the wall's line, turned along it.
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            var at = location; double turn = 0;
            if ((host ?? throw Err.Arg("No host.")) is Wall { Location: LocationCurve wl }) { var q = wl.Curve.Project(location); at = new XYZ(q.XYZPoint.X, q.XYZPoint.Y, location.Z); var d = wl.Curve.ComputeDerivatives(q.Parameter, false).BasisX; turn = Math.Atan2(d.Y, d.X); }
            var f = Instance(symbol, new LocationPoint(at, turn), level?.Id ?? host.LevelId, structuralType);
            f.HostIdOf = host.Id;
            f.SetBuiltin(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, at.Z - f.LevelZ);
            return f;
        }
        /// A detail item in a view.
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView) { var f = Instance(symbol, new LocationPoint(origin), null); f.OwnerViewId = specView.Id; return f; }
        /// An instance on a face, turned so its X runs along referenceDirection.
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            var host = doc.GetElement(reference) ?? throw Err.Arg("The reference names no element.");
            var f = Instance(symbol, new LocationPoint(location, Math.Atan2(referenceDirection.Y, referenceDirection.X)), host.LevelId);
            f.HostIdOf = host.Id; f.Face = reference;
            return f;
        }

        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            var r = doc.Add(new FootPrintRoof { TypeId = roofType.Id, LevelId = level.Id }, BuiltInCategory.OST_Roofs).Made<FootPrintRoof>(doc, footPrint, BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
            footPrintToModelCurvesMapping = new ModelCurveArray();
            footPrintToModelCurvesMapping.AddRange(((Sketch)doc.GetElement(r.SketchOf)).GetAllElements().Select(i => (ModelCurve)doc.GetElement(i)));
            return r;
        }

        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) { var (lo, hi) = Box.Of(new[] { pntStart, pntEnd }); return doc.Add(new Opening { HostIdOf = wall.Id, Rect = new() { lo, hi }, LevelId = wall.LevelId }, BuiltInCategory.OST_SWallRectOpening); }
        /// <summary>
        /// usePerpendicular is ignored here and the opening only keeps the profile; Revit uses it
        /// to choose whether the cut runs perpendicular to the host's face.
        /// </summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool usePerpendicular) => doc.Add(new Opening { HostIdOf = hostElement.Id, Outline = profile.ToList(), LevelId = hostElement.LevelId }, BuiltInCategory.OST_MassOpening);
        /// A shaft from one level up to another.
        public Opening NewOpening(Level bottomLevel, Level topLevel, CurveArray profile)
        {
            var (lo, hi) = Box.Of(profile.SelectMany(c => c.Tessellate()));
            return doc.Add(new Opening { Outline = profile.ToList(), LevelId = bottomLevel.Id, BoxMin = new XYZ(lo.X, lo.Y, bottomLevel.Elevation), BoxMax = new XYZ(hi.X, hi.Y, topLevel.Elevation) }, BuiltInCategory.OST_Hole);
        }

        /// A group of a new type, placed at the foot of its members' box.
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            var members = elementIds.Select(doc.GetElement).Where(e => e is not null).ToList();
            if (members.Count == 0 || members.Any(e => e.GroupId != ElementId.InvalidElementId)) throw Err.Arg("A group needs members that are in no group.");
            var type = doc.Add(new GroupType { Name = "Group " + (doc.Elements.Values.OfType<GroupType>().Count() + 1) }, BuiltInCategory.OST_IOSModelGroups);
            var (lo, hi) = Box.Of(members.Select(e => e.Extent()).Where(b => b is not null).SelectMany(b => new[] { b.Value.Item1, b.Value.Item2 }).DefaultIfEmpty(XYZ.Zero));
            var g = doc.Add(new Group { TypeId = type.Id, Name = type.Name, Location = new LocationPoint(new XYZ((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, lo.Z)) }, BuiltInCategory.OST_IOSModelGroups);
            foreach (var e in members) { e.GroupId = g.Id; e.Touch(); }
            return g;
        }
        /// Another instance of a group type: the members of a group of that type copied, moved to location.
        public Group PlaceGroup(XYZ location, GroupType groupType)
        {
            // Members are copied from a group of this type that is already placed, so this throws
            // when there is none; Revit can place a group type that has no placed instance.
            var like = groupType.Groups.FirstOrDefault() ?? throw Err.Arg("No group of that type is placed to copy.");
            var from = ((LocationPoint)like.Location).Point;
            var g = doc.Add(new Group { TypeId = groupType.Id, Name = groupType.Name, Location = new LocationPoint(from) }, BuiltInCategory.OST_IOSModelGroups);
            foreach (var m in like.GetMemberIds().Select(doc.GetElement)) { var c = m.CloneInto(doc); c.Category = m.Category; c.GroupId = g.Id; }
            g.Location.Move(location - from);
            return g;
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            var sketch = doc.GetElement(sketchPlane.HostIdOf) as Sketch;
            return doc.Add(new ModelCurve { Location = new LocationCurve(geometryCurve), PlaneId = sketchPlane.Id, HostIdOf = sketch?.Id ?? ElementId.InvalidElementId }, sketch is null ? BuiltInCategory.OST_Lines : BuiltInCategory.OST_SketchLines);
        }
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => doc.Add(new DetailLine { OwnerViewId = view.Id, Location = new LocationCurve(geometryCurve) }, BuiltInCategory.OST_Lines);
        /// <summary>
        /// areaView is not used here, so the line gets no area scheme from it, unlike Revit, where
        /// that view decides which scheme the boundary belongs to.
        /// </summary>
        public ModelCurve NewAreaBoundaryLine(SketchPlane sketchPlane, Curve geometryCurve, ViewPlan areaView) => doc.Add(new AreaSeparation { Location = new LocationCurve(geometryCurve), PlaneId = sketchPlane.Id }, BuiltInCategory.OST_AreaSchemeLines);
        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) => doc.Add(new ReferencePlane { Bubble = bubbleEnd, Free = freeEnd, Cut = cutVec.Normalize() }, BuiltInCategory.OST_CLines);

        T Sweep<T>(ElementType type, ReferenceArray edges, BuiltInCategory bic) where T : HostedSweep, new() => doc.Add(new T { TypeId = type.Id, Segments = edges.ToList() }, bic);
        public SlabEdge NewSlabEdge(SlabEdgeType slabEdgeType, ReferenceArray edges) => Sweep<SlabEdge>(slabEdgeType, edges, BuiltInCategory.OST_EdgeSlab);
        public Gutter NewGutter(GutterType gutterType, ReferenceArray edges) => Sweep<Gutter>(gutterType, edges, BuiltInCategory.OST_Gutter);
        public Fascia NewFascia(FasciaType fasciaType, ReferenceArray edges) => Sweep<Fascia>(fasciaType, edges, BuiltInCategory.OST_Fascia);

        T Spatial<T>(Level level, UV point, BuiltInCategory bic, string name) where T : SpatialElement, new()
        {
            var s = doc.Add(new T { LevelId = level.Id, Location = new LocationPoint(new XYZ(point.U, point.V, level.Elevation)) }, bic);
            s.Name = name; s.Number = doc.Elements.Values.OfType<T>().Count().ToString();
            return s;
        }
        public Room NewRoom(Level level, UV point) => Spatial<Room>(level, point, BuiltInCategory.OST_Rooms, "Room");
        public Space NewSpace(Level level, UV point) => Spatial<Space>(level, point, BuiltInCategory.OST_MEPSpaces, "Space");
        public Area NewArea(ViewPlan areaView, UV point) { var a = Spatial<Area>(areaView.GenLevel, point, BuiltInCategory.OST_Areas, "Area"); a.SchemeId = areaView.SchemeId; return a; }
        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId) => SpatialElementTag.Make<RoomTag>(doc, doc.GetElement(roomId.HostElementId) ?? throw Err.Arg("No such room."), (View)doc.GetElement(viewId), point, BuiltInCategory.OST_RoomTags);
        public AreaTag NewAreaTag(ViewPlan areaView, Area area, UV point) => SpatialElementTag.Make<AreaTag>(doc, area, areaView, point, BuiltInCategory.OST_AreaTags);
        public SpaceTag NewSpaceTag(Space space, UV point, View view) => SpatialElementTag.Make<SpaceTag>(doc, space, view, point, BuiltInCategory.OST_MEPSpaceTags);

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => Dimension.Make<Dimension>(doc, view, line, references, doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType), DimensionShape.Linear);
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType) => Dimension.Make<Dimension>(doc, view, line, references, dimensionType.Id, DimensionShape.Linear);
        /// A spot elevation at origin on a reference, its text at the end of its leader.
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            // bend and refPt are ignored in this stub, which keeps only origin, end and hasLeader.
            var d = Dimension.Make<SpotDimension>(doc, view, null, new[] { reference }, doc.GetDefaultElementTypeId(ElementTypeGroup.SpotElevationType), DimensionShape.SpotElevation, BuiltInCategory.OST_SpotElevations);
            d.At = origin; d.TextPosition = end; d.HasLeader = hasLeader;
            return d;
        }

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => Fittings.Make(doc, RoutingPreferenceRuleGroupType.Elbows, PartType.Elbow, connector1, connector2);
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) => Fittings.Make(doc, RoutingPreferenceRuleGroupType.Junctions, PartType.Tee, connector1, connector2, connector3);
        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4) => Fittings.Make(doc, RoutingPreferenceRuleGroupType.Crosses, PartType.Cross, connector1, connector2, connector3, connector4);
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => Fittings.Make(doc, RoutingPreferenceRuleGroupType.Transitions, PartType.Transition, connector1, connector2);
        /// A tap where a branch's end meets a main run; it hangs on the main.
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve) { var tap = Fittings.Make(doc, RoutingPreferenceRuleGroupType.Junctions, PartType.TapAdjustable, connector); tap.HostIdOf = curve.Id; return tap; }
    }

    /// A family document's factory: forms, reference planes and dimensions.
    public class FamilyItemFactory
    {
        readonly DB.Document doc;
        internal FamilyItemFactory(DB.Document d) { doc = d; }
        /// The box round the profile swept along its plane's normal by end.
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            // isSolid is ignored, so a void is made as a solid too, and the form is the box round
            // the swept profile rather than the profile's shape; Revit makes a void form when
            // isSolid is false.
            var pts = profile.SelectMany(a => a.SelectMany(c => c.Tessellate())).ToList();
            var (lo, hi) = Box.Of(pts.Concat(pts.Select(p => p + sketchPlane.GetPlane().Normal * end)));
            var e = doc.Add(new Extrusion { BoxMin = lo, BoxMax = hi }, BuiltInCategory.OST_GenericModel);
            e.SetBuiltin(BuiltInParameter.EXTRUSION_END_PARAM, end);
            return e;
        }
        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) => doc.Add(new ReferencePlane { Bubble = bubbleEnd, Free = freeEnd, Cut = cutVec.Normalize() }, BuiltInCategory.OST_CLines);
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => Dimension.Make<Dimension>(doc, view, line, references, ElementId.InvalidElementId, DimensionShape.Linear);
        public Dimension NewAlignment(View view, Reference reference1, Reference reference2) => Dimension.Make<Dimension>(doc, view, null, new[] { reference1, reference2 }, ElementId.InvalidElementId, DimensionShape.Linear);
    }
}

namespace Autodesk.Revit.DB
{
    /// A family document's types and parameters: each type holds a value per parameter.
    public class FamilyManager
    {
        internal readonly List<FamilyType> Types = new();
        readonly List<FamilyParameter> parameters = new();
        FamilyType current;
        public FamilyType NewType(string typeName)
        {
            if (Types.Any(t => t.Name == typeName)) throw Err.Arg($"A type named {typeName} exists.");
            var t = new FamilyType { Name = typeName };
            foreach (var (k, v) in current?.Values ?? new()) t.Values[k] = v;
            Types.Add(t);
            return current = t;
        }
        public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Name == name);
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            if (get_Parameter(parameterName) is not null) throw Err.Arg($"A parameter named {parameterName} exists.");
            // The group, spec and isInstance arguments are not kept, so this parameter has no data
            // type and no instance or type setting, unlike Revit's FamilyParameter.
            var p = new FamilyParameter { Name = parameterName };
            parameters.Add(p); return p;
        }
        /// Sets the current type's value; element parameters associated with it follow.
        public void Set(FamilyParameter parameter, double value)
        {
            (current ?? throw Err.Op("The family has no current type.")).Values[parameter.Name] = value;
            foreach (var e in parameter.Bound) e.Value = value;
        }
        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter) => familyParameter.Bound.Add(elementParameter);
    }

    public class FamilyType
    {
        internal readonly Dictionary<string, double> Values = new();
        internal string Name;
        /// The box its parameters name: Width (or Length), Depth and Height.
        internal XYZ Size() => new(Values.GetValueOrDefault("Width", Values.GetValueOrDefault("Length", 1)), Values.GetValueOrDefault("Depth", 1), Values.GetValueOrDefault("Height", 1));
    }

    public class FamilyParameter { internal readonly List<Parameter> Bound = new(); internal string Name; }

    /// A connector drawn in a family on a face of its form.
    public class ConnectorElement : Element
    {
        internal Domain Domain; internal XYZ At, Out;
        static ConnectorElement Make(Document family, Domain domain, Reference face)
        {
            var f = family.GetElement(face)?.GetGeometryObjectFromReference(face) as PlanarFace ?? throw Err.Arg("The reference is not a planar face.");
            return family.Add(new ConnectorElement { Domain = domain, At = f.Origin, Out = f.FaceNormal }, BuiltInCategory.OST_GenericModel);
        }
        /// <summary>
        /// ductSystemType and profileType are ignored here, as is pipeSystemType on the next line;
        /// only the domain and the face's origin and normal are kept, while Revit's connector
        /// carries them.
        /// </summary>
        public static ConnectorElement CreateDuctConnector(Document family, DuctSystemType ductSystemType, ConnectorProfileType profileType, Reference planarFace) => Make(family, Domain.DomainHvac, planarFace);
        public static ConnectorElement CreatePipeConnector(Document family, Plumbing.PipeSystemType pipeSystemType, Reference planarFace) => Make(family, Domain.DomainPiping, planarFace);
    }
}
