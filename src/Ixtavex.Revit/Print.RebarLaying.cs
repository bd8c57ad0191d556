using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace Ixtavex.Revit;

using Nodes = System.Text.Json.Nodes;

/// <summary>Laying remembered reinforcement among bars Revit made too, what marks that tells one of its own, and choosing between
/// editing it in place and rebuilding it.</summary>
public static partial class Print
{
    /// <summary>A ramp's outer boundary chained into one path of points, or null when it has no boundary lines.</summary>
    internal static double[][] RampOutline(Element r)
    {
        // Greedy chaining: each step takes whichever remaining line has an end nearest the current
        // point, so lines may come in any order or direction.
        var open = Outer(RampLines(r)).Select(l => l.GeometryCurve).ToList();
        if (open.Count == 0)
            return null;
        var path = new List<XYZ>();
        path.Add(open[0].GetEndPoint(0));
                var at = open[0].GetEndPoint(1);
        open.RemoveAt(0);
        while (open.Count > 0)
        {
            var seg = open.OrderBy(k => Math.Min(k.GetEndPoint(0).DistanceTo(at), k.GetEndPoint(1).DistanceTo(at))).First();
                        open.Remove(seg);
            // When the segment's end 1 is nearer, it is walked backwards and its end 0 becomes the
            // next point.
            var flip = seg.GetEndPoint(1).DistanceTo(at) < seg.GetEndPoint(0).DistanceTo(at);
                                    path.Add(at);
            at = seg.GetEndPoint(flip ? 0 : 1);
        }
                return path.Select(Query.Point).ToArray();
    }

