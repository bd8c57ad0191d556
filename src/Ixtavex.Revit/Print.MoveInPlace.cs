using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Ixtavex.Core;
using System.Text.Json;
using System.Text.Json.Nodes;
using FlexDuct = Autodesk.Revit.DB.Mechanical.FlexDuct;
using FlexPipe = Autodesk.Revit.DB.Plumbing.FlexPipe;

namespace Ixtavex.Revit;

public static partial class Print
{
    // connected pieces along each end of head, each at most once, stopping at joins, at pieces
    // given to other heads and at open ends
    private static List<Element> Chain(Ctx c, Element head)
    {
        var joins = c.Joins().ToList();
        bool Joined(XYZ p) => joins.Any(j => j.IsNear(p));
        var given = c.Given?.Where(r => r.Key != head.UniqueId)
            .SelectMany(r => r.Value!.AsArray().Select(n => n!.GetValue<string>()))
            .ToHashSet() ?? [];
        var own = new List<Element> { head };
        foreach (var start in Route.Ends(head).ToList())
        {
            var k = start;
            while (true)
            {
                var them = Partner(k);
                // The loop stops at a piece already in the chain, so a closed loop of connections
                // cannot cycle forever.
                if (them == null || !own.All(x => x.Id != them.Owner.Id) || Joined(them.Origin) || given.Contains(them.Owner.UniqueId)) break;
                var o = them.Owner;
                var ends = Route.Ends(o).Where(e => e.Id != them.Id).ToList();
                var fitting = o is FamilyInstance f && f.MEPModel is MechanicalFitting;
                var same = o.GetType() == head.GetType() && !c.Linked(o);
                // A same-type curve is walked through its first other end. A fitting with one
                // other end continues there; with several, it continues through the end whose
                // shape differs from the arriving one. Any other piece ends the walk.
                var next = same ? ends.FirstOrDefault() : fitting ? (ends.Count == 1 ? ends[0] : ends.FirstOrDefault(e => e.Shape != them.Shape)) : null;
                // A fitting whose point or only onward end sits on a join is kept, but the walk
                // stops there, so the chain never crosses into a join.
                var rejoin = fitting && ends.Count == 1 && (o.Location is LocationPoint on && Joined(on.Point) || Joined(ends[0].Origin));
                // A fitting with no other ends is still taken as the last piece of the chain.
                if (next != null || fitting && ends.Count == 0) own.Add(o);
                if (next == null || rejoin) break;
                k = next;
            }
        }
        return own;
    }

