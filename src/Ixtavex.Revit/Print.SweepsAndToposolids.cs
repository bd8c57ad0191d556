using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// <summary>Writes a model from JSON: places elements and sets their parameters.</summary>
public static partial class Print
{
    static void Assign(Element e, string name, JsonNode value)
    {
        if (e.LookupParameter(name) is not { IsReadOnly: false } p)
            throw new KeyNotFoundException($"no settable parameter {name}");
        var v = value.AsValue();
        // A text value naming a type of the same parameter settles to that type, so a
        // single family or a hosting null reads as one.
        if (v.TryGetValue<string>(out var s) && p.StorageType == StorageType.ElementId)
        {
            // An empty parameter gives no current element, and then a type of that name in any
            // class or category qualifies.
            var of = e.Document.GetElement(p.AsElementId());
            var types = new FilteredElementCollector(e.Document).WhereElementIsElementType()
                .Where(t => t.Name == s &&
                    (of is null || (t.GetType() == of.GetType() && t.Category?.Id == of.Category?.Id))).ToList();
            // No match and several matches both throw rather than one being picked.
            if (types.Count != 1) throw new KeyNotFoundException($"{types.Count} types named {s} for {name}");
            p.Set(types[0].Id);
            return;
        }
        if (s is not null)
        {
            if (p.StorageType == StorageType.String) p.Set(s);
            else p.SetValueString(s);   // Revit's own parser: "2'6\"", "2ft", "0.5" all read
            return;
        }
        // A JSON true reaching an instance Boolean declared as a metric Integer
        // throws "Invalid data type" from the managed wrapper; 1 and 0 carry the
        // same value past that switch without being coerced.
        if (v.TryGetValue<bool>(out var b)) { p.Set(b ? 1 : 0); return; }
        // The cast drops the fraction, so 2.9 sets 2.
        if (p.StorageType == StorageType.Integer) { p.Set((int)v.GetValue<double>()); return; }
        // For example, 600 for a length sets 600 / MmPerFt feet. A spec that is not measurable, or
        // has no millimetre unit, takes the number as it is.
        var spec = p.Definition.GetDataType();
        // A spec in metric units still reports in feet; the file means millimetres
        // for any length.
        p.Set(UnitUtils.IsMeasurableSpec(spec) && UnitUtils.IsValidUnit(spec, UnitTypeId.Millimeters)
            ? v.GetValue<double>() / MmPerFt : v.GetValue<double>());
    }

    /// <summary>Fascias, gutters and roof, ceiling, slab and foundation edges all sit on
    /// the perimeter of something that already exists; each is one call on the element,
    /// once the references naming that perimeter are in a ReferenceArray.</summary>
    static Element MakeSweep(Ctx c, JsonObject o)
    {
        var curves = new ReferenceArray();
        foreach (var e in Wanted(c, o)) curves.Append(e.Reference);
        return c.Type(o) switch
        {
            SlabEdgeType t => c.Doc.Create.NewSlabEdge(t, curves),
            FasciaType t => c.Doc.Create.NewFascia(t, curves),
            GutterType t => c.Doc.Create.NewGutter(t, curves),
            _ => throw new KeyNotFoundException($"{o["type"]} is no slab edge, fascia or gutter type"),
        };
    }

    /// <summary>A profile swept along one wall; the API takes one, so a list of
    /// further walls in hosts is refused.</summary>
    static Element MakeWallSweep(Ctx c, JsonObject o)
    {
        // An absent or empty hosts list passes.
        if (o["settings"]?["hosts"]?.AsArray() is { Count: > 0 })
            throw new JsonRpcDispatchException("REVIT.INVALID_INPUT",
                "Revit's API builds a wall sweep or reveal on one wall only; draw one across several in Revit");
        return WallSweep.Create((Wall)c.Host(o), c.Type(o).Id, Info(c, o));
    }

    /// <summary>
    /// Any side other than "interior" is exterior, any from other than "top" measures from the
    /// base, and a missing distance or offset is 0.
    /// </summary>
    static WallSweepInfo Info(Ctx c, JsonObject o) => new(
        Builder(o) == "wall_reveal" ? WallSweepType.Reveal : WallSweepType.Sweep, c.Flag(o, "vertical"))
    {
        WallSide = o["settings"]?["side"]?.GetValue<string>() == "interior"
            ? WallSide.Interior : WallSide.Exterior,
        DistanceMeasuredFrom = o["settings"]?["from"]?.GetValue<string>() == "top"
            ? DistanceMeasuredFrom.Top : DistanceMeasuredFrom.Base,
        Distance = c.Ft(o["settings"]?["distance"]) ?? 0,
        WallOffset = c.Ft(o["settings"]?["wall_offset"]) ?? 0,
    };