    static Dictionary<string, object> Ramped(Element r) => new()
    {
        ["offset"] = Query.Mm(r.get_Parameter(BuiltInParameter.STAIRS_BASE_OFFSET).AsDouble()),
        ["top_level"] = r.Document.GetElement(r.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM).AsElementId())?.Name,
        ["settings"] = new Dictionary<string, object> { ["top_offset"] = Query.Mm(r.get_Parameter(BuiltInParameter.STAIRS_TOP_OFFSET).AsDouble()) },
    };

    /// <summary>Lays a placing's bars in its host, laying them once more when the first try asks for it; the bars carry the
    /// placing's id as their mark and are tagged with it, and a placing with <c>settings.lap</c> is remembered for lapping.</summary>
    static Element MakeRebar(Ctx c, Nodes.JsonObject o)
    {
        var host = c.Host(o);
        var bar = Bar(c, o);
        // The first try passes false; only when it asks for another try is that bar deleted and
        // laid again with true, and only the second result is kept.
        var (rb, again) = LayBars(c, o, host, bar, false);
        if (again)
        {
            c.Doc.Delete(rb.Id);
            rb = LayBars(c, o, host, bar, true).Item1;
        }

        rb.ScheduleMark = o["id"].GetValue<string>();
        TagPlacing(rb, o);
        if (o["settings"]?["lap"] != null)
            c.Laps[o["id"].GetValue<string>()] = o;
        return rb;
    }

    /// <summary>The curves of a placing's bar inside its host's cover, at <c>settings.layer</c>, spanning <c>settings.zone</c>
    /// when given or else the host's solids; with the bars' plane normal, the length they spread over, the host's frame, and
    /// whether they stand in section (<c>links</c>, <c>ties</c>).</summary>
    static (List<Curve> Curves, XYZ Normal, double Length, Transform F, bool Sectional) Rule
        (Ctx c, Nodes.JsonObject o, bool mirrored = false)
    {
        var host = Part(c.Host(o), o);
        var face = Need(o, "face").GetValue<string>();
        var along = o["settings"]?["along"]?.GetValue<string>();
        var zone = (o["settings"]?["zone"] as Nodes.JsonArray)?.Select(n => c.At(new[] { (double)n[0], (double)n[1] })).ToList();
        var dir = zone == null ? null : zone[1] - zone[0];
        var row = face == "ties" && along == "width" ? "left" : face;
        var (f, lo, hi) = Frame(host, along == "across", row, dir);

        var diameter = Bar(c, o).BarModelDiameter;
        // Distance from the concrete face to a bar's centreline. For example, 40 mm cover and a 16
        // mm bar put the centreline 48 mm in.
        var k = Cover(c, o, c.Host(o)) + diameter / 2;
        var layer = o["settings"]?["layer"]?.GetValue<int>() ?? 1;
        // Each further layer sits one bar diameter deeper than the one before it, measured from
        // the bottom for bottom and links rows and from the top otherwise.
        var depth = row is "bottom" or "links" ? lo.Z + k + (layer - 1) * diameter : hi.Z - k - (layer - 1) * diameter;
        var sectional = face is "links" or "ties";
        var through = sectional ? (lo.Z + hi.Z) / 2 : depth;
        var polygon = zone?.Select(f.Inverse.OfPoint).Select(p => p.WithZ(through)).ToList();
        // A zone is widened by k here and narrowed by k again just below, so its own edges become
        // the outer bar lines.
        var (edgeLo, edgeHi) = polygon != null ? (polygon.Min(p => p.Y) - k, polygon.Max(p => p.Y) + k) : Span(host, f, new XYZ((lo.X + hi.X) / 2, 0, through), XYZ.BasisY, lo.Y, hi.Y);
        var inset = sectional ? c.Ft(o["settings"]?["inset"]) ?? 0 : 0;
        var (loY, hiY) = (edgeLo + k + inset, edgeHi - k - inset);
                // +1 when the bars lie in the lower half, so the normal and the end legs point
                // towards the host's middle.
                var up = depth < (lo.Z + hi.Z) / 2 ? 1 : -1;
        var normal = f.BasisZ * up * (mirrored ? -1 : 1);
        var barNormal = sectional ? f.BasisX : f.BasisX.CrossProduct(normal);
        var at = sectional ? (loY + hiY) / 2 + (c.Ft(o["settings"]?["at"]) ?? 0)
            : barNormal.DotProduct(f.BasisY) < 0 ? hiY : loY;
        // The start gets a short leg towards the middle. The end's zero pad gives a zero-length
        // segment, which the filter below drops.
        var pad = sectional ? Array.Empty<double>() : new[] { up * 0.04, 0.0 };
        var inPlane = polygon != null ? (polygon.Min(p => p.X) - k, polygon.Max(p => p.X) + k) : Span(host, f, new XYZ(0, at, through), XYZ.BasisX, lo.X, hi.X);
        var extend = o["settings"]?["extend"];
        var x = inPlane.Item1 + k - (c.Ft(extend?[0]) ?? 0);
        var x2 = inPlane.Item2 - k + (c.Ft(extend?[1]) ?? 0);
        // The span, the spread and the depth must each leave room once the cover is taken from
        // both sides.
        if (x2 <= x || hiY <= loY || hi.Z - lo.Z <= 2 * k)
            throw new Ixtavex.Core.JsonRpcDispatchException("REVIT.INVALID_INPUT", $"{o["host"]} has no room for these bars inside its cover (is its type a reference line, no concrete?)");
        var zLo = lo.Z + k;
        var zHi = hi.Z - k;
        var path = face == "links"
            ? new[] { new XYZ(x, loY, zLo), new XYZ(x, hiY, zLo), new XYZ(x, hiY, zHi), new XYZ(x, loY, zHi), new XYZ(x, loY, zLo) }
            : sectional ? new[] { new XYZ(x, at, zLo), new XYZ(x, at, zHi) }
            : new[] { new XYZ(x, at, depth + pad[0]), new XYZ(x, at, depth), new XYZ(x2, at, depth), new XYZ(x2, at, depth + pad[1]) };
        // Links without an inset follow the cut section's own outline instead of a plain
        // rectangle.
        return (face == "links" && inset == 0
            ? LinkLoop(host, f, (lo.X + hi.X) / 2, x, k)
            : path.Zip(path.Skip(1), (p, q) => (p, q)).Where(s => !s.p.IsAlmostEqualTo(s.q)).Select(s => Line.CreateBound(s.p, s.q) as Curve).ToList(),
            barNormal, sectional ? x2 - x : hiY - loY, f, sectional);
    }

    /// <summary>A link's loop: the host cut across at its middle, the largest edge loop of the cut face offset inside the cover
    /// and moved to where the bars go.</summary>
    static List<Curve> LinkLoop(Element host, Transform f, double mid, double x, double inset)
    {
        var cut = Plane.CreateByNormalAndOrigin(f.BasisX, f.OfPoint(new XYZ(mid, 0, 0)));
        var solid = host is FamilyInstance fi ? fi.GetOriginalGeometry(new Options()).GetTransformed(fi.GetTotalTransform()) : host.get_Geometry(new Options());
        var biggest = BooleanOperationsUtils.CutWithHalfSpace(
            ModelCheck.Solids(solid).Aggregate((a, b) => BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Union)), cut);
        var outside = biggest.Faces.OfType<PlanarFace>().First(p => p.FaceNormal.IsAlmostEqualTo(-f.BasisX));
        // The longest loop is taken as the outer boundary, so openings in the section are ignored.
        var loop = outside.GetEdgesAsCurveLoops().OrderByDescending(l => l.GetExactLength()).First();
        loop.Flip();
        var rebar = CurveLoop.CreateViaOffset(loop, -inset, f.BasisX);
        // The loop is built at the cut through mid and then slid along BasisX to the bar position
        // x.
        rebar.Transform(Transform.CreateTranslation(f.BasisX * (x - mid)));
        return rebar.ToList();
    }

    /// <summary>A host's bounds along one axis at a spot, traced by a line through its solids; the given span when the line
    /// meets none of them.</summary>
    static (double Lo, double Hi) Span(Element host, Transform f, XYZ at, XYZ axis, double lo, double hi)
    {
        // The probe reaches one foot past each end of the given span so it crosses the whole
        // solid, and the outermost hits are kept.
        var probe = Line.CreateBound(f.OfPoint(at + axis * (lo - 1)), f.OfPoint(at + axis * (hi + 1)));
        var hits = ModelCheck.Solids(host.get_Geometry(new Options()))
            .SelectMany(s => s.IntersectWithCurve(probe, new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside }).OfType<Curve>())
            .SelectMany(k => new[] { k.GetEndPoint(0), k.GetEndPoint(1) }).Select(p => f.Inverse.OfPoint(p).DotProduct(axis)).ToList();
        return hits.Count > 0 ? (hits.Min(), hits.Max()) : (lo, hi);
    }

    /// <summary>Checks a laid bar's ends that <c>settings.start</c> and <c>settings.end</c> leave free against its host's frame;
    /// false when both ends are set.</summary>
    static bool Away(Ctx c, Nodes.JsonObject o, Rebar rb)
    {
        // Only ends without an explicit start or end array are checked.
        var free = new[] { 0, 1 }.Where(e => o["settings"]?[e == 0 ? "start" : "end"] is not Nodes.JsonArray).ToList();
        if (free.Count == 0)
            return false;
        var (f, lo, _) = Frame(Part(c.Host(o), o), o["settings"]?["along"]?.GetValue<string>() == "across",
            o["settings"]?["face"]?.GetValue<string>(), null);
        // Regenerates so the centreline curves reflect the type and hook changes made before this
        // call.
        c.Doc.Regenerate();
        var k = rb.GetTransformedCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
        var bar = f.Inverse.OfPoint(k.OrderByDescending(x => x.Length).First().Evaluate(0.5, true)).WithZ(lo.Z);
        return free.Select(e => new XYZ(lo.X + (e == 0 ? 0.04 : 0.3), bar.Y + 0.15, lo.Z + 0.2)).Any(p => f.Inverse.OfPoint(p).IsAlmostEqualTo(bar));
    }

    /// <summary>The same point at another height.</summary>
    internal static XYZ WithZ(this XYZ p, double z) => new XYZ(p.X, p.Y, z);

    /// <summary>Lays one placing's bars in a document, with what is already known about it.</summary>
    public static Rebar LayBars(Document doc, Nodes.JsonObject o, Nodes.JsonObject known) =>
        (Rebar)MakeRebar(new Ctx(doc, known), o);

    /// <summary>The bar type a solid's reinforcement is built from (AI-JSON <c>type</c>), rejecting anything else.</summary>
    static RebarBarType Bar(Ctx c, Nodes.JsonObject o) =>
        c.Type(o) as RebarBarType ?? throw new KeyNotFoundException($"{o["type"]} is not a bar type");

    /// <summary>The rebar shape a placing names (AI-JSON <c>settings.shape</c>), or none.</summary>
    static RebarShape Shape(Ctx c, Nodes.JsonObject o) => o["settings"]?["shape"] is { } shape ? Named<RebarShape>(c, shape) : null;

    /// <summary>The hook type a placing names for one end (AI-JSON <c>settings.hooks</c>), or none.</summary>
    static RebarHookType Hook(Ctx c, Nodes.JsonObject o, int end) => Named<RebarHookType>(c, o["settings"]?["hooks"]?[end]);

    /// <summary>Edits a placing's old reinforcement in place when it still fits: a bar on the same host, alone in its group,
    /// unmarked or marked for this placing, lying in the same plane, shape, depth and ends; area reinforcement, path
    /// reinforcement along the same line and fabric on the same host take the new settings. False when it must be laid anew.</summary>
    static bool Relaid(Ctx c, Nodes.JsonObject o, Element old)
    {
                var host = c.Host(o);
        Cover(c, o, host);

        switch (old)
        {
            case Rebar rb when rb.GetHostId() == host.Id && Group(rb).Count == 1 && PlacingOf(rb) is var kept
                && (kept == null || kept == Placement(o)):
                if (rb.GetTypeId() != c.Type(o).Id) rb.ChangeTypeId(c.Type(o).Id);
                c.Doc.Regenerate();
                var rule = Rule(c, o);
                var accessor = rb.GetShapeDrivenAccessor();
                var laid = Points(rb.GetTransformedCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0), rule);
                var wanted = Points(rule.Curves, rule);
                // Uses the absolute value, so a flipped normal still counts. 0.999 allows about
                // 2.6° between the planes.
                if (Math.Abs(accessor.Normal.DotProduct(rule.Normal)) < 0.999)
                    return false;
                var shape = Shape(c, o);
                if (shape != null && rb.GetShapeId() != shape.Id)
                    return false;
                // Mean depths may differ by up to three quarters of a diameter, for example 12 mm
                // for a 16 mm bar.
                if (Math.Abs(laid.Average(p => p.Z) - wanted.Average(p => p.Z)) > 0.75 * Bar(c, o).BarModelDiameter)
                    return false;
                // Each extent must match to within 1 mm, converted to feet.
                if (Extents(laid, rule).Zip(Extents(wanted, rule), (a, b) => Math.Abs(a - b)).Any(d => d > 1 / MmPerFt))
                    return false;
                for (var i = 0; i < 2; i++)
                    rb.SetHookTypeId(i, Hook(c, o, i)?.Id ?? ElementId.InvalidElementId);
                if (!rule.Sectional && Away(c, o, rb))
                    return false;
                // Layout and tag are applied only after every check has passed.
                Layout(o, accessor, rule.Length);
                TagPlacing(rb, o);
                if (o["settings"]?["lap"] != null)
                    c.Laps[o["id"].GetValue<string>()] = o;
                return true;
            case AreaReinforcement ar when ar.GetHostId() == host.Id:
            {
                Layers(c, o, ar);
                return true;
            }
            case PathReinforcement pr when pr.GetHostId() == host.Id && Same(PathOf(pr), c.LineOf(o, PathOf(pr).GetEndPoint(0).Z), 1e-6):
                pr.get_Parameter(BuiltInParameter.REBAR_ELEM_BAR_TYPE).Set(c.Type(o).Id);
                // Spacing is given in millimetres; the parameter takes feet.
                pr.get_Parameter(BuiltInParameter.REBAR_ELEM_BAR_SPACING).Set(Need(o, "spacing").GetValue<double>() / MmPerFt);
                return true;
            case FabricArea fa when fa.HostId == host.Id:
                fa.FabricSheetTypeId = c.Type(o).Id;
                return true;
            default:
                                return false;
        }
    }

    /// <summary>
    /// Looked up first, so the schema is built only once per session.
    /// </summary>
    static Schema PlacingSchema() => Schema.Lookup(PlacingSchemaGuid) ?? NewPlacingSchema();

    static Schema NewPlacingSchema()
    {
        var builder = new SchemaBuilder(PlacingSchemaGuid);
        builder.SetSchemaName("IxtavexRebarPlacing");
        builder.AddSimpleField("placing", typeof(string));
        return builder.Finish();
    }

    /// <summary>Tags a bar with the placing it was laid for, so a relay can tell its own bars from ones it didn't make and read
    /// back what chose their placing.</summary>
    static void TagPlacing(Rebar rb, Nodes.JsonObject o)
    {
        var entity = new Entity(PlacingSchema());
        entity.Set("placing", Placement(o));
        rb.SetEntity(entity);
    }
}
