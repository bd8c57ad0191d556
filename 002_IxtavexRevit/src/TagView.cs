using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// <summary>
/// Tags a view's untagged elements, or twins the tags of another view, then moves the
/// tags that overlap other marks to clear spots nearby.
/// </summary>
public static partial class TagView
{
    /// <summary>
    /// Runs one tagging request in a single transaction group: it is kept only at the end, and
    /// rolled back when only a look at the boxes was asked for.
    /// </summary>
    public static object Run(UIApplication ui, JsonObject? p, CancellationToken cancel)
    {
        var total = Stopwatch.StartNew();
        var lap = Stopwatch.StartNew();
        DocumentSession.Bind(ui, p);
        Failures.Begin();
        var ctx = new ScriptContext { UIApp = ui };
        Document doc = ctx.Doc;
        var view = ctx.FindView(PluginRuntime.GetRequiredString(p, "view"));
        bool tidy = PluginRuntime.GetOptionalBool(p, "tidy") ?? false;
        bool look = PluginRuntime.GetOptionalBool(p, "look") ?? false;
        bool leader = PluginRuntime.GetOptionalBool(p, "leader") ?? false;
        bool along = PluginRuntime.GetOptionalBool(p, "along") ?? false;
        string kind = PluginRuntime.GetOptionalString(p, "kind") ?? "tag";
        string? tagName = PluginRuntime.GetOptionalString(p, "tag");
        // A tag name that is given but not found stops the run before anything is read or written;
        // with no name, tagType stays null.
        var tagType = tagName is null ? null : TypeNamed(doc, kind, tagName)
            ?? throw Input($"No {kind} type \"{tagName}\" is loaded in this model.");
        string? linkName = PluginRuntime.GetOptionalString(p, "link");
        var link = linkName is null ? null : new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>().FirstOrDefault(i => Namn(i.Name) == Namn(linkName))
            ?? throw Input($"No loaded linked model \"{linkName}\" in this model.");
        string? category = PluginRuntime.GetOptionalString(p, "category");
        var cat = category is null ? null : doc.Settings.Categories.Cast<Category>()
            .FirstOrDefault(c => Namn(c.Name) == Namn(category))
            ?? throw Input($"No category \"{category}\" in this model.");
        // ids narrows to exactly these elements; pick (applied below, when the tagged
        // elements are known) narrows again.
        HashSet<long>? ids = p?["ids"]?.AsArray().Select(static n => n!.GetValue<long>()).ToHashSet();
        // With a link, the collector reads that linked model's elements as seen in this view, so
        // ids and the done set compare linked element ids.
        var inLink = (link is null ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc, view.Id, link.Id))
            .WhereElementIsNotElementType();
        var elements = (cat is null ? inLink : inLink.OfCategoryId(cat.Id))
            .Where(e => ids is null || ids.Contains(Id(e.Id))).ToList();
        // The tags and spots already drawn on the view.
        var drawn = new FilteredElementCollector(doc, view.Id)
            .WherePasses(new ElementMulticlassFilter(new List<Type> {
                typeof(IndependentTag), typeof(SpatialElementTag), typeof(SpotDimension)
            })).ToList();
        string? likeName = PluginRuntime.GetOptionalString(p, "like");
        Twinned? like = likeName is not null
            ? Twins(doc, view, ctx.FindView(likeName), cat, ids, drawn) : null;
        // A closed workset's elements are not seen: nothing on it can be tagged.
        string[] closed = doc.IsWorkshared
            ? new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
                .Where(w => !w.IsOpen).Select(w => w.Name).ToArray()
            : Array.Empty<string>();
        IEnumerable<Category> asked = cat is not null ? [cat]
            : (ids ?? []).Select(e => doc.GetElement(new ElementId(e))?.Category).OfType<Category>();
        // The note is only reported when nothing was found to tag, so a hidden category or closed
        // workset explains an empty result.
        string? unseen = asked.FirstOrDefault(c => !c.get_Visible(view)) is { } h
            ? $"{h.Name} is hidden in this view: show it, then ask again."
            : closed.Length > 0 ? $"Worksets {string.Join(", ", closed)} are closed, so nothing on them is seen: open them, then ask again."
            : null;
        // Nothing to tag where something was asked for, or where the view holds nothing at all.
        bool emptyFirst = elements.Count == 0 && (cat is not null || ids is not null || drawn.Count == 0);
        var couldNot = new List<object>();
        // Asked-for ids that the view does not show are reported instead of silently skipped.
        couldNot.AddRange((ids ?? []).Except(elements.Select(e => Id(e.Id)))
            .Select(n => new { id = n, why = $"not shown in {view.Name}" }));
        couldNot.AddRange(like?.CouldNot ?? []);
        // What counts as already marked depends on the kind: spots come from Spots.Spotted,
        // dimensions from the references of non-spot dimensions, and tags from what the drawn tags
        // point at.
        HashSet<ElementId> done = kind switch
        {
            "spot" => Spots.Spotted(doc, view),
            "dimension" => new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension))
                    .Cast<Dimension>().Where(d => d is not SpotDimension)
                    .SelectMany(d => d.References.Cast<Reference>())
                .Select(r => r.ElementId).ToHashSet(),
            _ => drawn.Where(e => e is not SpotDimension).SelectMany(Tagged)
                .Select(l => link is null ? l.HostElementId : l.LinkedElementId).ToHashSet()
        };
        var picked = p?["pick"] is JsonObject marks ? Pick(elements, marks, view, link?.GetTotalTransform(), done) : elements;
        // Twinning places its own tags; otherwise what is not tagged yet gets one.
        var todo = like is not null ? [] : picked.Where(e => !done.Contains(e.Id)).ToList();
        // When twinning, the twin's own count of already-tagged elements replaces the count from
        // picked.
        int already = like?.Already ?? picked.Count - todo.Count;
        // Only tags can mark linked elements.
        if (link is not null && kind != "tag") { couldNot.AddRange(todo.Select(e => new { id = Id(e.Id), why = "not for linked elements yet" })); todo.Clear(); }
        var placed = new List<(Element label, long id)>();
        var anchors = new Dictionary<ElementId, XYZ>();
        int dims = 0;
        // {label, id, where its tag's head goes, whether the end of its leader is left
        // outside its new box}.
        var moves = new List<(Element label, long id, XYZ head, bool within)>();
        int moved = 0; string? dropSaid = null;
        var steps = new Dictionary<string, double>();
        bool toPlace = todo.Count > 0 || like?.Pairs is { Count: > 0 };
        // The sum is null when there is no twin, and a null never compares greater than zero, so
        // toTwin is false then.
        bool toTwin = like?.Dims.Count + like?.Copies.Count > 0;
        if (toPlace || toTwin || tidy || look)
        {
            using var run = new TransactionGroup(doc, "Ixtavex tag " + view.Name);
            run.Start();
            // Hiding is skipped for linked elements and for dimensions.
            bool hide = link is null && kind != "dimension";
            var template = view.ViewTemplateId;
            var labelled = todo.Concat(like?.Pairs.Select(static x => x.Item2) ?? [])
                .Select(static e => e.Category?.Id)
                .OfType<ElementId>().ToHashSet();
            var hidden = new List<ElementId>();
            Lap(lap, "read");
            if (toPlace) ctx.Transact("Ixtavex tag: place",
                () => placed.AddRange(Automatic.Write(doc, view, todo, kind, tagType!, hide, leader, labelled, ref hidden, t => labelled.Add(t))));
            if (toTwin) ctx.Transact("Ixtavex tag: like", () =>
                placed.AddRange(Twin.Write(doc, view, like!.Dims, like.Copies)));
            // This transaction is always opened, even when along is false; the step inside then
            // does nothing.
            ctx.Transact("Ixtavex tag: along", () =>
            {
                if (along) steps["alongs"] = Along(doc, cat!, todo);
            });
            Lap(lap, "commit");
            // Existing tags join the ones to clear only when tidy is set; placed labels that no
            // longer exist in the document are left out.
            var ours = drawn.Where(_ => tidy).Select(t => (label: t, id: Id(t.Id)))
                .Concat(placed.Where(l => doc.GetElement(l.label.Id) is not null)).ToList();
            var mine = ours.Select(static x => x.label.Id).ToHashSet();
            var shown = drawn.Concat(placed.Select(static l => l.label)).ToList();
            bool hideText = !look && ours.Count > 0;
            // Text boxes are measured only when some tags will be moved and no look was asked for;
            // otherwise an empty map is used.
            var texts = hideText ? Texts(doc, view, shown) : new Dictionary<ElementId, Box>();
            Lap(lap, "texts");
            // Obstacles exclude our own labels so that a tag never blocks itself. Grid or level
            // bubbles are added as square boxes, centre plus and minus half-size.
            var others = new FilteredElementCollector(doc, view.Id).WherePasses(
                new LogicalOrFilter(new ElementMulticlassFilter(new List<Type>
                    { typeof(IndependentTag), typeof(SpatialElementTag), typeof(TextNote), typeof(Dimension) }),
                    new ElementMulticategoryFilter(new List<BuiltInCategory>
                        { BuiltInCategory.OST_KeynoteTags, BuiltInCategory.OST_MaterialTags })))
                .Where(e => !mine.Contains(e.Id)).Select(e => (e, t: Measure(doc, view, e, texts)))
                .Where(x => x.t.HasValue).Select(x => (x.e, t: x.t!.Value))
                .Concat(Bubbles(doc, view).Select(h => (e: h.Item1, t: new Box(h.Item2 - h.Item4, h.Item3 - h.Item4, h.Item2 + h.Item4, h.Item3 + h.Item4)))).ToList();
            if (look)
            {
                // A look writes nothing: the whole group is undone before the boxes are returned.
                run.RollBack();
                var groups = others.GroupBy(x => x.e.Category?.Name ?? "");
                return new
                {
                    scale = view.Scale,
                    cols = new[] { "id", "of", "x0", "y0", "x1", "y1" },
                    boxes = groups.ToDictionary(g => g.Key, g => g.Select(x =>
                        new object[] { Id(x.e.Id), Id(x.e.InOwner(doc)?.Id), x.t.x0, x.t.y0, x.t.x1, x.t.y1 })),
                    unseen = emptyFirst ? unseen : null
                };
            }
            // Dimensions are kept as strings for their own overlap test, not as plain boxes in
            // taken.
            var strings = others.Select(x => x.e is Dimension d ? Dims.Of(d, view) : default(Dims.Box?)).OfType<Dims.Box>().ToList();
            var taken = others.Where(static x => x.e is not Dimension).Select(static x => x.t).ToList();
            var model = Geometry(doc, view).ToList();   // model footprints
            Box? crop = view.CropBoxActive ? Flat(view.CropBox, view) : null;
            Lap(lap, "boxes");
            var sized = ours.Select(l => (l.label, l.id, box: Measure(doc, view, l.label, texts))).ToList();
            couldNot.AddRange(sized.Where(x => x.box is null)
                .Select(x => new { id = x.id, why = "Revit gives its tag no size in this view" }));
            var boxed = sized.Where(x => x.box is not null).Select(x => (x.label, x.id, box: x.box!.Value, own: Own(doc, view, x.label)))
                .ToList();
            // Tags that already fit stay where they are and become obstacles for the rest.
            var clear = boxed.Where(m => Fits(m.box, m.own, taken, strings, model, crop)).ToList();
            taken.AddRange(clear.Select(m => m.box));
            var madeId = placed.Select(l => l.label.Id).ToHashSet();
            var drop = new List<Element>();
            var stayed = new List<Element>();
            // Tags with the fewest candidate spots are placed first, so the hardest ones choose
            // before easier ones fill their spots.
            foreach (var (label, id, box, own, spots) in boxed.Except(clear)
                .Select(x => (x.label, x.id, x.box, x.own, spots: Offsets(view, x.label, x.box, leader)))
                .OrderBy(x => x.spots.Count))
            {
                cancel.ThrowIfCancellationRequested();
                // The first clear offset wins, so the order of Offsets decides the preference.
                XYZ? sp = spots.FirstOrDefault(s => Fits(box.Shift(s), own, taken, strings, model, crop));
                if (sp is null)
                {
                    // Only labels made in this run are dropped; existing ones are left in place
                    // and reported.
                    if (madeId.Contains(label.Id))
                    {
                        // Ours with nowhere to sit: the label comes off, and says so.
                        drop.Add(label);
                        couldNot.Add(new { id, why = "no clear spot: not placed" });
                    }
                    else
                    {
                        couldNot.Add(new { id, why = Bending(label) || Bends(label) ? "no clear spot near it: its tag overlaps another" :
                            "no clear spot on what it marks (no leader may point back to it): its tag overlaps another" });
                        // The tag's own box still counts as taken, so later tags do not move onto
                        // it.
                        taken.Add(box);   // its own spot is not moved: just not clear to fill
                    }
                    continue;
                }
                Box placedIn = box.Shift(sp);
                // The tag's head is where it was put, on the leader where there is one:
                if (!sp.IsZeroLength()) moves.Add((label, id, At(label) + Faced(view, sp),
                    Bends(label) && EdgePoint(doc, view, link?.GetTotalTransform(), label) is { } pt && !placedIn.Holds(P(pt, view))));
                taken.Add(placedIn);
            }
            Lap(lap, "measure");
            // The note names the leader option only when leaders were off and the kind is not
            // spot.
            if (drop.Count > 0) dropSaid = $"{drop.Count} new labels found no clear spot within 4 label-widths and were not placed: " +
                (!(leader || kind == "spot") ? "try those ids again with leader true; any still left need an enlarged plan (a callout at a larger scale)." :
                "they need an enlarged plan (a callout at a larger scale).");
            ctx.Transact("Ixtavex tag: clear", () => ViewDetails.Clear(doc, view, moves, drop, stayed));
            Lap(lap, "move");
            // A move counts as missed when the tag is not in stayed and is an IndependentTag that
            // does not float in the view after clearing.
            var missed = moves.Where(m => !stayed.Contains(m.label) && m.label is IndependentTag t && !t.Floats(view)).ToList();
            couldNot.AddRange(missed
                .Select(m => new { id = m.id, why = "Revit did not keep its move, so its tag may still overlap another" }));
            // Missed moves are reported as could-not and taken out of the moved count.
            moved = moves.Count(m => !stayed.Contains(m.label)) - missed.Count;
            // Dropped labels were deleted by Clear, so they no longer count as placed.
            placed.RemoveAll(l => drop.Contains(l.label));
            // Assimilate merges the inner transactions into one undo step.
            run.Assimilate();
        }
        return new
        {
            placed = placed.Count + dims, moved, already, tooClose = elements.Count - picked.Count, couldNot,
            seconds = Math.Round(total.Elapsed.TotalSeconds, 1), steps, note = dropSaid ?? (emptyFirst ? unseen : null),
            failures = Failures.Seen.ToList<object>()
        };
    }
}
