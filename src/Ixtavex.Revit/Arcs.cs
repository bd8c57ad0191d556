using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Ixtavex.Revit;

/// <summary>Paths as points in mm and back: the start, then each curve's end, with {mid:[…]} before the end of an arc.</summary>
public static class Arcs
{
    /// <summary>A closed path leaves out its last point, which is its first.</summary>
    public static JsonArray Points(IEnumerable<Curve> curves, bool closed)
    {
        var list = curves.ToList();
        var points = new JsonArray();
        if (list.Count == 0) return points;
        points.Add(Point(list[0].GetEndPoint(0)));
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] is Arc) points.Add(new JsonObject { ["mid"] = Point(list[i].Evaluate(0.5, true)) });
            if (!closed || i < list.Count - 1) points.Add(Point(list[i].GetEndPoint(1)));
        }
        return points;
    }

    /// <summary>
    /// The curves through the points, in plan at height z (feet): a line between two points, an arc
    /// where a {mid} stands between them; a closed path goes back to its first point.
    /// </summary>
    public static List<Curve> Chain(JsonArray points, double z, bool closed = false)
    {
        var nodes = points.ToList();
        if (closed && nodes.Count > 0) nodes.Add(nodes[0]);
        var curves = new List<Curve>();
        XYZ? from = null, mid = null;
        foreach (var n in nodes)
        {
            if (n is JsonObject o) { mid = At(o["mid"]!.AsArray(), z); continue; }
            var p = At(n!.AsArray(), z);
            // A point repeated (a closed path that names its start again) adds nothing.
            if (from is not null && !p.IsAlmostEqualTo(from))
                curves.Add(mid is null ? Line.CreateBound(from, p) : Arc.Create(from, p, mid));
            from = p;
            mid = null;
        }
        return curves;
    }

    static JsonArray Point(XYZ p) => new(Query.Point(p).Select(v => (JsonNode?)v).ToArray());

    static XYZ At(JsonArray a, double z) => new(a[0]!.GetValue<double>() / 304.8, a[1]!.GetValue<double>() / 304.8, z);
}
