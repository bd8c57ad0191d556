using System.Globalization;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Ixtavex.Core;
using DuctType = Autodesk.Revit.DB.Mechanical.DuctType;

namespace Ixtavex.Revit;

/// <summary>
/// MEP routing helpers: system types, sizes, levels, runs and the fittings between them.
/// </summary>
public static class Route
{
    /// <summary>
    /// Revit's internal length unit is the foot, so one millimetre is 1/304.8 ft; a 100 mm size
    /// becomes about 0.328 ft.
    /// </summary>
    private const double Mm = 1 / 304.8;

    /// <summary>The system type a run is made under: the one named, else the one the neighbouring run has.</summary>
    internal static ElementId SystemType(Document doc, MEPCurveType type, string? name, MEPCurve? like)
    {
        // Flexible pipe goes with pipe; every other type is looked up among mechanical (duct)
        // system types.
        var pipe = type is PipeType or FlexPipeType;
        // With no name given, the neighbouring run's system is reused; a conduit or tray neighbour
        // has no such parameter, hence the error.
        if (name is null) return like?.get_Parameter(pipe ? BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM : BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)?.AsElementId()
            ?? throw Input($"Give system, the {(pipe ? "piping" : "duct")} system type, as neither end is a {(pipe ? "pipe" : "duct")}.");
        var candidates = new FilteredElementCollector(doc).OfClass(pipe ? typeof(PipingSystemType) : typeof(MechanicalSystemType)).ToList();
        return candidates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))?.Id
            ?? throw Input(
                $"No system type \"{name}\" for a {(pipe ? "pipe" : "duct")}. This model has: {string.Join(", ", candidates.Select(t => t.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))}.");
    }

    /// <summary>The element that carries a run's system name: the duct or piping system itself.</summary>
    internal static Element? SystemElement(MEPSystem? system) => system;

    /// <summary>"100" or "400x200", mm, to feet, and whether it is round.</summary>
    internal static (double A, double B, bool Round) Size(string mm)
    {
        var sides = mm.Split('x', 'X');
        // Only a single x gives a rectangle; "400x200x50" has three parts and is read as one
        // number, which fails to parse.
        return sides.Length == 2 ? (Number(sides[0]), Number(sides[1]), false) : (Number(mm), Number(mm), true);
    }

    /// <summary>
    /// Only positive numbers are taken, with a dot as the decimal mark whatever the machine
    /// culture.
    /// </summary>
    private static double Number(string mm) => double.TryParse(mm.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n > 0
        ? n * Mm
        : throw Input($"\"{mm}\" is not a size in mm.");

    /// <summary>The host model first, then each loaded link with its transform.</summary>
    internal static List<(Document Doc, Transform T, RevitLinkInstance? Link)> Docs(Document doc) =>
        [(doc, Transform.Identity, (RevitLinkInstance?)null),
         .. new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
            .Where(l => l.GetLinkDocument() is not null).Select(l => (l.GetLinkDocument(), l.GetTotalTransform(), l))];

    /// <summary>What an element hangs on, else the level at or under the point.</summary>
    internal static ElementId Level(Document doc, Element? e, XYZ at)
    {
        var via = e?.LevelId;
        // A missing or invalid level on the element falls through to the lookup by height.
        return via is not null && via != ElementId.InvalidElementId ? via :
            new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation > at.Z + Mm).ThenBy(l => Math.Abs(l.ProjectElevation - at.Z)).First().Id;
    }

    internal static MEPCurve Create(Document doc, MEPCurveType type, ElementId? system, ElementId level, XYZ a, XYZ b, (double A, double B, bool Round) size)
    {
        // Only pipe and duct take a system; conduit and anything else, taken here as cable tray,
        // are made without one.
        var made = type switch
        {
            PipeType => (MEPCurve)Pipe.Create(doc, system!, type.Id, level, a, b),
            DuctType => Duct.Create(doc, system!, type.Id, level, a, b),
            ConduitType => Conduit.Create(doc, type.Id, a, b, level),
            _ => CableTray.Create(doc, type.Id, a, b, level),
        };
        return Sized(made, type, size);
    }

    /// <summary>Round sets the one diameter; a rectangular shape sets width and height.</summary>
    internal static MEPCurve Sized(MEPCurve made, MEPCurveType type, (double A, double B, bool Round) size)
    {
        var pars = size.Round
            ? new[] { (type is PipeType or FlexPipeType ? BuiltInParameter.RBS_PIPE_DIAMETER_PARAM
                    : type is DuctType or FlexDuctType ? BuiltInParameter.RBS_CURVE_DIAMETER_PARAM : BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, size.A) }
            : type is CableTrayType ? new[] { (BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, size.A), (BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, size.B) }
            : new[] { (BuiltInParameter.RBS_CURVE_WIDTH_PARAM, size.A), (BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, size.B) };
        foreach (var (par, ft) in pars)
        {
            var p = made.get_Parameter(par);
            // A parameter that is missing, read-only or refuses the value means the size does not
            // fit this type's shape.
            if (p is null || p.IsReadOnly || !p.Set(ft))
                throw Input($"Size {(size.Round ? $"{size.A / Mm:F0}" : $"{size.A / Mm:F0}x{size.B / Mm:F0}")} does not suit type {type.Name}: round takes \"100\", rectangular \"400x200\" (mm), a tray \"300x100\", a conduit its diameter.");
        }
        return made;
    }

    /// <summary>Whether two ends differ in shape, or in size by more than a millimetre.</summary>
    internal static bool Differ(Connector a, Connector b) => a.Shape != b.Shape ||
        (a.Shape == ConnectorProfileType.Round ? Math.Abs(a.Radius - b.Radius)
            : Math.Abs(a.Width - b.Width) + Math.Abs(a.Height - b.Height)) > Mm;

    /// <summary>What goes between two ends that meet: a transition when their sizes differ, else a bend.</summary>
    internal static FamilyInstance? Join(Document doc, Connector theirs, Connector ours)
    {
        // Ends of equal size need only a bend, which may itself be no fitting at all.
        if (!Differ(theirs, ours)) return Bend(doc, theirs, ours);
        try { return doc.Create.NewTransitionFitting(theirs, ours); }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            throw new JsonRpcDispatchException("REVIT.NO_FITTING",
                $"Revit could not put a transition between element {Id(theirs.Owner.Id)}'s end and the run " +
                $"({e.Message.Trim()}): give the run its size, or the type a Transition routing preference for these sizes.");
        }
    }

    /// <summary>Caps on the pipe ends given as points. Revit caps every open end, so the caps elsewhere are removed again.</summary>
    internal static List<FamilyInstance> Cap(IEnumerable<MEPCurve> pipes, params XYZ[] at)
    {
        var open = pipes.SelectMany(p => Ends(p).Where(c => !c.IsConnected).Select(c => (Pipe: p, Origin: c.Origin))).ToList();
        // Checked before any cap is placed, so a non-pipe among the runs leaves the model
        // untouched.
        if (open.FirstOrDefault(o => o.Pipe is not Pipe) is { Pipe: { } wrong }) throw Input($"Element {Id(wrong.Id)} is not a pipe: Revit caps only pipes.");
        if (open.Count == 0) return [];
        var doc = open[0].Pipe.Document;
        // PlaceCapOnOpenEnds caps every open end of a pipe, so each pipe is visited once and the
        // unwanted caps are trimmed afterwards.
        foreach (var p in open.Select(o => o.Pipe).Distinct()) PlumbingUtils.PlaceCapOnOpenEnds(doc, p.Id, ElementId.InvalidElementId);
        // Regenerate so the new caps show up in the connectors' references before they are read.
        doc.Regenerate();
        // Each open end is matched to the cap now on it; ends within a millimetre of a given point
        // keep their cap, all others are deleted below.
        var caps = open.Select(o => (o.Origin, Fitting: EndOf(o.Pipe, o.Origin).AllRefs.Cast<Connector>().Select(r => r.Owner).OfType<FamilyInstance>().FirstOrDefault()
            ?? throw new JsonRpcDispatchException("REVIT.NO_FITTING", $"Revit put no cap on {PointInMm(o.Origin)}: give pipe type {doc.GetElement(o.Pipe.GetTypeId()).Name} a Cap in its routing preferences."))).ToLookup(x => at.Any(a => a.DistanceTo(x.Origin) < Mm), x => x.Fitting);
        if (caps[false].Any()) doc.Delete(caps[false].Select(c => c.Id).ToList());
        return [.. caps[true]];
    }

    /// <summary>Ends that face each other are joined straight and give null; otherwise Revit makes the elbow between them.</summary>
    internal static FamilyInstance? Bend(Document doc, Connector a, Connector b)
    {
        // Directions almost exactly opposite (dot product below -0.9999, within about 0.8°) mean
        // the ends face each other, so they connect directly with no elbow.
        if (a.CoordinateSystem.BasisZ.DotProduct(b.CoordinateSystem.BasisZ) < -0.9999) { a.ConnectTo(b); return null; }
        try { return doc.Create.NewElbowFitting(a, b); }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            throw NoFitting(
                $"Revit could not join two ends turning {a.CoordinateSystem.BasisZ.AngleTo(b.CoordinateSystem.BasisZ.Negate()) * 180 / Math.PI:F1}° " +
                $"at {PointInMm(a.Origin)} on type {doc.GetElement(a.Owner.GetTypeId()).Name} ({e.Message.Trim()}): the " +
                "type's Elbow routing preferences, or its fittings, do not allow it.");
        }
    }

    /// <summary>The end connectors of a run or fitting; none when it has no connector manager.</summary>
    internal static IEnumerable<Connector> Ends(Element e) =>
        (e is MEPCurve c ? c.ConnectorManager : (e as FamilyInstance)?.MEPModel?.ConnectorManager)?.Connectors
            .Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End) ?? [];

    /// <summary>The end of a run nearest a point.</summary>
    internal static Connector EndOf(MEPCurve c, XYZ near) => Ends(c).OrderBy(x => x.Origin.DistanceTo(near)).First();

    /// <summary>A point as [x, y, z] in mm.</summary>
    internal static XYZ Point(JsonNode node)
    {
        // Every element must be a number; the count is checked only after conversion.
        var p = node.AsArray().Select(n => n!.GetValue<double>() * Mm).ToArray();
        if (p.Length != 3) throw Input("A point is [x, y, z] in mm.");
        return new XYZ(p[0], p[1], p[2]);
    }

    private static string PointInMm(XYZ p) => $"[{p.X / Mm:F0}, {p.Y / Mm:F0}, {p.Z / Mm:F0}]";

    /// <summary>
    /// Makes the id a plain number in messages, whatever the width of ElementId.
    /// </summary>
    private static long Id(ElementId id) => long.Parse(id.ToString());

    private static JsonRpcDispatchException Input(string message) => new("REVIT.INVALID_INPUT", message);

    private static JsonRpcDispatchException NoFitting(string message) => new("REVIT.NO_FITTING", message);
}
