using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace Ixtavex.Revit;

/// <summary>The other direction: what exists, back into the spec's vocabulary.</summary>
public static partial class Print {
    /// <summary>The UniqueId of an element of this document, or null where there is none.</summary>
    internal static string? Gid(this Document doc, ElementId id) => doc.GetElement(id)?.UniqueId;
    /// <summary>The UniqueId of the element a dimension reference points at.</summary>
    internal static string? RefGid(this Document doc, Reference r) => doc.Gid(r.ElementId);
    /// <summary>The UniqueId of the grid or wall an angular dimension's reference points at.</summary>
    internal static string? AngleGid(this Document doc, Reference r) => doc.Gid(r.ElementId);
    /// <summary>One element read back as its builder's spec; whatever is not recognized here is handed on
    /// to the electrical reader.</summary>
    static Dictionary<string, object?> Read(Element e) {
        // Only X and Y are kept, each converted by Query.Mm; the Z of every read point is dropped.
        double[] Xy(XYZ p) => new[] { Query.Mm(p.X), Query.Mm(p.Y) };
        double[][] Ring(IEnumerable<Curve> curves) => curves.SelectMany(curve => {
            var points = curve.Tessellate();
            // Each curve's last tessellated point is dropped because the next curve starts there,
            // so shared corners appear once and the ring is not closed by repeating its first
            // point. Four boundary lines, each tessellated to 2 points, give 4 corners.
            return points.Take(points.Count - 1);
        }).Select(Xy).ToArray();

        var doc = e.Document;
        // This is read once for every arm. For a schedule placed on a sheet, its owner view is the
        // sheet it sits on.
        var owner = doc.Gid(e.OwnerViewId);
        // Arm order matters. ViewSheet and ViewSchedule are Views, and SpotDimension is a
        // Dimension, so each must come before the general arm that would also match it. An
        // excluded schedule still reaches the View arm, where ViewBuilder gives null unless it is
        // a callout, so it passes on to the electrical reader.
        return e switch {
            // A sheet, with the title block placed on it.
            ViewSheet s =>
            new Dictionary<string, object?> { ["builder"] = "sheet", ["number"] = s.SheetNumber, ["name"] = s.Name,
                ["type"] = Sheets.TitleBlockOn(doc, s) is { } tb ? Type(tb) : null },
            // Only the schedules of the project itself: not a title-block revision schedule or a keynote legend.
            ViewSchedule s when !s.IsTitleblockRevisionSchedule && !s.IsInternalKeynoteSchedule =>
            new Dictionary<string, object?> {
                ["builder"] = "schedule", ["name"] = s.Name, ["category"] = ((BuiltInCategory)Query.Id(s.Definition.CategoryId!)).ToString(),
                ["fields"] = Enumerable.Range(0, s.Definition.GetFieldCount()).Select(i => s.Definition.GetField(i).GetName()).ToList(),
                // Doubles on length fields are scaled by MmPerFt; other doubles are passed through unchanged. A filter
                // holding none of the three value kinds reports null.
                ["filters"] = s.Definition.GetFilters().Select(f => new Dictionary<string, object?> {
                    ["field"] = s.Definition.GetField(f.FieldId).GetName(), ["is"] = f.FilterType.ToString(),
                    ["value"] = f.IsStringValue ? f.GetStringValue() : f.IsIntegerValue ? f.GetIntegerValue() : f.IsDoubleValue ? f.GetDoubleValue() * (s.Definition.GetField(f.FieldId).GetSpecTypeId().Equals(SpecTypeId.Length) ? MmPerFt : 1) : null,
                }).ToList(),
                ["sorting"] = s.Definition.GetSortGroupFields().Select(g => s.Definition.GetField(g.FieldId).GetName()).ToList(),
            },
            View v when !v.IsTemplate && ViewBuilder(v) is string b => new Dictionary<string, object?> {
                ["builder"] = b, ["name"] = v.Name, ["scale"] = v.Scale,
                ["template"] = doc.GetElement(v.ViewTemplateId)?.Name,
                ["level"] = doc.Gid((v as ViewPlan)?.GenLevel?.Id ?? ElementId.InvalidElementId),
                ["crop"] = v is ViewPlan && v.CropBoxActive ? new[] { Xy(v.CropBox.Min), Xy(v.CropBox.Max) } : null,
                ["line"] = v.ViewType == ViewType.Section ? Cut(v) : null,
                ["parent"] = v.IsCallout ? doc.Gid(v.GetCalloutParentId()) : null,
                ["at"] = v.ViewType == ViewType.Elevation ? Xy(v.Origin) : null,
                ["scheme"] = v.ViewType == ViewType.AreaPlan ? ((ViewPlan)v).AreaScheme.Name : null,
                ["settings"] = v is View3D ? Camera((View3D)v) : null,
            },
            Viewport p => new Dictionary<string, object?> { ["builder"] = "viewport", ["sheet"] = doc.Gid(p.SheetId), ["view"] = doc.Gid(p.ViewId), ["at"] = Xy(p.GetBoxCenter()) },
            // A schedule placed on a sheet reads back as a viewport too.
            ScheduleSheetInstance s when !s.IsTitleblockRevisionSchedule => new Dictionary<string, object?> {
                ["builder"] = "viewport", ["sheet"] = owner, ["view"] = doc.Gid(s.ScheduleId), ["at"] = Xy(s.Point) },
            Revision r => new Dictionary<string, object?> { ["builder"] = "revision", ["description"] = r.Description, ["date"] = r.RevisionDate },
            SpotDimension s =>
            new Dictionary<string, object?> {
                ["builder"] = "spot", ["view"] = owner, ["on"] = doc.Gid(s.References[0].ElementId),
                ["type"] = Type(s), ["at"] = Xy(Spots.At(s)),
            },
            Dimension { DimensionShape: DimensionShape.Radial or DimensionShape.Diameter } d when e.Category?.BuiltInCategory == BuiltInCategory.OST_Dimensions =>
            new Dictionary<string, object?> { ["builder"] = "radial", ["view"] = owner,
                ["ref"] = doc.Gid(d.References[0].ElementId), ["type"] = Type(d), ["at"] = Xy(d.TextPosition),
                ["diameter"] = d.DimensionShape == DimensionShape.Diameter ? true : null },
            Dimension { DimensionShape: DimensionShape.Linear } d when e.Category?.BuiltInCategory == BuiltInCategory.OST_Dimensions => new Dictionary<string, object?> {
                ["builder"] = "dimension", ["view"] = owner,
                ["refs"] = d.References.Cast<Reference>().Select(doc.RefGid).ToList(), ["type"] = Type(d),
                ["line"] = d.Curve is Line line ? new[] { Xy(line.Origin), Xy(line.Origin + line.Direction) } : null,
            },
            Dimension { DimensionShape: DimensionShape.Angular } d when e.Category?.BuiltInCategory == BuiltInCategory.OST_Dimensions => new Dictionary<string, object?> {
                ["builder"] = "angular", ["view"] = owner,
                ["refs"] = d.References.Cast<Reference>().Select(doc.AngleGid).ToList(), ["type"] = Type(d),
                ["at"] = Xy(d.TextPosition),
            },
            // A tag in the keynote category is a keynote.
            IndependentTag g => new Dictionary<string, object?> {
                ["builder"] = (e.Category?.BuiltInCategory == BuiltInCategory.OST_KeynoteTags ? "keynote" : "tag"),
                ["view"] = owner, ["on"] = g.GetTaggedLocalElementIds().Select(doc.Gid).FirstOrDefault(),
                ["type"] = Type(g), ["at"] = Xy(g.TagHeadPosition), ["leader"] = g.HasLeader },
            SpatialElementTag s => new Dictionary<string, object?> {
                ["builder"] = s is Autodesk.Revit.DB.Architecture.RoomTag ? "room_tag" : s is AreaTag ? "area_tag" : "space_tag",
                ["view"] = owner, ["on"] = Tagged(s)?.UniqueId,
                ["type"] = Type(s), ["at"] = Xy(s.TagHeadPosition), ["leader"] = s.HasLeader },
            TextNote n => new Dictionary<string, object?> { ["builder"] = "text", ["view"] = owner, ["at"] = Xy(n.Coord), ["text"] = n.Text.TrimEnd('\r'), ["type"] = Type(n) },
            DetailLine l => new Dictionary<string, object?> { ["builder"] = "detail_line", ["view"] = owner,
                ["line"] = new[] { Xy(l.GeometryCurve.GetEndPoint(0)), Xy(l.GeometryCurve.GetEndPoint(1)) }, ["style"] = l.LineStyle?.Name },
            FilledRegion r => new Dictionary<string, object?> { ["builder"] = "region", ["view"] = owner, ["outline"] = Ring(r.GetBoundaries()[0]), ["type"] = Type(r) },
            FamilyInstance { ViewSpecific: true, Location: LocationPoint location } when e.Category?.BuiltInCategory == BuiltInCategory.OST_DetailComponents =>
                new Dictionary<string, object?> { ["builder"] = "component", ["view"] = owner, ["at"] = Xy(location.Point), ["type"] = Type(e) },
            RevisionCloud r => new Dictionary<string, object?> { ["builder"] = "cloud", ["view"] = owner, ["revision"] = doc.Gid(r.RevisionId), ["outline"] = Ring(r.GetSketchCurves()) },
            // Anything else may be electrical.
            _ => ReadElectrical(e),
        };
    }

