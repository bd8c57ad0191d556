using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Ixtavex.Core;
using MEPElectrical = Autodesk.Revit.DB.Electrical;
using Structure = Autodesk.Revit.DB.Structure;

namespace Ixtavex.Revit;

/// <summary>
/// Revit.Query: elements of the model with their parameters and computed fields, one row per element.
/// </summary>
/// <remarks>
/// Besides parameters it reads ids, levels, connections, bounding boxes and where things run,
/// and how elements relate to the ones another query finds.
/// </remarks>
public static class Query
{
    private static readonly string[] Computed =
    [
        "id", "category", "family", "type", "size", "length", "location", "level",
        "system", "connected to", "open ends", "workset", "part of",
        "host id", "joined", "outer diameter", "level offset", "serves",
        "bbox", "connectors", "network", "cover", "inside", "above", "below", "nearest", "view",
        "crop", "xy",
    ];
    private static readonly HashSet<string> Failed = [];// log a field's failure once; it fails for every element alike
    internal static readonly HashSet<BuiltInCategory> Parts =
    [
        BuiltInCategory.OST_StairsRuns, BuiltInCategory.OST_StairsLandings,
        BuiltInCategory.OST_RailingTopRail, BuiltInCategory.OST_RailingHandRail,
    ];
    private static readonly BuiltInParameter[] LevelParams =
    [
        BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.RBS_START_LEVEL_PARAM,
        BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, BuiltInParameter.WALL_BASE_CONSTRAINT,
    ];
    private static readonly BuiltInParameter[] BaseOffsets =
    [
        BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, BuiltInParameter.WALL_BASE_OFFSET, BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM,
        BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM,
    ];
    private static readonly BuiltInParameter[] TopOffsets =
    [
        BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, BuiltInParameter.WALL_TOP_OFFSET,
    ];
    private static readonly BuiltInParameter[] Diameters =
    [
        BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM,
    ];

    /// <summary>
    /// All matching elements and the given, else a default set of, fields on them, one per line.
    /// </summary>
    /// <remarks>
    /// where ANDs; each condition compares a field's value as text.
    /// show names the columns; group_by counts by one field instead; to finds the elements inside/above/below/nearest measure against.
    /// compare counts two sets side by side by the shown fields and lists the rows whose counts differ.
    /// </remarks>
    public static object Run(Document doc, JsonObject parameters)
    {
        var show = parameters?["show"]?.AsArray().Select(n => n.GetValue<string>()).ToList()
            is { Count: > 0 } s ? s : ["category", "family", "type"];
        var groupBy = PluginRuntime.GetOptionalString(parameters, "group_by");
        var to = Targets(doc, parameters?["to"]);
        var compare = parameters?["compare"]?.AsArray();
        if (compare is not null)// two things' numbers beside each other, and what each has that the other doesn't
        {
            // Each side is a query of its own. Keys a side leaves out, such as category, fall back
            // to the outer parameters, and a side's own `to` overrides the outer one.
            var sides = compare.Select(side =>
            {
                var on = Targets(doc, side?["to"]) ?? to;
                // Rows are keyed by the JSON text of their shown fields, so two elements with
                // equal values in every field fall in one group.
                return Find(doc, k => side?[k] ?? parameters![k], show, on)
                    .GroupBy(e => Text(show.Select(f => Field(e, f, on)).ToList()))
                    .ToDictionary(g => g.Key!, g => (Row: show.Select(f => Field(g.First(), f, on)), Count: g.Count()));
            }).ToList();
            int Count(int side, string key) => sides.ElementAtOrDefault(side) is { } one && one.TryGetValue(key, out var x) ? x.Count : 0;
            // Keys whose counts are equal on both sides are not listed. A key missing from one
            // side counts 0 there.
            var keys = sides.SelectMany(x => x.Keys).Distinct().Where(k => Count(0, k) != Count(1, k)).ToList();
            return new
            {
                count = keys.Sum(k => Math.Abs(Count(0, k) - Count(1, k))),
                columns = show.Concat(new[] { "first", "second" }),
                rows = keys.Select(k => (sides[0].TryGetValue(k, out var x) ? x : sides[1][k]).Row.Concat(new object[] { Count(0, k), Count(1, k) })),
            };
        }
        // group_by is validated along with the shown fields. A null group_by is skipped by the
        // OfType<string> filter in Find.
        var found = Find(doc, k => parameters?[k], show.Append(groupBy), to);
        if (groupBy is not null)
        {
            return new
            {
                count = found.Count,
                columns = new[] { groupBy, "count" },
                rows = found.GroupBy(e => Text(Field(e, groupBy, to)))
                    .OrderByDescending(g => g.Count())
                    .Select(g => new object?[] { g.Key, g.Count() }),
            };
        }
        // id always leads the columns, so each row can be traced back to its element.
        var columns = show.Prepend("id").ToList();
        return new
        {
            count = found.Count,
            columns,
            rows = found.Select(e => columns.Select(f => Field(e, f, to))),
        };
    }

