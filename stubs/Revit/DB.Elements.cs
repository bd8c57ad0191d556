// Stand-in for the Revit API (Autodesk.Revit.DB model elements: walls, floors, roofs, sketches, levels, grids, families, groups, openings,
// curtain grids, rooms and areas; moving, copying and joining them): plain behaviour so the add-in's code runs here.
// A wall's extent is its line widened by its type's width from base to top; a floor's, roof's or toposolid's is the box
// round its sketch through its type's thickness; a family instance's is its type's box at its point.
namespace Autodesk.Revit.DB;

/// A wall, floor, roof or ceiling: an element that hosts others.
public class HostObject : Element
{
    internal double Thickness => Document?.GetElement(TypeId) switch { WallType w => w.Width, HostObjAttributes h => h.Thickness, _ => 0.5 };
    /// <summary>
    /// The includeShadows, includeEmbeddedWalls and includeSharedEmbeddedInserts flags are ignored
    /// in this stub, unlike Revit, which uses them to decide whether to return shadows and embedded
    /// walls. Only family instances count, plus openings when addRectOpenings is set.
    /// </summary>
    public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
        => Document.Elements.Values.Where(e => e.HostIdOf == Id && (e is FamilyInstance || addRectOpenings && e is Opening)).Select(e => e.Id).ToList();
    internal ElementId SketchOf => Document?.Elements.Values.OfType<Sketch>().FirstOrDefault(s => s.HostIdOf == Id)?.Id ?? ElementId.InvalidElementId;
    /// The box round the sketch, from z up by the thickness (down for floors and toposolids).
    internal (XYZ, XYZ)? SketchBox(double z, bool down)
    {
        var pts = (Document?.GetElement(SketchOf) as Sketch)?.Curves().SelectMany(c => c.Tessellate()).ToList();
        if (pts is not { Count: > 0 }) return null;
        var (a, b) = Box.Of(pts);
        return (new XYZ(a.X, a.Y, down ? z - Thickness : z), new XYZ(b.X, b.Y, down ? z : z + Thickness));
    }
    internal double Offset(BuiltInParameter p) => LevelZ + (get_Parameter(p)?.AsDouble() ?? 0);
    internal T Made<T>(Document d, IEnumerable<Curve> profile, BuiltInParameter offset) where T : HostObject
    { SetBuiltin(offset, 0.0); Sketch.Make(d, this, profile, LevelZ); return (T)this; }
}

public class HostObjAttributes : ElementType { internal double Thickness = 0.5; }
public enum WallKind { Basic, Curtain }
public class WallType : HostObjAttributes { public WallKind Kind { get; internal set; } internal double Width { get; set; } = 200 / 304.8; }
public class CeilingType : HostObjAttributes { }
public class FloorType : HostObjAttributes { }
public class RoofType : HostObjAttributes { }

public class Wall : HostObject
{
    internal readonly HashSet<int> Disallowed = new();
    internal bool flipped;
    internal CurtainGrid Grid;
    public WallType WallType => Document.GetElement(TypeId) as WallType;
    public double Width => WallType?.Width ?? 0;
    XYZ Direction => ((LocationCurve)Location).Curve is var c ? (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize() : XYZ.BasisX;
    /// The side the wall faces: to the right of its line, or the left when flipped.
    public XYZ Orientation => Direction.CrossProduct(XYZ.BasisZ).Normalize() * (flipped ? -1 : 1);
    internal override void Cloned() => Grid = null;
    public CurtainGrid CurtainGrid => WallType?.Kind == WallKind.Curtain ? Grid ??= new CurtainGrid(this) : null;
    internal double Base => Offset(BuiltInParameter.WALL_BASE_OFFSET);
    /// The top level and offset when it has one, else its base plus its unconnected height.
    internal double Top => Document?.GetElement(get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId()) is Level top
        ? top.Elevation + (get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0) : Base + (get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);
    internal override (XYZ, XYZ)? Extent()
    {
        if (Location is not LocationCurve lc) return null;
        var side = Direction.CrossProduct(XYZ.BasisZ).Normalize() * (Width / 2);
        var (a, b) = Box.Of(lc.Curve.Tessellate().SelectMany(p => new[] { p + side, p - side }));
        return (new XYZ(a.X, a.Y, Base), new XYZ(b.X, b.Y, Math.Max(Base, Top)));
    }
    /// <summary>
    /// The structural argument is ignored in this stub, unlike Revit, which uses it to make the
    /// wall structural.
    /// </summary>
    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
    {
        var w = document.Add(new Wall { TypeId = wallTypeId, LevelId = levelId, Location = new LocationCurve(curve), flipped = flip }, BuiltInCategory.OST_Walls);
        w.SetBuiltin(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height); w.SetBuiltin(BuiltInParameter.WALL_BASE_OFFSET, offset); w.SetBuiltin(BuiltInParameter.WALL_TOP_OFFSET, 0.0);
        return w;
    }
}

public class Floor : HostObject
{
    internal SlabShapeEditor Editor;
    public ElementId SketchId => SketchOf;
    internal override (XYZ, XYZ)? Extent() => SketchBox(Offset(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM), true);
    internal override void Cloned() => Editor = Editor?.For(this);
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) => Create(document, profile, floorTypeId, levelId, false, null, 0);
    /// <summary>
    /// The slopeArrow and slope arguments are ignored in this stub, so the floor always stays flat,
    /// unlike Revit, which slopes the floor along the arrow.
    /// </summary>
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool structural, Line slopeArrow, double slope)
    {
        var f = document.Add(new Floor { TypeId = floorTypeId, LevelId = levelId }, BuiltInCategory.OST_Floors);
        f.SetBuiltin(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, structural ? 1 : 0);
        return f.Made<Floor>(document, profile.SelectMany(l => l), BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
    }
}

