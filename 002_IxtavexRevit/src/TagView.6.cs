#pragma warning disable
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static partial class TagView
{
    private sealed partial class rp
    {
        public Dictionary<ElementId, Box> dkd(XYZ by)
        {
            // The transaction is always rolled back, so pushing labels only serves to measure
            // where they would land; the model is left unchanged.
            using var t = new Transaction(doc, "Ixtavex tag: measure");
            t.Start();
            foreach (var l in labels)
                push(l, by * 300);
            // Regenerate must run before measuring, or the boxes would still show the unpushed
            // positions.
            doc.Regenerate();
            // Labels whose box cannot be measured are dropped, so the result may hold fewer
            // entries than labels.
            var measured = labels.Select(l => (l.Id, box: Measure(l, view)))
                                 .Where(x => x.box != null).ToDictionary(x => x.Id, x => x.box!.Value);
            t.RollBack();
            return measured;
        }

        /// <summary>
        /// A combined box can only be built once all four pushes measured this label.
        /// </summary>
        public bool dkf(ElementId id) => left.ContainsKey(id) && up.ContainsKey(id)
                        && down.ContainsKey(id) && right.ContainsKey(id);

        /// <summary>
        /// Each side comes from the push toward that side, less the 300 push. For example, a
        /// left-push X0 of 1000 gives a box edge at 1300.
        /// </summary>
        public (ElementId, Box) dkg(ElementId id) => (id, new Box(
                left[id].X0 + 300, down[id].Y0 + 300, right[id].X1 - 300, up[id].Y1 - 300));
    }
    private sealed class rq
    {
        public View view;

        /// <summary>
        /// Projects a model point onto the view plane as (right, up, 0). Depth along the view
        /// direction is discarded.
        /// </summary>
        public XYZ dkh(XYZ q) => new(q.DotProduct(view.RightDirection),
                                      q.DotProduct(view.UpDirection), 0);

        public (XYZ, XYZ) dki(Curve c) => (dkh(c.GetEndPoint(0)), dkh(c.GetEndPoint(1)));
    }
    private sealed class rr
    {
        public Rebar rebar;
        public XYZ s0, d;
        public List<(double, double)> legs;
        public int on;
        public double past0, lo, hi, past1;
        public int n;
        public XYZ across;
        public double step;
        public rq dkj;

        public IList<Curve> dkk(int i) => rebar.GetTransformedCenterlineCurves(
                            false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, i);

        public double dkl(XYZ q) => (q - s0).DotProduct(d);

        /// <summary>
        /// Picks the longest projected segment of bar i and returns its ends as distances along d,
        /// ordered low to high.
        /// </summary>
        public (double, double) dkm(int i)
        {
            var l = (from c in dkk(i)
                     let x = dkj.dkh(c.GetEndPoint(0)) - s0
                     let y = dkj.dkh(c.GetEndPoint(1)) - s0
                     select (x.DotProduct(d), y.DotProduct(d))).OrderByDescending(p => Math.Abs(p.Item2 - p.Item1)).First();
            return (Math.Min(l.Item1, l.Item2), Math.Max(l.Item1, l.Item2));
        }

        /// <summary>
        /// Tests whether the span lo..hi, shifted by the given amount, fits within leg on+k widened
        /// by past0 and past1, with 0.01 of slack on each end.
        /// </summary>
        public bool dko(int k, double by) =>
                                    legs[on + k].Item1 - past0 - 0.01 <= lo + by
                                && hi + by <= legs[on + k].Item2 + past1 + 0.01;

        /// <summary>
        /// k runs from -on to n-on-1, so legs[on + k] indexes from 0 to n-1.
        /// </summary>
        public IEnumerable<XYZ> dkp(int j) => Enumerable.Range(-on, n)
                          .Where(k => dko(k, (across * k).DotProduct(d) + j * step))
                          .Select(k => across * k + d * (j * step));
    }
    private sealed class rs
    {
        public int j;
        public rr dkq;

        public bool dkr(int k) => dkq.dko(k, (dkq.across * k).DotProduct(dkq.d) + j * dkq.step);

        public XYZ dks(int k) => dkq.across * k + dkq.d * (j * dkq.step);
    }
    private sealed class ru
    {
        public string linkName, category;
        public HashSet<long> ids;
        public Category cat;
        public Document doc;
        public View view;
        public string unseen;
        public ElementType tagType;
        public RevitLinkInstance link;
        public HashSet<ElementId> done;
        public Dictionary<string, double> steps;
        public Stopwatch lap;
        public bool? leader;
        public bool along;
        public string kind;
        public int dims;
        public List<Element> todo;
        public List<object> couldNot;
        public Twinned like;
        public List<(Element, long)> placed;
        public CancellationToken cancel;
        public Dictionary<ElementId, XYZ> anchors;
        public bool tidy;
        public List<(Element, long, XYZ, bool)> moves;

        public bool dlb(RevitLinkInstance l)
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
        public bool dlc(Category c) => Same(c.Name, category)
                           || Same(c.BuiltInCategory.ToString(), category)
                           || Same(c.BuiltInCategory.ToString(), "OST_" + category);

        /// <summary>
        /// With no id set, every element passes when a category is set; with neither, none pass.
        /// </summary>
        public bool dld(Element e) => ids?.Contains(Id(e.Id)) ?? cat is not null;

        public Category dle(long i) => doc.GetElement(Query.ToId(i))?.Category;

        public bool dlf(Category c) => view.CanCategoryBeHidden(c.Id)
                                     && view.GetCategoryHidden(c.Id);

        public bh<long, string> dlg(long id) =>
            new(id, unseen ?? (cat is null ? "not shown in this view"
                                           : $"not a {cat.Name} element shown in this view"));

        public bool dlh(Element t) => t is not SpotDimension
                && (tagType is null || t.GetTypeId() == tagType.Id);

        /// <summary>
        /// Outside a link only host ids count. Inside one, references to other links give
        /// InvalidElementId.
        /// </summary>
        public ElementId dli(LinkElementId l) => link is null ? l.HostElementId
            : l.LinkInstanceId == link.Id ? l.LinkedElementId : ElementId.InvalidElementId;

        public bool dlj(Element e) => !done.Contains(e.Id);

        public void dlk(string name)
        {
            // Records the seconds since the last lap, to one decimal, and then starts the next
            // lap.
            steps[name] = Math.Round(lap.Elapsed.TotalSeconds, 1);
            lap.Restart();
        }

        /// <summary>
        /// A null tag means no tag family is loaded for the category, so the whole run stops.
        /// Otherwise the type is swapped when one was named, and the leader is turned on only when
        /// leader is true.
        /// </summary>
        public SpatialElementTag dlm(SpatialElementTag made, ref rv a) => made is null
                  ? throw new JsonRpcDispatchException("REVIT.NO_TAG",
                        $"No tag for {a.e.Category?.Name} is loaded in this model: load a tag family "
                      + "for that category, or name one in tag. Nothing was tagged.")
                  : (tagType is null ? null : made.ChangeTypeId(tagType.Id), leader == true ? made.HasLeader = true : true, made).Item3;

        public IndependentTag dln(Reference r, ref rv a) => tagType is null
                  ? IndependentTag.Create(doc, view.Id, r, leader == true,
                                          TagMode.TM_ADDBY_CATEGORY, a.orientation, a.at)
                  : IndependentTag.Create(doc, tagType.Id, view.Id, r, leader == true,
                                          a.orientation, a.at);

        public void dlo()
        {
            try
            {
                // CopyElements is skipped when there is nothing to copy, which keeps the empty
                // case out of the Revit call.
                var copies = like.Copies.Count == 0 ? (ICollection<ElementId>)new List<ElementId>() : ElementTransformUtils.CopyElements(like.View, (ICollection<ElementId>)like.Copies, view, Transform.Identity, new CopyPasteOptions());
                // Copied positions are read after regenerating, so the anchors reflect the pasted
                // elements.
                doc.Regenerate();
                var at = copies.Select(dlp).OfType<XYZ>().Select(dlq).ToList();
                // Moves the copies so their average anchor sits at the twin's recorded point.
                // Copies with no anchor are left out of the average.
                if (at.Count > 0) ElementTransformUtils.MoveElements(doc, copies, view.RightDirection * (this.like.At.Item1 - at.Average(g => g.Item1)) + view.UpDirection * (this.like.At.Item2 - at.Average(g => g.Item2)));
                this.dims += copies.Count;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException copyError)
            {
                // A failed copy is reported once, with the number of elements it held, and
                // dimensions are still attempted.
                this.couldNot.Add(new dk<string, int>("Revit would not copy the twin's text and detail lines: " + copyError.Message.Trim(), this.like.Copies.Count));
            }
            foreach ((var line, var refs, var dimType, var source) in this.like.Dims)
            {
                try
                {
                    var made = this.doc.Create.NewDimension(this.view, line, refs, dimType);
                    this.dims++;
                    // A single-segment dimension carries its text on the dimension itself; a
                    // multi-segment one is copied segment by segment, only as far as both have
                    // segments.
                    if (source.Segments.Size == 0) Words(source, made);
                    else for (var i = 0; i < source.Segments.Size && i < made.Segments.Size; i++) Words(source.Segments[i], made.Segments[i]);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException dimError)
                {
                    this.couldNot.Add(new bh<long, string>(Id(source.Id), "Revit would not draw the dimension again: " + dimError.Message.Trim()));
                }
            }
        }

        public XYZ dlp(ElementId id) => Anchor(doc.GetElement(id), view);

        public (double, double) dlq(XYZ q) => P(q, view);

        public void dlr()
        {
            foreach (var l in placed.Select(p => p.Item1).Where(dls))
            {
                if (this.doc.GetElement(RebarBendingDetail.GetHost(l).ElementId) is not Rebar r) continue;
                // The longest centerline leg of bar 0 decides the bar's direction in the view.
                var leg = r.GetTransformedCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0).OrderByDescending(c => c.GetEndPoint(0).DistanceTo(c.GetEndPoint(1))).First();
                var along = P(leg.GetEndPoint(1) - leg.GetEndPoint(0), view);
                // A cosine below .5 means the tag sits more than 60 degrees off the bar. In that
                // case the attachment moves to segment index 2.
                if (Math.Abs(Math.Cos(RebarBendingDetail.GetRotation(l) + RebarBendingDetail.GetTagRelativeRotation(l) - Math.Atan2(along.Item2, along.Item1))) < .5)
                    l.get_Parameter(BuiltInParameter.REBAR_ELEM_ATTACHMENT_SEGMENT_INDEX).Set(2);
            }
        }

        public bool dls(Element l) => like == (Twinned)null && Bending(l);

        public bool dlt(Element a) => this.tidy;

        public bool dlu((Element, long) a) => like == (Twinned)null;

        /// <summary>
        /// Converts feet to paper millimetres at the view scale. For example, 1 ft at 1:50 gives
        /// 304.8 / 50 = 6.1.
        /// </summary>
        public double dlv(double ft) => Math.Round(ft * 304.8 / view.Scale, 1);

        public IEnumerable<object[]> dlw(IGrouping<string, (Element, Box)> g) => g.Select(dlx);

        public object[] dlx((Element, Box) x) => new object[] { Id(x.Item1.Id), Tagged(x.Item1).Select(l =>
                (long?)Id(l.HostElementId == ElementId.InvalidElementId ? l.LinkedElementId : l.HostElementId)).FirstOrDefault(),
            dlv(x.Item2.X0), dlv(x.Item2.Y0), dlv(x.Item2.X1), dlv(x.Item2.Y1), };

        public Dims.Box? dly((Element, Box) x) => x.Item1 is not Dimension d ? null : Dims.Tight(d, this.view);

        public bool dlz((Element, Box) x) => x.Item1 is not Dimension d || Dims.Tight(d, this.view) is null;

        /// <summary>
        /// An anchor stored earlier wins. Otherwise the first tagged element with a usable anchor
        /// is used, and linked anchors are mapped through the link's total transform.
        /// </summary>
        public XYZ dma(Element label) => anchors.TryGetValue(label.Id, out var a) ? a
            : Tagged(label).Select(delegate (LinkElementId l) {
                if (doc.GetElement(l.LinkInstanceId) is not RevitLinkInstance ln)
                    return doc.GetElement(l.HostElementId) is Element e ? Anchor(e, view) : null;
                var lo = ln.GetLinkDocument()?.GetElement(l.LinkedElementId);
                var q = lo is null ? null : Anchor(lo, null);
                return q is null ? null : ln.GetTotalTransform().OfPoint(q);
            }).Where(delegate (XYZ x) {
                return x is not null;
            }).FirstOrDefault();

        public XYZ dmc(XYZ v) => view.RightDirection * v.X + view.UpDirection * v.Y;

        /// <summary>
        /// Labels with leaders may sit anywhere, since the leader keeps them tied to their element.
        /// Bending details are excluded even when leaders are on.
        /// </summary>
        public bool dmd(Element label) => (this.leader != false && !Bending(label) && label is IndependentTag or SpatialElementTag)
            || (label is SpotDimension d && d.HasLeader);

        public bool dme(Element label, Box to)
        {
            // A label without a leader must keep its anchor inside the target box. When no anchor
            // is found, any box is accepted.
            if (Bending(label) || dmd(label)) return true;
            var hand = label is SpotDimension s ? s.Origin : dma(label);
            return hand is null || to.Holds(P(hand, this.view));
        }

        /// <summary>
        /// x.Item3 must already be non-null here, since Value throws on null.
        /// </summary>
        public (Element, long, Box, HashSet<ElementId>) dmf((Element, long, Box?) x) => (x.Item1, x.Item2, x.Item3.Value,
                        Bending(x.Item1) ? null : Owners(this.doc, x.Item1));

        public (Element, long, Box, HashSet<ElementId>, List<XYZ>) dmg((Element, long, Box, HashSet<ElementId>) x) => (x.Item1, x.Item2, x.Item3, x.Item4,
                        Moves(this.doc, this.view, x.Item1, x.Item3).ToList());
    }
    private sealed partial class rw
    {
        public bool hide;
        public List<ElementId> hidden;
        public HashSet<ElementId> labelled;
        public ElementId template;
        public Dictionary<ElementId, Box> texts;
        public HashSet<ElementId> mine;
        public Box? crop;
        public List<Box> taken;
        public List<(ElementId, Func<Box, bool>)> model;
        public List<Dims.Box> strings;
        public List<(Element, long, Box, HashSet<ElementId>)> boxed;
        public List<Element> drop;
        public HashSet<ElementId> made;
        public List<Element> stayed;
        public ru dmh;
        public Func<ElementId, bool> dmi;
    }
}
