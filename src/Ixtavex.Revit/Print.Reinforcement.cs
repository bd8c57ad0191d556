using System.Text.Json.Nodes;
using Autodesk.Revit.UI;
using Ixtavex.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace Ixtavex.Revit;

/// Consumes what the walk wrote. Whatever side owns generation stays put,
/// precast on this one, the persistent marks are the contract between them.
public static partial class Print
{
    /// <summary>
    /// Settings at their defaults are dropped, so a placing that spells out layer 1, along "along",
    /// extend or legs [0,0], or inset or at 0 serialises the same as one that leaves them out. Keys
    /// come out in Placing's order, not the order they had in settings.
    /// </summary>
    static string Placement(JsonObject o) => new JsonObject(Placing
        .Where(k => o["settings"]?[k] is { } a && !((k, a.ToJsonString()) switch
        {
            ("layer", "1") or ("along", "\"along\"") or ("extend" or "legs", "[0,0]") or ("inset" or "at", "0") => true,
            _ => false
        }))
        .Select(k => new KeyValuePair<string, JsonNode?>(k, o["settings"]![k]!.DeepClone()))).ToJsonString();

    // Laid by hand, precast did nothing to it. Walked slabs live in the schema.
    static string? PlacingOf(Rebar rb)
    {
        var s = Schema.Lookup(PlacingSchemaGuid);
        var e = s is null ? null : rb.GetEntity(s);
        // A missing schema or entity means the bar carries no placing.
        return e is not null && e.IsValid() ? e.Get<string>("placing") : null;
    }

    /// Along a run, so the man on the flight meets what precast laid against it.
    static Curve PathOf(PathReinforcement p) =>
        ((CurveElement)p.Document.GetElement(p.GetCurveElementIds()[0])).GeometryCurve;

    /// A named flight or landing, so the walk and precast mean the same one.
    static Element Part(Element host, JsonObject o)
    {
        if (host is not Stairs st)
            return host;
        var flight = o["settings"]?["flight"];
        var landing = o["settings"]?["landing"];
        List<Element> items = flight is not null
            ? [.. Runs(st)]
            : st.GetStairsLandings().Select(st.Document.GetElement)
                .OrderBy(l => ((StairsLanding)l).BaseElevation).ToList();
        // Numbering starts from 1. A value of 0, or neither flight nor landing given, gives index
        // −1 and throws. When both are given, flight wins.
        return items.ElementAtOrDefault(((flight ?? landing)?.GetValue<int>() ?? 0) - 1)
            ?? throw new KeyNotFoundException($"{o["host"]} has no {(flight is not null ? "flight" : "landing")} {flight ?? landing}: say one, from 1");
    }