public class Ceiling : HostObject
{
    public ElementId SketchId => SketchOf;
    internal override (XYZ, XYZ)? Extent() => SketchBox(Offset(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM), false);
    public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        => document.Add(new Ceiling { TypeId = ceilingTypeId, LevelId = levelId }, BuiltInCategory.OST_Ceilings).Made<Ceiling>(document, profile.SelectMany(l => l), BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
}

public class RoofBase : HostObject { internal override (XYZ, XYZ)? Extent() => SketchBox(Offset(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM), false); }
public class FootPrintRoof : RoofBase { }

public class Toposolid : HostObject
{
    internal SlabShapeEditor Editor;
    public ElementId SketchId => SketchOf;
    public ElementId HostTopoId { get; internal set; } = ElementId.InvalidElementId;
    public SlabShapeEditor GetSlabShapeEditor() => Editor ??= new SlabShapeEditor(this);
    internal override void Cloned() => Editor = Editor?.For(this);
    /// The sketch's box, stretched to the shape points' heights.
    internal override (XYZ, XYZ)? Extent()
    {
        var box = SketchBox(Offset(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM), true);
        return box is var (a, b) && Editor is { Points.Count: > 0 } ed ? Box.Of(ed.Points.Select(p => p.Position).Append(a).Append(b)) : box;
    }
    public Toposolid CreateSubDivision(Document document, ElementId subDivisionTypeId, IList<CurveLoop> profile)
    { var t = Create(document, profile, subDivisionTypeId, LevelId); t.HostTopoId = Id; t.HostIdOf = Id; return t; }
    public static Toposolid Create(Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId)
        => document.Add(new Toposolid { TypeId = typeId, LevelId = levelId }, BuiltInCategory.OST_Toposolid).Made<Toposolid>(document, profile.SelectMany(l => l), BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM);
}

public enum SlabShapeVertexType { Corner, Edge, Interior }
public class SlabShapeVertex { internal SlabShapeVertex(XYZ p, SlabShapeVertexType t) { Position = p; VertexType = t; } public XYZ Position { get; internal set; } public SlabShapeVertexType VertexType { get; } }
public class SlabShapeVertexArray : List<SlabShapeVertex> { }

/// The points that shape a toposolid: its sketch's corners once enabled, and the points added.
public class SlabShapeEditor
{
    readonly HostObject host;
    internal readonly List<SlabShapeVertex> Points = new();
    internal SlabShapeEditor(HostObject h) { host = h; }
    internal SlabShapeEditor For(HostObject h) { var e = new SlabShapeEditor(h) { IsEnabled = IsEnabled }; e.Points.AddRange(Points.Select(p => new SlabShapeVertex(p.Position, p.VertexType))); return e; }
    public bool IsEnabled { get; private set; }
    public void Enable()
    {
        if (IsEnabled) return;
        IsEnabled = true;
        double z = host.Extent() is var (_, b) ? b.Z : host.LevelZ;
        foreach (var p in (host.Document.GetElement(host.SketchOf) as Sketch)?.Curves().Select(c => c.GetEndPoint(0)) ?? []) Points.Add(new(new XYZ(p.X, p.Y, z), SlabShapeVertexType.Corner));
        host.Touch();
    }
    public SlabShapeVertexArray SlabShapeVertices { get { var a = new SlabShapeVertexArray(); a.AddRange(Points); return a; } }
    public void DeletePoint(SlabShapeVertex v) { Points.Remove(v); host.Touch(); }
    public void AddPoints(IList<XYZ> points) { Enable(); Points.AddRange(points.Select(p => new SlabShapeVertex(p, SlabShapeVertexType.Interior))); host.Touch(); }
    /// Sets a vertex's height above the top.
    public void ModifySubElement(SlabShapeVertex v, double offset) { v.Position = new XYZ(v.Position.X, v.Position.Y, (host.Extent()?.Item2.Z ?? 0) + offset); host.Touch(); }
}

public class SketchPlane : Element
{
    internal Plane Surface;
    public Plane GetPlane() => Surface;
    public static SketchPlane Create(Document doc, Plane plane) => doc.Add(new SketchPlane { Surface = plane, Name = "Sketch plane" });
}

/// The outline an element is drawn from: its lines hang on it.
public class Sketch : Element
{
    internal ElementId PlaneId = ElementId.InvalidElementId;
    public SketchPlane SketchPlane => Document.GetElement(PlaneId) as SketchPlane;
    public IList<ElementId> GetAllElements() => Document.Elements.Values.Where(e => e.HostIdOf == Id && e is CurveElement).Select(e => e.Id).ToList();
    internal IEnumerable<Curve> Curves() => GetAllElements().Select(i => ((CurveElement)Document.GetElement(i)).GeometryCurve);
    /// The curves gathered into loops, each curve following on from the one before.
    public CurveArrArray Profile
    {
        get
        {
            var left = Curves().ToList(); var all = new CurveArrArray();
            while (left.Count > 0)
            {
                var loop = new CurveArray { left[0] }; left.RemoveAt(0);
                for (Curve at = loop[0], next; (next = left.FirstOrDefault(k => k.GetEndPoint(0).IsAlmostEqualTo(at.GetEndPoint(1), 1e-6) || k.GetEndPoint(1).IsAlmostEqualTo(at.GetEndPoint(1), 1e-6))) is not null;)
                { left.Remove(next); at = next.GetEndPoint(0).IsAlmostEqualTo(at.GetEndPoint(1), 1e-6) ? next : next.CreateReversed(); loop.Add(at); }
                all.Add(loop);
            }
            return all;
        }
    }
    internal static Sketch Make(Document doc, Element owner, IEnumerable<Curve> curves, double z)
    {
        var plane = doc.Own(new SketchPlane { Surface = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z)) });
        var s = doc.Own(new Sketch { HostIdOf = owner.Id, PlaneId = plane.Id, Name = "Sketch" }, BuiltInCategory.OST_Sketch);
        plane.HostIdOf = s.Id;
        foreach (var c in curves) doc.Own(new ModelCurve { HostIdOf = s.Id, Location = new LocationCurve(c), PlaneId = plane.Id }, BuiltInCategory.OST_SketchLines);
        return s;
    }
}

