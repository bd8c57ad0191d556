/*
 * Compares a view with its twin view and works out what can be carried over from the twin to this
 * view, without changing either. Twin element tags are paired with nearby elements here of the
 * same category. The twin's dimensions, text and detail lines are matched to look-alike drawn
 * elements here. Positions on both sides are compared relative to each view's corner. Each twin
 * item ends up in one of four groups: to be created, already present, orphaned, or recorded as a
 * miss under a reason. All of this comes back in a Twinned result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text.Json;
using View = Autodesk.Revit.DB.View;

namespace Ixtavex.Revit
{
    public static partial class TagView
    {
        /// <summary>
        /// Pairs twin tags with elements here; when neither cat nor ids is given, it also pairs
        /// twin dimensions and drawn details. cat keeps only tags whose host is in that category,
        /// and ids keeps only spatial tags on the listed hosts. labels are the labels already in
        /// this view; their (host, label type) pairs count as already done.
        /// </summary>
        static Twinned Twins(Document doc, View view, View twin, Category? cat,
            HashSet<long>? ids, List<Element> labels)
        {
            // Each view's origin by id; FromCorner and Move subtract these so both views share
            // coordinates relative to their own corner.
            Dictionary<ElementId, (double X, double Y)> corners = new()
                { [view.Id] = Origin(view), [twin.Id] = Origin(twin) };
            // One entry per host that an existing label here tags, paired with that label's type.
            HashSet<(ElementId, ElementId)> alreadyLabelled = labels
                .SelectMany(l => Tagged(l).Select(t => (t.HostElementId, l.GetTypeId())))
                .ToHashSet();

            // Cache filled lazily by Shown: for each category, its elements in this view with
            // their anchor and corner-relative point.
            Dictionary<ElementId, List<(Element Inst, XYZ At, (double X, double Y))>> shown = new();
            // Miss reasons, each with the ids of the elements it applies to.
            Dictionary<string, List<long>> missed = new();
            // Every candidate pairing of a twin tag with an element here, with its squared
            // distance.
            List<(IndependentTag Tag, Element Inst, XYZ At, double Dist)> twins = new();
            // Twin room, area and space tags are never copied; they are recorded as misses, and
            // with ids given only those on listed hosts are recorded.
            foreach (Element a in new FilteredElementCollector(doc, twin.Id)
                .OfClass(typeof(SpatialElementTag))
                .Where(d => (cat is not null || ids is not null || missed.Count <= 5)
                    && (ids is null || Tagged(d).Any(l => ids.Contains(Id(l.HostElementId))))))
                Miss("a room, area or space tag: like copies element tags and bending details only", a.Id);
            foreach (IndependentTag t in new FilteredElementCollector(doc, twin.Id)
                .OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                // Only the first host that the tag labels is used.
                Element? e = Tagged(t).Select(l => doc.GetElement(l.HostElementId)).FirstOrDefault();
                Category? ec = e?.Category;
                // Tags whose host has no category, or is outside cat when cat is given, are left
                // out.
                if (ec is null || (cat is not null && ec.Id != cat.Id)) continue;
                XYZ? anchor = Anchor(e!, twin);
                if (anchor is null) continue;
                (double dx, double dy) = FromCorner(twin, anchor);
                // Candidates must lie within a squared distance of 1.6404199475065615 of the
                // tagged host. For example, a twin host at (3, 4) keeps an element at (3.5, 4.5),
                // squared 0.5, but drops one at (4, 5), squared 2.
                List<(IndependentTag, Element, XYZ, double)> insts = Shown(ec.Id)
                    .Select(o => (t, o.Inst, o.At, Math.Pow(o.Item3.X - dx, 2) + Math.Pow(o.Item3.Y - dy, 2)))
                    .Where(o => o.Item4 <= 1.6404199475065615).ToList();
                if (insts.Count == 0) Miss("a twin label with no element of its category at its place here", t.Id);
                twins.AddRange(insts);
            }
            List<ElementId> kinds = [.. shown.Keys];
            List<(IndependentTag Tag, Element Inst, XYZ At)> pairs = [];
            HashSet<(ElementId Host, ElementId Type)> taken = new();
            HashSet<ElementId> paired = new();
            int already = 0;
            // Greedy, nearest first: a twin tag pairs once, and a host takes only one label of
            // each type. With T1–E1 at 0.2 and T2–E1 at 0.3 of the same type, T1 gets E1 and T2 is
            // left unpaired.
            foreach (var (t, e, at, _) in twins.OrderBy(o => o.Dist))
                if (!paired.Contains(t.Id) && taken.Add((e.Id, t.GetTypeId())))
                {
                    paired.Add(t.Id);
                    // A pairing that already has a label of that type here is counted, not
                    // returned.
                    if (alreadyLabelled.Contains((e.Id, t.GetTypeId()))) already++; else pairs.Add((t, e, at));
                }
            // Tags that had candidates but lost all of them are recorded; tags with no candidates
            // were recorded earlier.
            foreach (ElementId id in twins.Select(o => o.Tag.Id).Distinct()
                .Where(id => !paired.Contains(id)))
                Miss("a twin label whose elements here all went to nearer twin labels", id);
            // Hosts already dealt with, whether newly paired or labelled beforehand.
            HashSet<ElementId> hosts = taken.Select(h => h.Host).Concat(alreadyLabelled.Select(h => h.Item1))
                .ToHashSet();
            // Only drawn elements from the cached categories are checked, so other unlabelled
            // elements are not reported.
            foreach (var (e, at, _) in kinds
                .SelectMany(k => shown[k].Where(o => o.Inst.Category is not null && o.Inst.Category.Id == k))
                .Where(o => !hosts.Contains(o.Inst.Id) && Drawing(o.Inst)))
                Miss("no twin label: not labelled", e.Id);
            List<(Line Curve, ReferenceArray Refs, DimensionType Type, Dimension Twin)> dimensions = [];
            List<ElementId> orphans = [];
            (double X, double Y) orphansAt = default;
            // Dimensions and drawn details are compared only when neither filter is given.
            if (cat is null && ids is null)
            {
                List<Element> onTwin = new FilteredElementCollector(doc)
                    .OwnedByView(twin.Id).WhereElementIsNotElementType().ToList();
                // Spot dimensions are left out.
                List<Dimension> dims = onTwin.OfType<Dimension>().Where(d => d is not SpotDimension).ToList();
                Dictionary<ElementId, Element> matches = new();
                HashSet<ElementId> matchedHere = new();
                // A twin reference's key with the element here that it was paired with.
                string KeyHere(Reference r) =>
                    $"{(matches.TryGetValue(r.ElementId, out var f) ? f.Id : r.ElementId)}|{Key(r)}";
                // Each distinct drawn element the twin's dimensions refer to is snapped to
                // same-signature elements here. Taking all pairs in ascending distance gives a
                // one-to-one match with each side used once.
                foreach (var (d, o, _) in dims.SelectMany(dim => dim.References.Cast<Reference>())
                    .Select(doc.GetElement).OfType<Element>().GroupBy(e => e.Id).Select(g => g.First())
                    .Where(Drawing).SelectMany(e => Snap(e))
                    .Where(s => s.Item3 <= 1.6404199475065615).OrderBy(s => s.Item3))
                    if (!matches.ContainsKey(d.Id) && matchedHere.Add(o.Id)) matches[d.Id] = o;
                // Keys of the dimensions already in this view, for spotting copies made earlier.
                HashSet<string> dimsHere = new FilteredElementCollector(doc).OwnedByView(view.Id)
                    .OfClass(typeof(Dimension)).Cast<Dimension>().Select(Key).ToHashSet();
                // A dimension is carried over only if every element it refers to was matched and
                // its curve is a straight line.
                foreach (Dimension d in dims)
                    if (!d.References.Cast<Reference>().Any(r => !matches.ContainsKey(r.ElementId)) && d.Curve is Line curve)
                    {
                        // Its references are rekeyed to the matched elements here, so the key
                        // equals that of an identical dimension here.
                        if (dimsHere.Contains(Key(d,
                            d.References.Cast<Reference>().Select(KeyHere))))
                            already++;
                        else
                        {
                            ReferenceArray refs = new();
                            // Reading geometry or building references can throw Revit's
                            // ApplicationException; that is recorded as the same miss.
                            try
                            {
                                List<(Reference o, Reference t)> map = d.References.Cast<Reference>()
                                    .Select(r => (o: r, t: matches.TryGetValue(r.ElementId!, out Element f)
                                        && f.Id == twin.Id ? r : Translate(r, matches[r.ElementId!], twin))).ToList();
                                // Each translated reference must exist and be of the same kind
                                // (whole, face or curve) as the twin's.
                                if (!map.All(m => m.t is not null && Key(m.t) == Key(m.o)))
                                {
                                    Miss("a dimension whose elements here have no face like the twin's", d.Id);
                                    continue;
                                }
                                foreach (var (_, to) in map) refs.Append(to);
                                // A bound line from the moved origin to one direction step past
                                // it; only the line it lies on matters for placement.
                                dimensions.Add((Line.CreateBound(Move(curve.Origin),
                                    Move(curve.Origin + curve.Direction)), refs,
                                    (DimensionType)doc.GetElement(d.GetTypeId()), d));
                            }
                            catch (Autodesk.Revit.Exceptions.ApplicationException)
                            {
                                Miss("a dimension whose elements here have no face like the twin's", d.Id);
                            }
                        }
                    }
                    else
                        Miss("a dimension whose elements are not all paired here", d.Id);
                // Drawn elements here with their signature and first point in this view's own
                // coordinates, not corner-relative.
                List<(string Key, (double X, double Y) Drawn)> held = new FilteredElementCollector(doc)
                    .OwnedByView(view.Id).WhereElementIsNotElementType()
                    .Where(Drawing).Select(e => (Key: SignatureOf(e), At: Points(e).FirstOrDefault())).Where(x => x.At is not null)
                    .Select(x => (x.Key, Drawn: P(x.At!, view))).ToList();
                List<(double X, double Y)> orphanPoints = [];
                foreach (Element e in onTwin.Where(Drawing))
                {
                    // Twin drawn elements without an anchor are skipped.
                    XYZ? near = Anchor(e, twin);
                    if (near is null) continue;
                    (double X, double Y) q = FromCorner(twin, near);
                    // The twin point plus this view's corner is compared with the element here,
                    // within 0.1. Example: q (2, 3) with corner (10, 20) matches an element drawn
                    // at (12.05, 23.05).
                    int match = held.FindIndex(h => h.Key == SignatureOf(e)
                        && Math.Sqrt(Math.Pow(h.Drawn.X - q.X - corners[view.Id].X, 2)
                            + Math.Pow(h.Drawn.Y - q.Y - corners[view.Id].Y, 2)) <= 0.1);
                    // Removing the match keeps each element here from matching two twin elements.
                    if (match >= 0) { held.RemoveAt(match); already++; continue; }
                    // Unmatched twin details become orphans, kept with their place in this view.
                    orphans.Add(e.Id);
                    orphanPoints.Add((q.X + corners[view.Id].X, q.Y + corners[view.Id].Y));
                }
                // orphansAt stays at its default (0, 0) when nothing is orphaned. Otherwise it is
                // the mean position of the orphans.
                if (orphanPoints.Count > 0) orphansAt = (orphanPoints.Average(p => p.X), orphanPoints.Average(p => p.Y));
            }

            // Drawn elements are text notes, line-style detail curves and detail component
            // instances.
            bool Drawing(Element e) =>
                e is TextNote
                || (e is DetailCurve && e.Category?.BuiltInCategory == BuiltInCategory.OST_Lines)
                || (e is FamilyInstance && e.Category?.BuiltInCategory == BuiltInCategory.OST_DetailComponents);

            // The reason's list is created on first use.
            void Miss(string why, ElementId id) =>
                (missed.TryGetValue(why, out var list) ? list : missed[why] = new()).Add(Id(id));

            // This view's elements of a category with their anchors, read once per category.
            IEnumerable<(Element Inst, XYZ At, (double X, double Y))> Shown(ElementId c) =>
                shown.TryGetValue(c, out var list) ? list : shown[c] = new FilteredElementCollector(doc, view.Id)
                    .OfCategoryId(c).WhereElementIsNotElementType().Select(e => (Inst: e, At: Anchor(e, view)))
                    .Where(x => x.At is not null).Select(x => (x.Inst, x.At, FromCorner(view, x.At))).ToList();

            // The drawn elements here like a twin's drawn element, each with its squared distance
            // from the twin's place.
            IEnumerable<(Element, Element, double)> Snap(Element e) => Anchor(e, twin) is not { } a ? [] :
                new FilteredElementCollector(doc).OwnedByView(view.Id).WhereElementIsNotElementType()
                    .Where(o => Drawing(o) && SignatureOf(o) == SignatureOf(e)).Select(o => (o, at: Anchor(o, view))).Where(x => x.at is not null)
                    .Select(x => (e, x.o, Math.Pow(FromCorner(view, x.at).X - FromCorner(twin, a).X, 2)
                        + Math.Pow(FromCorner(view, x.at).Y - FromCorner(twin, a).Y, 2)));

            // The reference on the element here that is like the twin's reference: the element
            // itself, or its first curve or face of the same kind.
            Reference? Translate(Reference r, Element here, View at) =>
                Key(r) == Key(new Reference(here)) ? new Reference(here)
                : here.get_Geometry(new Options { View = at, ComputeReferences = true })?.Select(g => g switch
                {
                    Curve c => c.Reference,
                    Solid s => s.Faces.Cast<Face>().FirstOrDefault()?.Reference,
                    _ => null
                }).FirstOrDefault(t => t is not null && Key(t) == Key(r));

            // A twin's point, at the same place relative to this view's corner.
            XYZ Move(XYZ p) => p + Faced(view, new XYZ(corners[view.Id].X - corners[twin.Id].X,
                corners[view.Id].Y - corners[twin.Id].Y, 0));

            // The signature is always taken with this view, even for twin elements.
            string SignatureOf(Element e) => Signature(e, view);

            // A text note gives its coordinate and a curve element its two end points; anything
            // else gives its anchor here, if any.
            IEnumerable<XYZ> Points(Element e) => e switch
            {
                TextNote t => [t.Coord],
                CurveElement { GeometryCurve: { } c } => [c.GetEndPoint(0), c.GetEndPoint(1)],
                _ => Anchor(e, view) is { } a ? [a] : []
            };

            // A point in a view, relative to that view's corner.
            (double X, double Y) FromCorner(View v, XYZ p) =>
                (P(p, v).Item1 - corners[v.Id].X, P(p, v).Item2 - corners[v.Id].Y);

            // Each miss reason is reported with its full count but at most five ids.
            return new Twinned(pairs,
                already, missed.Select(m => new { m.Key,
                    Count = m.Value.Count, Ids = m.Value.Take(5) }).ToList<object>(), twin,
                dimensions, orphans, orphansAt);
        }
        /// A reference's key without the element: what it is to, a face, a curve or the whole.
        static string Key(Reference r) => r.ElementReferenceType.ToString();

        /// <summary>
        /// The dimension's key from each reference's element id and kind, so two dimensions on the
        /// same elements and faces match.
        /// </summary>
        static string Key(Dimension d) =>
            Key(d, d.References.Cast<Reference>().Select(r => $"{r.ElementId}|{Key(r)}"));

        /// <summary>
        /// Lets callers supply reference strings with other element ids, as KeyHere does.
        /// </summary>
        static string Key(Dimension d, IEnumerable<string> faces) => DimensionKey(d, faces);

        /// <summary>
        /// Copies the prefix, suffix, above and below text and the value override from one
        /// dimension to another.
        /// </summary>
        static void Words(Dimension from, Dimension to)
        {
            to.Prefix = from.Prefix; to.Suffix = from.Suffix;
            to.Above = from.Above; to.Below = from.Below; to.ValueOverride = from.ValueOverride;
        }
    }
}