    /// <summary>A view's builder, or null for a kind with none — the schedules among them.</summary>
    static string? ViewBuilder(View v) =>
        v.IsCallout ? "callout" : v.ViewType switch {
            ViewType.FloorPlan => "plan", ViewType.CeilingPlan => "ceiling", ViewType.AreaPlan => "area_plan", ViewType.Section => "section",
            ViewType.Elevation => "elevation", ViewType.ThreeD => "3d", ViewType.DraftingView => "drafting", ViewType.Legend => "legend", _ => null };

    /// <summary>The cut line: the crop box's two ends along its width, in model coordinates.</summary>
    static double[][] Cut(View v) { var b = v.CropBox; return new[] { b.Min.X, b.Max.X }.Select(x => b.Transform.OfPoint(new XYZ(x, 0, 0))).Select(q => new[] { Query.Mm(q.X), Query.Mm(q.Y) }).ToArray(); }

    /// <summary>A circuit: made from its members and its system type, then filled. One of the same system
    /// type is kept and corrected in place.</summary>
    static Drawing CircuitDrawing => new(
        // The panel and the number are set once it exists, after the members are in.
        (c, o) => ElectricalSystem.Create(c.Doc, Members(c, o), SystemType(o)),
        FillCircuit,
        (c, o, e) => ((ElectricalSystem)e).SystemType == SystemType(o));