public enum CurveElementType { ModelCurve, DetailCurve, AreaSeparation }
public class GraphicsStyle : Element { }

/// A model or detail line: its curve is its location.
public class CurveElement : Element
{
    internal ElementId PlaneId = ElementId.InvalidElementId, StyleId = ElementId.InvalidElementId;
    public Curve GeometryCurve => ((LocationCurve)Location).Curve;
    /// <summary>
    /// The overrideJoins argument is ignored in this stub; the curve is always replaced as given,
    /// unlike Revit, which uses the flag to decide how joins to other curves are handled.
    /// </summary>
    public void SetGeometryCurve(Curve curve, bool overrideJoins) => ((LocationCurve)Location).Curve = curve;
    public virtual CurveElementType CurveElementType => CurveElementType.ModelCurve;
    public Element LineStyle { get => Document.GetElement(StyleId); set { StyleId = value?.Id; Touch(); } }
    public ICollection<ElementId> GetLineStyleIds() => Document.Elements.Values.OfType<GraphicsStyle>().Select(g => g.Id).ToList();
}
public class ModelCurve : CurveElement { }
public class DetailCurve : CurveElement { public override CurveElementType CurveElementType => CurveElementType.DetailCurve; }
public class DetailLine : DetailCurve { }
class AreaSeparation : ModelCurve { public override CurveElementType CurveElementType => CurveElementType.AreaSeparation; }
public class ModelCurveArray : List<ModelCurve> { }

public enum DatumEnds { End0, End1 }
public enum DatumExtentType { ViewSpecific }

/// A level or a grid: a datum line, its bubbles shown at both ends.
public class DatumPlane : Element
{
    internal virtual Curve Datum => null;
    /// <summary>
    /// The extent type and the view are ignored in this stub, unlike Revit, which returns the
    /// datum's curves as they are drawn in that view. A level's curve here is a fixed line from -50
    /// to 50 along X at its elevation.
    /// </summary>
    public IList<Curve> GetCurvesInView(DatumExtentType type, View view) => new List<Curve> { Datum };
    /// <summary>
    /// Always true in this stub, whatever the end and the view, unlike Revit, which reports whether
    /// that end's bubble is shown in the view.
    /// </summary>
    public bool IsBubbleVisibleInView(DatumEnds end, View view) => true;
}

public class Level : DatumPlane
{
    double elevation;
    public double Elevation { get => elevation; set { elevation = value; Touch(); } }
    /// Elevation from the project base point, which stays at zero here.
    public double ProjectElevation => elevation;
    internal override Curve Datum => Line.CreateBound(new XYZ(-50, 0, elevation), new XYZ(50, 0, elevation));
    internal override void Moved(Transform t, XYZ by) { elevation = t.OfPoint(XYZ.BasisZ * elevation).Z; base.Moved(t, by); }
    public static Level Create(Document document, double elevation) => document.Add(new Level { elevation = elevation, Name = "Level " + (document.Elements.Values.OfType<Level>().Count() + 1) }, BuiltInCategory.OST_Levels);
}

public class Grid : DatumPlane
{
    internal Curve Line;
    public Curve Curve => Line;
    internal override Curve Datum => Line;
    internal override (XYZ, XYZ)? Extent() { var (a, b) = Box.Of(Line.Tessellate()); return (a, b + XYZ.BasisZ); }
    internal override void Moved(Transform t, XYZ by) { Line = Line.CreateTransformed(t); base.Moved(t, by); }
    public static Grid Create(Document document, Line line) => Make(document, line);
    public static Grid Create(Document document, Arc arc) => Make(document, arc);
    static Grid Make(Document d, Curve c) => d.Add(new Grid { Line = c, Name = (d.Elements.Values.OfType<Grid>().Count() + 1).ToString() }, BuiltInCategory.OST_Grids);
}