    /// <summary>A toposolid from a profile given on a level's horizontal; settings points
    /// are lists of three numbers, x, y and extra height above that level.</summary>
    static Element MakeToposolid(Ctx c, JsonObject o)
    {
        var level = c.LevelOf(o["level"]);
        var loops = new List<CurveLoop> { c.Loop(o["outline"], level.ProjectElevation) };
        // With a host, the outline becomes a subdivision of that toposolid and no points are
        // shaped.
        if (o["host"] is not null)
            return (c.Host(o) as Toposolid ?? throw new KeyNotFoundException($"{o["host"]} is no toposolid"))
                .CreateSubDivision(c.Doc, c.Type(o).Id, loops);
        var t = Toposolid.Create(c.Doc, loops, c.Type(o).Id, level.Id);
        // A new toposolid exists one Document at a time; the points wait on a regenerate.
        c.Doc.Regenerate();
        Shape(t, Points(c, o, level));
        return t;
    }

    /// <summary>The boundary's points: each a horizontal, then its extra height above
    /// that level.</summary>
    static List<XYZ> Points(Ctx c, JsonObject o, Level level)
        => (o["settings"]?["points"]?.AsArray() ?? new JsonArray()).Select(p =>
            c.Xy(p, level.ProjectElevation + c.Ft(p[2])!.Value)).ToList();

    /// <summary>Brings a toposolid's relief to the given points: every corner is an
    /// editable point, and only the listed ones raised.</summary>
    static void Shape(Toposolid t, List<XYZ> points)
    {
        var editor = t.GetSlabShapeEditor();
        if (!editor.IsEnabled) editor.Enable();
        // Every listed point must be a point of the shape; where the outline re-sketch
        // above already made one at that place, that one is moved.
        var want = points.GroupBy(Key)
            .ToDictionary(g => g.Key, g => g.First());
        var have = editor.SlabShapeVertices.Cast<SlabShapeVertex>().ToList();
        // Corner vertices always stay; every other vertex not at a listed place is deleted.
        foreach (var v in have.Where(v => v.VertexType != SlabShapeVertexType.Corner &&
            !want.ContainsKey(Key(v.Position))))
            editor.DeletePoint(v);
        // A boundary corner is the shape's too: only listed places that are neither a
        // corner of the sketch nor a vertex yet are added as points before the listed
        // ones are raised.
        var there = ((Sketch)t.Document.GetElement(t.SketchId)).Profile.Cast<CurveArray>().SelectMany(l => l.Cast<Curve>())
            .Select(k => k.GetEndPoint(0)).Concat(
            have.Select(v => v.Position)).Select(Key).ToHashSet();
        // Places that are already a sketch corner, or a vertex read before the deletions, are not
        // added again. AddPoints is skipped when none are left.
        var add = want.Where(p => !there.Contains(p.Key)).Select(p => p.Value).ToList();
        if (add is { Count: > 0 }) editor.AddPoints(add);
        // The API takes absolute elevation for an edit point and height above
        // the reference level back out of SlabShapeVertex; the offset between
        // the two is only stable once a point has been added, so the read and
        // the write go through the same one rather than guessing it first.
        t.Document.Regenerate();
        // The target heights are absolute, but the vertex is written relative to the level
        // elevation plus the toposolid's height above level. For example, a level at 10 ft, a
        // height of 0.5 ft and a wanted Z of 12 ft write 1.5.
        var offset = LevelZ(t) +
            (t.get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0);
        foreach (var v in editor.SlabShapeVertices.Cast<SlabShapeVertex>())
        {
            // Vertices that are not listed, or already lie within the tolerance of their target,
            // are left as they are.
            if (want.TryGetValue(Key(v.Position), out var p) &&
                Math.Abs(p.Z - v.Position.Z) > 0.0016404199475065617)
                editor.ModifySubElement(v, p.Z - offset);
        }
    }