    /// <summary>The circuit's system type, parsed by name from "system"; a power circuit when none is given.</summary>
    static ElectricalSystemType SystemType(JsonObject o) =>
        (ElectricalSystemType)System.Enum.Parse(typeof(ElectricalSystemType), o["system"]?.GetValue<string>() ?? "PowerCircuit");

    /// <summary>A wire is kept only when it is in the same view and the spec says "rebuild": false.</summary>
    static Drawing WireDrawing => new(MakeWire, Retype,
        (c, o, e) => SameView(c, o, e) && o["rebuild"]?.GetValue<bool>() == false);

    /// <summary>A panel schedule: made for its panel and renamed in place; one for the same panel is kept.</summary>
    static Drawing PanelScheduleDrawing => new(
        (c, o) => PanelScheduleView.CreateInstanceView(c.Doc, Find(c, o, "panel").Id),
        (c, o, e) => { if (o["name"]?.GetValue<string>() is { } name && e.Name != name) e.Name = name; },
        (c, o, e) => ((PanelScheduleView)e).GetPanel() == Find(c, o, "panel").Id);

    /// <summary>Its members, resolved to elements. An absent list is an empty one.</summary>
    static List<ElementId> Members(Ctx c, JsonObject o) => (o["members"]?.AsArray() ?? [])
        .Select(n => c.Find(n!.GetValue<string>()).Id).ToList();