/// A grid of several segments: each segment is a grid hanging on it.
public class MultiSegmentGrid : Element
{
    public string Text { get => Name; set => Name = value; }
    public ISet<ElementId> GetGridIds() => Document.Elements.Values.OfType<Grid>().Where(g => g.HostIdOf == Id).Select(g => g.Id).ToHashSet();
    public static ElementId GetMultiSegementGridId(Grid grid) => grid.Document.GetElement(grid.HostIdOf) is MultiSegmentGrid m ? m.Id : ElementId.InvalidElementId;
    /// <summary>
    /// The sketchPlaneId is ignored in this stub, unlike Revit, which draws the grid on that sketch
    /// plane.
    /// </summary>
    public static ElementId Create(Document document, ElementId typeId, CurveLoop curveLoop, ElementId sketchPlaneId)
    {
        var m = document.Add(new MultiSegmentGrid { TypeId = typeId, Name = (document.Elements.Values.OfType<Grid>().Count() + 1).ToString() }, BuiltInCategory.OST_Grids);
        foreach (var c in curveLoop) document.Add(new Grid { Line = c, Name = m.Name, HostIdOf = m.Id }, BuiltInCategory.OST_IOSSketchGrid);
        return m.Id;
    }
}

public class ReferencePlane : Element
{
    internal XYZ Bubble, Free, Cut;
    public XYZ BubbleEnd => Bubble;
    public XYZ FreeEnd => Free;
    public XYZ Normal => (Free - Bubble).Normalize().CrossProduct(Cut).Normalize();
    public Reference GetReference() => new(this);
    public void Flip() { Cut = -Cut; Touch(); }
    internal override (XYZ, XYZ)? Extent() => Box.Of(new[] { Bubble, Free, Bubble + Cut, Free + Cut });
    internal override void Moved(Transform t, XYZ by) { Bubble = t.OfPoint(Bubble); Free = t.OfPoint(Free); Cut = t.OfVector(Cut); base.Moved(t, by); }
}

public enum FamilyPlacementType { OneLevelBased, OneLevelBasedHosted, ViewBased, WorkPlaneBased, CurveBased }

public class Family : Element
{
    internal FamilyPlacementType PlacementType;
    /// A family is of its category but not in it: a category filter finds its types and instances, not it.
    internal Category Kind;
    public Category FamilyCategory { get => Kind; set { Kind = value; Touch(); } }
    public bool IsInPlace { get; internal set; }
    public FamilyPlacementType FamilyPlacementType => PlacementType;
}

/// A family's type: its box size is what its instances take up.
public class FamilySymbol : ElementType
{
    internal ElementId FamilyId = ElementId.InvalidElementId;
    internal XYZ Size = new(1, 1, 1);
    /// For a tag type: the category it tags.
    internal BuiltInCategory? Tags;
    /// The connectors its instances get, relative to their point.
    internal List<Connector> Pipes;
    bool active;
    public Family Family => Document.GetElement(FamilyId) as Family;
    public override string FamilyName => Family?.Name ?? FamilyText;
    public bool IsActive => active;
    public void Activate() { active = true; Touch(); }
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Append(FamilyId);
    public new GeometryElement get_Geometry(Options options) => new() { new Solid(new XYZ(-Size.X / 2, -Size.Y / 2, 0), new XYZ(Size.X / 2, Size.Y / 2, Size.Z), null, this) };
}

public enum FamilyInstanceReferenceType { CenterLeftRight }

/// A placed family: at a point (turned by its rotation), or along a curve.
public class FamilyInstance : Element
{
    internal bool facing, hand;
    internal ElementId SuperId = ElementId.InvalidElementId;
    internal Reference Face;
    internal MEPModel Model;
    public FamilySymbol Symbol => Document.GetElement(TypeId) as FamilySymbol;
    public Element Host => Document.GetElement(HostIdOf);
    public Reference HostFace => Face;
    public Structure.StructuralType StructuralType { get; internal set; }
    /// <summary>
    /// In this stub this is a fixed value: structural columns, framing and foundations always give
    /// Concrete and everything else gives Undefined, unlike Revit, which takes it from the
    /// instance's structural material.
    /// </summary>
    public Structure.StructuralMaterialType StructuralMaterialType => Category?.BuiltInCategory is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming or BuiltInCategory.OST_StructuralFoundation ? Structure.StructuralMaterialType.Concrete : Structure.StructuralMaterialType.Undefined;
    public Element SuperComponent => Document.GetElement(SuperId);
    public ICollection<ElementId> GetSubComponentIds() => Document.Elements.Values.OfType<FamilyInstance>().Where(f => f.SuperId == Id).Select(f => f.Id).ToList();
    public MEPModel MEPModel => Model;
    public bool FacingFlipped => facing;
    public bool HandFlipped => hand;
    public bool flipFacing() { facing = !facing; Touch(); return true; }
    public bool flipHand() { hand = !hand; Touch(); return true; }
    double Turn => (Location as LocationPoint)?.Rotation ?? 0;
    public XYZ FacingOrientation => new XYZ(-Math.Sin(Turn), Math.Cos(Turn), 0) * (facing ? -1 : 1);
    public XYZ HandOrientation => new XYZ(Math.Cos(Turn), Math.Sin(Turn), 0) * (hand ? -1 : 1);
    public Transform GetTransform() { var t = Transform.CreateRotation(XYZ.BasisZ, Turn); t.Origin = Location is LocationPoint p ? p.Point : ((LocationCurve)Location).Curve.GetEndPoint(0); return t; }
    public Transform GetTotalTransform() => GetTransform();
    public GeometryElement GetOriginalGeometry(Options options) => Symbol?.get_Geometry(options) ?? new();
    /// <summary>
    /// The reference type is ignored in this stub. The result is at most one face of the instance's
    /// geometry, unlike Revit, which returns the family's reference planes of the requested kind.
    /// </summary>
    public IList<Reference> GetReferences(FamilyInstanceReferenceType type) => Geometry().OfType<Solid>().SelectMany(s => s.Faces).Select(f => f.Reference).Take(1).ToList();
    internal override void Cloned()
    {
        if (Model is null) return;
        var m = Model is Mechanical.MechanicalFitting mf ? new Mechanical.MechanicalFitting(this, mf.PartType) : new MEPModel(this);
        foreach (var k in Model.ConnectorManager.Items) { var n = k.For(this); n.Joined.AddRange(k.Joined); m.ConnectorManager.Items.Add(n); }
        Model = m;
    }
    internal override (XYZ, XYZ)? Extent()
    {
        var s = Symbol?.Size ?? new XYZ(1, 1, 1);
        if (Location is LocationPoint) return Box.Of(Box.Corners(new XYZ(-s.X / 2, -s.Y / 2, 0), new XYZ(s.X / 2, s.Y / 2, s.Z)).Select(GetTransform().OfPoint));
        if (Location is not LocationCurve lc) return base.Extent();
        var (a, b) = Box.Of(lc.Curve.Tessellate()); var h = new XYZ(s.Y / 2, s.Y / 2, 0);
        return (a - h - XYZ.BasisZ * s.Z, b + h);
    }
}