    /// <summary>
    /// The elements a `to` object finds, each with its bounding box.
    /// </summary>
    /// <remarks>Elements without a bounding box are left out.</remarks>
    private static List<(Element E, BoundingBoxXYZ? Box)>? Targets(Document doc, JsonNode? to) =>
        to is not JsonObject t ? null
        : Find(doc, k => t[k], [], null)
            .Select(o => (o, o.get_BoundingBox(null)))
            .Where(x => x.Item2 is not null)
            .ToList();

    /// <summary>
    /// The elements matching, from the whole model or just what `view` shows.
    /// </summary>
    /// <remarks>
    /// Validates every field name up front, so a value like "Walll" is an error rather than just no results, with the names that are there suggested.
    /// </remarks>
    private static List<Element> Find(Document doc, Func<string, JsonNode?> p, IEnumerable<string?> fields, List<(Element E, BoundingBoxXYZ? Box)>? to)
    {
        var view = p.Invoke("view")?.GetValue<string>();
        var where = p.Invoke("where")?.AsObject()
            ?.ToDictionary(w => w.Key, w => w.Value!.GetValue<string>())
            ?? [];
        List<long>? ids = p.Invoke("ids")?.AsArray().Select(n => n!.GetValue<long>()).ToList();
        var category = p.Invoke("category")?.GetValue<string>();
        var family = p.Invoke("family")?.GetValue<string>();
        var type = p.Invoke("type")?.GetValue<string>();
        var found = Elements(doc, category, ids, view is null ? null : ViewNamed(doc, view))
            .Where(e => family is null || Same(Type(e)?.FamilyName, family))
            .Where(e => type is null || Same(Type(e)?.Name, type))
            .ToList();
        foreach (var field in fields.OfType<string>().Concat(where.Keys))
        {
            // Checks are skipped when nothing was found, since there are then no elements to read
            // names from. A field name counts as present if any one of the found elements has it.
            if (found.Count > 0 && !Computed.Contains(field, StringComparer.OrdinalIgnoreCase)
                && !found.Any(e => Param(e, field) is not null))
            {
                throw Invalid($"No field '{field}' on these elements", field,
                    Computed.Concat(found.Take(50).SelectMany(x => x.Parameters.Cast<Parameter>().Concat(Type(x)?.Parameters.Cast<Parameter>() ?? [])).Select(x => x.Definition.Name)).Distinct());
            }
        }
        // The where conditions run after the name check, so a misspelled condition raises an error
        // rather than quietly matching nothing.
        return found.Where(e => where.All(w => Matches(e, w.Key, w.Value, to))).ToList();
    }