    /// Across the rise, in plan, and up with the face. A span is taken along so
    /// it is the same at either end of a straight bar.
    static (Transform, XYZ, XYZ) Frame(Element host, bool across, string? side = null, XYZ? along = null)
    {
        var (rise, face) =
            host is Wall w ? (w.Location is LocationCurve { Curve: Line d } ? (d.Direction, w.Orientation) : (XYZ.BasisX, XYZ.BasisZ)) :
            host is FamilyInstance { StructuralType: StructuralType.Column } fi ? (XYZ.BasisZ, fi.FacingOrientation) :
            host is FamilyInstance { Location: LocationPoint } fi2 ? (fi2.HandOrientation, XYZ.BasisZ) :
            host is { Location: LocationCurve { Curve: Line l } } ? (l.Direction, XYZ.BasisZ) :
            host is FamilyInstance or null ? (XYZ.BasisX, XYZ.BasisZ) :
            host is Floor f && HostObjectUtils.GetTopFaces(f).Select(f.GetGeometryObjectFromReference).OfType<PlanarFace>()
                .FirstOrDefault()?.FaceNormal is { Z: < .9999 } n ? ((XYZ.BasisZ - n * n.Z).Normalize(), n) :
            host is StairsRun run && Way(run) is var way && run.GetStairs().ActualRiserHeight / run.GetStairs().ActualTreadDepth is var slope
                ? ((way + XYZ.BasisZ * slope).Normalize(), (XYZ.BasisZ - way * slope).Normalize()) :
            host is StairsLanding landing ? (Way(Runs(landing.GetStairs())
                .OrderBy(r => Math.Abs(r.TopElevation - landing.BaseElevation)).First()), XYZ.BasisZ) :
            (XYZ.BasisX, XYZ.BasisZ);
        // Along is moved vertically onto the face plane, which keeps its plan direction. Since
        // along·face − k·face.Z = 0, the result lies in the face. A vertical face (Z near 0) takes
        // along unchanged.
        if (along is not null)
            rise = (face.Z > 1e-6 ? along - XYZ.BasisZ * along.DotProduct(face) / face.Z : along).Normalize();
        if (across)
            rise = face.CrossProduct(rise);
        if (side is "left" or "right")
            face = side == "left" ? face.CrossProduct(rise) : rise.CrossProduct(face);
        // Rise, face×rise and face form a right-handed frame only while rise stays perpendicular
        // to face, which every branch above keeps.
        var axes = Transform.Identity;
        axes.BasisX = rise;
        axes.BasisY = face.CrossProduct(rise);
        axes.BasisZ = face;
        // The geometry is moved into frame coordinates, so the box extents are measured along
        // rise, across and face.
        var box = host.get_Geometry(new Options()).GetTransformed(axes.Inverse).GetBoundingBox();
        // A stair step lies along its own run, so the box has no across to give it,
        // and that default would end in half of it. A small zone between samples
        // threw away the host cover too on one floor and kept it on the next.
        if (host is StairsRun && side is not ("left" or "right"))
        {
            var c = axes.Inverse.OfPoint(ModelCheck.Solids(host.get_Geometry(new Options())).First().ComputeCentroid());
            // The end of the run, not the whole of it: the bottom just above the step it
            // lies on, not the face of that step.
            var at = Span(host, axes, new XYZ(c.X, c.Y, 0), XYZ.BasisZ, box.Min.Z, box.Max.Z).Item1;
            // Depth runs from the found bottom up by the run type's structural depth. X and Y keep
            // the full box.
            return (axes, new(box.Min.X, box.Min.Y, at),
                new(box.Max.X, box.Max.Y, at + ((StairsRunType)host.Document.GetElement(host.GetTypeId())).StructuralDepth));
        }
        return (axes, box.Min, box.Max);
    }

    static void Layout(JsonObject o, RebarShapeDrivenAccessor a, double length)
    {
        // These are read only by the layouts that need them, so a fixed-number layout does not
        // demand a spacing.
        int Count() => Need(o, "count").GetValue<int>();
        double Spacing() => Need(o, "spacing").GetValue<double>() / MmPerFt;
        switch (Enum.Parse<RebarLayoutRule>(Need(o, "layout").GetValue<string>()))
        {
            case RebarLayoutRule.FixedNumber: a.SetLayoutAsFixedNumber(Count(), length, true, true, true); break;
            case RebarLayoutRule.MaximumSpacing: a.SetLayoutAsMaximumSpacing(Spacing(), length, true, true, true); break;
            case RebarLayoutRule.NumberWithSpacing: a.SetLayoutAsNumberWithSpacing(Count(), Spacing(), true, true, true); break;
            case RebarLayoutRule.MinimumClearSpacing: a.SetLayoutAsMinimumClearSpacing(Spacing(), length, true, true, true); break;
            default: a.SetLayoutAsSingle(); break;
        }
    }

    static Element MakeAreaRein(Ctx c, JsonObject o)
    {
        var host = c.Host(o);
        Cover(c, o, host);
        var area = AreaReinforcement.Create(c.Doc, host, XYZ.BasisX,
            TypeOf<AreaReinforcementType>(c, AreaReinforcementType.CreateDefaultAreaReinforcementType), c.Type(o).Id,
            ElementId.InvalidElementId);
        Layers(c, o, area);
        return Marked(area, o);
    }

