/*
 * Lays Revit rebar laps, reports the placement settings of an existing element, applies a project
 * setup, and writes a record's workset, phase and parameters onto an element. Said dispatches on
 * the element's kind: parts held by an owner report only a partOf id through Owned, reinforcement
 * merges Host settings with its own layout, hooks and spacing, and other kinds fall through to the
 * ramp, floor, stairs or sweep readers. Own and Group gather the ids that live and die together,
 * and Rebuilt compares them with what CommandDispatcher.TakenDown would also remove, throwing when
 * anything outside that set would go. Setup routes each change through Attempt, so each item runs
 * in its own SubTransaction and a refused one is rolled back and appended to the failed list
 * instead of stopping the rest.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using Conduit = Autodesk.Revit.DB.Electrical.Conduit;
using Duct = Autodesk.Revit.DB.Mechanical.Duct;
using Floor = Autodesk.Revit.DB.Floor;
using Pipe = Autodesk.Revit.DB.Plumbing.Pipe;
using Stairs = Autodesk.Revit.DB.Architecture.Stairs;
using Ixtavex.Core;
namespace Ixtavex.Revit;

public static partial class Print
{
    /// <summary>
    /// Whether [old] has a surviving element that dies with it. Gone is
    /// fine, it is the Revert; alive is the bill: deps, closure, run, abort.
    /// </summary>
    static bool Rebuilt(Element old) =>
        Own(old).Select(old.Document.GetElement).SelectMany(CommandDispatcher.TakenDown)
            .FirstOrDefault(e => !Own(old).Contains(e.Id)) is { } dep
                ? throw new JsonRpcDispatchException("REVIT.INVALID_INPUT",
                    $"rebuilding it would take down {dep.Category.Name} {dep.Id}; left as it was")
                : false;

    /// <summary>
    /// Lap [rb] against its neighbours in its run, end to end, as one
    /// chain. settings.lap: {"lap_d" type-up, "stock" max bar length}. The
    /// type is mode {"lap"}; Revit's only honest setting of it is the value
    /// change.
    /// </summary>
    static (int splices, IList<ElementId> kept) Splice(Ctx c, JsonObject o, Rebar rb)
    {
        // settings.lap must be present: the null-forgiving reads throw on a missing settings or
        // lap object rather than skipping the splice.
        var doc = c.Doc; JsonNode lap = o["settings"]!["lap"]!;
        // The splice type name carries the lap multiplier, so each distinct lap_d gets its own
        // type; lap_d 40 gives "Ixtavex lap 40d".
        var name = $"Ixtavex lap {lap["lap_d"]}d";
        // A splice type of that exact name is reused when the document already has one, so
        // repeated calls with the same lap_d create no duplicates.
        var type = RebarSpliceTypeUtils.GetAllRebarSpliceTypes(doc).FirstOrDefault(id => doc.GetElement(id).Name == name);
        if (type == null)
        {
            // Only a newly made type gets its lap length multiplier set; an existing type of the
            // same name keeps whatever multiplier it already has.
            type = RebarSpliceTypeUtils.CreateRebarSpliceType(doc, name).Id;
            RebarSpliceTypeUtils.SetLapLengthMultiplier(doc, type, lap["lap_d"]!.GetValue<double>());
        }
        var options = new RebarSpliceOptions(doc, type, RebarSplicePosition.Start);
        var rules = RebarSpliceRules.Create(doc);
        // stock goes through c.Ft and must yield a value; .Value throws when it yields none.
        var stock = c.Ft(lap["stock"])!.Value;
        // The minimum is clamped to the stock so it never exceeds the maximum: with stock 12 ft
        // and a current minimum of 15 ft both become 12 ft, while a minimum of 3 ft stays 3 ft.
        rules.SetMaximumAndMinimumBarLength(stock, Math.Min(rules.MinimumBarLength, stock));
        // This only computes where the splices would fall; SpliceRebar below is what changes the
        // model.
        var r = RebarSpliceUtils.GetSpliceGeometries(doc, rb.Id, options, rules);
        // Bars already within the stock length need no laps, reported as zero splices and an empty
        // kept list rather than as an error.
        if (r.Error == RebarSpliceByRulesError.AllRebarsHaveGoodLength) return (0, new List<ElementId>());
        // Any other rules error reaches the caller under Revit's own error name.
        if (r.Error != RebarSpliceByRulesError.None)
            throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"Revit cannot lap these bars: {r.Error}");
        // kept holds the ids SpliceRebar returns for the resulting bars.
        var kept = RebarSpliceUtils.SpliceRebar(doc, rb.Id, options, r.GetSpliceGeometries());
        // The splice count is the number of splice geometries that were applied.
        return (r.GetSpliceGeometries().Count, kept);
    }

    /// <summary>
    /// The ids that stand and fall with [e]: its splice chain, then the bars
    /// or sheets of its reinforcement system.
    /// </summary>
    static List<ElementId> Own(Element e)
    {
        // A bar in a splice chain contributes every chain member; any other element contributes
        // just its own id.
        var group = Group(e);
        // Area and path reinforcement add their rebar-in-system ids and a fabric area adds its
        // sheets; every other element adds nothing here.
        IList<ElementId> system = e switch
        {
            AreaReinforcement area => area.GetRebarInSystemIds(),
            PathReinforcement path => path.GetRebarInSystemIds(),
            FabricArea fabric => fabric.GetFabricSheetElementIds(),
            _ => new List<ElementId>()
        };
        // Chain ids come first, then system ids.
        return [.. group, .. system];
    }

    /// <summary>
    /// The splice chain a bar belongs to, or the element alone.
    /// </summary>
    static IList<ElementId> Group(Element e) =>
        e is Rebar rebar && RebarSpliceUtils.GetSpliceChain(rebar) is { Count: > 0 } chain
            ? chain.ToList()
            : [e.Id];

    /// <summary>
    /// The insulation and lining on [m], each by its type and thickness.
    /// </summary>
    static Dictionary<string, object?> Lagged(MEPCurve m)
    {
        var doc = m.Document;
        // Cable trays, conduits and wires are not queried for insulation and get an empty set.
        ICollection<ElementId> insulation = m is CableTray or Conduit or Wire
            ? new List<ElementId>()
            : InsulationLiningBase.GetInsulationIds(doc, m.Id);
        // Only ducts are queried for lining.
        ICollection<ElementId> lining = m is Duct
            ? InsulationLiningBase.GetLiningIds(doc, m.Id)
            : new List<ElementId>();
        // Each item is keyed by kind alone, lining for DuctLining and insulation otherwise, so one
        // of each can be reported and ToDictionary throws if two items share a kind.
        return insulation.Concat(lining).Select(doc.GetElement).OfType<InsulationLiningBase>()
            .ToDictionary(i => i is DuctLining ? "lining" : "insulation", i => (object?)new Dictionary<string, object?>
            {
                // The type reads as Family: Type, or null when its id does not resolve to an
                // ElementType; thickness is converted to mm.
                ["type"] = doc.GetElement(i.GetTypeId()) is ElementType t ? t.FamilyName + ": " + t.Name : null,
                ["thickness"] = Query.Mm(i.Thickness)
            });
    }

    /// <summary>
    /// Everything placing one place gets Revit to say (a new place is reviewed
    /// leaving, never only arriving).
    /// </summary>
    internal static Dictionary<string, object?> Said(Element e)
    {
        // Cases are tried top to bottom; a case that breaks falls through to the ramp, floor,
        // stairs and sweep readers after the switch.
        switch (e)
        {
            case InsulationLiningBase lining:
                // Insulation and lining report only their host.
                return Owned(e, lining.HostElementId);
            case MEPCurve curve:
                // An MEP curve without insulation or lining falls through to the generic readers.
                if (Lagged(curve) is { Count: > 0 } lagged)
                    return new() { ["settings"] = lagged };
                break;
            case RebarInSystem inSystem:
                return Owned(e, inSystem.SystemId);
            case FabricSheet sheet:
                // A fabric sheet outside any fabric area is read further down like a standalone
                // element.
                if (sheet.FabricAreaOwnerId != ElementId.InvalidElementId)
                    return Owned(e, sheet.FabricAreaOwnerId);
                break;
            case Rebar rebar:
            {
                // Only the first bar of a splice chain reports settings; every other member points
                // back to it, so the chain is described once.
                if (Group(rebar)[0] != rebar.Id) return Owned(e, Group(rebar)[0]);
                var rule = rebar.LayoutRule;
                var settings = Host(e, rebar.GetHostId());
                // Stored placing JSON from PlacingOf is merged over the host settings, each value
                // kept as a deep clone.
                if (PlacingOf(rebar) is { } kept)
                    foreach (var kv in JsonNode.Parse(kept)!.AsObject()) settings[kv.Key] = kv.Value?.DeepClone();
                // Layout, count and spacing are written after the merge, so the bar's current
                // values replace stored ones under the same keys.
                settings["layout"] = rule.ToString();
                // Count is reported only for the rules that fix a number of bars.
                if (rule is RebarLayoutRule.FixedNumber or RebarLayoutRule.NumberWithSpacing)
                    settings["count"] = rebar.NumberOfBarPositions;
                // Spacing, in mm, is reported for every rule but Single and FixedNumber, e.g.
                // NumberWithSpacing.
                if (rule is not (RebarLayoutRule.Single or RebarLayoutRule.FixedNumber))
                    settings["spacing"] = Query.Mm(rebar.MaxSpacing);
                // Hooks are read at ends 0 and 1 into a two-item list, nulls kept in place, and
                // reported only when at least one end has a hook.
                var hooks = new[] { 0, 1 }.Select(end => Hook(rebar, end)).ToList();
                if (hooks.Any(h => h != null)) settings["hooks"] = hooks;
                return new() { ["level"] = null, ["settings"] = settings };
            }
            case AreaReinforcement area:
            {
                // The bottom layer is used when its active flag reads 1, otherwise top, and that
                // layer's bar type and spacing are then read.
                var layer = area.get_Parameter(Layer("ACTIVE", "bottom", 1)).AsInteger() == 1 ? "bottom" : "top";
                return new()
                {
                    ["level"] = null,
                    ["type"] = TypeOf(e, area.get_Parameter(Layer("BAR_TYPE", layer, 1)).AsElementId()),
                    ["settings"] = new Dictionary<string, object?>(Host(e, area.GetHostId())) { ["spacing"] = Length(e, Layer("SPACING", layer, 1)) }
                };
            }
            case PathReinforcement path:
            {
                // The path is reported as a 2D line from the start of its first curve to the end
                // of its last, taking only the first two coordinates of each point.
                var curves = path.GetCurveElementIds().Select(id => CurveOf(e, id)).ToList();
                return new()
                {
                    ["level"] = null,
                    ["type"] = TypeOf(e, path.get_Parameter(BuiltInParameter.PATH_REIN_TYPE_1).AsElementId()),
                    ["line"] = new[] { curves[0].GetEndPoint(0), curves.Last().GetEndPoint(1) }.Select(q => Query.Point(q).Take(2)),
                    ["settings"] = new Dictionary<string, object?>(Host(e, path.GetHostId())) { ["spacing"] = Length(e, BuiltInParameter.PATH_REIN_SPACING) }
                };
            }
            case FabricArea fabric:
                return new() { ["level"] = null, ["type"] = TypeOf(e, fabric.FabricSheetTypeId), ["settings"] = Host(e, fabric.HostId) };
            case Wall wall:
                // Curtain walls start from their curtain settings and other walls from an empty
                // dictionary before Height adds to them.
                return Height(wall, wall.CurtainGrid == null ? new Dictionary<string, object?>() : Curtain(wall));
            case FamilyInstance instance:
                // A panel in its host curtain wall's grid reports only that wall as its owner.
                if (instance.Host is Wall host && host.CurtainGrid is { } grid && grid.GetPanelIds().Contains(instance.Id))
                    return Owned(e, host.Id);
                // Doors and windows report their facing and hand flips; other family instances
                // fall through.
                if (instance.Category?.BuiltInCategory is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows)
                    return new()
                    {
                        ["settings"] = new Dictionary<string, object?> { ["flip_facing"] = instance.FacingFlipped, ["flip_hand"] = instance.HandFlipped }
                    };
                break;
        }
        // Ramp detection runs before the floor, stairs and sweep fallback, so a ramp is read by
        // Ramped instead of those.
        if (IsRamp(e)) return Ramped(e);
        return e switch
        {
            Floor floor => new()
            {
                ["settings"] = new Dictionary<string, object?> { ["structural"] = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).AsInteger() == 1 }
            },
            Stairs stairs => Flights(stairs),
            _ => Swept(e)
        };
    }

    /// <summary>
    /// The documents the setup names, each an enabled attempt of its own.
    /// </summary>
    static void Setup(Ctx c, JsonNode? s, List<object?> failed)
    {
        // A null setup does nothing; each item below is separate, so one failure neither stops nor
        // undoes the others.
        if (s == null) return; var doc = c.Doc;
        // The project base point is fetched once and shared by the base_point and true_north_deg
        // items.
        var pbp = BasePoint.GetProjectBasePoint(doc);

        if (s["survey_point"] is { } sp)
            failed.Attempt("survey_point", () =>
            {
                var p = BasePoint.GetSurveyPoint(doc);
                // An omitted coordinate keeps the survey point's current value, read in feet and
                // turned into mm so all three are in mm before the conversion below.
                double x = sp["x"]?.GetValue<double>() ?? Query.Mm(p.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble()),
                    y = sp["y"]?.GetValue<double>() ?? Query.Mm(p.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble()),
                    z = sp["elevation"]?.GetValue<double>() ?? Query.Mm(p.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble());
                // Values are stored in feet by dividing by MmPerFt; with MmPerFt at 304.8, an x of
                // 3048 mm is stored as 10 ft.
                p.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).Set(x / MmPerFt);
                p.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).Set(y / MmPerFt);
                p.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).Set(z / MmPerFt);
            });

        if (s["base_point"] is { } bp)
            failed.Attempt("base_point", () =>
            {
                var p = BasePoint.GetProjectBasePoint(doc);
                // As with the survey point, omitted coordinates keep the project base point's
                // current values.
                double x = bp["x"]?.GetValue<double>() ?? Query.Mm(pbp.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble()),
                    y = bp["y"]?.GetValue<double>() ?? Query.Mm(pbp.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble()),
                    z = bp["elevation"]?.GetValue<double>() ?? Query.Mm(pbp.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble());
                pbp.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).Set(x / MmPerFt);
                pbp.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).Set(y / MmPerFt);
                pbp.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).Set(z / MmPerFt);
            });

        // true_north_deg arrives in degrees and is stored in radians, so 90 becomes about 1.5708.
        if (s["true_north_deg"] is { } north)
            failed.Attempt("true_north_deg", () => pbp.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM).Set(north.GetValue<double>() * Math.PI / 180.0));

        // Worksets need a workshared model, otherwise each requested name is recorded as failed; a
        // name already in use is skipped without error.
        foreach (var name in Names(s["worksets"]))
            failed.Attempt($"workset {name}", () => { if (!doc.IsWorkshared) throw new KeyNotFoundException("the model is not workshared"); if (WorksetTable.IsWorksetNameUnique(doc, name)) Workset.Create(doc, name); });

        // Phases cannot be made through the API, so each missing one is added to failed directly,
        // without an Attempt; existing names pass silently.
        foreach (var name in Names(s["phases"]).Where(n => !doc.Phases.Cast<Phase>().Any(p => p.Name == n)))
            failed.Add(new { op = "setup", error = $"phase {name}: Revit's API cannot make phases; add it in Manage > Phases" });

        foreach (var m in s["materials"]?.AsArray() ?? new JsonArray())
        {
            var name = m!["name"]!.GetValue<string>();
            // Materials are matched by exact name and only missing ones are created, so an
            // existing material keeps its color.
            if (Answers.Of<Material>(doc).All(e => e.Name != name))
                failed.Attempt($"material {name}", () =>
                {
                    var id = Material.Create(doc, name);
                    var mat = doc.GetElement(id);
                    // A color, when given, is an array whose first three items are red, green and
                    // blue.
                    if (m["color"] is { } color) ApplyRgb(mat, color);
                });
        }

        // Each project_info key is its own attempt, so one refused field does not block the
        // others.
        foreach (var kv in s["project_info"]?.AsObject() ?? new JsonObject())
            failed.Attempt($"project_info {kv.Key}", () => Assign(doc.ProjectInformation, kv.Key, kv.Value));

        var defs = s["params"]?.AsArray();
        // Params runs only for a non-empty list, so the shared parameter file path is not touched
        // otherwise; failed.Attempt is passed so each definition succeeds or fails on its own.
        if (defs is { Count: > 0 })
            Params(c, defs, failed.Attempt);
    }

    /// <summary>
    /// Each change gets its own SubTransaction on the document from DocumentSession.Require(); an
    /// exception Refused accepts is rolled back and recorded under its label, while any other
    /// exception propagates out of Attempt.
    /// </summary>
    internal static void Attempt(this List<object?> failed, string what, Action change) { using SubTransaction st = new SubTransaction(DocumentSession.Require()); st.Start(); try { change(); st.Commit(); } catch (Exception e) when (Refused(e)) { st.RollBack(); failed.Add(new { op = "setup", error = what + ": " + e.Message }); } }

    /// <summary>
    /// Each of the three values is read as a byte, so it must lie in 0 to 255.
    /// </summary>
    static void ApplyRgb(Element material, JsonNode col) => ((Material)material).Color = new Autodesk.Revit.DB.Color(col[0]!.GetValue<byte>(), col[1]!.GetValue<byte>(), col[2]!.GetValue<byte>());

    /// <summary>A part reported as belonging to its owner, which takes it down with it.</summary>
    static Dictionary<string, object?> Owned(Element e, ElementId owner) => new() { ["partOf"] = e.Document.Gid(owner) };

    /// <summary>
    /// The settings a reinforcement reads from its host: the host's common cover in mm, and on a stair the flight or
    /// landing it lies in, counted from 1 as <see cref="Part"/> counts them.
    /// </summary>
    static Dictionary<string, object?> Host(Element e, ElementId host)
    {
        var h = e.Document.GetElement(host);
        var settings = new Dictionary<string, object?>();
        // Cover is reported only when the host has rebar host data with a common cover type.
        if (h is not null && RebarHostData.GetRebarHostData(h)?.GetCommonCoverType() is { } cover)
            settings["cover"] = Query.Mm(cover.CoverDistance);
        // flight is the run's 1-based position in the order Runs gives, so the first run is 1; a
        // run not found there gives 0.
        if (h is Autodesk.Revit.DB.Architecture.StairsRun run && run.GetStairs() is { } st)
            settings["flight"] = Runs(st).FindIndex(r => r.Id == run.Id) + 1;
        // Landings are numbered from 1 by rising base elevation, so the lowest landing is 1.
        if (h is Autodesk.Revit.DB.Architecture.StairsLanding landing && landing.GetStairs() is { } sl)
            settings["landing"] = sl.GetStairsLandings().Select(sl.Document.GetElement)
                .OrderBy(l => ((Autodesk.Revit.DB.Architecture.StairsLanding)l).BaseElevation).ToList().FindIndex(l => l.Id == landing.Id) + 1;
        return settings;
    }

    /// <summary>A type as "Family: Type", or null.</summary>
    static string? TypeOf(Element e, ElementId type) => e.Document.GetElement(type) is ElementType t ? $"{t.FamilyName}: {t.Name}" : null;

    /// <summary>A length parameter in mm, or null when it has no value.</summary>
    static double? Length(Element e, BuiltInParameter p) =>
        e.get_Parameter(p) is { HasValue: true, StorageType: StorageType.Double } v ? Query.Mm(v.AsDouble()) : null;

    /// <summary>The curve of one of the element's curve elements.</summary>
    static Curve CurveOf(Element e, ElementId curve) => ((CurveElement)e.Document.GetElement(curve)).GeometryCurve;

    /// <summary>The name of the hook at one end of a bar, or null.</summary>
    static string? Hook(Rebar rebar, int end) => rebar.Document.GetElement(rebar.GetHookTypeId(end))?.Name;

    /// <summary>
    /// A missing list yields no names; every item must be a string.
    /// </summary>
    static IEnumerable<string> Names(JsonNode? list) => (list?.AsArray() ?? new JsonArray()).Select(n => n!.GetValue<string>());

    /// <summary>
    /// A Revit parameter IS its shared-parameter definition, so defining one
    /// is: open the file (Revit reads its path at the moment of the call and
    /// never keeps it; that moment is here, and put back), make the
    /// definition, bind it. A name that already resolves to one is let.
    /// </summary>
    static void Params(Ctx c, JsonArray wanted, Action<string, Action> attempt)
    {
        var doc = c.Doc; var app = doc.Application;
        // The current shared parameter path is saved and a fresh temp file swapped in, so new
        // definitions are written there and not to the file the user had set; finally restores the
        // path and deletes the file.
        var was = app.SharedParametersFilename; var tmp = Path.GetTempFileName();
        app.SharedParametersFilename = tmp;
        try
        {
            // A group is created in the newly opened temp file to hold the definitions.
            var group = app.OpenSharedParameterFile().Groups.Create("Ixtavex");
            foreach (var p in wanted)
            {
                var name = p!["name"]!.GetValue<string>();
                // A name already matching a parameter element's definition is skipped, so
                // repeating the setup does not add it again.
                if (!Answers.Of<ParameterElement>(doc).Any(e => e.GetDefinition().Name == name))
                    attempt($"param {name}", () =>
                    {
                        // Any type string not listed falls back to text.
                        ForgeTypeId type = p["type"]!.GetValue<string>() switch
                        {
                            "length" => SpecTypeId.Length,
                            "number" => SpecTypeId.Number,
                            "integer" => SpecTypeId.Int.Integer,
                            "yesno" => SpecTypeId.Boolean.YesNo,
                            _ => SpecTypeId.String.Text
                        };
                        var cats = app.Create.NewCategorySet();
                        // Category names must be BuiltInCategory member names; Enum.Parse throws
                        // on any other.
                        foreach (var cn in Names(p["categories"])) cats.Insert(Category.GetCategory(doc, (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), cn)));
                        var def = group.Definitions.Create(new ExternalDefinitionCreationOptions(name, type));
                        // Only an explicit instance false makes a type binding; a missing value or
                        // true makes an instance binding.
                        Binding binding = p["instance"]?.GetValue<bool>() == false ? app.Create.NewTypeBinding(cats) : app.Create.NewInstanceBinding(cats);
                        // A false return from Insert is turned into an exception so the attempt is
                        // not counted as done.
                        if (!doc.ParameterBindings.Insert(def, binding, GroupTypeId.Data)) throw new KeyNotFoundException("Revit did not bind it");
                    });
            }
        }
        finally { app.SharedParametersFilename = was; File.Delete(tmp); }
    }

    /// <summary>
    /// A record's places. "workset" and "phase" are names, each resolved
    /// among the document's own; an unknown or
    /// depends-on-a-workset-not-yet-made name raises, and one is an
    /// attempt's. The rest are parameters.
    /// </summary>
    static void Fields(Ctx c, JsonObject o, Element e)
    {
        var doc = c.Doc;
        // The workset is set only on a workshared model, matched by name among user worksets and
        // stored as its integer id; an unknown name throws.
        if (o["workset"]?.GetValue<string>() is { } ws && doc.IsWorkshared)
            e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM).Set((new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).FirstOrDefault(w => w.Name == ws) ?? throw new KeyNotFoundException($"no workset {ws}")).Id.IntegerValue);
        // The phase is matched by exact name among the document's phases; an unknown name throws.
        if (o["phase"]?.GetValue<string>() is { } phase)
            e.get_Parameter(BuiltInParameter.PHASE_CREATED).Set((doc.Phases.Cast<Phase>().FirstOrDefault(p => p.Name == phase) ?? throw new KeyNotFoundException($"no phase {phase}")).Id);
        // Each key under params is handed to Assign for this element.
        foreach (var kv in o["params"]?.AsObject() ?? new JsonObject()) Assign(e, kv.Key, kv.Value);
    }
}