    // positional change on the model the factory produced, rolled back unless it lands
    private static bool MoveInPlace(Ctx c, JsonObject o, Element old)
    {
        using var t = new SubTransaction(c.Doc);
        t.Start();
        try
        {
            // Only Revit API failures are logged; any other exception leaves this method without a
            // rollback here.
            if (Builder(o) == "run" ? MoveRun(c, o, old) : MoveFamily(c, o, old))
            {
                t.Commit();
                return true;
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException x)
        {
            PluginLog.Info($"in place {o["id"]}: {x.Message}");
        }
        t.RollBack();
        return false;
    }

    private static bool MoveFamily(Ctx c, JsonObject o, Element old)
    {
        if (old is not FamilyInstance f || f.Location is not LocationPoint fl) return false;
        var at = c.Xy(o["at"], c.LevelOf(o["level"]).ProjectElevation + (c.Ft(o["offset"]) ?? 0));
        // a hosted component is not moved in place; it holds only when type and position already match
        if (o["host"] != null) return f.GetTypeId() == c.Type(o).Id && fl.Point.DistanceTo(at) < Near;
        var origin = fl.Point;
        // The rotation is turned into the difference from the current angle, so a piece that
        // already matches is not turned.
        var turn = (o["settings"]?["rotation_deg"]?.GetValue<double>() ?? 0) * Math.PI / 180 - fl.Rotation;
        if (f.GetTypeId() != c.Type(o).Id) f.ChangeTypeId(c.Symbol(o).Id);
        ElementTransformUtils.MoveElement(c.Doc, f.Id, at - origin);
        // an accessory connected into a run keeps the run's orientation
        var inline = f.Category.BuiltInCategory is BuiltInCategory.OST_PipeAccessory or BuiltInCategory.OST_DuctAccessory
            && Route.Ends(f).Any(k => k.IsConnected);
        if (Math.Abs(turn) > 1e-9 && !inline)
            ElementTransformUtils.RotateElement(c.Doc, f.Id,
                Line.CreateBound(at, at + XYZ.BasisZ), turn);
        // The location is read only after regeneration, so the check sees the moved position.
        c.Doc.Regenerate();
        return ((LocationPoint)f.Location).Point.DistanceTo(at) < Near;
    }

    // Moves the bends onto the inner path points and slides the free ends of the first and last
    // leg onto the path's ends. A run with a branch fitting, a flex piece, or legs that do not
    // match the path falls back.
    private static bool MoveRun(Ctx c, JsonObject o, Element old)
    {
        var doc = c.Doc;
        var level = c.LevelOf(o["level"]);
        var path = o["path"]!.AsArray().Select(p => c.Xy(p, level.ProjectElevation + c.Ft(p[2])!.Value)).ToList();
        var type = c.Type(o) as MEPCurveType;
        var own = Parts(c, o["id"]!.GetValue<string>(), old);
        if (old is not MEPCurve first
            || first is FlexPipe or FlexDuct
            || type == null
            || own.OfType<FamilyInstance>().Any(f => Route.Ends(f).Count() > 2))
            return false;
        var legs = new List<MEPCurve> { first };
        var bends = new List<FamilyInstance>();
        while (true)
        {
            var (bend, leg) = Route.Ends(legs[^1]).Select(k => Partner(k))
                .Where(k => k != null).Select(k => k!.Owner)
                .OfType<FamilyInstance>().Where(f => bends.All(b => b.Id != f.Id) && own.Any(e => e.Id == f.Id))
                .Select(f => (f, Route.Ends(f).Select(k => Partner(k))
                    .Where(k => k != null).Select(k => k!.Owner).OfType<MEPCurve>()
                    .FirstOrDefault(m => legs.All(l => l.Id != m.Id) && own.Any(e => e.Id == m.Id))))
                .FirstOrDefault(x => x.Item2 is not null);
            if (bend == null || leg == null) break;
            bends.Add(bend); legs.Add(leg);
        }
        // The run must be a simple chain with one leg per path segment and no other curves among
        // its pieces.
        if (legs.Count != path.Count - 1
            || own.OfType<MEPCurve>().Count() != legs.Count
            || legs.Select((m, i) => Reach(m, path[i], path[i + 1])).Any(d => d < 1 - 1e-4)) return false;
        // Cable trays and conduits carry no system type, so only pipes and ducts are retyped.
        var system = type is CableTrayType or ConduitType ? null : Route.SystemType(doc, type, o["system"]?.GetValue<string>(), first);
        foreach (var m in legs)
            if (system != null && m.MEPSystem?.GetTypeId() != system)
                switch (m)
                {
                    case Pipe p: p.SetSystemType(system); break;
                    case Duct d: d.SetSystemType(system); break;
                }
        var cur = bends.Select(b => ((LocationPoint)b.Location).Point)
            .Prepend(Pick(Axis(legs[0]), false)).Append(Pick(Axis(legs[^1]), true)).ToList();
        var by = path[0] - cur[0];
        // A whole-run offset is applied only when neither end is pinned and every current point is
        // off its path point by the same vector. For example, points (0,0) and (10,0) against a
        // path (5,0) and (15,0) give one shift of (5,0).
        if (o["from"] == null && o["to"] == null && by.GetLength() > Near && path.Zip(cur, (a, b) => a - b).All(d => d.IsAlmostEqualTo(by)))
            ElementTransformUtils.MoveElements(doc, own.Select(e => e.Id).ToList(), by);
        // The free-end positions are read here, before the bends move, because moving a bend drags
        // the leg ends attached to it.
        var slide = new List<(MEPCurve m, bool far, XYZ to, bool end)>
        {
            (legs[0], false, path[0], o["from"] == null),
            (legs[^1], true, path[^1], o["to"] == null),
        }.Select(x => (x.m, far: Pick(Axis(x.m), x.far), x.to, x.end)).ToList();
        for (var i = 0; i < bends.Count; i++)
            ElementTransformUtils.MoveElement(doc, bends[i].Id, path[i + 1] - ((LocationPoint)bends[i].Location).Point);
        doc.Regenerate();
        foreach (var (m, far, to, _) in slide.Where(x => x.end))
        {
            // The leg end nearest the recorded free end is replaced, whichever way the leg now
            // runs.
            var l = Axis(m);
            ((LocationCurve)m.Location).Curve = l.GetEndPoint(0).DistanceTo(far) < l.GetEndPoint(1).DistanceTo(far)
                ? Line.CreateBound(to, l.GetEndPoint(1)) : Line.CreateBound(l.GetEndPoint(0), to);
        }
        doc.Regenerate();
        // Each leg must end on its two path points: every leg is drawn along the path, so it starts
        // on the earlier point and ends on the later one.
        return legs.Select((m, i) => (Axis(m), i)).All(m => m.Item1.GetEndPoint(0).IsNear(path[m.i])
            && m.Item1.GetEndPoint(1).IsNear(path[m.i + 1]));
    }

    // named runs by their written system, before the walk; the factory only writes the graph
    private static void Named(UIApplication ui, Ctx c)
    {
        var runs = c.Runs.Where(o => o["system"] is not null)
            .Select(o => ((c.Get(o["id"]!.GetValue<string>()) as MEPCurve)?.MEPSystem, o["system"]?.GetValue<string>()))
            .Where(x => x.Item1 is not null).GroupBy(x => x.Item1!.Id).Select(g => g.First()).ToList();
        // Returning early avoids opening an empty transaction.
        if (runs.Count == 0) return;
        new ScriptContext { UIApp = ui }.Transact("Ixtavex system names",
            () => runs.ForEach(x => Route.SystemElement(x.Item1)!.Name = x.Item2!));
    }

    // end of the axis: the far end, else the start
    private static XYZ Pick(Line l, bool far) => far ? l.GetEndPoint(1) : l.GetEndPoint(0);

    // the head's given and recorded pieces, then its connected chain, each once
    private static List<Element> Parts(Ctx c, string id, Element head)
    {
        var given = c.Given?[head.UniqueId] as JsonArray;
        var pieces = (given?.Select(n => n!.GetValue<string>()) ?? Enumerable.Empty<string>())
            .Concat(c.Pieces.TryGetValue(id, out var ids) ? ids : [])
            .Select(c.Doc.GetElement).OfType<Element>();
        return pieces.Concat(Chain(c, head)).GroupBy(x => x.Id).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Logical references are ignored; only a physical connection on another element counts as the
    /// partner.
    /// </summary>
    private static Connector? Partner(Connector k)
        => k.AllRefs.Cast<Connector>().FirstOrDefault(r => (r.ConnectorType & ConnectorType.Physical) != 0 && r.Owner.Id != k.Owner.Id);

    /// <summary>The same point to within <see cref="Near"/> (5 mm).</summary>
    internal static bool IsNear(this XYZ p, XYZ q) => p.DistanceTo(q) < Near;

    /// <summary>How well a leg runs along a to b: 1 along it either way, 0 across it.</summary>
    private static double Reach(MEPCurve m, XYZ a, XYZ b) => Math.Abs(Axis(m).Direction.DotProduct((b - a).Normalize()));

    private static JsonRpcDispatchException Bad(string message)
        => new("REVIT.INVALID_INPUT", message);
}