    /// Slab mesh paints faces, not rings.
    static void Layers(Ctx c, JsonObject o, AreaReinforcement e)
    {
        var faces = Need(o, "faces").AsArray().Select(n => n.GetValue<string>()).ToList();
        // All four layers are written. Faces not listed are switched off, and any names other than
        // top and bottom are ignored.
        foreach (string face in new[] { "top", "bottom" })
        foreach (int dir in new[] { 1, 2 })
        {
            e.get_Parameter(Layer("ACTIVE", face, dir)).Set(faces.Contains(face) ? 1 : 0);
            if (!faces.Contains(face))
                continue;
            e.get_Parameter(Layer("BAR_TYPE", face, dir)).Set(c.Type(o).Id);
            e.get_Parameter(Layer("SPACING", face, dir)).Set(Need(o, "spacing").GetValue<double>() / MmPerFt);
        }
    }

    static BuiltInParameter Layer(string what, string face, int dir) =>
        Enum.Parse<BuiltInParameter>($"REBAR_SYSTEM_{what}_{face.ToUpperInvariant()}_DIR_{dir}");

    static Element MakePath(Ctx c, JsonObject o)
    {
        var host = c.Host(o);
        Cover(c, o, host);
        var run = PathReinforcement.Create(c.Doc, host, [c.LineOf(o, host.get_BoundingBox(null).Max.Z)], false,
            TypeOf<PathReinforcementType>(c, PathReinforcementType.CreateDefaultPathReinforcementType),
            c.Type(o).Id, ElementId.InvalidElementId, ElementId.InvalidElementId);
        run.get_Parameter(BuiltInParameter.PATH_REIN_SPACING).Set(Need(o, "spacing").GetValue<double>() / MmPerFt);
        return Marked(run, o);
    }

    /// Mesh tiles slabs of any shape, the orientation settles itself.
    static Element MakeFabric(Ctx c, JsonObject o)
    {
        var host = c.Host(o);
        Cover(c, o, host);
        return Marked(FabricArea.Create(c.Doc, host, XYZ.BasisX,
            TypeOf<FabricAreaType>(c, FabricAreaType.CreateDefaultFabricAreaType), c.Type(o).Id), o);
    }

    /// The mark carries the "id".
    static Element Marked(Element e, JsonObject o)
    {
        e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(o["id"]!.GetValue<string>());
        return e;
    }

    static XYZ Way(StairsRun r)
    {
        var path = r.GetStairsPath();
        // The path runs from the start of the first curve to the end of the last, flattened to
        // plan.
        var d = path.Last().GetEndPoint(1) - path.First().GetEndPoint(0);
        return new XYZ(d.X, d.Y, 0).Normalize();
    }