    /// <summary>
    /// The candidates: `category` and `ids` as given, limited to what `view` shows.
    /// </summary>
    /// <remarks>
    /// The category is matched on its id, and `ids` against the membership of one query of what the view shows.
    /// </remarks>
    private static IEnumerable<Element> Elements(Document doc, string? category, List<long>? ids, View? view)
    {
        var all = doc.Settings.Categories.Cast<Category>().ToList();
        var cat = category is null ? null : Named(all, category)
            ?? throw Invalid($"No category '{category}'", category, all.Select(c => c.Name));
        var scope = view is null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, view.Id);
        var collector = scope.WhereElementIsNotElementType();
        if (ids is not null)
        {
            // Given ids bypass the collector. They are kept only if the view's collector also
            // lists them, and an id with no element is dropped.
            var shown = view is null ? null : new HashSet<ElementId>(collector.ToElementIds());// instances only
            return ids.Select(i => doc.GetElement(ToId(i))).OfType<Element>()
                .Where(e => (cat is null || cat.Id.Equals(e.Category?.Id)) && (shown is null || shown.Contains(e.Id)));
        }
        // Without a category, elements that have no category are excluded.
        return cat is not null ? collector.OfCategoryId(cat.Id) : collector.Where(e => e.Category is not null);
    }

    /// <summary>
    /// The view a name or an id means.
    /// </summary>
    /// <remarks>
    /// A name can be more than one view, and then the answer would be one of them arbitrarily, so it has to be said that there are several instead.
    /// A sheet's number is the name it's asked for by.
    /// </remarks>
    private static View ViewNamed(Document doc, string name)
    {
        // Templates are left out: they are not views anything is shown in.
        var all = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
        var views = all.Where(v => Same(v.Name, name) || (v is ViewSheet sheet && Same(sheet.SheetNumber, name))
            || Id(v.Id).ToString() == name).ToList();
        return views.Count switch
        {
            0 => throw Invalid($"No view or sheet '{name}'", name, all.Select(v => v.Name)),
            1 => views[0],
            _ => throw new JsonRpcDispatchException("REVIT.INVALID_INPUT",
                $"{views.Count} views are named '{name}': {string.Join(", ", views.Select(v => $"{Id(v.Id)} ({v.ViewType})"))}. Give the one meant by its id."),
        };
    }

    /// <summary>A category by its name or its built-in name, with or without the OST_ prefix.</summary>
    internal static Category? Named(List<Category> all, string category) => all.FirstOrDefault(c =>
        Same(c.Name, category) || Same(c.BuiltInCategory.ToString(), category) || Same(c.BuiltInCategory.ToString(), "OST_" + category));

    /// <summary>
    /// One field's value: one of the computed ones (location as JSON source), else the parameter by that name.
    /// </summary>
    /// <remarks>
    /// A computed field the element simply doesn't have is null all the same - a wall, where "outer diameter" measures none, it can't be a failure for every one of them.
    /// But one that fails in Revit is still reported, to log, once per field and message.
    /// </remarks>
    internal static object? Field(Element e, string field, List<(Element E, BoundingBoxXYZ? Box)>? to = null)
    {
        try { return Compute(e, field, to); }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // The key is the field name with the message and not the element, so the same failure
            // is logged once for the whole model.
            if (Failed.Add($"{field}: {ex.Message}"))
                PluginLog.Info($"field '{field}' of {Id(e.Id)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Field names match without regard to case. Any name that is not a computed field reads the
    /// parameter of that name.
    /// </summary>
    private static object? Compute(Element e, string field, List<(Element E, BoundingBoxXYZ? Box)>? to) => field.ToLowerInvariant() switch
    {
        "id" => Id(e.Id),
        "category" => e.Category?.Name,
        "family" => Type(e)?.FamilyName,
        "type" => Type(e)?.Name,
        "size" => Connectors(e).Where(c => c.ConnectorType == Autodesk.Revit.DB.ConnectorType.End && c.Domain != Domain.DomainElectrical).Select(Size).Distinct().ToList()
            is { Count: > 0 } sizes ? string.Join("-", sizes) : Value(Param(e, "Size")),
        "length" => (e.Location as LocationCurve)?.Curve is { IsBound: true } c ? Mm(c.Length) : null,
        "location" => e is Viewport ? null
            : e is IndependentTag t ? Point(t.TagHeadPosition)
            : e is TextNote n ? Point(n.Coord)
            : e is Dimension d ? (d.NumberOfSegments == 0 ? d.Origin : d.Segments[0].Origin) is { } o && !o.IsZeroLength() ? Point(o) : null
            : e is Stairs s && Print.Runs(s).FirstOrDefault() is { } run && Print.Walk(run) is var points && points is not null ? points
            : e is Railing r && r.GetPath() is { Count: > 0 } path ? Chain(path)
            // an instance on a curved wall: its point projected onto the wall's arc, at its own height
            : e is FamilyInstance { Host: Wall { Location: LocationCurve { Curve: Arc arc } }, Location: LocationPoint { Point: var p } }
                  && arc.Project(p)?.XYZPoint is { } q
                  ? Point(new XYZ(q.X, q.Y, p.Z))
            : e.Location is LocationPoint lp ? Point(lp.Point)
            : e.Location is LocationCurve { Curve.IsBound: true } lc ? Chain([lc.Curve])
            : null,
        "level" => e.Document.GetElement(LevelOf(e))?.Name,
        "system" => string.Join(", ", Systems(e).Select(s => $"{s.Name} ({e.Document.GetElement(s.GetTypeId())?.Name})")),
        "connected to" => Connectors(e).SelectMany(Partners).Select(o => Id(o.Id)).Distinct().OrderBy(i => i).ToList(),
        "open ends" => Connectors(e).Where(c => c.ConnectorType == Autodesk.Revit.DB.ConnectorType.End && !c.IsConnected)
            .Select(c => new { point = Point(c.Origin), direction = Direction(c.CoordinateSystem.BasisZ) }).ToList(),
        "workset" => e.Document.IsWorkshared ? e.Document.GetWorksetTable().GetWorkset(e.WorksetId).Name : null,
        "level offset" => First(e, BaseOffsets) is var b && First(e, TopOffsets) is { } t ? new[] { b, t } : b,
        // the equipment at the head of a mechanical system the element is on, other than itself
        "serves" => Systems(e).OfType<MechanicalSystem>().Select(s => s.BaseEquipment)
            .FirstOrDefault(u => u != null && u.Id != e.Id) is { } up ? Id(up.Id) : null,
        // a nested family's parent, or for a stair run, landing or rail the element that owns it
        "part of" => e is FamilyInstance { SuperComponent: { } super } ? (object)Id(super.Id)
                   : e.Category is { } cat && Parts.Contains(cat.BuiltInCategory) ? Id(Owner(e)) : null,
        "host id" => e switch
        {
            FamilyInstance i when i.Host is { } h => Id(h.Id),
            Structure.Rebar r => Id(r.GetHostId()),
            WallFoundation f => Id(f.WallId),
            Railing { HostId: var hid } when hid != ElementId.InvalidElementId => Id(hid),
            Structure.AreaReinforcement a => Id(a.GetHostId()),
            Structure.PathReinforcement p => Id(p.GetHostId()),
            Structure.FabricArea fa => Id(fa.HostId),
            Opening { Host: { } oh } => Id(oh.Id),
            Toposolid { HostTopoId: var tid } when tid != ElementId.InvalidElementId => Id(tid),
            _ => null,
        },
        "joined" => Autodesk.Revit.DB.JoinGeometryUtils.GetJoinedElements(e.Document, e).Select(Id).ToList(),
        // round runs only
        "outer diameter" => e is MEPCurve && Connectors(e).Any(c => c.Shape == ConnectorProfileType.Round)
            ? First(e, Diameters) : null,
        "bbox" => e.get_BoundingBox(null) is { } b ? new[] { Point(b.Min), Point(b.Max) } : null,
        "connectors" => Connectors(e).Select(c => new
        {
            point = Point(c.Origin),
            direction = Direction(c.CoordinateSystem.BasisZ),
            size = c.Domain == Domain.DomainElectrical ? null : Size(c),
            system = System(c)?.Name,
            connected = Partners(c).Select(o => (long?)Id(o.Id)).FirstOrDefault(),
        }).ToList(),
        "network" => Network(e),
        "cover" => e is Structure.Rebar r && e.Document.GetElement(r.GetHostId()) is { } host ? Cover(r, host) : null,
        "view" => e is Viewport v ? e.Document.GetElement(v.ViewId)?.Name
                : e is ScheduleSheetInstance s ? e.Document.GetElement(s.ScheduleId)?.Name : null,
        "crop" => e is View cv && cv.CropBoxActive
            ? new[] { Point(cv.CropBox.Transform.OfPoint(cv.CropBox.Min)), Point(cv.CropBox.Transform.OfPoint(cv.CropBox.Max)) } : null,
        // a plan position to the nearest 10 mm: the point, a curve's middle, else the bounding box's centre
        "xy" => Spot(e) is { } spot ? new[] { Math.Round(spot.X * 30.48) * 10 + 0, Math.Round(spot.Y * 30.48) * 10 + 0 } : null,
        "inside" or "above" or "below" or "nearest" => Relate(e, field.ToLowerInvariant(),
            to ?? throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"'{field}' is measured against the elements `to` finds: add one, as {{\"category\": \"Structural Framing\"}}.")),
        _ => Value(Param(e, field)),
    };

    /// <summary>A connector's cross-section in mm - x on its width, round by its diameter.</summary>
    private static string Size(Autodesk.Revit.DB.Connector c) =>
        string.Join("x", (c.Shape == ConnectorProfileType.Round ? new[] { 2 * c.Radius } : new[] { c.Width, c.Height }).Select(f => Text(Mm(f))));

    /// <summary>
    /// A connector counts only when it and its partner are both physical. A reference back to the
    /// same owner is dropped, so an element is never its own partner.
    /// </summary>
    private static IEnumerable<Element> Partners(Autodesk.Revit.DB.Connector c) => (c.ConnectorType & Autodesk.Revit.DB.ConnectorType.Physical) == 0 || !c.IsConnected
        // a connector nobody's joined to connects nothing, so its references aren't asked for
        ? (IEnumerable<Element>)[]
        : c.AllRefs.Cast<Autodesk.Revit.DB.Connector>()
            .Where(r => (r.ConnectorType & Autodesk.Revit.DB.ConnectorType.Physical) != 0 && !r.Owner.Id.Equals(c.Owner.Id))
            .Select(r => r.Owner);

    /// <summary>Every element reachable from `e` through connected connectors - the whole run, not just the direct neighbours `connected to` gives.</summary>
    /// <remarks>`e` itself is left out.</remarks>
    private static List<long> Network(Element e)
    {
        // The start element is seeded as seen so that a loop back to it is not queued again. It is
        // removed after the walk.
        var seen = new HashSet<long> { Id(e.Id) };
        var pending = new Queue<Element>([e]);
        while (pending.Count > 0)
            foreach (var o in Connectors(pending.Dequeue()).SelectMany(Partners))
                if (seen.Add(Id(o.Id))) pending.Enqueue(o);
        seen.Remove(Id(e.Id));
        return seen.OrderBy(i => i).ToList();
    }

    /// <summary>
    /// What cover a rebar has against its host: from points along each bar's centreline inside
    /// the host, the distance to each face, less the bar's nominal radius.
    /// </summary>
    /// <remarks>
    /// "outside host" when no bar runs inside it; a side no face was found on is null.
    /// `defined` is the cover types the host's cover parameters name.
    /// </remarks>
    private static object? Cover(Structure.Rebar r, Element host)
    {
        var solids = ModelCheck.Solids(host.get_Geometry(new Options())).ToList();
        var inside = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
        var segments = Enumerable.Range(0, r.NumberOfBarPositions).Where(r.DoesBarExistAtPosition)
            .SelectMany(i => r.GetTransformedCenterlineCurves(false, false, false, Structure.MultiplanarOption.IncludeOnlyPlanarCurves, i))
            .SelectMany(c => solids.Select(s => s.IntersectWithCurve(c, inside)))
            .SelectMany(hit => Enumerable.Range(0, hit.SegmentCount).Select(hit.GetCurveSegment))
            .ToList();
        // No part of any bar runs inside the host's solids, so no face distances can be measured.
        if (segments.Count == 0) return "outside host";
        // to the centreline per face, then to the bar's own surface - the nominal radius off it
        var half = ((Structure.RebarBarType)r.Document.GetElement(r.GetTypeId())).BarNominalDiameter / 2;
        // Each inside segment is sampled at its start, its middle and its end, using normalized
        // parameters.
        var samples = new[] { 0.0, 0.5, 1.0 };
        var gaps = segments
            .SelectMany(c => samples.Select(t => (c, t)))
            .SelectMany(p => solids.SelectMany(s => s.Faces.Cast<Face>()).Select(f => (p.c, p.t, f)))
            .Select(a => (a.f, hit: a.f.Project(a.c.Evaluate(a.t, true))))
            .Where(a => a.hit is not null && a.hit.Distance > 1.0 / 304.8)
            .Select(a => (a.hit, n: a.f.ComputeNormal(a.hit.UVPoint)))
            .Select(a => (side: a.n.Z > 0.7 ? "top" : a.n.Z < -0.7 ? "bottom" : "sides", gap: a.hit.Distance))
            .ToList();
        // The least gap on a side, less the bar's radius. For example a 45 mm centreline gap with
        // a 16 mm bar gives 37 mm. Null when no face fell on that side.
        static double? Min(List<(string side, double gap)> g, string side, double half) =>
            g.Where(x => x.side == side).Select(x => (double?)Mm(x.gap - half)).Min();
        double? Param(BuiltInParameter id) => host.get_Parameter(id)?.AsElementId() is { } eid &&
            r.Document.GetElement(eid) is Structure.RebarCoverType type ? Mm(type.CoverDistance) : null;
        return new { top = Min(gaps, "top", half), bottom = Min(gaps, "bottom", half), sides = Min(gaps, "sides", half),
                     defined = new
                     {
                         top = Param(BuiltInParameter.CLEAR_COVER_TOP),
                         bottom = Param(BuiltInParameter.CLEAR_COVER_BOTTOM),
                         sides = Param(BuiltInParameter.CLEAR_COVER_OTHER),
                     } };
    }

    /// <summary>The element a part belongs to: a hosted instance's host, a stair run's or landing's stair, a rail's railing; else the element itself.</summary>
    internal static ElementId Owner(Element e) => e switch
    {
        FamilyInstance { Host: { } host } => host.Id,
        StairsRun run => run.GetStairs().Id,
        StairsLanding landing => landing.GetStairs().Id,
        ContinuousRail rail => rail.HostRailingId,
        _ => e.Id,
    };

    /// <summary>Where an element is in plan: its point, the middle of its curve, else the centre of its bounding box.</summary>
    private static XYZ? Spot(Element e) => e.Location switch
    {
        LocationPoint lp => lp.Point,
        LocationCurve { Curve.IsBound: true } lc => lc.Curve.Evaluate(0.5, true),
        _ => e.get_BoundingBox(null) is { } b ? (b.Min + b.Max) / 2 : null,
    };

    /// <summary>
    /// How `e` sits against the elements `to` found: the ones it's inside, or the closest one above, below or nearest with its gap in mm.
    /// </summary>
    /// <remarks>Rooms and spaces test their own volume; everything else its bounding box. Above and below count only what overlaps in plan.</remarks>
    private static object? Relate(Element e, string how, List<(Element E, BoundingBoxXYZ? Box)> to)
    {
        // An element is never related to itself when it also appears among the targets.
        var others = to.Where(x => !x.E.Id.Equals(e.Id)).ToList();
        if (how == "inside")
        {
            var p = Spot(e);
            if (p is null) return null;
            return others.Where(x => x.E switch
            {
                Room room => room.IsPointInRoom(p),
                Space space => space.IsPointInSpace(p),
                _ => p.X >= x.Box!.Min.X && p.X <= x.Box.Max.X && p.Y >= x.Box.Min.Y && p.Y <= x.Box.Max.Y
                     && p.Z >= x.Box.Min.Z && p.Z <= x.Box.Max.Z,
            }).Select(x => Id(x.E.Id)).ToList();
        }
        var a = e.get_BoundingBox(null);
        if (a is null) return null;
        // Strict inequalities: boxes that only touch at an edge in plan do not overlap.
        bool Overlaps(BoundingBoxXYZ b) => a.Min.X < b.Max.X && b.Min.X < a.Max.X && a.Min.Y < b.Max.Y && b.Min.Y < a.Max.Y;
        var gaps = how switch
        {
            "above" => others.Where(x => Overlaps(x.Box!) && x.Box!.Min.Z >= a.Max.Z).Select(x => (x.E, Gap: x.Box!.Min.Z - a.Max.Z)),
            "below" => others.Where(x => Overlaps(x.Box!) && x.Box!.Max.Z <= a.Min.Z).Select(x => (x.E, Gap: a.Min.Z - x.Box!.Max.Z)),
            _ => others.Select(x => (x.E, Gap: Math.Sqrt(
                Math.Pow(Apart(a.Min.X, a.Max.X, x.Box!.Min.X, x.Box.Max.X), 2)
                + Math.Pow(Apart(a.Min.Y, a.Max.Y, x.Box.Min.Y, x.Box.Max.Y), 2)
                + Math.Pow(Apart(a.Min.Z, a.Max.Z, x.Box.Min.Z, x.Box.Max.Z), 2)))),
        };
        // Null when no target qualifies. Otherwise the single closest target is returned.
        return gaps.OrderBy(g => g.Gap).Select(g => new { id = Id(g.E.Id), distance = Mm(g.Gap) }).FirstOrDefault();
    }

    /// <summary>The level an element is on: its own, else one of its level parameters, else its host's.</summary>
    /// <remarks>An opening takes the level of what it's cut in, a railing that of its host.</remarks>
    internal static ElementId LevelOf(Element e)
    {
        // The element's own level comes first. The level parameters are tried in array order after
        // that, and the first valid id wins.
        if (e.LevelId != ElementId.InvalidElementId) return e.LevelId;
        var id = LevelParams.Select(e.get_Parameter).Select(p => p?.AsElementId())
            .FirstOrDefault(i => i is not null && i != ElementId.InvalidElementId);
        if (id is null)
        {
            Element? host = e is Opening o ? o.Host : e is Railing r ? e.Document.GetElement(r.HostId) : null;
            // The function recurses through the host. InvalidElementId comes back when nothing
            // yields a level, and GetElement then gives null for the name.
            id = host is not null ? LevelOf(host) : ElementId.InvalidElementId;
        }
        return id;
    }

    /// <summary>One of several candidate length parameters, for categories that spell it differently.</summary>
    private static double? First(Element e, BuiltInParameter[] lengths)
    {
        // The first parameter that exists and has a value wins, so array order decides between the
        // spellings.
        var p = lengths.Select(e.get_Parameter).FirstOrDefault(p => p is not null && p.HasValue);
        return p is null ? null : Mm(p.AsDouble());
    }

    /// <summary>Whether a field's value is the one given, as text; `system` matches any of the element's systems by name or type.</summary>
    private static bool Matches(Element e, string field, string value, List<(Element E, BoundingBoxXYZ? Box)>? to) =>
        Same(field, "system") ? Systems(e).Any(s => Same(s.Name, value) || Same(e.Document.GetElement(s.GetTypeId())?.Name, value))
        : Same(Text(Field(e, field, to)), value);

    /// <summary>Every system the element's connectors are on, each once - a terminal fed two ways is two systems.</summary>
    internal static IEnumerable<MEPSystem> Systems(Element e) => Connectors(e).Select(System).OfType<MEPSystem>().GroupBy(s => Id(s.Id)).Select(g => g.First());

    /// <summary>A connector's system; null where asking for it throws.</summary>
    private static MEPSystem? System(Autodesk.Revit.DB.Connector c)
    {
        // Reading a connector's system can throw InvalidOperationException. That case is treated
        // as having no system.
        try { return c.MEPSystem; }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return null; }
    }

    /// <summary>An element's connectors, ordered by id, so the same network is the same JSON.</summary>
    /// <remarks>None for an element without a connector manager.</remarks>
    private static IEnumerable<Autodesk.Revit.DB.Connector> Connectors(Element e) =>
        (e switch
        {
            MEPCurve c => c.ConnectorManager,
            FamilyInstance i => i.MEPModel?.ConnectorManager,
            FabricationPart fp => fp.ConnectorManager,
            _ => null,
        })?.Connectors.Cast<Autodesk.Revit.DB.Connector>().OrderBy(c => c.Id).ToList() ?? [];

    /// <summary>The parameter a name means on this element, its type's if not its own - what a schedule field's name is looked up by.</summary>
    internal static Parameter? Param(Element e, string name) => e.LookupParameter(name) ?? Type(e)?.LookupParameter(name);

    /// <summary>A parameter's value spelled the way a schedule's cell is: numbers in the display unit, ids and text as they are.</summary>
    internal static string? Value(Parameter? p) => p?.StorageType == StorageType.String ? p.AsString() : p?.AsValueString();

    /// <summary>An element's element type, which is where a type-side parameter is looked up.</summary>
    internal static ElementType? Type(Element e) => e.Document.GetElement(e.GetTypeId()) as ElementType;

    /// <summary>
    /// Strings pass through unchanged, and anything else is JSON-serialized, so lists and points
    /// compare and group as their JSON text.
    /// </summary>
    private static string? Text(object? value) => value as string ?? (value is null ? null : JsonSerializer.Serialize(value));

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    internal static JsonRpcDispatchException Invalid(string what, string wanted, IEnumerable<string> names)
    {
        var near = Suggestions.Nearest(wanted, names);
        return new JsonRpcDispatchException("REVIT.INVALID_INPUT",
            near.Count > 0 ? $"{what}. Did you mean: {string.Join(", ", near)}?" : $"{what}. Some there are: {string.Join(", ", names.OrderBy(n => n).Take(40))}.");
    }

    /// <summary>An element id as a number.</summary>
    internal static long Id(ElementId id) => long.Parse($"{id}");

    internal static ElementId ToId(long id) => new(id);
    /// <summary>
    /// Feet to millimetres, rounded to 0.1 mm; for example 1.5 ft is 457.2 mm. The + 0 turns a
    /// negative zero from rounding into 0, so it never prints as -0.
    /// </summary>
    internal static double Mm(double feet) => Math.Round(feet * 304.8, 1) + 0;

    internal static double[] Point(XYZ p) => [Mm(p.X), Mm(p.Y), Mm(p.Z)];

    /// <summary>A path as points: its start, each curve's end, and the middle of every arc before its end.</summary>
    private static List<object> Chain(IList<Curve> curves)
    {
        var points = new List<object> { Point(curves[0].GetEndPoint(0)) };
        foreach (var c in curves)
        {
            if (c is Arc) points.Add(new { mid = Point(c.Evaluate(0.5, true)) });
            points.Add(Point(c.GetEndPoint(1)));
        }
        return points;
    }

    /// <summary>
    /// The + 0 turns a rounded -0 into 0, so a direction pointing straight along an axis prints as
    /// 0 rather than -0.
    /// </summary>
    private static double[] Direction(XYZ d) => [Math.Round(d.X, 3) + 0, Math.Round(d.Y, 3) + 0, Math.Round(d.Z, 3) + 0];

    /// <summary>
    /// The gap between two intervals on one axis, 0 where they overlap or touch. For example [0,2]
    /// and [5,6] are 3 apart, and [0,2] and [1,6] are 0 apart.
    /// </summary>
    internal static double Apart(double lo, double hi, double lo2, double hi2) => Math.Max(0, Math.Max(lo2 - hi, lo - hi2));
}