    /// <summary>Reworks an element in place where it can, so it keeps its profile and
    /// its place on the hosts it goes on; false where it has to be built again.</summary>
    static bool Reswept(Ctx c, JsonObject o, Element old)
    {
        switch (old)
        {
        // The sweep is kept only when the wanted host is among its current hosts. Segments
        // matching within 1e-6 stay, and the others are added or removed.
        case HostedSweep s when On(s) is var on && on.Any(h => h.Item1.Id == c.Host(o).Id):
            Retype(c, o, s);
            var wanted = Wanted(c, o);
            var now = on.SelectMany(h => h.Item2).ToList();
            foreach (var r in wanted.Where(w => !now.Any(n => Same(n.AsCurve(), w.AsCurve(), 1e-6))))
                s.AddSegment(r.Reference);
            foreach (var n in now.Where(n => !wanted.Any(w => Same(n.AsCurve(), w.AsCurve(), 1e-6))))
                s.RemoveSegment(n.Reference);
            return true;

        // The built sweep keeps wherever it was drawn to sit, offset and all, when the
        // same wall still gets it; the API only takes place in once, at Create.
        case WallSweep w when w.GetHostIds().Contains(c.Host(o).Id):
            // A change of side, direction or measuring end is not applied in place; break returns
            // false so the sweep is built again.
            var want = Info(c, o);
            var has = w.GetWallSweepInfo();
            if (want.WallSide != has.WallSide || want.IsVertical != has.IsVertical ||
                want.DistanceMeasuredFrom != has.DistanceMeasuredFrom)
                break;
            // The place is measured along the wall: a wall that is not straight has
            // nothing to measure along, so the sweep is built again.
            if (((Wall)c.Host(o)).Location is not LocationCurve { Curve: Line wall }) break;
            Retype(c, o, w);
            // A vertical sweep moves along the wall's line. A horizontal one moves up, or down
            // when measured from the top, so going from distance 3 to 4 measured from the top
            // moves it 1 ft down.
            var along = has.IsVertical ? wall.Direction
                : has.DistanceMeasuredFrom == DistanceMeasuredFrom.Top ? -XYZ.BasisZ : XYZ.BasisZ;
            // A change in distance below 1e-9 skips the move.
            if (Math.Abs(want.Distance - has.Distance) > 1e-9)
                ElementTransformUtils.MoveElement(c.Doc, w.Id, along * (want.Distance - has.Distance));
            w.get_Parameter(BuiltInParameter.WALL_SWEEP_WALL_OFFSET_PARAM)?.Set(want.WallOffset);
            return true;

        // A toposolid whose sketch was already redrawn in place keeps, unless a rebuild
        // is asked or its host changed; its relief is then reshaped point by point.
        case Toposolid t when c.Resketched.Contains(t.Id) &&
                o["rebuild"]?.GetValue<bool>() != true &&
                t.HostTopoId == (o["host"] is null ? ElementId.InvalidElementId : c.Host(o).Id):
            Retype(c, o, t);
            if (o["host"] is null) Shape(t, Points(c, o, c.LevelOf(o["level"])));
            return true;
        }
        // Any other element, and any case left by break, returns false.
        return false;
    }

    /// <summary>The edges a sweep follows: settings edges lists each as a pair of points
    /// at height above the lowest level, matched to an edge of the host or of any
    /// element listed in hosts.</summary>
    static List<Edge> Wanted(Ctx c, JsonObject o)
    {
        var hosts = (o["settings"]?["hosts"]?.AsArray() ?? new JsonArray())
            .Select(h => c.Find(h!.GetValue<string>())).Prepend(c.Host(o)).ToList();
        // Heights in settings edges count from the lowest host level. With hosts on levels at 10
        // and 20 ft, a height of 1.5 puts the point at 11.5.
        var z = hosts.Min(LevelZ);
        var edges = hosts.SelectMany(EdgesOf).ToList();
        // Without settings edges there is nothing to match, so this throws.
        var pairs = o["settings"]?["edges"]?.AsArray()
            ?? throw new KeyNotFoundException($"{o["id"]} needs settings edges");
        return pairs.Select(n =>
        {
            var from = c.Xy(n![0], z + c.Ft(n[0]![2])!.Value);
            var to = c.Xy(n[1], z + c.Ft(n[1]![2])!.Value);
            // The first edge whose two ends together lie within the tolerance wins. The main
            // host's edges come first, so it wins any tie.
            return edges.FirstOrDefault(e => Off(e.AsCurve(), from, to) < 0.03280839895013123)
                ?? throw new KeyNotFoundException(
                    $"{o["host"]} has no edge from {n[0]!.ToJsonString()} to {n[1]!.ToJsonString()}");
        }).ToList();
    }

    /// <summary>How far a curve's ends lie from a pair of points, in either direction.</summary>
    static double Off(Curve k, XYZ a, XYZ b) => Math.Min(
        k.GetEndPoint(0).DistanceTo(a) + k.GetEndPoint(1).DistanceTo(b),
        k.GetEndPoint(0).DistanceTo(b) + k.GetEndPoint(1).DistanceTo(a));

    /// <summary>The elevation of the level an element stands on; a sweep without a
    /// level of its own takes its first host's, anything else zero.</summary>
    static double LevelZ(Element host)
    {
        if (host.Document.GetElement(host.LevelId) is Level level) return level.ProjectElevation;
        // A sweep with no level takes its first host's, and this repeats when that host is itself
        // a sweep.
        if (host is HostedSweep s && On(s) is { Count: > 0 } on) return LevelZ(on[0].Item1);
        return 0;
    }

    /// <summary>The bounded edges of an element's solids that can be referenced.</summary>
    static IEnumerable<Edge> EdgesOf(Element host)
        => host.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>()
            .SelectMany(s => s.Edges.Cast<Edge>())
            .Where(e => e.Reference is not null && e.AsCurve().IsBound);
}
