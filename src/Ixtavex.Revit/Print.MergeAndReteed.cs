/*
 * Removes ducts or fittings and then rebuilds the joints around the gap. Remove deletes an
 * element, or a run piece together with its chain, then refits neighbouring multi-end fittings and
 * pulls recorded pieces back to fittings they met. It returns the branch ends that lost their
 * fitting. Reteed takes those records and rejoins each open end to the elements listed for an id.
 * Whole separately fuses run pieces of one set that touch end to end.
 */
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
    /// <summary>
    /// Joins two touching run pieces into one. b's piece is deleted unless c.Linked holds for its
    /// owner; in that case a's piece is deleted instead. The survivor is then stretched to where
    /// the deleted piece ended.
    /// </summary>
    static void Merge(Ctx c, Connector a, Connector b)
    {
        var goneEnd = !c.Linked(b.Owner) ? b : a;
        var (keptEnd, kept, gone) = !c.Linked(b.Owner) ? (a, (MEPCurve)a.Owner, (MEPCurve)goneEnd.Owner) : (b, (MEPCurve)b.Owner, (MEPCurve)goneEnd.Owner);
        // The far end is the deleted piece's end farthest from the joint. Its neighbour is saved
        // and disconnected before the delete so it can be rejoined afterwards.
        var farEnd = gone.Ends().OrderBy(k => k.Origin.DistanceTo(goneEnd.Origin)).Last();
        var (farPoint, farPartner) = (farEnd.Origin, Partner(farEnd));
        if (farPartner != null) farEnd.DisconnectFrom(farPartner);
        c.Doc.Delete(gone.Id);
        // Only the joined end of the kept line moves. For example, a 0–5 piece joined at 5 to a
        // 5–9 piece becomes 0–9.
        var curve = ((LocationCurve)kept.Location).Curve;
        ((LocationCurve)kept.Location).Curve = curve.GetEndPoint(0).IsAlmostEqualTo(keptEnd.Origin)
            ? Line.CreateBound(farPoint, curve.GetEndPoint(1))
            : Line.CreateBound(curve.GetEndPoint(0), farPoint);
        // Rejoins the saved neighbour to the kept end that now lies at the far point.
        farPartner?.ConnectTo(kept.EndOf(farPoint));
    }

    /// <summary>
    /// Merges each run piece with any connected run piece from the same set until none is left, and
    /// returns the parts that still exist.
    /// </summary>
    static List<Element> Whole(Ctx c, List<Element> parts)
    {
        var ids = parts.Select(p => p.Id).ToHashSet();
        // The loop also ends once t itself has been deleted, since Merge may keep the other piece.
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
        // A run piece with an entry in c.Given takes itself plus every listed element that still
        // resolves. Other run pieces use Chain, and anything else is removed alone.
        var chain = e is MEPCurve
            && c.Given?[e.UniqueId] is JsonArray own
            ? [e, .. own.Select(n => c.Doc.GetElement(n.GetValue<string>())).OfType<Element>().Where(x => x.Id != e.Id)]
            : e is MEPCurve ? Chain(c, e) : [e];

        // Tees just outside the chain that lead into another multi-end fitting outside it join the
        // chain too.
        if (e is MEPCurve) chain.AddRange(chain.SelectMany(Route.Ends).Select(Partner).OfType<Connector>()
            .Select(k => k.Owner).OfType<FamilyInstance>()
            .Where(f => f.MEPModel is MechanicalFitting m && m.PartType == PartType.Tee
                && chain.All(x => x.Id != f.Id)
                && f.Ends().Select(Partner).Any(k => k?.Owner is FamilyInstance j
                    && chain.All(x => x.Id != j.Id)
                    && j.Ends().Count() > 2))
            .ToList());

        // For each multi-end fitting in the chain, records each outside neighbour, the point where
        // it touched, and the fitting's location, so Reteed can rebuild the joint there.
        var branches = chain.OfType<FamilyInstance>()
            .Where(f => e is MEPCurve && f.MEPModel is MechanicalFitting && f.Ends().Count() > 2)
            .SelectMany(f => f.Ends().Select(Partner).OfType<Connector>()
                .Where(k => chain.All(x => x.Id != k.Owner.Id))
                .Select(k => (k.Owner, k.Origin, ((LocationPoint)f.Location).Point)))
            .ToList();

        // Multi-end fittings that touch the chain but lie outside it lose an end and are refitted
        // after the delete.
        var doomed = chain.SelectMany(Route.Ends).Select(Partner).OfType<Connector>()
            .Select(k => k.Owner).OfType<FamilyInstance>()
            .Where(f => f.MEPModel is MechanicalFitting && f.Ends().Count() > 2
                && chain.All(x => x.Id != f.Id))
            .ToList();

        // Pieces outside the chain that meet a BreaksInto fitting and appear in any c.Given list
        // are recorded with the fitting point, so they can be extended to it.
        var deferred = chain.OfType<FamilyInstance>()
            .Where(f => f != null && f.Location is LocationPoint && f.MEPModel is MechanicalFitting m && m.PartType == PartType.BreaksInto)
            .SelectMany(f => f.Ends().Select(Partner).OfType<Connector>()
                .Where(k => k.Owner is MEPCurve && chain.All(x => x.Id != k.Owner.Id)
                    && (c.Given?.Any(r => r.Value.AsArray().Any(n => n.GetValue<string>() == k.Owner.UniqueId)) ?? false))
                .Select(k => ((MEPCurve)k.Owner, k.Origin, ((LocationPoint)f.Location).Point)))
            .ToList();

        c.Doc.Delete(e is MEPCurve ? chain.Select(x => x.Id).ToList() : Gone(e));
        c.Doc.Regenerate();

        foreach (var f in doomed) Refit(c, f, null);
        // Moves the recorded end onto the fitting point, whichever end of the line it is.
        foreach (var (piece, end, point) in deferred)
        {
            var curve = ((LocationCurve)piece.Location).Curve;
            ((LocationCurve)piece.Location).Curve = curve.GetEndPoint(0).IsAlmostEqualTo(end)
                ? Line.CreateBound(point, curve.GetEndPoint(1))
                : Line.CreateBound(curve.GetEndPoint(0), point);
        }
        return branches;
    }

    /// <summary>
    /// For each branch still in the model, finds its free end near the recorded point and joins it
    /// into the elements c.Own lists for id. New parts are added to that list.
    /// </summary>
    static void Reteed(Ctx c, string id, List<(Element, XYZ, XYZ)> branches)
    {
        var own = c.Own(id);
        foreach (var (branch, end, at) in branches.Where(b => b.Item1.IsValidObject))
        {
            // Skips branches whose end was reconnected or lies farther than Near from the recorded
            // point.
            var open = branch.Ends().FirstOrDefault(k => !k.IsConnected && k.Origin.DistanceTo(end) < Near);
            if (open == null) continue;
            var peer = own.Select(c.Doc.GetElement).OfType<Element>().ToList();
            // A three-end fitting already at the old joint is refitted to take the branch.
            var tee = peer.OfType<FamilyInstance>().FirstOrDefault(f => f.Ends().Count() == 3
                    && ((LocationPoint)f.Location).Point.DistanceTo(at) < Near);
            if (tee != null) { own.AddRange(new[] { Refit(c, tee, open) }.OfType<Element>().Select(x => x.UniqueId)); continue; }
            var main = peer.OfType<MEPCurve>().FirstOrDefault(m =>
                ((LocationCurve)m.Location).Curve.Distance(at) < Near);
            if (main == null) continue;
            // This is the angle in degrees between the run and the branch axis. Within one degree
            // of 90 gives a tee; otherwise a wye gets the acute angle, so 135 becomes 45.
            var angle = ((Line)((LocationCurve)main.Location).Curve).Direction.AngleTo(open.CoordinateSystem.BasisZ) * 180d / Math.PI;
            var perp = Math.Abs(angle - 90d) < 1d;
            // A branch end on a fitting gets a temporary stub, 300 / MmPerFt long, back along its
            // axis from the joint and sized like the open end, for the tee to attach to.
            var stub = perp && open.Owner is FamilyInstance ? Route.Create(c.Doc, (MEPCurveType)c.Doc.GetElement(main.GetTypeId()),
                (open.MEPSystem ?? main.MEPSystem)?.GetTypeId(), main.ReferenceLevel.Id, at,
                at - open.CoordinateSystem.BasisZ * 300d / MmPerFt, SizeOf(open)) : null;
            var parts = LagAs(main, perp
                ? Tee(c.Doc, main, stub == null ? open : stub.EndOf(at), [])
                : Wye(c.Doc, main, open, main.MEPSystem?.GetTypeId(), Math.Min(angle, 180d - angle), []));
            own.AddRange(parts.Select(x => x.UniqueId));
            if (stub == null) continue;
            // Once the tee is built, the stub is removed and the first part's free end is
            // connected directly to the branch end.
            c.Doc.Delete(stub.Id);
            parts[0].Ends().First(e => !e.IsConnected).ConnectTo(open);
        }
    }
}
