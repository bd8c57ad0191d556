using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Ixtavex.Revit;

public static partial class Print
{
    /// <summary>An element's physical ends, as <see cref="Route.Ends"/> gives them.</summary>
    internal static IEnumerable<Connector> Ends(this Element e) => Route.Ends(e);
    /// <summary>The end of a run piece nearest a point.</summary>
    internal static Connector EndOf(this MEPCurve c, XYZ near) => Route.EndOf(c, near);
    static void Merge(Ctx c, Connector a, Connector b)
    {
        var far = !c.Linked(b.Owner) ? b : a;
        // The segment whose owner is not linked (or a's, when b's is) is deleted, and the other
        // segment is stretched over it.
        var (e, f, g) = !c.Linked(b.Owner) ? (a, (MEPCurve)a.Owner, (MEPCurve)far.Owner) : (b, (MEPCurve)b.Owner, (MEPCurve)far.Owner);
        // The deleted segment's far end is the end away from the shared joint. Its position and
        // partner are read before the delete invalidates it.
        var h = g.Ends().OrderBy(k => k.Origin.DistanceTo(far.Origin)).Last();
        var (i, j) = (h.Origin, Partner(h));
        if (j != null) h.DisconnectFrom(j);
        c.Doc.Delete(g.Id);
        var d = ((LocationCurve)f.Location).Curve;
        ((LocationCurve)f.Location).Curve = d.GetEndPoint(0).IsAlmostEqualTo(e.Origin)
            ? Line.CreateBound(i, d.GetEndPoint(1))
            : Line.CreateBound(d.GetEndPoint(0), i);
        j?.ConnectTo(f.EndOf(i));
    }

    static List<Element> Whole(Ctx c, List<Element> parts)
    {
        var ids = parts.Select(p => p.Id).ToHashSet();
        // Merge may delete t itself, so the loop stops once t is invalid. Otherwise it keeps
        // absorbing neighbours in the set until no adjoining segment is left.
        foreach (var t in parts.OfType<MEPCurve>()) while (t.IsValidObject)
        {
            var n = t.Ends().Select(Partner).OfType<Connector>()
                .FirstOrDefault(k => k.Owner is MEPCurve && ids.Contains(k.Owner.Id));
            if (n == null) break;
            Merge(c, t.EndOf(n.Origin), n);
        }
        return parts.Where(p => p.IsValidObject).ToList();
    }

    static List<(Element, XYZ, XYZ)> Remove(Ctx c, Element e)
    {
        var chain = e is MEPCurve
            && c.Given?[e.UniqueId] is JsonArray own
            ? [e, .. own.Select(n => c.Doc.GetElement(n.GetValue<string>())).OfType<Element>().Where(x => x.Id != e.Id)]
            : e is MEPCurve ? Chain(c, e) : [e];

        // This also takes in tees next to the run whose other side is another fitting with more
        // than two ends.
        if (e is MEPCurve) chain.AddRange(chain.SelectMany(Route.Ends).Select(Partner).OfType<Connector>()
            .Select(k => k.Owner).OfType<FamilyInstance>()
            .Where(f => f.MEPModel is MechanicalFitting m && m.PartType == PartType.Tee
                && chain.All(x => x.Id != f.Id)
                && f.Ends().Select(Partner).Any(k => k?.Owner is FamilyInstance j
                    && chain.All(x => x.Id != j.Id)
                    && j.Ends().Count() > 2))
            .ToList());

        // Branch owners and positions are captured now, because the fittings are gone after the
        // delete.
        var branches = chain.OfType<FamilyInstance>()
            .Where(f => e is MEPCurve && f.MEPModel is MechanicalFitting && f.Ends().Count() > 2)
            .SelectMany(f => f.Ends().Select(Partner).OfType<Connector>()
                .Where(k => chain.All(x => x.Id != k.Owner.Id))
                .Select(k => (k.Owner, k.Origin, ((LocationPoint)f.Location).Point)))
            .ToList();

        var doomed = chain.SelectMany(Route.Ends).Select(Partner).OfType<Connector>()
            .Select(k => k.Owner).OfType<FamilyInstance>()
            .Where(f => f.MEPModel is MechanicalFitting && f.Ends().Count() > 2
                && chain.All(x => x.Id != f.Id))
            .ToList();

        var deferred = chain.OfType<FamilyInstance>()
            .Where(f => f != null && f.Location is LocationPoint && f.MEPModel is MechanicalFitting m && m.PartType == PartType.BreaksInto)
            .SelectMany(f => f.Ends().Select(Partner).OfType<Connector>()
                .Where(k => k.Owner is MEPCurve && chain.All(x => x.Id != k.Owner.Id)
                    && (c.Given?.Any(r => r.Value.AsArray().Any(n => n.GetValue<string>() == k.Owner.UniqueId)) ?? false))
                .Select(k => ((MEPCurve)k.Owner, k.Origin, ((LocationPoint)f.Location).Point)))
            .ToList();

        // Regenerate before refitting so the surviving fittings see the deleted connections.
        c.Doc.Delete(e is MEPCurve ? chain.Select(x => x.Id).ToList() : Gone(e));
        c.Doc.Regenerate();

        foreach (var f in doomed) Refit(c, f, null);
        // Recorded segments that met a BreaksInto fitting are stretched to that fitting's point,
        // closing the gap it leaves.
        foreach (var (p, q, s) in deferred)
        {
            var t = ((LocationCurve)p.Location).Curve;
            ((LocationCurve)p.Location).Curve = t.GetEndPoint(0).IsAlmostEqualTo(q)
                ? Line.CreateBound(s, t.GetEndPoint(1))
                : Line.CreateBound(t.GetEndPoint(0), s);
        }
        return branches;
    }

