/*
 * Finds clashes between two filtered sets of model elements, which may come from linked models
 * placed by transforms, and reports either solid overlaps or near misses within a clearance. Run
 * builds both sets with BodySet and pairs them by sorting and sweeping their bounding boxes. It
 * then drops pairs joined through connectors and tests the remaining pairs' element geometry with
 * intersection filters. Pairs that do not overlap but lie within the clearance get a gap estimated
 * by bisection on grown, oriented boxes. Body lists, solids, frames and connector maps are cached
 * in dictionaries local to one Run call, and Row formats each finding in millimetres.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Ixtavex.Core;
using Body = Ixtavex.Revit.ModelCheck.Body;

namespace Ixtavex.Revit;

public static class Clash
{
    /// <summary>
    /// One millimetre in feet (1/304.8); it is the floor for box growth and the lower bound of the
    /// gap search.
    /// </summary>
    const double MinGap = 0.0032808398950131233;

    public static object Run(
        Document doc,
        List<(Document Doc, Transform T)> partners,
        Dictionary<ElementId, HashSet<ElementId>> connected,
        JsonObject parameters)
    {
        var sw = Stopwatch.StartNew();
        // Converts millimetres to Revit's internal feet, with a missing or negative value giving
        // 0; for example, 50 mm becomes about 0.164 ft.
        var clearance = Math.Max(0, (double?)parameters["clearanceMm"] ?? 0) / 304.8;
        var host = Transform.Identity;
        var bodies = new Dictionary<(Document Doc, Transform T), List<Body>>();
        var a = BodySet(parameters["a"]);
        var b = BodySet(parameters["b"]);
        // Sorting by minimum X lets the inner loop stop at the first candidate that starts beyond
        // i's maximum X plus the clearance, because every later candidate starts further right.
        var pairs = a.Select(x => (x, isA: true))
            .Concat(b.Select(x => (x, isA: false)))
            .OrderBy(p => p.x.Box.MinimumPoint.X).ToList();
        var found = new HashSet<(Body, Body)>();
        for (var i = 0; i < pairs.Count; i++)
            for (var j = i + 1; j < pairs.Count &&
                pairs[j].x.Box.MinimumPoint.X <= pairs[i].x.Box.MaximumPoint.X + clearance; j++)
            {
                // Orders the pair so that p is the set-a member and q the set-b member whenever
                // the two come from different sets.
                var (p, q) = pairs[i].isA ? (pairs[i].x, pairs[j].x) : (pairs[j].x, pairs[i].x);
                // p != q drops a body that sits in both sets from being paired with itself, and
                // the reversed-tuple check keeps a single entry when two bodies each belong to
                // both sets.
                if (pairs[i].isA != pairs[j].isA && p != q && Grow(p.Box, clearance).Intersects(q.Box, 0) &&
                    !found.Contains((q, p))) found.Add((p, q));
            }
        // Seeds the connection maps with the host's supplied map; Map fills in other documents
        // lazily.
        var maps = new Dictionary<Document, Dictionary<ElementId, HashSet<ElementId>>>
            { [doc] = connected };
        var shapes = new Dictionary<Body, List<Solid>>();
        var frames = new Dictionary<Body, (Transform T, Outline B)>();
        var result = new List<object>();
        foreach (var (p, q) in found.Where(pq => !Joined(pq.Item1, pq.Item2)))
        {
            // p's solids are in its own document's coordinates, so relative moves them by p.T and
            // then by q.T inverse, letting the filter run inside q's model.
            var inPlace = shapes.TryGetValue(p, out var ps) ? ps : shapes[p] = ModelCheck.Solids(p.E.get_Geometry(new Options())).ToList();
            var relative = inPlace.Select(s => SolidUtils.CreateTransformed(s, q.T.Inverse.Multiply(p.T))).ToList();
            // The filter pass is only a quick test; Overlap with q's solids computes the box that
            // is reported.
            var (hit, box) = relative.Any(s => Passes(q, new ElementIntersectsSolidFilter(s)))
                ? ModelCheck.Overlap(shapes.TryGetValue(q, out var qs) ? qs : shapes[q] = ModelCheck.Solids(q.E.get_Geometry(new Options())).ToList(), relative, q.T)
                : (false, null);
            if (hit)
                result.Add(Row(p, q, box, null));
            else if (clearance > 0 && Apart(p, q, clearance))
            {
                // Bisection halves [low, high] on each step and keeps high at a distance Apart
                // still accepts. Six steps shrink the interval 64-fold: a 50 mm clearance searched
                // from 1 mm ends within about 0.77 mm.
                var low = Math.Min(MinGap, clearance);
                double high = clearance;
                for (var k = 0; k < 6; k++)
                    if (Apart(p, q, (low + high) / 2)) high = (low + high) / 2; else low = (low + high) / 2;
                result.Add(Row(p, q, null, high));
            }
        }
        // durationSeconds is rounded to a tenth of a second.
        return new
        {
            host = doc.Title, bodiesA = a.Count, bodiesB = b.Count,
            clearanceMm = clearance * 304.8,
            collisions = result,
            durationSeconds = Math.Round(sw.Elapsed.TotalSeconds, 1)
        };

        // The collector is scoped to x's single element, in x's own document.
        static bool Passes(Body x, ElementFilter filter) =>
            new FilteredElementCollector(x.E.Document, new[] { x.E.Id }).WherePasses(filter).Any();

        // True if the solid (host coordinates) intersects x's element
        static bool Hits(Solid inHost, Body x) =>
            Passes(x, new ElementIntersectsSolidFilter(SolidUtils.CreateTransformed(inHost, x.T.Inverse)));

        // Builds one side from its JSON spec; a missing spec yields every body of the host model.
        List<Body> BodySet(JsonNode? set)
        {
            var categories = strings("categories");
            var systems = strings("systems");
            var link = set? ["link"]?.GetValue<string>();
            var level = set? ["level"]?.GetValue<string>();
            var ids = set? ["ids"]?.AsArray().Select(n => n!.GetValue<long>()).ToHashSet();
            // Without a link name the host is used with the identity transform; otherwise every
            // partner whose title contains the name, ignoring case, is used.
            var fromModels = link is null
                ? [(doc, host)]
                : partners.Where(p => Like(p.Doc.Title, link)).ToList();
            if (fromModels.Count == 0)
                throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"No link or open model named like '{link}'.");

            // Body lists are cached per model and transform, so both sides and repeated links
            // build each list once.
            return fromModels.SelectMany(m => bodies.TryGetValue(m, out var cached) ? cached : bodies[m] = ModelCheck.Bodies(m.Doc, m.T).ToList())
                .Where(b =>
                {
                    // A category matches on its exact name or its built-in enum name, ignoring
                    // case, whereas systems below match by substring.
                    if (categories.Length != 0 && !categories.Any(c =>
                        string.Equals(b.E.Category.Name, c, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(b.E.Category.BuiltInCategory.ToString(), c, StringComparison.OrdinalIgnoreCase)))
                        return false;
                    if (systems.Length != 0 && !systems.Any(s =>
                        Like(b.E.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString(), s) ||
                        Like(b.E.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)?.AsString(), s)))
                        return false;
                    if (level is not null)
                    {
                        var model = b.E.Document;
                        // Elements without a level fall back to the reference level parameter; an
                        // element whose level name cannot be resolved is excluded.
                        var id = b.E.LevelId != ElementId.InvalidElementId
                            ? b.E.LevelId
                            : b.E.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId();
                        if (!string.Equals(model.GetElement(id ?? ElementId.InvalidElementId)?.Name, level, StringComparison.OrdinalIgnoreCase)) return false;
                    }
                    return ids is null || ids.Contains(ModelCheck.Id(b.E.Id));
                }).ToList();

            string[] strings(string key) =>
                set?[key]?.AsArray().Select(n => n!.GetValue<string>()).ToArray() ?? [];
        }

        // Bodies joined through connectors are not reported against each other
        bool Joined(Body p, Body q)
        {
            // Across documents, a pair is checked only when one side is in the host, using the
            // host map, so bodies from two different links are never treated as joined.
            if (!p.E.Document.Equals(q.E.Document))
                return p.E.Document.Equals(doc)
                    ? ModelCheck.Related(doc, connected, p.E, q)
                    : q.E.Document.Equals(doc) && ModelCheck.Related(doc, connected, q.E, p);
            // Within one document the transforms must match, so bodies from two placements of the
            // same link are not joined.
            return p.T.AlmostEqual(q.T) && ModelCheck.Related(p.E.Document, Map(p.E.Document), p.E, q);
        }

        // Connector graph of a non-host document, built once from its non-type elements that have
        // connectors.
        Dictionary<ElementId, HashSet<ElementId>> Map(Document d) =>
            maps.TryGetValue(d, out var map) ? map : maps[d] = ModelCheck.Connected(
                new FilteredElementCollector(d).WhereElementIsNotElementType().Where(e => ModelCheck.Connectors(e).Any()));

        List<Solid> Shape(Body x) =>
            shapes.TryGetValue(x, out var set) ? set : shapes[x] = ModelCheck.Solids(x.E.get_Geometry(new Options())).ToList();

        (Transform T, Outline B) Frame(Body x) =>
            frames.TryGetValue(x, out var frame) ? frame : frames[x] = Framed(x, Shape(x));

        // True when each body's frame box, grown by t, intersects the other element; the test runs
        // in both directions.
        bool Apart(Body p, Body q, double t) =>
            Hits(Grown(Frame(p), t), q) &&
            Hits(Grown(Frame(q), t), p);
    }

    /// <summary>
    /// Enlarges an axis-aligned box by t on every side.
    /// </summary>
    static Outline Grow(Outline o, double t) => new(
        o.MinimumPoint - new XYZ(t, t, t), o.MaximumPoint + new XYZ(t, t, t));

    // Box of the solids in a frame turned to the element's horizontal location line
    static (Transform T, Outline B) Framed(Body x, List<Solid> solids)
    {
        var t = Transform.CreateTranslation(XYZ.Zero);
        // Only a straight, non-vertical location line rotates the frame; otherwise t stays the
        // identity. BasisY is horizontal and perpendicular to the line, and BasisZ completes a
        // right-handed frame.
        if (x.E.Location is LocationCurve c && c.Curve is Line line &&
            !line.Direction.CrossProduct(XYZ.BasisZ).IsZeroLength())
        {
            t.BasisX = line.Direction;
            t.BasisY = XYZ.BasisZ.CrossProduct(line.Direction).Normalize();
            t.BasisZ = t.BasisX.CrossProduct(t.BasisY);
        }
        Outline? box = null;
        foreach (var s in solids)
        {
            // Solids are moved into the frame so that the union of their boxes fits the element
            // tightly along its run.
            var o = SolidUtils.CreateTransformed(s, t.Inverse).GetBoundingBox();
            var bounds = ModelCheck.Box(o, o.Transform);
            if (box is null) box = bounds;
            else { box.AddPoint(bounds.MinimumPoint); box.AddPoint(bounds.MaximumPoint); }
        }
        // With no solids, the body's own box and the identity frame are used; otherwise the frame
        // is composed with the body's placement to give host coordinates.
        return box is null ? (Transform.Identity, x.Box) : (x.T.Multiply(t), box);
    }

    // The frame's box, grown by at least a millimetre, as a solid
    static Solid Grown((Transform T, Outline B) x, double t)
    {
        var o = Grow(x.B, Math.Max(t, MinGap));
        var (min, max) = (o.MinimumPoint, o.MaximumPoint);
        // A rectangle at the bottom of the box is extruded up by the box height and then placed by
        // the frame transform.
        XYZ[] c = [min, new(max.X, min.Y, min.Z), new(max.X, max.Y, min.Z), new(min.X, max.Y, min.Z)];
        var loop = CurveLoop.Create(c.Select((p, i) => (Curve)Line.CreateBound(p, c[(i + 1) % 4])).ToList());
        var box = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, max.Z - min.Z);
        return SolidUtils.CreateTransformed(box, x.T);
    }

    /// <summary>
    /// Case-insensitive substring test; null text yields false because a lifted comparison with
    /// null is false.
    /// </summary>
    internal static bool Like(string? text, string part) =>
        text?.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    static object Row(Body a, Body b, Outline? overlap, double? gap)
    {
        static object Of(Body x) => new
        {
            id = ModelCheck.Id(x.E.Id), category = x.E.Category?.Name,
            family = Query.Type(x.E)?.FamilyName, model = x.File
        };
        // Without an overlap box, the intersection of both bounding boxes is used; for separated
        // bodies it is inverted, but its midpoint still lies between them.
        var (low, high) = overlap is not null
            ? (overlap.MinimumPoint, overlap.MaximumPoint)
            : (new XYZ(Math.Max(a.Box.MinimumPoint.X, b.Box.MinimumPoint.X), Math.Max(a.Box.MinimumPoint.Y, b.Box.MinimumPoint.Y), Math.Max(a.Box.MinimumPoint.Z, b.Box.MinimumPoint.Z)),
               new XYZ(Math.Min(a.Box.MaximumPoint.X, b.Box.MaximumPoint.X), Math.Min(a.Box.MaximumPoint.Y, b.Box.MaximumPoint.Y), Math.Min(a.Box.MaximumPoint.Z, b.Box.MaximumPoint.Z)));
        var w = high - low;
        // Overlap is given in whole millimetres per axis, and the gap in millimetres to one
        // decimal.
        return new
        {
            a = Of(a), b = Of(b), at = ModelCheck.Point((low + high) / 2),
            overlapMm = overlap is not null ? new[] { w.X, w.Y, w.Z }.Select(v => Math.Round(v * 304.8)).ToArray() : null,
            gapMm = gap is { } g ? (double?)Math.Round(g * 304.8, 1) : null
        };
    }
}
