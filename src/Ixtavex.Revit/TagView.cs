using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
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
            .Cast<RevitLinkInstance>().FirstOrDefault(i => Matches(i, linkName))
            ?? throw Input($"No loaded linked model \"{linkName}\" in this model.");
        string? category = PluginRuntime.GetOptionalString(p, "category");
        var cat = category is null ? null : doc.Settings.Categories.Cast<Category>()
            .FirstOrDefault(c => Matches(c, category))
            ?? throw Input($"No category \"{category}\" in this model.");
        // ids narrows to exactly these elements; pick (applied below, when the tagged
        // elements are known) narrows again.
        HashSet<long>? ids = p?["ids"]?.AsArray().Select(static n => n!.GetValue<long>()).ToHashSet();
        // With a link, the collector reads that linked model's elements as seen in this view, so
        // ids and the done set compare linked element ids.
        var inView = (link is null ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc, view.Id, link.Id))
            .WhereElementIsNotElementType();
        var elements = (cat is null ? inView : inView.OfCategoryId(cat.Id))
            .Where(e => ids?.Contains(Id(e.Id)) ?? cat is not null).ToList();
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
            : (ids ?? []).Select(e => (link?.GetLinkDocument() ?? doc).GetElement(new ElementId(e))?.Category).OfType<Category>();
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
            .Select(n => new { id = n, why = unseen ?? (cat is null ? "not shown in this view"
                                           : $"not a {cat.Name} element shown in this view") }));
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
            _ => drawn.Where(t => t is not SpotDimension && (tagType is null || t.GetTypeId() == tagType.Id)).SelectMany(Tagged)
                // Outside a link only host ids count. Inside one, references to other links give
                // InvalidElementId.
                .Select(l => link is null ? l.HostElementId
                    : l.LinkInstanceId == link.Id ? l.LinkedElementId : ElementId.InvalidElementId).ToHashSet()
        };
        var picked = p?["pick"] is JsonObject marks ? [.. Pick(elements, marks, view, link?.GetTotalTransform(), done), .. elements.Where(e => done.Contains(e.Id))] : elements;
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
                () => placed.AddRange(Automatic.Write(doc, view, todo, kind, tagType!, hide, leader, labelled, ref hidden, t => labelled.Add(t))
                    .Concat(like is null ? [] : Twin.Tags(doc, view, like))));
            // The tag categories found hidden while placing are shown, in the view's template when it has one.
            if (hidden.Count > 0) ctx.Transact("Ixtavex tag: show", () =>
            {
                foreach (var c in hidden) (doc.GetElement(template) as View ?? view).SetCategoryHidden(c, false);
            });
            if (toTwin) ctx.Transact("Ixtavex tag: like", () => Twin.Write(doc, view, like!, couldNot, ref dims));
            // This transaction is always opened, even when along is false; the step inside then
            // does nothing.
            ctx.Transact("Ixtavex tag: along", () =>
            {
                if (along) steps["alongs"] = Along(doc, view, placed);
            });
            Lap(lap, "commit");
            // Existing tags join the ones to clear only when tidy is set; placed labels that no
            // longer exist in the document are left out.
            var ours = drawn.Where(_ => tidy).Select(t => (label: t, id: Id(t.Id)))
                .Concat(placed.Where(l => like is null && l.label is SpotDimension or not Dimension && doc.GetElement(l.label.Id) is not null)).ToList();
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
                        new object[] { Id(x.e.Id), x.e.TaggedElement(doc) is { } o ? Id(o.Id) : null, Mm(x.t.X0), Mm(x.t.Y0), Mm(x.t.X1), Mm(x.t.Y1) })),
                    unseen = emptyFirst ? unseen : null
                };
            }
            // Dimensions are kept as strings for their own overlap test, not as plain boxes in
            // taken.
            var strings = others.Select(x => x.e is Dimension d ? Dims.Of(d, view) : default(Dims.Box?)).OfType<Dims.Box>().ToList();
            var taken = others.Where(x => x.e is not Dimension d || Dims.Of(d, view) is null).Select(static x => x.t).ToList();
            var model = Geometry(doc, view).ToList();   // model footprints
            Box? crop = view.CropBoxActive ? Flat(view.CropBox, view) : null;
            Lap(lap, "boxes");
            var sized = ours.Select(l => (l.label, l.id, box: Measure(doc, view, l.label, texts))).ToList();
            couldNot.AddRange(sized.Where(x => x.box is null)
                .Select(x => new { id = x.id, why = "Revit gives its tag no size in this view" }));
            var boxed = sized.Where(x => x.box is not null).Select(x => (x.label, x.id, box: x.box!.Value, own: Own(doc, view, x.label)))
                .ToList();
            // Tags that already fit stay where they are and become obstacles for the rest, one by
            // one, so of two of ours that overlap only the first stays.
            var clear = new List<(Element label, long id, Box box, HashSet<ElementId>? own)>();
            foreach (var m in boxed)
                if (Fits(m.box, m.own, taken, strings, model, crop)) { clear.Add(m); taken.Add(m.box); }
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
                        couldNot.Add(new { id, why = Bending(label) || HasLeader(label, leader) ? "no clear spot near it: its tag overlaps another" :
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
                    HasLeader(label, leader) && EdgePoint(doc, view, link?.GetTotalTransform(), label) is { } pt && !placedIn.Holds(P(pt, view))));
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

        void Lap(Stopwatch lap, string name)
        {
            // Records the seconds since the last lap, to one decimal, and then starts the next
            // lap.
            steps[name] = Math.Round(lap.Elapsed.TotalSeconds, 1);
            lap.Restart();
        }

        /// <summary>
        /// Converts feet to paper millimetres at the view scale. For example, 1 ft at 1:50 gives
        /// 304.8 / 50 = 6.1.
        /// </summary>
        double Mm(double ft) => Math.Round(ft * 304.8 / view.Scale, 1);
    }

    static bool Matches(RevitLinkInstance l, string linkName)
    {
        var d = l.GetLinkDocument();
        // A link matches by instance name, or by its document file name without extension.
        // Links whose document is not loaded never match.
        return d is not null && (Same(l.Name, linkName)
            || Same(Path.GetFileNameWithoutExtension(d.PathName),
                    Path.GetFileNameWithoutExtension(linkName)));
    }

    /// <summary>
    /// The category can be given by display name, by built-in name, or by built-in name without
    /// the "OST_" prefix.
    /// </summary>
    static bool Matches(Category c, string category) => Same(c.Name, category)
                       || Same(c.BuiltInCategory.ToString(), category)
                       || Same(c.BuiltInCategory.ToString(), "OST_" + category);

    /// A label's box: the one measured with its text, when there is one, else its own.
    static Box? Measure(Document doc, View view, Element e, Dictionary<ElementId, Box> texts) =>
        texts.TryGetValue(e.Id, out var b) ? b : Measure(e, view);

    /// <summary>
    /// What a label may overlap: nothing for a bending detail, else what it marks and their hosts.
    /// </summary>
    static HashSet<ElementId>? Own(Document doc, View view, Element label) =>
        Bending(label) ? null : Owners(doc, label);

    /// Whether a box is inside the crop and clear of the taken boxes, the dimension strings and
    /// the model footprints, apart from what the label owns.
    static bool Fits(Box box, HashSet<ElementId>? own, List<Box> taken, List<Dims.Box> strings,
        List<(ElementId, Func<Box, bool>)> model, Box? crop) =>
        (crop is not { } c || (c.X0 <= box.X0 && box.X1 <= c.X1 && c.Y0 <= box.Y0 && box.Y1 <= c.Y1))
        && !taken.Any(box.Hits) && !strings.Any(s => s.Hits(box))
        && !model.Any(m => own is not null && !own.Contains(m.Item1) && m.Item2(box));

    /// The moves a label may make, nearest first: Nearby's spots that keep it tied to what it marks.
    static List<XYZ> Offsets(View view, Element label, Box box, bool leader) =>
        Nearby(box).Select(d => new XYZ(d.Item1, d.Item2, 0))
            .Where(v => Keeps(view, label, box.Shift(v), leader)).ToList();

    /// <summary>
    /// Labels with leaders may sit anywhere, since the leader keeps them tied to their element.
    /// Bending details are excluded even when leaders are on.
    /// </summary>
    static bool HasLeader(Element label, bool leader) => (leader && !Bending(label) && label is IndependentTag or SpatialElementTag)
        || (label is SpotDimension d && d.HasLeader);

    static bool Keeps(View view, Element label, Box to, bool leader)
    {
        // A label without a leader must keep its anchor inside the target box. When no anchor
        // is found, any box is accepted.
        if (Bending(label) || HasLeader(label, leader)) return true;
        var anchor = label is SpotDimension s ? s.Origin : EdgePoint(label.Document, view, null, label);
        return anchor is null || to.Holds(P(anchor, view));
    }

    /// A move in the view's plane (right, up) as a model vector.
    static XYZ Faced(View view, XYZ v) => view.RightDirection * v.X + view.UpDirection * v.Y;

    /// <summary>
    /// Where a label's leader ends: the anchor of the first tagged element with a usable one;
    /// linked anchors are mapped through the link's total transform.
    /// </summary>
    static XYZ? EdgePoint(Document doc, View view, Transform? link, Element label) =>
        Tagged(label).Select(delegate (LinkElementId l) {
                if (doc.GetElement(l.LinkInstanceId) is not RevitLinkInstance ln)
                    return doc.GetElement(l.HostElementId) is Element e ? Anchor(e, view) : null;
                var lo = ln.GetLinkDocument()?.GetElement(l.LinkedElementId);
                var q = lo is null ? null : Anchor(lo, null);
                return q is null ? null : (link ?? ln.GetTotalTransform()).OfPoint(q);
            }).Where(delegate (XYZ x) {
                return x is not null;
            }).FirstOrDefault();

    /// Whether Revit lets the tag's head sit where it was moved: it is not pinned, and it is
    /// drawn in this view.
    internal static bool Floats(this IndependentTag tag, View view) => !tag.Pinned && tag.OwnerViewId == view.Id;

    /// What a label marks: the first element it tags, in this model or in a link.
    internal static Element? TaggedElement(this Element label, Document doc) =>
        Tagged(label).Select(l => doc.GetElement(l.LinkInstanceId) is RevitLinkInstance ln
            ? ln.GetLinkDocument()?.GetElement(l.LinkedElementId) : doc.GetElement(l.HostElementId))
            .FirstOrDefault(e => e is not null);

    /// <summary>
    /// Makes one label per element: a tag by category or by type, a room, area or space tag, a
    /// spot, or a bending detail on a bar.
    /// </summary>
    static class Automatic
    {
        internal static List<(Element, long)> Write(Document doc, View view, List<Element> todo, string kind, ElementType? tagType,
            bool hide, bool leader, HashSet<ElementId> labelled, ref List<ElementId> hidden, Func<ElementId, bool> mark)
        {
            var placed = new List<(Element, long)>();
            foreach (var e in todo)
            {
                var a = new Built { e = e, orientation = TagOrientation.Horizontal, at = Anchor(e, view) };
                List<Element> made = kind switch
                {
                    "spot" => [.. Spots.Place(doc, view, e, tagType, leader)],
                    "dimension" => [.. Dimension(doc, view, e, tagType as DimensionType)],
                    _ when tagType is RebarBendingDetailType bent && e is Rebar or RebarInSystem => [Detail(doc, view, e, bent, a.at)],
                    _ when e is Autodesk.Revit.DB.Architecture.Room room => [Spatial(doc.Create.NewRoomTag(new LinkElementId(room.Id), new UV(a.at.X, a.at.Y), view.Id), ref a, tagType, leader)],
                    _ when e is Area area && view is ViewPlan plan => [Spatial(doc.Create.NewAreaTag(plan, area, new UV(a.at.X, a.at.Y)), ref a, tagType, leader)],
                    _ when e is Autodesk.Revit.DB.Mechanical.Space space => [Spatial(doc.Create.NewSpaceTag(space, new UV(a.at.X, a.at.Y), view), ref a, tagType, leader)],
                    _ => [Tag(doc, view, new Reference(e), ref a, tagType, leader)]
                };
                foreach (var label in made)
                {
                    // A label category hidden in the view is noted once, so it can be shown.
                    if (hide && label.Category?.Id is { } c && mark(c) && view.CanCategoryBeHidden(c) && view.GetCategoryHidden(c)) hidden.Add(c);
                    placed.Add((label, Id(e.Id)));
                }
            }
            foreach (var l in placed.Select(p => p.Item1).Where(Bending))
            {
                if (doc.GetElement(RebarBendingDetail.GetHost(l).ElementId) is not Rebar r) continue;
                // The longest centerline leg of bar 0 decides the bar's direction in the view.
                var leg = r.GetTransformedCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0).OrderByDescending(c => c.GetEndPoint(0).DistanceTo(c.GetEndPoint(1))).First();
                var along = P(leg.GetEndPoint(1) - leg.GetEndPoint(0), view);
                // A cosine below .5 means the tag sits more than 60 degrees off the bar. In that
                // case the attachment moves to segment index 2.
                if (Math.Abs(Math.Cos(RebarBendingDetail.GetRotation(l) + RebarBendingDetail.GetTagRelativeRotation(l) - Math.Atan2(along.Item2, along.Item1))) < .5)
                    l.get_Parameter(BuiltInParameter.REBAR_ELEM_ATTACHMENT_SEGMENT_INDEX).Set(2);
            }
            return placed;
        }

        /// <summary>
        /// A null tag means no tag family is loaded for the category, so the whole run stops.
        /// Otherwise the type is swapped when one was named, and the leader is turned on only when
        /// leader is true.
        /// </summary>
        static SpatialElementTag Spatial(SpatialElementTag made, ref Built a, ElementType? tagType, bool leader) => made is null
                  ? throw new JsonRpcDispatchException("REVIT.NO_TAG",
                        $"No tag for {a.e.Category?.Name} is loaded in this model: load a tag family "
                      + "for that category, or name one in tag. Nothing was tagged.")
                  : (tagType is null ? null : made.ChangeTypeId(tagType.Id), leader ? made.HasLeader = true : true, made).Item3;

        static IndependentTag Tag(Document doc, View view, Reference r, ref Built a, ElementType? tagType, bool leader) => tagType is null
                  ? IndependentTag.Create(doc, view.Id, r, leader,
                                          TagMode.TM_ADDBY_CATEGORY, a.orientation, a.at)
                  : IndependentTag.Create(doc, tagType.Id, view.Id, r, leader,
                                          a.orientation, a.at);

        /// A dimension along a straight element, over the first and last of its curve or edge
        /// references; none for any other element.
        static IEnumerable<Dimension> Dimension(Document doc, View view, Element e, DimensionType? type)
        {
            if (e.Location is not LocationCurve { Curve: Line line }) yield break;
            var ends = e.get_Geometry(new Options { View = view, ComputeReferences = true })?.SelectMany(g => g switch
            {
                Curve c => [c.Reference],
                Solid s => s.Edges.Cast<Edge>().Select(x => x.Reference),
                _ => Array.Empty<Reference>()
            }).Where(r => r is not null).ToList() ?? [];
            if (ends.Count < 2) yield break;
            var refs = new ReferenceArray();
            refs.Append(ends[0]); refs.Append(ends[^1]);
            yield return type is null ? doc.Create.NewDimension(view, line, refs) : doc.Create.NewDimension(view, line, refs, type);
        }
    }

    /// <summary>
    /// Draws a twin view's labels, text and dimensions again in this view.
    /// </summary>
    static class Twin
    {
        // Each paired twin tag is copied onto its element here, its head as far from the
        // element as the twin's is from the twin's element.
        internal static List<(Element, long)> Tags(Document doc, View view, Twinned like) =>
            like.Pairs.Select(x => (Copy(doc, view, x.Item1, x.Item2,
                Tagged(x.Item1).Select(l => doc.GetElement(l.HostElementId)).OfType<Element>()
                    .Select(e => Anchor(e, like.View)).FirstOrDefault(q => q is not null) is { } from
                    ? x.Item3 + (At(x.Item1) - from) : x.Item3), Id(x.Item2.Id))).ToList();

        internal static void Write(Document doc, View view, Twinned like, List<object> couldNot, ref int dims)
        {
            try
            {
                // CopyElements is skipped when there is nothing to copy, which keeps the empty
                // case out of the Revit call.
                var copies = like.Copies.Count == 0 ? new List<ElementId>() : ElementTransformUtils.CopyElements(like.View, like.Copies, view, Transform.Identity, new CopyPasteOptions());
                // Copied positions are read after regenerating, so the anchors reflect the pasted
                // elements.
                doc.Regenerate();
                var at = copies.Select(id => Anchor(doc.GetElement(id), view)).OfType<XYZ>().Select(q => P(q, view)).ToList();
                // Moves the copies so their average anchor sits at the twin's recorded point.
                // Copies with no anchor are left out of the average.
                if (at.Count > 0) ElementTransformUtils.MoveElements(doc, copies, view.RightDirection * (like.At.Item1 - at.Average(g => g.Item1)) + view.UpDirection * (like.At.Item2 - at.Average(g => g.Item2)));
                dims += copies.Count;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException copyError)
            {
                // A failed copy is reported once, with the number of elements it held, and
                // dimensions are still attempted.
                couldNot.Add(new { why = "Revit would not copy the twin's text and detail lines: " + copyError.Message.Trim(), count = like.Copies.Count });
            }
            foreach ((var line, var refs, var dimType, var source) in like.Dims)
            {
                try
                {
                    var made = doc.Create.NewDimension(view, line, refs, dimType);
                    dims++;
                    // A single-segment dimension carries its text on the dimension itself; a
                    // multi-segment one is copied segment by segment, only as far as both have
                    // segments.
                    if (source.Segments.Size == 0) Words(source, made);
                    else for (var i = 0; i < source.Segments.Size && i < made.Segments.Size; i++) Words(source.Segments[i], made.Segments[i]);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException dimError)
                {
                    couldNot.Add(new { id = Id(source.Id), why = "Revit would not draw the dimension again: " + dimError.Message.Trim() });
                }
            }
        }
    }

    /// <summary>
    /// Puts the moved labels' heads where they were found room, and takes off the labels that
    /// found none.
    /// </summary>
    static class ViewDetails
    {
        internal static void Clear(Document doc, View view, List<(Element label, long id, XYZ head, bool within)> moves,
            List<Element> drop, List<Element> stayed)
        {
            foreach (var (label, _, head, _) in moves)
            {
                // A pinned label is left where it is.
                if (label.Pinned) { stayed.Add(label); continue; }
                MoveTo(label, head);
            }
            if (drop.Count > 0) doc.Delete(drop.Select(l => l.Id).ToList());
            doc.Regenerate();
        }
    }

    /// <summary>
    /// Dimension strings, for their own overlap test: the line the string runs along, as wide as
    /// its text.
    /// </summary>
    static class Dims
    {
        internal readonly record struct Box(Bar Line)
        {
            public bool Hits(TagView.Box b) => Line.Hits(b);
        }

        /// A straight dimension's string in the view: through the middle of its box, along its
        /// line; null for any other.
        internal static Box? Of(Dimension d, View view)
        {
            if (d.Curve is not Line line || Measure(d, view) is not { } m) return null;
            var (dx, dy) = P(line.Direction, view);
            double n = Math.Sqrt(dx * dx + dy * dy);
            if (n == 0) return null;
            (dx, dy) = (dx / n, dy / n);
            double half = (Math.Abs(dx) * (m.X1 - m.X0) + Math.Abs(dy) * (m.Y1 - m.Y0)) / 2;
            double cx = (m.X0 + m.X1) / 2, cy = (m.Y0 + m.Y1) / 2;
            // The text is taken as 2.5 mm high on paper.
            return new Box(new Bar(cx - dx * half, cy - dy * half, cx + dx * half, cy + dy * half, 1.25 / 304.8 * view.Scale));
        }
    }

    /// <summary>
    /// Slides each rebar label along its bar, and across to another bar of its set, until it sits
    /// on a bar leg; gives how many labels were moved.
    /// </summary>
    static double Along(Document doc, View view, List<(Element label, long id)> placed)
    {
        double slid = 0;
        // Projects a model point onto the view plane as (right, up, 0). Depth along the view
        // direction is discarded.
        XYZ Flat(XYZ q) => new(q.DotProduct(view.RightDirection),
                              q.DotProduct(view.UpDirection), 0);
        (XYZ, XYZ) Ends(Curve c) => (Flat(c.GetEndPoint(0)), Flat(c.GetEndPoint(1)));
        foreach (var (label, _) in placed)
        {
            if (label.TaggedElement(doc) is not Rebar rebar || Measure(label, view) is not { } box) continue;
            IList<Curve> Curves(int i) => rebar.GetTransformedCenterlineCurves(
                                false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, i);
            int n = rebar.NumberOfBarPositions;
            // The longest leg of bar 0 gives the direction along the bars in the view.
            var first = Curves(0).OrderByDescending(c => Flat(c.GetEndPoint(0)).DistanceTo(Flat(c.GetEndPoint(1)))).First();
            var (s0, e0) = Ends(first);
            var d = (e0 - s0).Normalize();
            XYZ across = n > 1 ? Flat(Curves(1)[0].GetEndPoint(0)) - Flat(Curves(0)[0].GetEndPoint(0)) : XYZ.Zero;
            double Ahead(XYZ q) => (q - s0).DotProduct(d);
            // Picks the longest projected segment of bar i and returns its ends as distances
            // along d, ordered low to high.
            (double, double) Leg(int i)
            {
                var l = (from c in Curves(i)
                         let x = Flat(c.GetEndPoint(0)) - s0
                         let y = Flat(c.GetEndPoint(1)) - s0
                         select (x.DotProduct(d), y.DotProduct(d))).OrderByDescending(p => Math.Abs(p.Item2 - p.Item1)).First();
                return (Math.Min(l.Item1, l.Item2), Math.Max(l.Item1, l.Item2));
            }
            var legs = Enumerable.Range(0, n).Select(Leg).ToList();
            var corners = new[] { new XYZ(box.X0, box.Y0, 0), new XYZ(box.X1, box.Y0, 0), new XYZ(box.X0, box.Y1, 0), new XYZ(box.X1, box.Y1, 0) };
            double lo = corners.Min(Ahead), hi = corners.Max(Ahead);
            // The label may stand out half its length past either end of a leg, and slides by
            // half its length at a time.
            double past0 = (hi - lo) / 2, past1 = past0, step = past0;
            var middle = new XYZ((box.X0 + box.X1) / 2, (box.Y0 + box.Y1) / 2, 0) - s0;
            var side = new XYZ(-d.Y, d.X, 0);
            // The bar the label sits on is the one it is nearest across.
            int on = Enumerable.Range(0, n).OrderBy(i => Math.Abs((middle - across * i).DotProduct(side))).First();
            // Tests whether the span lo..hi, shifted by the given amount, fits within leg on+k
            // widened by past0 and past1, with 0.01 of slack on each end.
            bool OnLeg(int k, double by) =>
                                        legs[on + k].Item1 - past0 - 0.01 <= lo + by
                                    && hi + by <= legs[on + k].Item2 + past1 + 0.01;
            // k runs from -on to n-on-1, so legs[on + k] indexes from 0 to n-1.
            IEnumerable<XYZ> Moves(int j) => Enumerable.Range(-on, n)
                              .Where(k => OnLeg(k, (across * k).DotProduct(d) + j * step))
                              .Select(k => across * k + d * (j * step));
            if (step <= 0) continue;
            int reach = (int)Math.Ceiling((legs.Max(l => l.Item2) - legs.Min(l => l.Item1)) / step);
            // Nearest first: no slide, then one step either way, and so on; across, the nearest
            // bar first.
            var move = Enumerable.Range(0, 2 * reach + 1).Select(i => i % 2 == 0 ? -i / 2 : (i + 1) / 2)
                .Select(j => Moves(j).OrderBy(v => v.GetLength()).FirstOrDefault())
                .FirstOrDefault(v => v is not null);
            if (move is null || move.IsZeroLength()) continue;
            MoveTo(label, At(label) + Faced(view, move));
            slid++;
        }
        return slid;
    }
}