/// What a family instance carries for MEP: its connectors.
public class MEPModel
{
    internal MEPModel(FamilyInstance owner) { ConnectorManager = new ConnectorManager(owner); }
    public ConnectorManager ConnectorManager { get; }
    public ISet<Electrical.ElectricalSystem> GetElectricalSystems() => ConnectorManager.Owner.Document.Elements.Values.OfType<Electrical.ElectricalSystem>().Where(s => s.Members.Contains(ConnectorManager.Owner.Id)).ToHashSet();
}

public class Group : Element
{
    public GroupType GroupType { get => Document.GetElement(TypeId) as GroupType; set => ChangeTypeId(value.Id); }
    public IList<ElementId> GetMemberIds() => Document.Elements.Values.Where(e => e.GroupId == Id).Select(e => e.Id).ToList();
    /// Lets go of the members; the group itself goes.
    public ICollection<ElementId> UngroupMembers()
    {
        var members = GetMemberIds();
        foreach (var e in members.Select(Document.GetElement)) { e.GroupId = ElementId.InvalidElementId; e.Touch(); }
        Document.Delete(Id);
        return members;
    }
    internal override IEnumerable<ElementId> HangsOn() => Enumerable.Empty<ElementId>();
    internal override (XYZ, XYZ)? Extent() { var pts = GetMemberIds().Select(i => Document.GetElement(i).Extent()).Where(b => b is not null).SelectMany(b => new[] { b.Value.Item1, b.Value.Item2 }).ToList(); return pts.Count == 0 ? null : Box.Of(pts); }
    internal override void Moved(Transform t, XYZ by) { foreach (var m in GetMemberIds()) Document.GetElement(m).Location?.Shift(t); base.Moved(t, by); }
}
public class GroupType : ElementType { public GroupSet Groups { get { var s = new GroupSet(); s.AddRange(Document.Elements.Values.OfType<Group>().Where(g => g.TypeId == Id)); return s; } } }
public class GroupSet : List<Group> { }

/// A hole: a rectangle in a wall, an outline through a host, or a shaft between levels.
public class Opening : Element
{
    internal List<XYZ> Rect;
    internal List<Curve> Outline = new();
    public Element Host => Document.GetElement(HostIdOf);
    public bool IsRectBoundary => Rect is not null;
    public IList<XYZ> BoundaryRect => Rect?.ToList() ?? new();
    public CurveArray BoundaryCurves { get { var a = new CurveArray(); a.AddRange(Outline); return a; } }
    internal override (XYZ, XYZ)? Extent() => BoxMin is not null ? (BoxMin, BoxMax) : Rect is { } r ? Box.Of(r) : Outline.Count > 0 ? Box.Of(Outline.SelectMany(c => c.Tessellate())) : null;
    internal override void Moved(Transform t, XYZ by) { Rect = Rect?.Select(t.OfPoint).ToList(); Outline = Outline.Select(c => c.CreateTransformed(t)).ToList(); base.Moved(t, by); }
}

public enum WallSweepType { Sweep, Reveal }
public enum WallSide { Exterior, Interior }
public enum DistanceMeasuredFrom { Base, Top }

public class WallSweepInfo
{
    public WallSweepInfo(WallSweepType type, bool vertical) { WallSweepType = type; IsVertical = vertical; }
    internal WallSweepType WallSweepType { get; }
    public bool IsVertical { get; }
    public WallSide WallSide { get; set; }
    public DistanceMeasuredFrom DistanceMeasuredFrom { get; set; }
    public double Distance { get; set; }
    public double WallOffset { get; set; }
    internal WallSweepInfo Copy() => (WallSweepInfo)MemberwiseClone();
}

