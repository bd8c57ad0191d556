/*
 * Builds the fittings where a branch meets a main run in a Revit model, and gives new fittings the
 * insulation or lining their run has. Lag applies insulation and lining named in a JSON element's
 * settings to given parts, while LagAs copies the main curve's own insulation and lining onto new
 * fittings. Junction wraps a creation callback, such as a Tee or Wye call, and puts a named
 * fitting first in the main type's junction routing rules while the callback runs. Tee and Wye
 * break the main at the branch's projected point, and Wye shapes and angles a tee there. Neck,
 * Onto, Stretch and Split move curve ends so connectors meet, and Refit rebuilds an existing
 * fitting with one more arm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static partial class Print
{
    /// <summary>
    /// Handles "insulation" and then "lining" from settings. Each one must name an existing type as
    /// "Family: Name" and give a thickness, and every part gets that type and thickness.
    /// </summary>
    private static void Lag(Ctx c, JsonObject o, List<Element> parts, Domain domain)
    {
        bool duct = domain == Domain.DomainHvac;
        foreach ((string key, Type kind) in new[]
                 {
                     ("insulation", duct ? typeof(DuctInsulationType) : typeof(PipeInsulationType)),
                     ("lining", typeof(DuctLiningType)),
                 })
        {
            if (o["settings"]?[key] is not JsonObject lag) continue;
            // Lining is refused outside the HVAC domain, and insulation is refused only for cable
            // tray and conduit. Any other domain that is not HVAC gets pipe insulation.
            if (key == "lining" ? !duct : domain == Domain.DomainCableTrayConduit)
                throw Bad($"a {o["kind"]} takes no {key}");
            var types = new FilteredElementCollector(c.Doc)
                .OfClass(kind).Cast<ElementType>().ToList();
            // Types are matched by the combined "FamilyName: Name" string, the same form the error
            // message lists in sorted order.
            ElementType? match = types.FirstOrDefault(t => t.FamilyName + ": " + t.Name == lag["type"]?.GetValue<string>());
            if (match is null)
                throw Bad($"No {key} type \"{lag["type"]}\". " +
                          $"This model has: {string.Join(", ", types.Select(t => t.FamilyName + ": " + t.Name).OrderBy(n => n))}.");
            // If c.Ft gives null, the setting is rejected rather than lagged at zero.
            double thick = c.Ft(lag["thickness"]) ?? throw Bad(key + " needs its thickness (mm)");
            foreach (var p in parts)
            {
                if (key == "lining") DuctLining.Create(c.Doc, p.Id, match.Id, thick);
                else if (duct) DuctInsulation.Create(c.Doc, p.Id, match.Id, thick);
                else PipeInsulation.Create(c.Doc, p.Id, match.Id, thick);
            }
        }
    }

    /// <summary>
    /// Only Duct and Pipe mains give insulation, and only Duct gives lining, so other curves return
    /// made unchanged. Returning made lets callers such as Refit chain the call.
    /// </summary>
    private static Element[] LagAs(MEPCurve main, Element[] made)
    {
        Document doc = main.Document;
        ICollection<ElementId> insulation = main is Duct or Pipe
            ? InsulationLiningBase.GetInsulationIds(doc, main.Id) : new List<ElementId>();
        ICollection<ElementId> linings = main is Duct ? InsulationLiningBase.GetLiningIds(doc, main.Id) : new List<ElementId>();
        // OfType drops any id that GetElement does not resolve to an insulation or lining element.
        List<InsulationLiningBase> lags = insulation.Concat(linings).Select(doc.GetElement).OfType<InsulationLiningBase>().ToList();
        // Each family instance gets a copy of each lag with the same type and thickness.
        // Non-instances such as the cut curve are skipped, and any lag that is neither lining nor
        // duct insulation is copied as pipe insulation.
        foreach (var fit in made.OfType<FamilyInstance>())
            foreach (InsulationLiningBase lag in lags)
                if (lag is DuctLining) DuctLining.Create(doc, fit.Id, lag.GetTypeId(), lag.Thickness);
                else if (lag is DuctInsulation) DuctInsulation.Create(doc, fit.Id, lag.GetTypeId(), lag.Thickness);
                else PipeInsulation.Create(doc, fit.Id, lag.GetTypeId(), lag.Thickness);
        return made;
    }

    private static Element[] Junction(Ctx c, JsonObject o, MEPCurve main, Func<Element[]> make)
    {
        // With no settings.junction, make runs with the routing rules left as they are.
        if (o["settings"]?["junction"]?.GetValue<string>() is not { } want) return make();
        if (c.Type(want) is not FamilySymbol junction)
            throw Bad($"junction {want} is not a pipe or duct fitting type");
        if (!junction.IsActive) junction.Activate();
        RoutingPreferenceManager routing = ((MEPCurveType)c.Doc.GetElement(main.GetTypeId())).RoutingPreferenceManager;
        // Inserting at index 0 makes the named fitting Revit's first junction choice for this
        // curve type. The finally block removes index 0 even when make throws, so the type is not
        // left changed.
        routing.AddRule(RoutingPreferenceRuleGroupType.Junctions, new RoutingPreferenceRule(junction.Id, "Ixtavex"), 0);
        try
        {
            Element[] made = make();
            // The tee or wye is made[0]. If Revit chose another family, no fitting of the named
            // type fits this size, and the call fails instead of leaving the wrong one.
            if (made[0] is FamilyInstance seat && seat.Symbol.Id != junction.Id)
                throw new JsonRpcDispatchException("REVIT.NO_FITTING",
                    $"junction {want} has no fitting this size here: Revit gave {seat.Symbol.FamilyName}: {seat.Symbol.Name}");
            return made;
        }
        finally { routing.RemoveRule(RoutingPreferenceRuleGroupType.Junctions, 0); }
    }

    private static Element[] Tee(Document doc, MEPCurve main, Connector branch, List<Element> mine)
    {
        // A flex branch gets a takeoff on the main, and the main is not broken.
        if (branch.Owner is FlexPipe or FlexDuct)
            return new Element[] { doc.Create.NewTakeoffFitting(branch, main) };
        XYZ at = ((LocationCurve)main.Location).Curve.Project(branch.Origin).XYZPoint;
        MEPCurve cut = Break(doc, main, at);
        FamilyInstance tee = doc.Create.NewTeeFitting(Route.EndOf(main, at), Route.EndOf(cut, at), branch);
        // The first neighbouring family instance found across the tee's ends is added to mine.
        if (Route.Ends(tee).Select(k => Partner(k)).FirstOrDefault(k => k?.Owner is FamilyInstance)?.Owner is FamilyInstance next)
            mine.Add(next);
        return new Element[] { tee, cut };
    }

    /// <summary>
    /// Pipes and ducts use Revit's own break, which returns the new piece's id. Any other curve is
    /// cut by Split.
    /// </summary>
    private static MEPCurve Break(Document doc, MEPCurve main, XYZ at) => main switch
    {
        Pipe => (MEPCurve)doc.GetElement(PlumbingUtils.BreakCurve(doc, main.Id, at)),
        Duct => (MEPCurve)doc.GetElement(MechanicalUtils.BreakCurve(doc, main.Id, at)),
        _ => Split(doc, main, at),
    };

    private static Element[] Wye(Document doc, MEPCurve main, Connector branch, ElementId system,
        double degrees, List<Element> mine)
    {
        // d is the branch end's outward direction reversed, so it leans away from the main along
        // the branch. The main must be a Line, or the cast throws.
        XYZ d = branch.CoordinateSystem.BasisZ.Negate(), axis = ((Line)((LocationCurve)main.Location).Curve).Direction;
        XYZ at = ((LocationCurve)main.Location).Curve.Project(branch.Origin).XYZPoint;
        MEPCurve cut = Break(doc, main, at);
        MEPCurve down, up;
        // The half whose midpoint lies on the side d leans toward becomes down. For example, if
        // the midpoint minus at has a positive dot with d, main is down and cut is up.
        if ((((LocationCurve)main.Location).Curve.Evaluate(0.5, true) - at).DotProduct(d) > 0) { down = main; up = cut; }
        else { down = cut; up = main; }
        var type = (MEPCurveType)doc.GetElement(main.GetTypeId());
        (double width, double height, bool round) = SizeOf(Route.EndOf(main, at));
        FamilyInstance? wye = null;
        // The branch's tee at that size: made on a short riser along the branch, which is then deleted, and turned to the
        // branch's angle or its supplement.
        FamilyInstance Conform((double Width, double Height, bool Round) size, MEPCurve down, MEPCurve up)
        {
            FamilyInstance tee = TeeOn(size, down, up);
            TeeTurned(tee);
            return tee;
        }
        FamilyInstance TeeOn((double Width, double Height, bool Round) size, MEPCurve down, MEPCurve up)
        {
            // The riser is 300 mm long. Only the part of d square to the main axis is used, so the
            // riser stands perpendicular to the main whatever the angle is. For example, d at 45°
            // to the axis loses its cos 45° component along the axis before normalising.
            MEPCurve riser = Route.Create(doc,
              type, system, main.ReferenceLevel.Id, at, at + (d - axis * d.DotProduct(axis)).Normalize() * 300 / MmPerFt,
              size);
            // The riser's connectors must exist before NewTeeFitting can join them.
            doc.Regenerate();
            try
            {
                FamilyInstance fitting = doc.Create.NewTeeFitting(
                  Route.EndOf(up, at), Route.EndOf(down, at), Route.EndOf(riser, at));
                // If the riser's end ended up on some other fitting, that fitting is deleted so
                // only the new tee remains. Deleting the riser in finally leaves the tee's branch
                // end free.
                if (Partner(Route.EndOf(riser, at))?.Owner is FamilyInstance oldFitting && oldFitting.Id != fitting.Id)
                    doc.Delete(oldFitting.Id);
                return fitting;
            }
            finally { doc.Delete(riser.Id); }
        }
        // Tries the leg angle and then its supplement, for example 45 and then 135. Success needs
        // the free end within about 8° of d.
        bool TeeTurned(FamilyInstance t) =>
            Angled(t, degrees, d) || Angled(t, 180 - degrees, d);
        // The tee's run ends sit on down and up, and its free end leans along the branch.
        bool Pair(FamilyInstance t, MEPCurve down, MEPCurve up) =>
            Route.Ends(t).Where(k => k.IsConnected).Select(k => Partner(k)?.Owner.Id).ToList() is var on
            && on.Contains(down.Id) && on.Contains(up.Id)
            && Route.Ends(t).Single(k => !k.IsConnected).CoordinateSystem.BasisZ.DotProduct(d) > 0.99;
        // Revit exceptions at the branch's size leave wye null, so the main-size attempt below
        // still runs.
        try { wye = Conform(SizeOf(branch), down, up); }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        // A failed or misplaced first tee is deleted before the retry at the main's size.
        if (wye is null || !Pair(wye, down, up))
        {
            if (wye is not null) doc.Delete(wye.Id);
            wye = Conform((width, height, round), down, up);
        }
        if (!Pair(wye, down, up))
            throw new JsonRpcDispatchException("REVIT.NO_FITTING",
                $"the junction {wye.Symbol.FamilyName} on {type.Name} cannot meet the " +
                $"branch's leg there at {degrees}°: draw that leg at {degrees}° to the main, leaning with its flow, or name a wye in its " +
                "settings.junction");
        // Turning the tee moves its run ends, so the curves on them are stretched back onto those
        // ends.
        foreach (Connector k in Route.Ends(wye).Where(k => k.IsConnected)) Stretch(k);
        doc.Regenerate();
        Connector spare = Route.Ends(wye).Single(k => !k.IsConnected);
        // When Route.Differ reports a mismatch with the branch, a piece at the main's size is
        // added along d. Its length is 100 mm plus the spare end's largest side, and its free end
        // becomes the end to join.
        if (Route.Differ(spare, branch))
        {
            double side = spare.Shape == ConnectorProfileType.Round ? 2 * spare.Radius
                        : Math.Max(spare.Width, spare.Height);
            MEPCurve piece = Route.Create(doc, type, system, main.ReferenceLevel.Id,
                spare.Origin, spare.Origin + d * (100 / MmPerFt + side), (width, height, round));
            Route.EndOf(piece, spare.Origin).ConnectTo(spare);
            mine.Add(piece);
            spare = Route.Ends(piece).Single(k => !k.IsConnected);
        }
        // A failed join is reworded only when the ends do not differ. The angle to level is asin
        // of the end's vertical part; for example, Z = 0.5 gives 30.0°. Otherwise the original
        // exception passes on.
        try { mine.Add(Onto(doc, spare, branch)!); }
        catch (JsonRpcDispatchException) when (!Route.Differ(spare, branch))
        {
            throw new JsonRpcDispatchException("REVIT.NO_FITTING",
                $"its leg does not run on along the {degrees}° junction's end, and no elbow turns that little: " +
                $"draw that leg at {degrees}° to the main, not to level: {Math.Asin(Math.Abs(spare.CoordinateSystem.BasisZ.Z)) * 180 / Math.PI:F1}° to level there");
        }
        // The wye comes first so that Junction's made[0] check sees it.
        return new Element[] { wye, cut };
    }

    /// <summary>
    /// Links a family connector to our curve through a bend and a short neck at the family's size.
    /// far is the end of our curve farther from the family connector.
    /// </summary>
    private static FamilyInstance? Neck(Document doc, Connector family, Connector ours, MEPCurveType type,
        ElementId system, ElementId level, List<Element> mine)
    {
        double side = family.Shape == ConnectorProfileType.Round ? 2 * family.Radius
                    : Math.Max(family.Width, family.Height);
        Curve run = ((LocationCurve)ours.Owner.Location).Curve;
        XYZ far = run.GetEndPoint(0).DistanceTo(family.Origin) > run.GetEndPoint(1).DistanceTo(family.Origin)
            ? run.GetEndPoint(0) : run.GetEndPoint(1);
        MEPCurve neck = Route.Create(doc, type, system, level, family.Origin, far, SizeOf(family));
        mine.Add(Route.Bend(doc, family, Route.EndOf(neck, family.Origin)));
        XYZ start = Route.EndOf(neck, family.Origin).Origin;
        ((LocationCurve)neck.Location).Curve = Line.CreateBound(start,
            start + (far - start).Normalize() * Math.Min(100 / MmPerFt + side, start.DistanceTo(far) / 2));
        mine.Add(neck);
        FamilyInstance? made = Onto(doc, Route.Ends(neck).Single(k => !k.IsConnected), ours);
        // When the family connector belongs to a curve, the neck is removed and the made fitting
        // is moved so its facing end lands on the bend's end, then connected there.
        if (family.Owner is not MEPCurve || made is null) return made;
        Connector back = Partner(Route.EndOf(neck, start))!;
        XYZ shift = back.Origin - Facing(made, back).Origin;
        mine.Remove(neck);
        doc.Delete(neck.Id);
        ElementTransformUtils.MoveElement(doc, made.Id, shift);
        Facing(made, back).ConnectTo(back);
        return made;
    }

    /// <summary>
    /// Moves whichever end of ours' curve is nearer ours.Origin onto end.Origin, then joins the
    /// two. Route.Join may give null.
    /// </summary>
    private static FamilyInstance? Onto(Document doc, Connector end, Connector ours)
    {
        var piece = (MEPCurve)ours.Owner;
        Curve line = ((LocationCurve)piece.Location).Curve;
        ((LocationCurve)piece.Location).Curve = line.GetEndPoint(0).DistanceTo(ours.Origin) < line.GetEndPoint(1).DistanceTo(ours.Origin)
            ? Line.CreateBound(end.Origin, line.GetEndPoint(1))
            : Line.CreateBound(line.GetEndPoint(0), end.Origin);
        return Route.Join(doc, end, Route.EndOf(piece, end.Origin));
    }

    private static bool Angled(FamilyInstance tee, double degrees, XYZ d)
    {
        Parameter angle = tee.LookupParameter("Angle");
        // A missing, read-only or rejected Angle parameter returns false without regenerating.
        // Degrees are converted to radians for Set.
        if (angle is null || angle.IsReadOnly || !angle.Set(degrees * Math.PI / 180)) return false;
        tee.Document.Regenerate();
        return Route.Ends(tee).Single(k => !k.IsConnected).CoordinateSystem.BasisZ.DotProduct(d) > 0.99;
    }

    /// <summary>
    /// Only a partner owned by a curve is moved. The curve end nearer the partner is set to the
    /// fitting connector's origin, and the other end is kept.
    /// </summary>
    private static void Stretch(Connector fitting)
    {
        if (Partner(fitting) is not { Owner: MEPCurve piece } other) return;
        Curve line = ((LocationCurve)piece.Location).Curve;
        ((LocationCurve)piece.Location).Curve = line.GetEndPoint(0).DistanceTo(other.Origin) < line.GetEndPoint(1).DistanceTo(other.Origin)
            ? Line.CreateBound(fitting.Origin, line.GetEndPoint(1))
            : Line.CreateBound(line.GetEndPoint(0), fitting.Origin);
    }

    /// <summary>
    /// Round connectors report the diameter as both width and height; for example, a 0.25 ft radius
    /// gives (0.5, 0.5, true).
    /// </summary>
    private static (double Width, double Height, bool Round) SizeOf(Connector k) =>
        k.Shape == ConnectorProfileType.Round
            ? (2 * k.Radius, 2 * k.Radius, true)
            : (k.Width, k.Height, false);

    private static MEPCurve Split(Document doc, MEPCurve main, XYZ at)
    {
        Curve line = ((LocationCurve)main.Location).Curve;
        XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
        // A cut within Near of either end would leave a piece with almost no length, so the branch
        // must land farther along.
        if (Math.Min(a.DistanceTo(at), b.DistanceTo(at)) < Near)
            throw Bad($"the branch lands at [{at.X * MmPerFt:F0}, {at.Y * MmPerFt:F0}, {at.Z * MmPerFt:F0}], on the end of a piece from " +
                      $"[{a.X * MmPerFt:F0}, {a.Y * MmPerFt:F0}] to [{b.X * MmPerFt:F0}, {b.Y * MmPerFt:F0}]: move it along the main");
        Connector end = Route.EndOf(main, b);
        Connector? next = Partner(end);
        // The b-end neighbour is detached before main is shortened to a..at, so it can be handed
        // over to rest.
        if (next is not null) end.DisconnectFrom(next);
        var size = SizeOf(Route.EndOf(main, a));
        ((LocationCurve)main.Location).Curve = Line.CreateBound(a, at);
        // rest takes main's type, level and size at a, and gets a null system.
        MEPCurve rest = Route.Create(doc, (MEPCurveType)doc.GetElement(main.GetTypeId()), null,
            main.ReferenceLevel.Id, at, b, size);
        if (next is not null) Route.EndOf(rest, b).ConnectTo(next);
        return rest;
    }

    /// <summary>
    /// Replaces a fitting with a tee or cross that also takes ours, or merges two curves when only
    /// two arms remain. Returns the new fitting, or null.
    /// </summary>
    private static FamilyInstance? Refit(Ctx c, FamilyInstance fitting, Connector? ours)
    {
        Document doc = c.Doc;
        List<Connector> ends = Route.Ends(fitting).ToList();
        // The main end is the first end that has an opposite end. If none exists, First throws.
        Connector main = ends.First(a => ends.Any(b => a.CoordinateSystem.BasisZ.DotProduct(b.CoordinateSystem.BasisZ) < -0.99));
        // Arms are ordered main, opposite, then side ends. Each is replaced by its partner, and
        // unconnected ends drop out before ours is added.
        var arms = ends.OrderBy(k => k.CoordinateSystem.BasisZ.DotProduct(main.CoordinateSystem.BasisZ) switch
            { > 0.99 => 0, < -0.99 => 1, _ => 2 }).Select(k => Partner(k)).OfType<Connector>()
            .Concat(ours is null ? Array.Empty<Connector>() : new[] { ours }).ToList();
        doc.Delete(fitting.Id);
        if (arms.Count > 2)
        {
            XYZ at = arms[0].Origin;
            FamilyInstance made;
            try
            {
                // Four arms make a cross, and any other count above two makes a tee from the first
                // three.
                made = arms.Count == 4 ? doc.Create.NewCrossFitting(arms[0], arms[1], arms[2], arms[3])
                                       : doc.Create.NewTeeFitting(arms[0], arms[1], arms[2]);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                throw new JsonRpcDispatchException("REVIT.NO_FITTING",
                    $"it lands on the junction at [{at.X * MmPerFt:F0}, {at.Y * MmPerFt:F0}, {at.Z * MmPerFt:F0}], " +
                    $"and Revit could not make it a {(arms.Count == 4 ? "cross" : "tee")} with it ({ex.Message.Trim()}): land it off that junction");
            }
            // The new fitting takes the lag of the curve on its first arm, if that arm belongs to
            // a curve.
            return arms[0].Owner is MEPCurve run ? (FamilyInstance)LagAs(run, new Element[] { made })[0] : made;
        }
        // Two curve arms with no fitting left are handed to Merge.
        if (arms.Count == 2 && arms[0].Owner is MEPCurve && arms[1].Owner is MEPCurve) Merge(c, arms[0], arms[1]);
        return null;
    }
}