    /// <summary>
    /// The order is: add missing members, remove extra ones, choose the panel, set the load name,
    /// regenerate, then renumber. The number is set last because it depends on the panel chosen
    /// before it.
    /// </summary>
    static void FillCircuit(Ctx c, JsonObject o, Element e) {
        var doc = c.Doc;
        var circuit = (ElectricalSystem)e;
        // An absent "members" gives an empty list, so every current member is then removed below.
        var want = Members(c, o);
        // These are the members before any change. Removals are worked out against this snapshot,
        // so members added in the loop below are never taken off again.
        var have = circuit.Elements.Cast<Element>().Select(x => x.Id).ToList();
        foreach (var id in want.Where(i => !have.Contains(i))) {
            // Every other circuit of the same type this element is on is released before it is added.
            foreach (var other in Circuits(doc.GetElement(id), circuit.SystemType).Where(s => s.Id != circuit.Id))
                // Unless that circuit is not this file's, is pinned or is borrowed by another user: then the
                // write stops and says which.
                if (!c.Linked(other) || other.Pinned || doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, other.Id) == CheckoutStatus.OwnedByOtherUser)
                    throw Bad($"{doc.GetElement(id).Name} ({Query.Id(id)}) is on circuit {other.CircuitNumber} \"{other.LoadName}\" of {other.BaseEquipment?.Name ?? "no panel"}, which this file does not print (or is pinned or borrowed): " + "take it off that circuit by hand, or put that circuit in the file");
                else other.RemoveFromCircuit(Set(doc, [id]));
            // The element is added only after every other circuit of this type has let go of it.
            circuit.AddToCircuit(Set(doc, [id]));
        }
        // Removal runs only when at least one current member is no longer wanted.
        if (have.Where(i => !want.Contains(i)).ToList() is { Count: > 0 } removed) circuit.RemoveFromCircuit(Set(doc, removed));
        // The panel only when different.
        if (o["panel"] != null && Find(c, o, "panel") is FamilyInstance chosen && circuit.BaseEquipment?.Id != chosen.Id) circuit.SelectPanel(chosen);
        // The load name is written only when it differs, so an unchanged circuit gets no needless
        // write.
        if (o["load_name"]?.GetValue<string>() is { } load && circuit.LoadName != load) circuit.LoadName = load;
        // The number last, on a regenerated model, and only when it differs.
        doc.Regenerate();
        // The number is applied only when the circuit has a panel; without one, "number" is
        // ignored. GetValue<int> throws when "number" is not an integer.
        if (o["number"]?.GetValue<int>() is { } n && circuit.BaseEquipment is { } panel && circuit.StartSlot != n)
            Renumber(doc, circuit, panel, n);
        // The generic fields are applied after every circuit-specific change.
        Fields(c, o, e);
    }

    /// <summary>The circuits of one system type an element is on; none for anything but a family instance.</summary>
    static IEnumerable<ElectricalSystem> Circuits(Element e, ElectricalSystemType type) =>
        (e as FamilyInstance)?.MEPModel?.GetElectricalSystems().Where(s => s.SystemType == type) ?? [];

    /// <summary>
    /// The circuit calls take an ElementSet rather than ids, so each id is looked up and inserted.
    /// </summary>
    static ElementSet Set(Document doc, IEnumerable<ElementId> ids) {
        var set = new ElementSet();
        foreach (var id in ids) set.Insert(doc.GetElement(id));
        return set;
    }
}