/// A sweep or reveal along walls, at its distance from their base or top.
public class WallSweep : Element
{
    internal WallSweepInfo Info;
    internal List<ElementId> Hosts = new();
    public IList<ElementId> GetHostIds() => Hosts.ToList();
    public WallSweepInfo GetWallSweepInfo() => Info.Copy();
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Concat(Hosts);
    internal override (XYZ, XYZ)? Extent()
    {
        var pts = Hosts.Select(h => Document.GetElement(h)?.Extent()).Where(b => b is not null).SelectMany(b => new[] { b.Value.Item1, b.Value.Item2 }).ToList();
        if (pts.Count == 0) return null;
        var (a, b) = Box.Of(pts);
        double z = Info.DistanceMeasuredFrom == DistanceMeasuredFrom.Base ? a.Z + Info.Distance : b.Z - Info.Distance;
        return Info.IsVertical ? (a, b) : (new XYZ(a.X, a.Y, z - 0.1), new XYZ(b.X, b.Y, z + 0.1));
    }
    public static WallSweep Create(Wall wall, ElementId wallSweepType, WallSweepInfo info)
    {
        var s = wall.Document.Add(new WallSweep { TypeId = wallSweepType, Info = info.Copy(), Hosts = { wall.Id } }, info.WallSweepType == WallSweepType.Sweep ? BuiltInCategory.OST_Cornices : BuiltInCategory.OST_Reveals);
        s.SetBuiltin(BuiltInParameter.WALL_SWEEP_WALL_OFFSET_PARAM, info.WallOffset);
        return s;
    }
}

/// A fascia, gutter or slab edge along edges of roofs and floors.
public class HostedSweep : Element
{
    internal List<Reference> Segments = new();
    public void AddSegment(Reference r) { if (!Segments.Any(s => Same(s, r))) Segments.Add(r); Touch(); }
    public void RemoveSegment(Reference r) { Segments.RemoveAll(s => Same(s, r)); Touch(); }
    static bool Same(Reference a, Reference b) => a.ElementId == b.ElementId && a.Index == b.Index;
    /// Where along an edge this sweep starts or ends; an edge it does not run along throws.
    public double GetEndPointParameter(Reference edge, int end) => Segments.Any(s => Same(s, edge)) ? end : throw Err.Arg("The sweep does not run along that edge.");
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Concat(Segments.Select(s => s.ElementId));
    internal override (XYZ, XYZ)? Extent()
    {
        var pts = Segments.Select(s => s.Geometry).OfType<Edge>().SelectMany(e => e.AsCurve().Tessellate()).ToList();
        if (pts.Count == 0) return null;
        var (a, b) = Box.Of(pts); var pad = new XYZ(0.1, 0.1, 0.1);
        return (a - pad, b + pad);
    }
}

/// A curtain grid line: its full length, cut into segments by the lines across it; skipped segments are left out.
public class CurtainGridLine : Element
{
    internal Curve Full;
    internal List<int> Skipped = new();
    internal bool IsUGridLine;
    public Curve FullCurve => Full;
    List<Curve> Pieces()
    {
        var cuts = ((Wall)Document.GetElement(HostIdOf)).CurtainGrid.Lines(!IsUGridLine).Select(l => Full.Project(l.Full.Evaluate(0.5, true)).Parameter).Where(p => p > Full.P0 + 1e-9 && p < Full.P1 - 1e-9).Append(Full.P0).Append(Full.P1).OrderBy(p => p).ToList();
        return cuts.Zip(cuts.Skip(1), (a, b) => { var k = Full.Clone(); k.MakeBound(a, b); return k; }).ToList();
    }
    CurveArray Of(Func<int, bool> which) { var a = new CurveArray(); a.AddRange(Pieces().Where((_, i) => which(i))); return a; }
    public CurveArray AllSegmentCurves => Of(_ => true);
    public CurveArray ExistingSegmentCurves => Of(i => !Skipped.Contains(i));
    public CurveArray SkippedSegmentCurves => Of(Skipped.Contains);
    int Index(Curve c) { var i = Pieces().FindIndex(p => p.Evaluate(0.5, true).IsAlmostEqualTo(c.Evaluate(0.5, true), 1e-6)); return i < 0 ? throw Err.Arg("That is not a segment of this line.") : i; }
    public void RemoveSegment(Curve c) { var i = Index(c); if (!Skipped.Contains(i)) Skipped.Add(i); Touch(); }
    public void AddSegment(Curve c) { Skipped.Remove(Index(c)); Touch(); }
    internal override (XYZ, XYZ)? Extent() => Box.Of(Full.Tessellate());
    internal override void Moved(Transform t, XYZ by) { Full = Full.CreateTransformed(t); base.Moved(t, by); }
}

