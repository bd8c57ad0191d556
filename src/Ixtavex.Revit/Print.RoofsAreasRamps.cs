using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static partial class Print
{
    // A joint is a family instance along a line at the level's own project elevation plus the offset.
    private static Element MakeJoint(Ctx c, JsonObject o)
    {
        var on = c.LevelOf(o["level"]);

        // A missing offset counts as 0.
        return c.Doc.Create.NewFamilyInstance(c.LineOf(o, on.ProjectElevation + c.Ft(o["offset"]).GetValueOrDefault()), c.Symbol(o), on,
            StructuralType.NonStructural);
    }

    // A footprint roof on the level, raised by the offset.
    private static Element MakeRoof(Ctx c, JsonObject o)
    {
        var on = c.LevelOf(o["level"]);
        var lines = new ModelCurveArray();
        var roof = c.Doc.Create.NewFootPrintRoof(c.Curves(o["outline"], on.ProjectElevation), on, (RoofType)c.Type(o), out lines);

        roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM).Set(c.Ft(o["offset"]).GetValueOrDefault());

        return roof;
    }

    // An area is drawn with its boundary lines in an area plan and placed inside them.
    private static Element MakeArea(Ctx c, JsonObject o)
    {
        var doc = c.Doc;
        var level = c.LevelOf(o["level"]);
        // With no scheme named, Scheme returns the first area scheme found.
        var scheme = Scheme(doc, o["settings"]?["scheme"]?.GetValue<string>());

        // The areas draw in an area plan of their own scheme on this level, made here if there is none.
        var plan = Answers.Of<ViewPlan>(doc).FirstOrDefault(v => v is not null && v.ViewType == ViewType.AreaPlan && !v.IsTemplate
            && v.AreaScheme.Id == scheme.Id && v.GenLevel?.Id == level.Id)
            ?? ViewPlan.CreateAreaPlan(doc, scheme.Id, level.Id);
        // The plane is at the level's elevation, the same height the outline loop is built at.
        var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.ProjectElevation)));

        // An edge that already has an area boundary line in the plan is not drawn again.
        var there = new FilteredElementCollector(doc, plan.Id).OfClass(typeof(CurveElement)).Cast<CurveElement>()
            .Where(l => l.CurveElementType == CurveElementType.AreaSeparation).Select(l => l.GeometryCurve).ToList();

        // Edges matching an existing separation line to within 1e-6 ft are skipped, so shared
        // edges between neighbouring areas are not doubled.
        foreach (var k in c.Loop(o["outline"], level.ProjectElevation).Where(k => !there.Any(l => Same(l, k, 1e-6))))
            doc.Create.NewAreaBoundaryLine(plane, k, plan);

        // The boundary lines have to be regenerated before a new area can find them.
        doc.Regenerate();

        // The area is placed at the average of the outline's corners and edge midpoints.
        var points = c.Loop(o["outline"], 0).SelectMany(k => new[] { k.GetEndPoint(0), k.Evaluate(0.5, normalized: true) }).ToList();
        var area = doc.Create.NewArea(plan, new UV(points.Average(p => p.X), points.Average(p => p.Y)));

        Fill(area, o);

        return area;
    }

    private static AreaScheme Scheme(Document doc, string? name) =>
        Answers.Of<AreaScheme>(doc).FirstOrDefault(s => name is null || s.Name == name)
        ?? throw new KeyNotFoundException($"no area scheme {name}");

    // What goes with an element: an area takes its boundary lines that no other area of its
    // scheme on its level runs along; anything else goes as its group.
    private static ICollection<ElementId> Gone(Element e)
    {
        if (e is not Area area) return Group(e);

        var areas = new FilteredElementCollector(area.Document).OfClass(typeof(SpatialElement)).OfType<Area>()
            .Where(n => n.Id != area.Id && n.AreaScheme.Id == area.AreaScheme.Id && n.LevelId == area.LevelId);
        // Lines that bound any other area of the same scheme and level are kept.
        var shared = areas.SelectMany(Lines).ToHashSet();

        var gone = new List<ElementId>();
        gone.AddRange(Lines(area).Where(i => !shared.Contains(i)));
        gone.Add(area.Id);

        return gone;
    }

    /// <summary>
    /// A null from GetBoundarySegments counts as no segments. A line bounding several segments
    /// counts once, and only area separation lines qualify.
    /// </summary>
    private static IEnumerable<ElementId> Lines(Area a) => (a.GetBoundarySegments(new SpatialElementBoundaryOptions()) ?? new List<IList<BoundarySegment>>())
        .SelectMany(l => l).Select(s => s.ElementId).Distinct().Where(i => a.Document.GetElement(i) is CurveElement l && l.CurveElementType == CurveElementType.AreaSeparation);

    private static StructuralType Structural(FamilySymbol s) => s.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns ? StructuralType.Column
        : s.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFoundation ? StructuralType.Footing
        : StructuralType.NonStructural;

    // Whether the element is a ramp; one without a category is not.
    private static bool IsRamp(Element e) => e.Category?.BuiltInCategory == BuiltInCategory.OST_Ramps;

    // Revit's API cannot start a ramp, so one of the main model's ramps is copied and then
    // retyped, relevelled and redrawn to the print.
    private static Element MakeRamp(Ctx c, JsonObject o)
    {
        var type = c.Type(o).Id;

        // The main model's ramps, best first: one already drawn as printed, then a plain one,
        // then any other; of the printed type before the rest.
        var model = new FilteredElementCollector(c.Doc).OfCategory(BuiltInCategory.OST_Ramps).WhereElementIsNotElementType()
            .Where(r => r.DesignOption == null);

        // Keys 0, 1 and 2 rank drawn, plain, then any other ramp. In ThenBy, false sorts before
        // true, so ramps of the printed type come first within each rank.
        var r = model.OrderBy(r =>
            {
                var lines = RampLines(r);

                if (AsDrawn(c, o, lines)) return 0;
                return Simple(lines) ? 1 : 2;
            })
            .ThenBy(r => r.GetTypeId() != type)
            .FirstOrDefault()
            ?? throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", "the main model has no ramp to copy (one in a design option is not copied), and Revit's API cannot start one: draw one in Revit, or print this as a sloped floor (a floor type and as: floor)");

        // The copy sits at zero offset. Its ids include the copied sketch elements, so the first
        // one that is a ramp is taken.
        var copy = Autodesk.Revit.DB.ElementTransformUtils.CopyElement(c.Doc, r.Id, XYZ.Zero).Select(c.Doc.GetElement).First(IsRamp);

        // The copy is created in the view's phase, or failing that the last one, and is not demolished.
        var phase = (c.Doc.ActiveView?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() is { } p && p != ElementId.InvalidElementId) ? p : c.Doc.Phases[c.Doc.Phases.Size - 1].Id;
        copy.get_Parameter(BuiltInParameter.PHASE_CREATED).Set(phase);
        copy.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED).Set(ElementId.InvalidElementId);

        Reramp(c, o, copy);

        return copy;
    }

    // Sets a ramp's type, levels and offsets and redraws its sketch; false, with the ramp left
    // untouched, when the printed type is not a ramp type. The top level is changed only when one is printed.
    private static bool Reramp(Ctx c, JsonObject o, Element r)
    {
        // This check comes before any change, so a false result leaves the ramp as it was.
        if (c.Type(o).Category?.BuiltInCategory != BuiltInCategory.OST_Ramps) return false;

        Retype(c, o, r);

        r.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM).Set(c.LevelOf(o["level"]).Id);
        r.get_Parameter(BuiltInParameter.STAIRS_BASE_OFFSET).Set(c.Ft(o["offset"]).GetValueOrDefault());
        if (o["top_level"] is { } t)
            r.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM).Set(c.LevelOf(t).Id);
        r.get_Parameter(BuiltInParameter.STAIRS_TOP_OFFSET).Set(c.Ft(o["settings"]?["top_offset"]).GetValueOrDefault());
        // Redraw then reads the sketch heights after the new levels and offsets have taken effect.
        c.Doc.Regenerate();
        Redraw(c, o, r);

        return true;
    }

    // Redraws a ramp's sketch to the printed outline. A ramp already drawn as printed is left
    // alone unless a slope arrow may ask for it the other way round. Only a plain ramp - one
    // straight run between two risers - with as many sides as the outline can be redrawn: each
    // riser and boundary line moves onto the outline's side nearest to it, turned the way it ran
    // along the old run, and the run goes between the new risers' middles.
    private static void Redraw(Ctx c, JsonObject o, Element r)
    {
        var lines = RampLines(r);

        List<CurveElement> By(BuiltInCategory category) => lines.Where(l => l.Category?.BuiltInCategory == category).ToList();

        var runs = By(BuiltInCategory.OST_StairsSketchRunLines);
        var sides = By(BuiltInCategory.OST_StairsSketchBoundaryLines);
        var risers = By(BuiltInCategory.OST_StairsSketchRiserLines);
        // The outline is built at the sketch's own height, so the 3D comparisons in AsDrawn and
        // Nearest line up.
        var z = lines[0].GeometryCurve.GetEndPoint(0).Z;
        var loop = c.Loop(o["outline"], z).ToList();
        var outer = Outer(lines);
        var arrow = o["settings"]?["slope_arrow"] as JsonArray;
        var drawn = AsDrawn(c, o, lines);
        var plain = Simple(lines);

        // A drawn ramp with no arrow has nothing to change. A drawn ramp that is not plain cannot
        // have its direction checked, so it is left as is.
        if (drawn && (arrow is null || !plain)) return;
        if (lines.Any(l => l.GeometryCurve is not Line)) throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", "this ramp's sketch has curved lines, and Revit's API redraws a ramp's outline only line for line on straight ones: reshape it in Revit (its type, levels and offsets still print)");

        static XYZ Mid(Curve k) => (k.GetEndPoint(0) + k.GetEndPoint(1)) * 0.5;

        XYZ Middle(IEnumerable<Curve> ks) => ks.Select(Mid).Aggregate(XYZ.Zero, (sum, p) => sum + p) / ks.Count();

        if (!plain || loop.Count != outer.Count)
            throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"Revit's API redraws a ramp's outline line for line on one straight " +
                $"run, and this one has {outer.Count} sides in {runs.Count} run(s) and {risers.Count} risers: give it {outer.Count} corners, " +
                "or reshape it in Revit (its type, levels and offsets still print)");

        var end = runs[0].GeometryCurve.GetEndPoint(0);
        // Ties go to risers[0]. foot is the riser closer to the run's start point and head the
        // other, so the new run is drawn from the outline side chosen for foot to the one chosen
        // for head.
        var (foot, head) = risers[0].GeometryCurve.Distance(end) <= risers[1].GeometryCurve.Distance(end) ? (risers[0], risers[1]) : (risers[1], risers[0]);

        // The riser nearer the run's start is its foot; a ramp drawn as printed whose slope
        // arrow starts nearer its foot needs nothing.
        if (drawn && foot.GeometryCurve.Distance(c.Xy(arrow![0], z)) <= head.GeometryCurve.Distance(c.Xy(arrow![0], z))) return;

        var target = new Dictionary<CurveElement, Curve>();

        // One unit along each: a line's two ends are its own.
        static XYZ Way(Curve k) => (k.GetEndPoint(1) - k.GetEndPoint(0)).Normalize();

        // A direction's parts along an axis and across it.
        static (double, double) Frame(XYZ axis, XYZ v) => (v.DotProduct(axis), v.DotProduct(XYZ.BasisZ.CrossProduct(axis)));

        // The outline's side nearest to a point, among those that pass the test.
        Curve Nearest(XYZ at, Func<Curve, bool>? where) => loop.Where(k => where is null || where(k)).OrderBy(k => Mid(k).DistanceTo(at)).First();

        // The outline's offset from the ramp's, which moves each riser's middle when no slope arrow places them.
        var gap = Middle(loop) - Middle(outer.Select(l => l.GeometryCurve));

        // With a slope arrow, its first point picks the side for the foot and its second the side
        // for the head. Without one, each riser's middle is shifted by the gap between the two
        // outlines.
        target[foot] = Nearest(arrow is null ? Mid(foot.GeometryCurve) + gap : c.Xy(arrow[0], z), null);
        target[head] = Nearest(arrow is null ? Mid(head.GeometryCurve) + gap : c.Xy(arrow[1], z), null);

        var oldWay = Way(runs[0].GeometryCurve);
        var run = Line.CreateBound(Mid(target[foot]), Mid(target[head]));

        var before = Line.CreateBound(end, runs[0].GeometryCurve.GetEndPoint(1));

        // A boundary line keeps to its side of the run.
        foreach (var l in sides)
            target[l] = Nearest(Mid(l.GeometryCurve) + Mid(target[foot]) - Mid(foot.GeometryCurve),
                k => Math.Sign(before.Direction.CrossProduct(Mid(l.GeometryCurve) - end).Z) == Math.Sign(run.Direction.CrossProduct(Mid(k) - run.GetEndPoint(0)).Z));

        foreach (var l in target)
        {
            // Each line's direction is split into parts along and across its run, old run for the
            // old line and new run for the new side. A negative dot product means the new side
            // would turn the other way relative to the run, so it is reversed. For example, with
            // an old run along +X and a riser along +Y the parts are (0, 1); with a new run along
            // +Y and a side along -X they are also (0, 1), giving a product of 1, so the side is
            // kept as it is.
            var (t0, t1) = Frame(oldWay, Way(l.Key.GeometryCurve));
            var (d0, d1) = Frame(run.Direction, Way(l.Value));

            l.Key.SetGeometryCurve(t0 * d0 + t1 * d1 < 0 ? l.Value.CreateReversed() : l.Value, true);
        }

        runs[0].SetGeometryCurve(run, true);
    }

    // Whether the ramp's outline already has the printed outline's sides, each to within a millimetre.
    private static bool AsDrawn(Ctx c, JsonObject o, List<CurveElement> lines)
    {
        // An empty sketch is never counted as drawn.
        if (lines.Count == 0) return false;

        var loop = c.Loop(o["outline"], lines[0].GeometryCurve.GetEndPoint(0).Z).ToList();
        var outer = Outer(lines);

        // 1 / MmPerFt ft is 1 mm, since Revit's internal length unit is the foot.
        return outer.Count == loop.Count && outer.All(l => loop.Any(k => Same(k, l.GeometryCurve, 1d / MmPerFt)));
    }

    // A ramp of one run between two risers, all of straight lines.
    private static bool Simple(List<CurveElement> lines) =>
        lines.Count(l => l.Category?.BuiltInCategory == BuiltInCategory.OST_StairsSketchRunLines) == 1
        && lines.Count(l => l.Category?.BuiltInCategory == BuiltInCategory.OST_StairsSketchRiserLines) == 2
        && lines.All(l => l.GeometryCurve is Line);

    // The lines of the ramp's sketch, or none.
    private static List<CurveElement> RampLines(Element r) => r.GetDependentElements(new ElementClassFilter(typeof(Sketch))).Select(r.Document.GetElement)
        .OfType<Sketch>().Select(s => s.GetAllElements().Select(r.Document.GetElement).OfType<CurveElement>().ToList())
        .FirstOrDefault(l => l.Any(k => k.Category?.BuiltInCategory == BuiltInCategory.OST_StairsSketchRunLines)) ?? [];

    // The sketch's outline: its boundary lines and the risers that meet their ends.
    private static List<CurveElement> Outer(List<CurveElement> lines)
    {
        var sides = lines.Where(l => l.Category?.BuiltInCategory == BuiltInCategory.OST_StairsSketchBoundaryLines).ToList();
        var ends = sides.SelectMany(l => new[] { l.GeometryCurve.GetEndPoint(0), l.GeometryCurve.GetEndPoint(1) }).ToList();
        var outer = new List<CurveElement>();

        outer.AddRange(sides);
        // This tolerance is 4 mm, about 0.0131 ft. A riser joins the outline only if it passes
        // this close to an end of a boundary line.
        outer.AddRange(lines.Where(l => l.Category?.BuiltInCategory == BuiltInCategory.OST_StairsSketchRiserLines
            && ends.Any(e => l.GeometryCurve.Distance(e) <= 1d / MmPerFt * 4)));

        return outer;
    }
}