    /// Cover as asked, and what the host already came with by when it is not.
    static double Cover(Ctx c, JsonObject o, Element host)
    {
        var hostData = RebarHostData.GetRebarHostData(host)
            ?? throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"{o["host"]} cannot host rebar");
        // With no cover asked, the host's common cover is returned, or 0 when its faces differ.
        if (c.Ft(o["settings"]?["cover"]) is not { } ft)
            return hostData.GetCommonCoverType()?.CoverDistance ?? 0;
        if (hostData.GetCommonCoverType() is null)
            throw new JsonRpcDispatchException("REVIT.INVALID_INPUT",
                $"{o["host"]} has a cover of its own on each face; leave cover out to keep them");
        // An existing cover type within 1e-6 ft is reused before a new one is created.
        hostData.SetCommonCoverType(new FilteredElementCollector(c.Doc).OfClass(typeof(RebarCoverType)).Cast<RebarCoverType>()
            .FirstOrDefault(t => Math.Abs(t.CoverDistance - ft) < 1e-6)
            ?? RebarCoverType.Create(c.Doc, $"Ixtavex {o["settings"]!["cover"]} mm", ft));
        return ft;
    }

    static ElementId TypeOf<T>(Ctx c, Func<Document, ElementId> make) where T : ElementType
    {
        var id = new FilteredElementCollector(c.Doc).OfClass(typeof(T)).FirstElementId();
        // The first existing type is used, and one is made only when the model has none.
        return id is null || id == ElementId.InvalidElementId ? make(c.Doc) : id;
    }

    /// The one they asked for, or none when no name is given.
    static T? Named<T>(Ctx c, JsonNode? name) where T : Element =>
        name is null ? null : new FilteredElementCollector(c.Doc).OfClass(typeof(T)).Cast<T>().FirstOrDefault(e => e.Name == name.GetValue<string>())
            ?? throw new KeyNotFoundException($"{typeof(T).Name} {name} is not in this model");

    static JsonNode Need(JsonObject o, string key)
    {
        var v = o["settings"]?[key];
        if (v is null)
            throw new KeyNotFoundException($"{o["kind"]} needs settings {key}");
        return v;
    }

    static Rebar Bars(Ctx c, RebarShape? shape, RebarStyle style, RebarBarType bar, Element host, XYZ normal,
        IList<Curve> curves, RebarHookType? start, RebarHookType? end)
    {
        var terminations = new BarTerminationsData(c.Doc)
        {
            HookTypeIdAtStart = start?.Id ?? ElementId.InvalidElementId,
            HookTypeIdAtEnd = end?.Id ?? ElementId.InvalidElementId,
        };
        // A style is only used when no shape is given.
        return shape is null
            ? Rebar.CreateFromCurves(c.Doc, style, bar, host, normal, curves, terminations, true, true)
            : Rebar.CreateFromCurvesAndShape(c.Doc, shape, bar, host, normal, curves, terminations);
    }

    /// After every bar and hook that can be placed, so a splice that is refused leaves
    /// a finished model and the next print only tries the laps again.
    static void Laps(UIApplication ui, Ctx c, List<object?> failed, List<string> unlapped)
    {
        // The keys are copied to a list first because the loop writes to c.Made. Only ids that
        // were actually placed are lapped.
        foreach (string id in c.Laps.Keys.Where(c.Made.ContainsKey).ToList())
        {
            var sc = new ScriptContext { UIApp = ui };
            var before = c.Made[id].Id;
            using var g = new TransactionGroup(c.Doc, $"Ixtavex lap {id}");
            g.Start();
            try
            {
                var (laps, kept) = sc.Transact($"Ixtavex lap {id}",
                    () => Splice(c, c.Laps[id], (Rebar)c.Made[id]));
                // The splice may delete the original bar. When it does, the first surviving piece
                // stands in for it.
                var made = c.Made[id].IsValidObject ? c.Made[id]
                    : kept.Select(c.Doc.GetElement).FirstOrDefault(e => e?.IsValidObject == true)
                    ?? throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", "Revit spliced these bars but named none of the pieces");
                var group = Group(made);
                // Laps that were reported but left a single bar count as a refusal, so the whole
                // group rolls back.
                if (laps > 0 && group.Count < 2)
                    throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"Revit found {laps} laps but made none");
                if (Outside(made) is { } problem)
                    throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", problem);
                sc.Transact($"Ixtavex lap marks {id}",
                    () => { for (int i = 0; i < group.Count; i++) ((Rebar)c.Doc.GetElement(group[i])).ScheduleMark = group.Count == 1 ? id : $"{id}-{i + 1}"; });
                // The splice and the marks merge into one undo step, and c.Made then points at the
                // first piece.
                g.Assimilate();
                c.Made[id] = c.Doc.GetElement(group[0]);
            }
            catch (Exception ex) when (Refused(ex))
            {
                g.RollBack();
                // Every saved element is stale now the group has rolled back.
                c.Made[id] = c.Doc.GetElement(before);
                unlapped.Add(id);
                failed.Add(new { id, reason = $"printed without laps: {ex.Message}; the next print tries them again" });
            }
        }
    }
}