/// A curtain wall's grid: lines across it (U, horizontal) and up it (V), and a panel in each cell between.
public class CurtainGrid
{
    readonly Wall wall;
    internal CurtainGrid(Wall w) { wall = w; }
    Document Doc => wall.Document;
    internal IEnumerable<CurtainGridLine> Lines(bool u) => Doc.Elements.Values.OfType<CurtainGridLine>().Where(l => l.HostIdOf == wall.Id && l.IsUGridLine == u);
    public ICollection<ElementId> GetUGridLineIds() => Lines(true).Select(l => l.Id).ToList();
    public ICollection<ElementId> GetVGridLineIds() => Lines(false).Select(l => l.Id).ToList();
    public ICollection<ElementId> GetPanelIds() => Doc.Elements.Values.OfType<Panel>().Where(p => p.HostIdOf == wall.Id).Select(p => p.Id).ToList();
    /// <summary>
    /// The oneSegmentOnly argument is ignored in this stub, so the line always spans the whole
    /// wall, unlike Revit, which adds only the segment at the position when it is set.
    /// </summary>
    public CurtainGridLine AddGridLine(bool isUGridLine, XYZ position, bool oneSegmentOnly)
    {
        var line = ((LocationCurve)wall.Location).Curve;
        var p = line.Project(position).XYZPoint;
        var full = isUGridLine ? line.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ * (position.Z - line.GetEndPoint(0).Z))) : Line.CreateBound(new XYZ(p.X, p.Y, wall.Base), new XYZ(p.X, p.Y, wall.Top));
        var l = Doc.Add(new CurtainGridLine { Full = full, IsUGridLine = isUGridLine, HostIdOf = wall.Id }, BuiltInCategory.OST_CurtainGridsWall);
        Panels();
        return l;
    }
    /// One panel at the foot of each cell; panels already in place stay.
    void Panels()
    {
        var old = GetPanelIds().Select(i => (Panel)Doc.GetElement(i)).ToList();
        var line = ((LocationCurve)wall.Location).Curve;
        var us = Lines(true).Select(l => l.Full.GetEndPoint(0).Z).Append(wall.Base).Append(wall.Top).Distinct().OrderBy(z => z).ToList();
        var vs = Lines(false).Select(l => line.Project(l.Full.GetEndPoint(0)).Parameter).Append(line.P0).Append(line.P1).Distinct().OrderBy(t => t).ToList();
        var type = old.FirstOrDefault()?.TypeId ?? wall.WallType.get_Parameter(BuiltInParameter.AUTO_PANEL_WALL)?.AsElementId();
        var keep = new List<Element>();
        for (int i = 0; i + 1 < vs.Count; i++) for (int j = 0; j + 1 < us.Count; j++)
            {
                var mid = line.Evaluate((vs[i] + vs[i + 1]) / 2, false); var at = new XYZ(mid.X, mid.Y, us[j]);
                keep.Add(old.FirstOrDefault(p => ((LocationPoint)p.Location).Point.IsAlmostEqualTo(at, 1e-6)) ?? Doc.Own(new Panel { TypeId = type, HostIdOf = wall.Id, Location = new LocationPoint(at) }, BuiltInCategory.OST_CurtainWallPanels));
            }
        foreach (var p in old.Except(keep)) Doc.Elements.Remove(p.Id.Value);
    }
    public Element ChangePanelType(Element panel, ElementType newType) { panel.ChangeTypeId(newType.Id); return panel; }
}
public class Panel : FamilyInstance { }

public class SpatialElementBoundaryOptions { }
public class BoundarySegment { readonly Curve curve; internal BoundarySegment(Curve c, ElementId e) { curve = c; ElementId = e; } public ElementId ElementId { get; } public Curve GetCurve() => curve; }

/// A room, space or area: a point on a level, bounded by the nearest walls or separation lines round it.
public class SpatialElement : Element
{
    internal string Number { get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString(); set => SetBuiltin(BuiltInParameter.ROOM_NUMBER, value); }
    public override string Name { get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? ""; set { SetBuiltin(BuiltInParameter.ROOM_NAME, value); Touch(); } }
    /// The rectangle of the nearest straight, axis-aligned walls or separation lines on each side of the point.
    public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
    {
        var none = new List<IList<BoundarySegment>>();
        if (Location is not LocationPoint lp) return none;
        var p = lp.Point; var best = new (double d, ElementId id, double at)?[4];
        foreach (var e in Document.Elements.Values.Where(e => e.Location is LocationCurve && (e is Wall && e.LevelId == LevelId || e is ModelCurve { Category.BuiltInCategory: BuiltInCategory.OST_AreaSchemeLines or BuiltInCategory.OST_RoomSeparationLines })))
        {
            var c = ((LocationCurve)e.Location).Curve; XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
            void Try(int side, double at, double d) { if (d > 0 && (best[side] is null || d < best[side].Value.d)) best[side] = (d, e.Id, at); }
            if (Math.Abs(a.X - b.X) < 1e-6 && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y)) { Try(0, a.X, p.X - a.X); Try(1, a.X, a.X - p.X); }
            if (Math.Abs(a.Y - b.Y) < 1e-6 && p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)) { Try(2, a.Y, p.Y - a.Y); Try(3, a.Y, a.Y - p.Y); }
        }
        if (best.Any(x => x is null)) return none;
        double l = best[0].Value.at, r = best[1].Value.at, d = best[2].Value.at, u = best[3].Value.at;
        XYZ P(double x, double y) => new(x, y, p.Z);
        return new List<IList<BoundarySegment>> { new List<BoundarySegment> { new(Line.CreateBound(P(l, d), P(r, d)), best[2].Value.id), new(Line.CreateBound(P(r, d), P(r, u)), best[1].Value.id), new(Line.CreateBound(P(r, u), P(l, u)), best[3].Value.id), new(Line.CreateBound(P(l, u), P(l, d)), best[0].Value.id) } };
    }
    internal override (XYZ, XYZ)? Extent() => GetBoundarySegments(null).FirstOrDefault() is { } s ? Box.Of(s.SelectMany(x => x.GetCurve().Tessellate()).Append(s[0].GetCurve().GetEndPoint(0) + XYZ.BasisZ * 8)) : base.Extent();
}

public class Area : SpatialElement { internal ElementId SchemeId = ElementId.InvalidElementId; public AreaScheme AreaScheme => Document.GetElement(SchemeId) as AreaScheme; }
public class AreaScheme : Element { }
public class Extrusion : Element { }
public class ImportInstance : Element { }
public class SunAndShadowSettings : Element { }

