// Stand-in for the Revit API (Autodesk.Revit.DB.Structure: rebar, area, path and fabric reinforcement, covers, splices, bending details):
// plain behaviour so the add-in's code runs here.
// A bar set is its drawn curves repeated along its normal by its layout; its extent is the box round all its bars.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Imitates Revit's structural reinforcement API with plain geometry: a Rebar keeps its drawn
    /// curves and copies them along its normal by its layout, area reinforcement lays bar layers
    /// over the host's box, a fabric area puts one sheet over it, and splicing cuts one straight
    /// bar into overlapping stock lengths.
    /// </summary>
    public enum StructuralType { NonStructural, Beam, Column, Footing }
    public enum StructuralMaterialType { Undefined, Concrete }
    public enum RebarStyle { Standard, StirrupTie }
    public enum RebarLayoutRule { Single, FixedNumber, MaximumSpacing, NumberWithSpacing, MinimumClearSpacing }
    public enum MultiplanarOption { IncludeOnlyPlanarCurves, IncludeAllMultiplanarCurves }

    public class RebarBarType : ElementType
    {
        public double BarModelDiameter { get; internal set; } = 12 / 304.8;
        public double BarNominalDiameter => get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER)?.AsDouble() is > 0 and var d ? d : BarModelDiameter;
    }
    public class RebarShape : ElementType { }
    public class RebarHookType : ElementType { }
    public class FabricSheetType : ElementType { }
    public class RebarCoverType : ElementType
    {
        public double CoverDistance { get; internal set; }
        public static RebarCoverType Create(Document doc, string name, double coverDistance) => doc.Add(new RebarCoverType { Name = name, CoverDistance = coverDistance }, BuiltInCategory.OST_Rebar);
    }

    /// A host's rebar covers, kept on its cover parameters.
    public class RebarHostData
    {
        readonly Element host;
        RebarHostData(Element h) { host = h; }
        static readonly BuiltInParameter[] Faces = { BuiltInParameter.CLEAR_COVER_TOP, BuiltInParameter.CLEAR_COVER_BOTTOM, BuiltInParameter.CLEAR_COVER_OTHER };
        /// Roofs and ceilings take no rebar.
        public static bool IsValidHost(Element e) => e is HostObject and not RoofBase and not Ceiling or Architecture.StairsRun or Architecture.StairsLanding or WallFoundation || e is FamilyInstance { StructuralType: not StructuralType.NonStructural };
        public static RebarHostData GetRebarHostData(Element host) => IsValidHost(host) ? new RebarHostData(host) : null;
        /// The cover type when every face has the same one.
        public RebarCoverType GetCommonCoverType() => Faces.Select(f => host.get_Parameter(f)?.AsElementId()).Distinct().ToList() is { Count: 1 } one ? host.Document.GetElement(one[0]) as RebarCoverType : null;
        public void SetCommonCoverType(RebarCoverType cover) { foreach (var f in Faces) host.SetBuiltin(f, cover.Id); host.Touch(); }
    }

    public class BarTerminationsData
    {
        public BarTerminationsData(Document doc) { }
        public ElementId HookTypeIdAtStart { get; set; } = ElementId.InvalidElementId;
        public ElementId HookTypeIdAtEnd { get; set; } = ElementId.InvalidElementId;
    }

    /// Bars laid from curves: bar i is the curves moved i spacings along the normal.
    public class Rebar : Element
    {
        internal List<Curve> Curves = new();
        internal XYZ Normal = XYZ.BasisZ;
        internal ElementId Shape = ElementId.InvalidElementId;
        internal ElementId[] Hooks = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        internal List<ElementId> Chain = new();
        internal Dictionary<Guid, ExtensibleStorage.Entity> Entities = new();
        internal int Count = 1;
        internal double Spacing;
        public RebarLayoutRule LayoutRule { get; internal set; }
        public string ScheduleMark { get; set; } = "";
        public double MaxSpacing => Spacing;
        public int NumberOfBarPositions => Count;
        public bool DoesBarExistAtPosition(int index) => index >= 0 && index < Count;
        /// <summary>
        /// Always false in this stub, whereas Revit reports whether the bar at that position is
        /// hidden in the view.
        /// </summary>
        public bool IsBarHidden(View view, int index) => false;
        public ElementId GetHostId() => HostIdOf;
        public ElementId GetShapeId() => Shape;
        public void SetHookTypeId(int end, ElementId hookTypeId) { Hooks[end] = hookTypeId; Touch(); }
        public ElementId GetHookTypeId(int end) => Hooks[end];
        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => new(this);
        internal IList<Curve> At(int position) => DoesBarExistAtPosition(position) ? Curves.Select(c => c.CreateTransformed(Transform.CreateTranslation(Normal.Normalize() * (Spacing * position)))).ToList() : throw Err.Arg("There is no bar at that position.");
        /// <summary>
        /// The flags are ignored here, so the result is only the drawn curves moved to that
        /// position, while Revit adds hooks and bend arcs unless they are suppressed.
        /// </summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, MultiplanarOption multiplanarOption, int barPositionIndex) => At(barPositionIndex);
        public IList<Curve> GetTransformedCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, MultiplanarOption multiplanarOption, int barPositionIndex) => At(barPositionIndex);
        internal double Diameter => (Document?.GetElement(TypeId) as RebarBarType)?.BarModelDiameter ?? 0.04;
        internal override (XYZ, XYZ)? Extent()
        {
            var pts = Enumerable.Range(0, Count).SelectMany(At).SelectMany(c => c.Tessellate()).ToList();
            if (pts.Count == 0) return null;
            var (a, b) = Box.Of(pts); var r = new XYZ(Diameter / 2, Diameter / 2, Diameter / 2);
            return (a - r, b + r);
        }
        internal override void Moved(Transform t, XYZ by) { Curves = Curves.Select(c => c.CreateTransformed(t)).ToList(); Normal = t.OfVector(Normal); base.Moved(t, by); }
        static Rebar Make(Document doc, RebarBarType barType, Element host, XYZ norm, IList<Curve> curves, BarTerminationsData t, ElementId shape)
        {
            if (curves.Count == 0 || !RebarHostData.IsValidHost(host)) throw Err.Arg("Bars need curves and a host that takes rebar.");
            return doc.Add(new Rebar { TypeId = barType.Id, HostIdOf = host.Id, Normal = norm, Curves = curves.ToList(), Shape = shape, Hooks = new[] { t.HookTypeIdAtStart, t.HookTypeIdAtEnd } }, BuiltInCategory.OST_Rebar);
        }
        /// <summary>
        /// Style and both shape flags are ignored and the bar gets no shape, whereas Revit matches
        /// the curves to an existing RebarShape or makes a new one.
        /// </summary>
        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, Element host, XYZ norm, IList<Curve> curves, BarTerminationsData terminationsData, bool useExistingShapeIfPossible, bool createNewShape) => Make(doc, barType, host, norm, curves, terminationsData, ElementId.InvalidElementId);
        public static Rebar CreateFromCurvesAndShape(Document doc, RebarShape rebarShape, RebarBarType barType, Element host, XYZ norm, IList<Curve> curves, BarTerminationsData terminationsData) => Make(doc, barType, host, norm, curves, terminationsData, rebarShape.Id);
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) => Entities.GetValueOrDefault(schema.GUID) ?? new();
        public void SetEntity(ExtensibleStorage.Entity entity) { Entities[entity.Schema.GUID] = entity; Touch(); }
    }

    /// Sets a shape-driven bar set's layout: how many bars, how far apart.
    public class RebarShapeDrivenAccessor
    {
        readonly Rebar r;
        internal RebarShapeDrivenAccessor(Rebar rebar) { r = rebar; }
        public XYZ Normal => r.Normal;
        void Set(RebarLayoutRule rule, int count, double spacing) { r.LayoutRule = rule; r.Count = Math.Max(1, count); r.Spacing = spacing; r.Touch(); }
        public void SetLayoutAsSingle() => Set(RebarLayoutRule.Single, 1, 0);
        /// <summary>
        /// The side flag and the first/last bar flags are ignored here and in the other layout
        /// setters: bars always run along the normal, spaced as if both end bars were included.
        /// </summary>
        public void SetLayoutAsFixedNumber(int numberOfBarPositions, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar) => Set(RebarLayoutRule.FixedNumber, numberOfBarPositions, numberOfBarPositions > 1 ? arrayLength / (numberOfBarPositions - 1) : 0);
        public void SetLayoutAsMaximumSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        { var n = Math.Max(1, (int)Math.Ceiling(arrayLength / spacing - 1e-9)); Set(RebarLayoutRule.MaximumSpacing, n + 1, arrayLength / n); }
        public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar) => Set(RebarLayoutRule.NumberWithSpacing, numberOfBarPositions, spacing);
        public void SetLayoutAsMinimumClearSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        { var pitch = spacing + r.Diameter; Set(RebarLayoutRule.MinimumClearSpacing, (int)Math.Floor(arrayLength / pitch + 1e-9) + 1, pitch); }
    }

    /// One layer of an area or path system: bars across the host's box.
    public class RebarInSystem : Element
    {
        internal Rebar Bars = new();
        internal override void Cloned() => Bars = new Rebar { Curves = Bars.Curves.ToList(), Normal = Bars.Normal, Count = Bars.Count, Spacing = Bars.Spacing };
        public ElementId SystemId => HostIdOf;
        public int NumberOfBarPositions => Bars.Count;
        /// <summary>
        /// Always false in this stub too.
        /// </summary>
        public bool IsBarHidden(View view, int index) => false;
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius) => Enumerable.Range(0, Bars.Count).SelectMany(Bars.At).ToList();
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, MultiplanarOption multiplanarOption, int barPositionIndex) => Bars.At(barPositionIndex);
        internal override (XYZ, XYZ)? Extent() => Bars.Extent();
        /// A layer at height z: bars along one axis of the box, spaced across the other.
        internal static void Lay(Element system, ElementId barType, XYZ lo, XYZ hi, double z, bool alongX, double spacing)
        {
            var bar = Line.CreateBound(new XYZ(lo.X, lo.Y, z), alongX ? new XYZ(hi.X, lo.Y, z) : new XYZ(lo.X, hi.Y, z));
            double across = alongX ? hi.Y - lo.Y : hi.X - lo.X;
            system.Document.Own(new RebarInSystem { TypeId = barType, HostIdOf = system.Id, Bars = new Rebar { Curves = new() { bar }, Normal = alongX ? XYZ.BasisY : XYZ.BasisX, Count = spacing > 0 ? (int)Math.Floor(across / spacing + 1e-9) + 1 : 1, Spacing = spacing } }, BuiltInCategory.OST_Rebar);
        }
    }

    /// Bars over a host's area in up to four layers, each set on by its parameters.
    public class AreaReinforcement : Element
    {
        static BuiltInParameter P(string what, string face, int dir) => Enum.Parse<BuiltInParameter>($"REBAR_SYSTEM_{what}_{face}_DIR_{dir}");
        public ElementId GetHostId() => HostIdOf;
        public IList<ElementId> GetRebarInSystemIds() => Document.Elements.Values.OfType<RebarInSystem>().Where(r => r.HostIdOf == Id).Select(r => r.Id).ToList();
        /// Lays the active layers afresh.
        internal override void Regenerated()
        {
            if (Document.GetElement(HostIdOf)?.Extent() is not var (lo, hi)) return;
            foreach (var old in GetRebarInSystemIds()) Document.Elements.Remove(old.Value);
            foreach (var face in new[] { "TOP", "BOTTOM" }) for (int dir = 1; dir <= 2; dir++)
                    if (get_Parameter(P("ACTIVE", face, dir)).AsInteger() == 1)
                        RebarInSystem.Lay(this, get_Parameter(P("BAR_TYPE", face, dir)).AsElementId(), lo, hi, face == "TOP" ? hi.Z - 0.1 : lo.Z + 0.1, dir == 1, get_Parameter(P("SPACING", face, dir)).AsDouble());
        }
        /// <summary>
        /// majorDirection and the hook type are ignored: layers run along the host box's X and Y
        /// axes, unlike Revit, which lays the first direction along majorDirection.
        /// </summary>
        public static AreaReinforcement Create(Document document, Element hostElement, XYZ majorDirection, ElementId areaReinforcementTypeId, ElementId rebarBarTypeId, ElementId rebarHookTypeId)
        {
            if (!RebarHostData.IsValidHost(hostElement)) throw Err.Arg("The element cannot host rebar.");
            var a = document.Add(new AreaReinforcement { TypeId = areaReinforcementTypeId, HostIdOf = hostElement.Id }, BuiltInCategory.OST_AreaRein);
            foreach (var face in new[] { "TOP", "BOTTOM" }) for (int dir = 1; dir <= 2; dir++)
                { a.SetBuiltin(P("ACTIVE", face, dir), 1); a.SetBuiltin(P("BAR_TYPE", face, dir), rebarBarTypeId); a.SetBuiltin(P("SPACING", face, dir), 200 / 304.8); }
            a.Regenerated();
            return a;
        }
    }
    public class AreaReinforcementType : ElementType { public static ElementId CreateDefaultAreaReinforcementType(Document doc) => doc.Add(new AreaReinforcementType { Name = "Structural Area Reinforcement" }, BuiltInCategory.OST_AreaRein).Id; }

    /// Bars across a path drawn on a host; its path lines hang on it.
    public class PathReinforcement : Element
    {
        public ElementId GetHostId() => HostIdOf;
        public IList<ElementId> GetCurveElementIds() => Document.Elements.Values.OfType<CurveElement>().Where(c => c.HostIdOf == Id).Select(c => c.Id).ToList();
        public IList<ElementId> GetRebarInSystemIds() => Document.Elements.Values.OfType<RebarInSystem>().Where(r => r.HostIdOf == Id).Select(r => r.Id).ToList();
        /// <summary>
        /// flip and both hook types are ignored, and creation lays no RebarInSystem bars, where
        /// Revit places bars along the path.
        /// </summary>
        public static PathReinforcement Create(Document document, Element hostElement, IList<Curve> curveArray, bool flip, ElementId pathReinforcementTypeId, ElementId rebarBarTypeId, ElementId startRebarHookTypeId, ElementId endRebarHookTypeId)
        {
            if (!RebarHostData.IsValidHost(hostElement)) throw Err.Arg("The element cannot host rebar.");
            var p = document.Add(new PathReinforcement { TypeId = pathReinforcementTypeId, HostIdOf = hostElement.Id }, BuiltInCategory.OST_PathRein);
            p.SetBuiltin(BuiltInParameter.PATH_REIN_TYPE_1, rebarBarTypeId); p.SetBuiltin(BuiltInParameter.PATH_REIN_SPACING, 200 / 304.8);
            foreach (var c in curveArray) document.Add(new ModelCurve { HostIdOf = p.Id, Location = new LocationCurve(c) }, BuiltInCategory.OST_PathReinBoundary);
            return p;
        }
    }
    public class PathReinforcementType : ElementType { public static ElementId CreateDefaultPathReinforcementType(Document doc) => doc.Add(new PathReinforcementType { Name = "Structural Path Reinforcement" }, BuiltInCategory.OST_PathRein).Id; }

    /// Fabric over a host's area: one sheet over its box.
    public class FabricArea : Element
    {
        public ElementId HostId => HostIdOf;
        public ElementId FabricSheetTypeId { get; set; }
        public IList<ElementId> GetFabricSheetElementIds() => Document.Elements.Values.OfType<FabricSheet>().Where(s => s.FabricAreaOwnerId == Id).Select(s => s.Id).ToList();
        /// <summary>
        /// majorDirection is ignored and one sheet covers the host's whole box, whereas Revit lays
        /// out sheets of the fabric type over the area.
        /// </summary>
        public static FabricArea Create(Document document, Element hostElement, XYZ majorDirection, ElementId fabricAreaTypeId, ElementId fabricSheetTypeId)
        {
            if (!RebarHostData.IsValidHost(hostElement) || hostElement.Extent() is not var (lo, hi)) throw Err.Arg("The element cannot host fabric.");
            var a = document.Add(new FabricArea { TypeId = fabricAreaTypeId, HostIdOf = hostElement.Id, FabricSheetTypeId = fabricSheetTypeId }, BuiltInCategory.OST_FabricAreas);
            document.Add(new FabricSheet { TypeId = fabricSheetTypeId, FabricAreaOwnerId = a.Id, HostIdOf = a.Id, BoxMin = lo, BoxMax = new XYZ(hi.X, hi.Y, lo.Z + 0.05) }, BuiltInCategory.OST_FabricReinforcement);
            return a;
        }
    }
    public class FabricAreaType : ElementType { public static ElementId CreateDefaultFabricAreaType(Document doc) => doc.Add(new FabricAreaType { Name = "Fabric Area" }, BuiltInCategory.OST_FabricAreas).Id; }
    public class FabricSheet : Element { public ElementId FabricAreaOwnerId { get; internal set; } = ElementId.InvalidElementId; }

    public class RebarBendingDetailType : ElementType { }

    /// A bending detail: a drawing of one bar of a set, placed in a view; it goes with the bars.
    sealed class BendingDetail : Element
    {
        internal XYZ At = XYZ.Zero, Tag = XYZ.Zero; internal double Turn;
        internal override (XYZ, XYZ)? Extent() => (At - new XYZ(1, 0.3, 0), At + new XYZ(1, 0.3, 0));
        internal override void Moved(Transform t, XYZ by) { At = t.OfPoint(At); base.Moved(t, by); }
    }

    public static class RebarBendingDetail
    {
        static BendingDetail Of(Element e) => e as BendingDetail ?? throw Err.Arg("The element is not a bending detail.");
        public static bool IsBendingDetail(Element element) => element is BendingDetail;
        /// <summary>
        /// Fixed at false in this stub, whereas Revit reports true for a realistic bending detail.
        /// </summary>
        public static bool IsRealisticBendingDetail(Element element) => false;
        public static XYZ GetPosition(Element e) => Of(e).At;
        public static void SetPosition(Element e, XYZ position) { Of(e).At = position; e.Touch(); }
        public static double GetRotation(Element e) => Of(e).Turn;
        public static XYZ GetTagRelativePosition(Element e) => Of(e).Tag;
        public static void SetTagRelativePosition(Element e, XYZ position) { Of(e).Tag = position; e.Touch(); }
        /// <summary>
        /// Fixed at 0 in this stub, whereas Revit returns the tag's actual rotation.
        /// </summary>
        public static double GetTagRelativeRotation(Element e) => 0;
        public static Reference GetHost(Element e) => new(e.Document.GetElement(Of(e).HostIdOf));
        public static Element Create(Document doc, ElementId viewId, ElementId reinforcementElementId, int barPositionIndex, Element detailType, XYZ position, double rotation)
            => doc.GetElement(reinforcementElementId) is Rebar or RebarInSystem ? doc.Add(new BendingDetail { OwnerViewId = viewId, HostIdOf = reinforcementElementId, TypeId = detailType?.Id, At = position, Turn = rotation }, BuiltInCategory.OST_RebarBendingDetails) : throw Err.Arg("Not rebar.");
    }

    public enum RebarSplicePosition { Start }
    public enum RebarSpliceByRulesError { None, AllRebarsHaveGoodLength, RebarShapeNotSupported }
    public class RebarSpliceType : ElementType { internal double Lap = 30; }

    public static class RebarSpliceTypeUtils
    {
        public static IList<ElementId> GetAllRebarSpliceTypes(Document doc) => doc.Elements.Values.OfType<RebarSpliceType>().Select(t => t.Id).ToList();
        public static RebarSpliceType CreateRebarSpliceType(Document doc, string name) => doc.Add(new RebarSpliceType { Name = name }, BuiltInCategory.OST_Rebar);
        public static void SetLapLengthMultiplier(Document doc, ElementId spliceTypeId, double multiplier) => ((RebarSpliceType)doc.GetElement(spliceTypeId)).Lap = multiplier;
    }
    public class RebarSpliceOptions { internal readonly double Lap; public RebarSpliceOptions(Document doc, ElementId spliceTypeId, RebarSplicePosition position) { Lap = (doc.GetElement(spliceTypeId) as RebarSpliceType)?.Lap ?? 30; } }
    public class RebarSpliceRules
    {
        internal double MaximumBarLength = 12000 / 304.8;
        public double MinimumBarLength { get; private set; } = 1000 / 304.8;
        public static RebarSpliceRules Create(Document doc) => new();
        public void SetMaximumAndMinimumBarLength(double maximum, double minimum) { MaximumBarLength = maximum; MinimumBarLength = minimum; }
    }
    public class RebarSpliceGeometry { internal XYZ From, To; }
    public class RebarSpliceByRulesResult { internal List<RebarSpliceGeometry> Pieces = new(); public RebarSpliceByRulesError Error { get; internal set; } public IList<RebarSpliceGeometry> GetSpliceGeometries() => Pieces.ToList(); }

    /// A straight bar longer than the stock is cut into stock lengths overlapping by the lap (multiplier × diameter).
    public static class RebarSpliceUtils
    {
        public static RebarSpliceByRulesResult GetSpliceGeometries(Document doc, ElementId rebarId, RebarSpliceOptions options, RebarSpliceRules rules)
        {
            var r = doc.GetElement(rebarId) as Rebar ?? throw Err.Arg("Not a rebar.");
            if (r.Curves is not [Line l]) return new() { Error = RebarSpliceByRulesError.RebarShapeNotSupported };
            if (l.Length <= rules.MaximumBarLength) return new() { Error = RebarSpliceByRulesError.AllRebarsHaveGoodLength };
            var res = new RebarSpliceByRulesResult();
            for (double s = 0, step = rules.MaximumBarLength - options.Lap * r.Diameter; ; s += step)
            {
                double e = Math.Min(l.Length, s + rules.MaximumBarLength);
                res.Pieces.Add(new() { From = l.Evaluate(s, false), To = l.Evaluate(e, false) });
                if (e >= l.Length) return res;
            }
        }
        /// The bar keeps the first piece; a bar is made for each other piece; they form one chain.
        public static IList<ElementId> SpliceRebar(Document doc, ElementId rebarId, RebarSpliceOptions options, IList<RebarSpliceGeometry> geometries)
        {
            var r = (Rebar)doc.GetElement(rebarId);
            var bars = geometries.Skip(1).Select(_ => { var k = (Rebar)r.CloneInto(doc); k.Category = r.Category; return k; }).Prepend(r).ToList();
            for (int i = 0; i < bars.Count; i++) { bars[i].Curves = new() { Line.CreateBound(geometries[i].From, geometries[i].To) }; bars[i].Touch(); }
            var ids = bars.Select(b => b.Id).ToList();
            bars.ForEach(b => b.Chain = ids.ToList());
            return ids;
        }
        public static IList<ElementId> GetSpliceChain(Rebar rebar) => rebar.Chain.Where(i => rebar.Document.GetElement(i) is not null).ToList();
    }
}

namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    /// The add-in imports this namespace; nothing in it is called.
    public enum StructuralSectionShape { NotDefined }
}

namespace Autodesk.Revit.DB
{
    /// A footing under a wall: the wall's box widened, below its base.
    public class WallFoundation : Element
    {
        public ElementId WallId => HostIdOf;
        internal override (XYZ, XYZ)? Extent() => Document.GetElement(HostIdOf)?.Extent() is var (a, b) ? (new XYZ(a.X - 0.5, a.Y - 0.5, a.Z - 1), new XYZ(b.X + 0.5, b.Y + 0.5, a.Z)) : null;
        public static WallFoundation Create(Document document, ElementId typeId, ElementId wallId)
            => document.GetElement(wallId) is Wall w ? document.Add(new WallFoundation { TypeId = typeId, HostIdOf = wallId, LevelId = w.LevelId }, BuiltInCategory.OST_StructuralFoundation) : throw Err.Arg("Not a wall.");
    }
}
