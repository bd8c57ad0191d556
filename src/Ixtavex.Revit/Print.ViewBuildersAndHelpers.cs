/*
 * Small helpers and per-kind builders for Revit views, sheet placements and annotations, each
 * taking a context c and a JSON entry o. New methods create an element from the entry, Same
 * methods decide whether an existing element already matches it, and Update or Move methods apply
 * the entry to an existing one. The remaining members are one-line accessors and predicates over
 * curves, solids, edges, MEP connectors and curtain grid lines.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace Ixtavex.Revit;

public static partial class Print
{
    private static XYZ Start(Curve k) => k.GetEndPoint(0);

    /// <summary>
    /// Keeps only the first two coordinates of each point, so [1, 2, 3] becomes [1, 2].
    /// </summary>
    private static IEnumerable<IEnumerable<double>> Flat(double[][] w) => w.Select(p => p.Take(2));

    /// <summary>
    /// A null parameter gives false rather than throwing.
    /// </summary>
    private static bool Writable(Parameter p) => p != null && !p.IsReadOnly;

    /// <summary>
    /// Only elements outside every design option have a null DesignOption, so anything in an option
    /// is excluded.
    /// </summary>
    private static bool InMainModel(Element r) => r.DesignOption == null;

    /// <summary>
    /// An element with no category is never a stair sketch line of any kind.
    /// </summary>
    private static bool IsBoundaryLine(CurveElement l)
        => l.Category is { } a && a.BuiltInCategory == BuiltInCategory.OST_StairsSketchBoundaryLines;

    private static bool IsRiserLine(CurveElement l)
        => l.Category is { } a && a.BuiltInCategory == BuiltInCategory.OST_StairsSketchRiserLines;

    private static bool IsRunLine(CurveElement l)
        => l.Category is { } a && a.BuiltInCategory == BuiltInCategory.OST_StairsSketchRunLines;

    private static double Y(XYZ p) => p.Y;

    private static double X(XYZ p) => p.X;

    private static double Z(XYZ p) => p.Z;

    private static (XYZ, XYZ) Pair(XYZ p, XYZ q) => (p, q);

    /// <summary>
    /// A pair whose two points coincide within Revit's tolerance is treated as not distinct.
    /// </summary>
    private static bool Distinct((XYZ, XYZ) s) => !s.Item1.IsAlmostEqualTo(s.Item2);

    private static Solid Union(Solid a, Solid b)
        => BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Union);

    private static double LengthOf(CurveLoop l) => l.GetExactLength();

    private static IEnumerable<Curve> Segments(SolidCurveIntersection r)
        => Enumerable.Range(0, r.SegmentCount).Select(r.GetCurveSegment);

    private static IEnumerable<XYZ> Ends(Curve k) => [k.GetEndPoint(0), k.GetEndPoint(1)];

    private static double Gap(double a, double b) => Math.Abs(a - b);

    /// <summary>Farther apart than one millimetre, in feet.</summary>
    private static bool Apart(double x) => x > 0.0032808398950131233;

    /// <summary>
    /// GetValue&lt;string&gt; throws when the node is not a JSON string.
    /// </summary>
    private static string TextOf(JsonNode n) => n.GetValue<string>()!;

    /// <summary>
    /// Null and deleted elements both give false.
    /// </summary>
    private static bool Alive(Element? e) => e?.IsValidObject ?? false;

    private static bool Given(string? h) => h != null;

    /// <summary>
    /// Keeps only the first two numbers Query.Point yields for the point.
    /// </summary>
    private static IEnumerable<double> PlanOf(XYZ q) => Query.Point(q).Take(2);

    private static (double, double) KeyOf(IGrouping<(double, double), XYZ> g) => g.Key;

    private static XYZ FirstOf(IGrouping<(double, double), XYZ> g) => g.First();

    private static IEnumerable<Curve> CurvesOf(CurveArray l) => l.Cast<Curve>();

    private static XYZ Position(SlabShapeVertex v) => v.Position;

    private static XYZ ValueOf(KeyValuePair<(double, double), XYZ> p) => p.Value;

    private static IEnumerable<Edge> EdgesOf((Element, List<Edge>) h) => h.Item2;

    private static IEnumerable<Edge> EdgesOf(Solid s) => s.Edges.Cast<Edge>();

    /// <summary>
    /// Requires a reference and a bounded curve; unbounded curves have no end points.
    /// </summary>
    private static bool Usable(Edge e) => e.Reference != null && e.AsCurve().IsBound;

    private static long IdOf(Element h) => Query.Id(h.Id);

    private static bool HasEdges((Element, List<Edge>) x) => x.Item2.Count > 0;

    /// <summary>
    /// Without a "type" key the invalid id is passed, which creates a sheet with no title block.
    /// </summary>
    private static Element NewSheet(Ctx c, JsonObject o)
        => ViewSheet.Create(c.Doc, o["type"] != null ? c.Type(o).Id : ElementId.InvalidElementId);

    /// <summary>
    /// The view family type comes from Family, and the level from the entry's "level".
    /// </summary>
    private static Element NewFloorPlan(Ctx c, JsonObject o)
        => ViewPlan.Create(c.Doc, Family(c, ViewFamily.FloorPlan), c.LevelOf(o["level"]).Id);

    private static Element NewCeilingPlan(Ctx c, JsonObject o)
        => ViewPlan.Create(c.Doc, Family(c, ViewFamily.CeilingPlan), c.LevelOf(o["level"]).Id);

    /// <summary>Revit allows one area plan per level and scheme, so an existing one
    /// is taken over unless another entry already holds it.</summary>
    private static Element NewAreaPlan(Ctx c, JsonObject o)
    {
        // A match needs the same scheme and level, and templates are never taken.
        var have = Answers.Of<ViewPlan>(c.Doc).FirstOrDefault(v =>
            v != null && v.ViewType == ViewType.AreaPlan && !v.IsTemplate
            && v.AreaScheme.Id == Scheme(c.Doc, o["scheme"]?.GetValue<string>()).Id
            && v.GenLevel?.Id == c.LevelOf(o["level"]).Id);
        // No unclaimed or claimed plan matches, so a new one is made for that scheme and level.
        if (have == null)
            return ViewPlan.CreateAreaPlan(c.Doc, Scheme(c.Doc, o["scheme"]?.GetValue<string>()).Id, c.LevelOf(o["level"]).Id);
        // An existing plan is reused only while no other entry is linked to it.
        if (!c.Linked(have))
            return have;
        throw new InvalidOperationException(have.Name + ", this level's area plan of that scheme, is another entry's; point at that one");
    }

    /// <summary>
    /// Matches when OnLevel holds and the plan's scheme is the named one; e must be a ViewPlan.
    /// </summary>
    private static bool SameAreaPlan(Ctx c, JsonObject o, Element e)
        => OnLevel(c, o, e) && ((ViewPlan)e).AreaScheme.Id == Scheme(c.Doc, o["scheme"]?.GetValue<string>()).Id;

    private static void MoveAndDress(Ctx c, JsonObject o, Element e)
    {
        // The section is moved before Dress runs on the element.
        MoveSection(c, o, (View)e);
        Dress(c, o, e);
    }

    /// <summary>
    /// Perspective(o) alone decides which kind of 3D view is created.
    /// </summary>
    private static Element New3d(Ctx c, JsonObject o)
        => Perspective(o)
            ? View3D.CreatePerspective(c.Doc, Family(c, ViewFamily.ThreeDimensional))
            : View3D.CreateIsometric(c.Doc, Family(c, ViewFamily.ThreeDimensional));

    /// <summary>
    /// An existing 3D view matches when its projection equals the requested one, or when Revit
    /// reports it can toggle between perspective and isometric.
    /// </summary>
    private static bool Same3d(Ctx c, JsonObject o, Element e)
        => ((View3D)e).IsPerspective == Perspective(o) || ((View3D)e).CanToggleBetweenPerspectiveAndIsometric();

    private static Element NewCallout(Ctx c, JsonObject o)
    {
        // The crop gives two opposite corners, each placed at z 0.
        var crop = o["crop"] ?? throw new KeyNotFoundException("a callout needs crop [[x, y], [x, y]]");
        // The callout takes the parent view's own type id.
        return ViewSection.CreateCallout(c.Doc, In(c, o, "parent").Id, In(c, o, "parent").GetTypeId(), c.Xy(crop[0], 0d), c.Xy(crop[1], 0d));
    }

    private static bool SameCallout(Ctx c, JsonObject o, Element e)
        => ((View)e).GetCalloutParentId() == In(c, o, "parent").Id;

    private static Element NewDrafting(Ctx c, JsonObject o)
        => ViewDrafting.Create(c.Doc, Family(c, ViewFamily.Drafting));

    /// <summary>
    /// Duplicate with ViewDuplicateOption.Duplicate copies the view without its detailing; drafting
    /// and detail content are only kept by the WithDetailing option.
    /// </summary>
    private static Element NewLegend(Ctx c, JsonObject o)
    {
        var doc = c.Doc;
        // Only the first legend that is not a template is copied, so the copy starts with that
        // legend's content.
        var copy = new FilteredElementCollector(c.Doc).OfClass(typeof(View)).Cast<View>()
            .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate)
            ?.Duplicate(ViewDuplicateOption.Duplicate)
            ?? throw new KeyNotFoundException("this model has no legend to copy, and Revit's API cannot start one");
        // Duplicate returns an id, so the view is looked up.
        return doc.GetElement(copy);
    }

    /// <summary>
    /// The category name is parsed to BuiltInCategory, and its numeric value becomes the schedule's
    /// category id.
    /// </summary>
    private static Element NewSchedule(Ctx c, JsonObject o)
        => ViewSchedule.CreateSchedule(c.Doc, new ElementId(Parse<BuiltInCategory>(o["category"])));

    /// <summary>
    /// Compares the schedule's category id as a long with the parsed category's numeric value.
    /// </summary>
    private static bool SameSchedule(Ctx c, JsonObject o, Element e)
        => Query.Id(((ViewSchedule)e).Definition.CategoryId) == (long)Parse<BuiltInCategory>(o["category"]);

    /// <summary>
    /// Schedules become schedule sheet instances, panel schedules go through PlacePanelSchedule,
    /// and every other view becomes a viewport at "at".
    /// </summary>
    private static Element PlaceOnSheet(Ctx c, JsonObject o)
    {
        var view = Find(c, o, "view");
        return view switch
        {
            ViewSchedule s => ScheduleSheetInstance.Create(c.Doc, Find(c, o, "sheet").Id, s.Id, c.Xy(o["at"], 0d)),
            PanelScheduleView p => PlacePanelSchedule(c, o, p),
            _ => Viewport.Create(c.Doc, Find(c, o, "sheet").Id, view.Id, c.Xy(o["at"], 0d)),
        };
    }

    private static void MoveOnSheet(Ctx c, JsonObject o, Element e)
    {
        switch (e)
        {
            case Viewport v:
                v.SetBoxCenter(c.Xy(o["at"], 0d));
                return;
            case PanelScheduleSheetInstance p:
                p.Origin = c.Xy(o["at"], 0d);
                return;
        }
        ((ScheduleSheetInstance)e).Point = c.Xy(o["at"], 0d);
    }

    /// <summary>
    /// A placement matches only on the named sheet and only when it shows the named view.
    /// </summary>
    private static bool SameOnSheet(Ctx c, JsonObject o, Element e)
    {
        if (e.OwnerViewId != Find(c, o, "sheet").Id)
            return false;
        var shown = e switch
        {
            Viewport v => v.ViewId,
            PanelScheduleSheetInstance p => p.ScheduleId,
            _ => ((ScheduleSheetInstance)e).ScheduleId,
        };
        return shown == Find(c, o, "view").Id;
    }

    private static Element NewRevision(Ctx c, JsonObject o) => Revision.Create(c.Doc);

    private static void UpdateRevision(Ctx c, JsonObject o, Element e)
    {
        var revision = (Revision)e;
        // Description and date change only when given, so a missing key keeps the current value.
        if (o["description"]?.GetValue<string>() is { } description)
            revision.Description = description;
        if (o["date"]?.GetValue<string>() is { } date)
            revision.RevisionDate = date;
    }

    /// <summary>
    /// A missing "diameter" counts as false, so only non-diameter dimensions match such an entry.
    /// </summary>
    private static bool SameDimension(Ctx c, JsonObject o, Element e)
        => SameRefs(c, o, e)
            && (((Dimension)e).DimensionShape == DimensionShape.Diameter) == (o["diameter"]?.GetValue<bool>() ?? false);

    /// <summary>
    /// The type is always passed through Retype, but the spot is moved only when "at" is given.
    /// </summary>
    private static void UpdateSpot(Ctx c, JsonObject o, Element e)
    {
        Retype(c, o, e);
        if (o["at"] != null)
            Spots.MoveTo((SpotDimension)e, c.Xy(o["at"], 0d));
    }

    /// <summary>
    /// Matches when in the same view and any of the spot's references points at the "on" element.
    /// </summary>
    private static bool SameSpot(Ctx c, JsonObject o, Element e)
        => SameView(c, o, e)
            && ((SpotDimension)e).References.Cast<Reference>().Any(r => r.ElementId == Find(c, o, "on").Id);

    /// <summary>
    /// A missing "text" gives an empty note, and a missing "type" uses the document's default text
    /// note type.
    /// </summary>
    private static Element NewText(Ctx c, JsonObject o)
        => TextNote.Create(c.Doc, In(c, o, "view").Id, c.Xy(o["at"], 0d), o["text"]?.GetValue<string>() ?? "",
            o["type"] != null ? c.Type(o).Id : c.Doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType));

    private static void UpdateText(Ctx c, JsonObject o, Element e)
    {
        var note = (TextNote)e;
        // The position is always rewritten, so an update needs "at" just as creation does.
        note.Coord = c.Xy(o["at"], 0d);
        // Unlike revisions, a missing "text" here clears the note.
        note.Text = o["text"]?.GetValue<string>() ?? "";
        Retype(c, o, note);
    }

    private static Element NewDetailLine(Ctx c, JsonObject o)
        => c.Doc.Create.NewDetailCurve(In(c, o, "view"), c.LineOf(o, 0d));

    private static void UpdateDetailLine(Ctx c, JsonObject o, Element e)
    {
        var line = (DetailCurve)e;
        ((LocationCurve)line.Location).Curve = c.LineOf(o, 0d);
        // The style must be one this line allows, matched by exact name; no match throws
        // KeyNotFoundException.
        var style = o["style"]?.GetValue<string>();
        if (style != null)
            line.LineStyle = line.GetLineStyleIds().Select(c.Doc.GetElement).FirstOrDefault(s => s.Name == style)
                ?? throw new KeyNotFoundException("no line style " + style + " in this model");
    }

    private static Element NewFilledRegion(Ctx c, JsonObject o)
    {
        // Without "type", the document's default filled region type is used.
        var type = o["type"] != null ? c.Type(o).Id : c.Doc.GetDefaultElementTypeId(ElementTypeGroup.FilledRegionType);
        var view = In(c, o, "view").Id;
        // The outline becomes the region's only loop.
        return FilledRegion.Create(c.Doc, type, view, new List<CurveLoop> { c.Loop(o["outline"], 0d) });
    }

    private static void UpdateFilledRegion(Ctx c, JsonObject o, Element e)
    {
        Retype(c, o, e);
        Shift(c, o, e);
    }

    /// <summary>
    /// Placing a family symbol in a view makes it a view-specific instance.
    /// </summary>
    private static Element NewDetailItem(Ctx c, JsonObject o)
        => c.Doc.Create.NewFamilyInstance(c.Xy(o["at"], 0d), c.Symbol(o), In(c, o, "view"));

    private static void UpdateDetailItem(Ctx c, JsonObject o, Element e)
    {
        ((LocationPoint)e.Location).Point = c.Xy(o["at"], 0d);
        Retype(c, o, e);
    }

    private static Element NewCloud(Ctx c, JsonObject o)
        => RevisionCloud.Create(c.Doc, In(c, o, "view"), Find(c, o, "revision").Id, c.Loop(o["outline"], 0d).ToList());

    private static void UpdateCloud(Ctx c, JsonObject o, Element e)
    {
        ((RevisionCloud)e).RevisionId = Find(c, o, "revision").Id;
        Shift(c, o, e);
    }

    /// <summary>
    /// True when e is not one of this grid's panels.
    /// </summary>
    private static bool NotPanelOf(CurtainGrid grid, Element e) => !grid.GetPanelIds().Contains(e.Id);

    /// <summary>A grid line no wanted position lies within a foot of.</summary>
    private static bool Unwanted(List<double> want, (CurtainGridLine, double) l)
        => !want.Any(m => Math.Abs(m - l.Item2) < 1d);

    /// <summary>A wanted position no grid line lies within a foot of.</summary>
    private static bool Missing(List<(CurtainGridLine, double)> lines, double m)
        => !lines.Any(l => Math.Abs(m - l.Item2) < 1d);

    private static XYZ AlongAt(Curve k, double along, double z)
    {
        // Turns a distance along the curve into a normalized parameter: 5 along a 20-foot curve
        // gives 0.25. The height is then replaced by z.
        var p = k.Evaluate(along / k.Length, true);
        return new XYZ(p.X, p.Y, z);
    }

    /// <summary>
    /// True when the line's position is below what On gives for the segment's midpoint, with d == 0
    /// choosing On's mode.
    /// </summary>
    private static bool Before(Wall w, Curve seg, int d, (CurtainGridLine, double) l)
        => l.Item2 < On(w, seg.Evaluate(0.5, true), d == 0);

    /// <summary>
    /// Matches segments by their midpoints within Revit's tolerance.
    /// </summary>
    private static bool SameMiddle(Curve seg, Curve m) => m.Evaluate(0.5, true).IsAlmostEqualTo(seg.Evaluate(0.5, true));

    /// <summary>
    /// i must lie in the half-open range from n[d]'s first to its last entry, while x may also
    /// equal n[1-d]'s last. Example: n[d] = [2, 5] and n[1-d] = [1, 4] accept i from 2 to 4 and x
    /// from 1 to 4.
    /// </summary>
    private static bool Covers(List<List<int>> n, int d, int i, int x)
        => n[d][0] <= i && i < n[d].Last() && n[1 - d][0] <= x && !(x > n[1 - d].Last());

    /// <summary>
    /// Picks the connector of made nearest to back; with no connectors, First throws.
    /// </summary>
    private static Connector Facing(FamilyInstance made, Connector back)
        => Route.Ends(made).OrderBy(k => k.Origin.DistanceTo(back.Origin)).First();

    /// <summary>
    /// A connector already joined never counts as open, however close it is.
    /// </summary>
    private static bool OpenAt(Connector k, XYZ end) => !k.IsConnected && k.Origin.DistanceTo(end) < Near;

    /// <summary>
    /// A tee here has exactly three connectors from Route.Ends and its location within Near of the
    /// point.
    /// </summary>
    private static bool TeeAt(FamilyInstance f, XYZ at)
        => Route.Ends(f).Count() == 3 && ((LocationPoint)f.Location).Point.DistanceTo(at) < Near;

    /// <summary>
    /// True when the curve passes within Near of the point.
    /// </summary>
    private static bool Passes(MEPCurve m, XYZ at) => ((LocationCurve)m.Location).Curve.Distance(at) < Near;
}