    static void Reteed(Ctx c, string id, List<(Element, XYZ, XYZ)> branches)
    {
        var own = c.Own(id);
        foreach (var (q, end, at) in branches.Where(b => b.Item1.IsValidObject))
        {
            var w = q.Ends().FirstOrDefault(k => !k.IsConnected && k.Origin.DistanceTo(end) < Near);
            if (w == null) continue;
            var peer = own.Select(c.Doc.GetElement).OfType<Element>().ToList();
            var b = peer.OfType<FamilyInstance>().FirstOrDefault(f => f.Ends().Count() == 3
                    && ((LocationPoint)f.Location).Point.DistanceTo(at) < Near);
            if (b != null) { own.AddRange(new[] { Refit(c, b, w) }.OfType<Element>().Select(x => x.UniqueId)); continue; }
            var l = peer.OfType<MEPCurve>().FirstOrDefault(m =>
                ((LocationCurve)m.Location).Curve.Distance(at) < Near);
            if (l == null) continue;
            var angle = ((Line)((LocationCurve)l.Location).Curve).Direction.AngleTo(w.CoordinateSystem.BasisZ) * 180d / Math.PI;
            // Within 1 degree of square gets a tee. Anything else gets a wye at the acute angle,
            // so 135 degrees becomes 45.
            var perp = Math.Abs(angle - 90d) < 1d;
            // A fitting branch can't be teed directly, so a short stub (300 / MmPerFt) is drawn to
            // tee into.
            var n = perp && w.Owner is FamilyInstance ? Route.Create(c.Doc, (MEPCurveType)c.Doc.GetElement(l.GetTypeId()),
                (w.MEPSystem ?? l.MEPSystem)?.GetTypeId(), l.ReferenceLevel.Id, at,
                at - w.CoordinateSystem.BasisZ * 300d / MmPerFt, SizeOf(w)) : null;
            var parts = LagAs(l, perp
                ? Tee(c.Doc, l, n == null ? w : n.EndOf(at), [])
                : Wye(c.Doc, l, w, l.MEPSystem?.GetTypeId(), Math.Min(angle, 180d - angle), []));
            own.AddRange(parts.Select(x => x.UniqueId));
            if (n == null) continue;
            // The stub is removed, and the tee's freed end is joined straight to the branch.
            c.Doc.Delete(n.Id);
            parts[0].Ends().First(e => !e.IsConnected).ConnectTo(w);
        }
    }
}