public class ElementTransformUtils
{
    ElementTransformUtils() { }
    public static void MoveElement(Document document, ElementId id, XYZ translation) => Shift(document, id, Transform.CreateTranslation(translation));
    public static void MoveElements(Document document, ICollection<ElementId> ids, XYZ translation) { foreach (var id in ids) MoveElement(document, id, translation); }
    public static void RotateElement(Document document, ElementId id, Line axis, double angle) => Shift(document, id, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
    static void Shift(Document d, ElementId id, Transform t)
    {
        var e = d.GetElement(id) ?? throw Err.Arg($"No element {id}.");
        d.Writable();
        if (e.Pinned) throw Err.Arg($"Element {id} is pinned.");
        if (e.Location is { } l) l.Shift(t); else e.Moved(t, t.Origin);
    }
    public static ICollection<ElementId> CopyElement(Document document, ElementId id, XYZ translation) => Copy(document, new[] { id }, document, null, Transform.CreateTranslation(translation));
    /// Copies elements owned by one view into another, moved by transform.
    public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> ids, View destinationView, Transform transform, CopyPasteOptions options) => Copy(sourceView.Document, ids, destinationView.Document, destinationView.Id, transform);
    static List<ElementId> Copy(Document from, ICollection<ElementId> ids, Document to, ElementId view, Transform t)
    {
        to.Writable();
        var made = new List<ElementId>();
        foreach (var e in ids.Select(i => from.GetElement(i) ?? throw Err.Arg($"No element {i}.")))
        {
            var c = e.CloneInto(to);
            c.Category = e.Category; c.GroupId = ElementId.InvalidElementId;
            if (view is not null && e.ViewSpecific) c.OwnerViewId = view;
            foreach (var k in c.Connectors() ?? Enumerable.Empty<Connector>()) k.Joined.Clear();
            if (t is not null && !t.IsIdentity) Shift(to, c.Id, t);
            made.Add(c.Id);
        }
        return made;
    }
}
public class CopyPasteOptions { }

/// Joined pairs by the lower id first, and whether the lower one cuts the other.
public static class JoinGeometryUtils
{
    static (long, long) Key(Element a, Element b) => a.Id.Value < b.Id.Value ? (a.Id.Value, b.Id.Value) : (b.Id.Value, a.Id.Value);
    public static bool AreElementsJoined(Document d, Element a, Element b) => d.Joins.ContainsKey(Key(a, b));
    public static void JoinGeometry(Document d, Element a, Element b)
    {
        if (AreElementsJoined(d, a, b)) throw Err.Arg("The elements are already joined.");
        if (a.Extent() is not var (p, q) || b.Extent() is not var (r, s) || !Box.Overlap(p, q, r, s, 1e-6)) throw Err.Arg("The elements are not touching.");
        d.Joins[Key(a, b)] = a.Id.Value < b.Id.Value; a.Touch(); b.Touch();
    }
    public static void UnjoinGeometry(Document d, Element a, Element b) { if (!d.Joins.Remove(Key(a, b))) throw Err.Arg("The elements are not joined."); a.Touch(); b.Touch(); }
    public static bool IsCuttingElementInJoin(Document d, Element a, Element b) => d.Joins.TryGetValue(Key(a, b), out var lower) && lower == (a.Id.Value < b.Id.Value);
    public static void SwitchJoinOrder(Document d, Element a, Element b) { if (!d.Joins.TryGetValue(Key(a, b), out var f)) throw Err.Arg("The elements are not joined."); d.Joins[Key(a, b)] = !f; a.Touch(); b.Touch(); }
    public static ICollection<ElementId> GetJoinedElements(Document d, Element e)
        => d.Joins.Keys.Where(k => k.Item1 == e.Id.Value || k.Item2 == e.Id.Value).Select(k => new ElementId(k.Item1 == e.Id.Value ? k.Item2 : k.Item1)).Where(i => d.GetElement(i) is not null).ToList();
}

public static class WallUtils
{
    public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => !wall.Disallowed.Contains(end);
    public static void AllowWallJoinAtEnd(Wall wall, int end) { wall.Disallowed.Remove(end); wall.Touch(); }
    public static void DisallowWallJoinAtEnd(Wall wall, int end) { wall.Disallowed.Add(end); ((LocationCurve)wall.Location).Joins[end].Clear(); wall.Touch(); }
}

public enum ShellLayerType { Exterior }
public static class HostObjectUtils
{
    static IList<Reference> Faces(HostObject h, Func<PlanarFace, bool> which) => h.Geometry().OfType<Solid>().SelectMany(s => s.Faces.OfType<PlanarFace>()).Where(which).Select(f => f.Reference).ToList();
    public static IList<Reference> GetTopFaces(HostObject host) => Faces(host, f => f.FaceNormal.Z > 0.9);
    public static IList<Reference> GetSideFaces(HostObject host, ShellLayerType side) => Faces(host, f => f.FaceNormal.DotProduct(host is Wall w ? w.Orientation : XYZ.BasisX) > 0.7);
}
/// <summary>
/// Always empty in this stub, unlike Revit, which lists the void instances that cut the element.
/// </summary>
public static class InstanceVoidCutUtils { public static ICollection<ElementId> GetCuttingVoidInstances(Element e) => new List<ElementId>(); }
/// <summary>
/// True for any element found in the document in this stub, unlike Revit, which returns false for
/// elements that cannot be deleted.
/// </summary>
public static class DocumentValidation { public static bool CanDeleteElement(Document doc, ElementId id) => doc.GetElement(id) is not null; }
