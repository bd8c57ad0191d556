using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixtavex.Revit
{
    public static partial class TagView
    {
        private static readonly BuiltInCategory[] Fittings =
        {
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationPipework
        };

        private static readonly BuiltInCategory[] Solids =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows
        };

        /// Copy the texts of one segment onto <c>to</c>.
        static void Words(DimensionSegment from, DimensionSegment to)
        {
            to.Prefix = from.Prefix; to.Suffix = from.Suffix;
            to.Above = from.Above; to.Below = from.Below; to.ValueOverride = from.ValueOverride;
        }

        /// A label like <c>twin</c> on <c>host</c>, placed at <c>to</c>.
        static Element Copy(Document doc, View view, IndependentTag twin, Element host, XYZ to)
        {
            IndependentTag Tag(Reference r) => IndependentTag.Create(doc, twin.GetTypeId(), view.Id,
                r, twin.HasLeader, twin.TagOrientation, to);
            // Bending details are made through RebarBendingDetail, not IndependentTag, and keep
            // the twin's rotation.
            if (Bending(twin))
                return Detail(doc, view, host, (RebarBendingDetailType)doc.GetElement(twin.GetTypeId()),
                    to, to, RebarBendingDetail.GetRotation(twin));
            // Some hosts cannot be tagged by a whole-element reference; the first subelement is
            // tried only when the exception is ArgumentException and a subelement exists,
            // otherwise the exception propagates.
            try { return Tag(new Reference(host)); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) when (host.GetSubelements().FirstOrDefault() is { } s) { return Tag(s.GetReference()); }
        }

        /// Find a type by name. Spot dimension types are not dimension types, rebar bending detail types count with symbols — each kind in its own list.
        static ElementType TypeNamed(Document doc, string kind, string name)
        {
            var types = new FilteredElementCollector(doc).WhereElementIsElementType().OfType<ElementType>()
                .Where(t => kind switch { "spot" => t is SpotDimensionType, "dimension" => t is DimensionType and not SpotDimensionType,
                    _ => t is FamilySymbol or RebarBendingDetailType }).ToList();
            // An exact "Family: Type" match wins over a match on the family name or type name
            // alone.
            return types.FirstOrDefault(t => Same($"{t.FamilyName}: {t.Name}", name))
                ?? types.FirstOrDefault(t => Same(t.FamilyName, name) || Same(t.Name, name));
        }

        /// Every <c>every_m</c> along a run: choose, do not delete.
        static List<Element> Pick(List<Element> elements, JsonObject pick, View view, Transform link, HashSet<ElementId> done)
        {
            double? Number(string key) => pick[key]?.GetValue<double>();
            var per = pick["per"]?.GetValue<string>();
            var every = Number("every_m"); var min = Number("min_length_m");
            // Elements in done are dropped before grouping, and with neither per nor every_m the
            // rest are returned as they are.
            var picked = elements.Where(e => !done.Contains(e.Id)).ToList();
            if (per is null && every is null) return picked;
            // Without per = "run", all elements are one run, so spacing applies among elements
            // that share size and category.
            var run = per == "run" ? Runs(picked) : picked.ToDictionary(e => e.Id, e => "");
            var tagged = new List<Element>();
            // Groups are keyed by run, size and category, so elements of different sizes on one
            // run are spaced apart separately.
            foreach (var column in picked.GroupBy(e => $"{run[e.Id]}|{SizeOf(e)}|{e.Category?.Name}"))
            {
                var placed = new List<XYZ>();
                // Rebar-in-system elements come first, then anchors from greatest X down; the
                // first element of each group is always kept, and each later one only if every_m
                // is set and it lies at least that far from every anchor already kept.
                // A run shorter than min_length_m gets no label.
                if (min is not null && column.Sum(e => (e.Location as LocationCurve)?.Curve.Length ?? 0) < min / 0.3048) continue;
                foreach (var e in column.OrderByDescending(e => e is RebarInSystem).ThenByDescending(e => Anchor(e, link is null ? view : null)?.X))
                {
                    var a = Anchor(e, link is null ? view : null);
                    // An element without an anchor is never picked. With "per" set but no every_m,
                    // only one element per group is labelled.
                    if (a is not null && (placed.Count == 0 || (every is not null && placed.All(p => p.DistanceTo(a) >= every / 0.3048))))
                    { placed.Add(a); tagged.Add(e); }
                }
            }
            return tagged;
        }

        /// Every element's run: the elements reached through connectors, over curves of the same size and over fittings.
        static Dictionary<ElementId, string> Runs(List<Element> elements)
        {
            var size = elements.ToDictionary(e => e.Id, SizeOf);
            var run = new Dictionary<ElementId, string>();
            // The Where is evaluated lazily, so an element already reached from an earlier root is
            // skipped and keeps that root's id as its run.
            foreach (var root in elements.Where(e => !run.ContainsKey(e.Id)))
            {
                var stack = new Stack<Element>(new[] { root });
                var seen = new HashSet<ElementId> { root.Id };
                while (stack.Count > 0)
                {
                    var e = stack.Pop();
                    // Only elements from the input list get a run entry; fittings and other curves
                    // are walked through but left out of the result.
                    if (size.ContainsKey(e.Id)) run[e.Id] = root.Id.ToString();
                    foreach (var other in Connectors(e).Where(c => c.IsConnected)
                        .SelectMany(c => c.AllRefs.Cast<Connector>()).Select(r => r.Owner))
                        if ((other is MEPCurve ? SizeOf(other) == size[root.Id]
                            : other.Category is { } c && Fittings.Contains(c.BuiltInCategory)) && seen.Add(other.Id))
                            stack.Push(other);
                }
            }
            return run;
        }

        /// <summary>
        /// Falls back to the "Size" parameter, then to an empty string, so elements with no size
        /// still group together.
        /// </summary>
        static string SizeOf(Element e) => e.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE)?.AsString()
            ?? Query.Value(Query.Param(e, "Size")) ?? "";

        static IEnumerable<Connector> Connectors(Element e) => (e switch
        { MEPCurve m => m.ConnectorManager, FamilyInstance f => f.MEPModel?.ConnectorManager, _ => null })
            ?.Connectors.Cast<Connector>() ?? Array.Empty<Connector>();

        /// Where each solid is in the view: a bar along a straight one, else its extent there.
        static IEnumerable<(ElementId, Func<Box, bool>)> Geometry(Document doc, View view)
        {
            foreach (var e in new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticategoryFilter(Solids)).WhereElementIsNotElementType())
            {
                // Straight bound wall-like curves become a bar of half the element's width;
                // everything else falls back to its measured extent.
                if (e.Location is LocationCurve { Curve: Autodesk.Revit.DB.Line a and var curve } && curve.IsBound)
                {
                    var s = P(a.GetEndPoint(0), view); var t = P(a.GetEndPoint(1), view);
                    yield return (e.Id, new Bar(s.Item1, s.Item2, t.Item1, t.Item2, Width(e) / 2).Hits);
                }
                else if (Measure(e, view) is { } b) yield return (e.Id, b.Hits);
            }
        }

        /// What an annotation tags, whatever its class hangs it under.
        static IEnumerable<LinkElementId> Tagged(Element label) => label switch
        {
            _ when Bending(label) => new[] { new LinkElementId(RebarBendingDetail.GetHost(label).ElementId) },
            IndependentTag t => t.GetTaggedElementIds(),
            Autodesk.Revit.DB.Architecture.RoomTag t => new[] { t.TaggedRoomId },
            AreaTag { Area: { } a } => new[] { new LinkElementId(a.Id) },
            Autodesk.Revit.DB.Mechanical.SpaceTag { Space: { } s } => new[] { new LinkElementId(s.Id) },
            SpotDimension s => s.References.Cast<Reference>().Select(r => new LinkElementId(r.ElementId)),
            _ => Array.Empty<LinkElementId>()
        };

        /// The elements a label points at, and the hosts of the rebars among them.
        static HashSet<ElementId> Owners(Document doc, Element label)
        {
            var hosts = Tagged(label).Select(l => l.HostElementId).ToList();
            var owners = new HashSet<ElementId>();
            foreach (var h in hosts) owners.Add(h);
            // Rebars also count their host, so a label on a rebar is treated as belonging to the
            // wall or floor that holds it.
            foreach (var h in hosts.Select(doc.GetElement).OfType<Rebar>().Select(r => r.GetHostId())) owners.Add(h);
            return owners;
        }

        /// Whether a label is a rebar bending detail.
        static bool Bending(Element label) => RebarBendingDetail.IsBendingDetail(label);

        /// A bending detail for a rebar, on a shown bar of its set.
        static Element Detail(Document doc, View view, Element e, RebarBendingDetailType type, XYZ at, XYZ to = null, double rotation = 0)
        {
            (int Count, Func<int, bool> Hidden, Func<int, IList<Curve>> Curves) set = e switch
            {
                Rebar r => (r.NumberOfBarPositions, i => r.IsBarHidden(view, i),
                    i => r.GetTransformedCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, i)),
                RebarInSystem s => (s.NumberOfBarPositions, i => s.IsBarHidden(view, i),
                    i => s.GetCenterlineCurves(false, false, false)),
                _ => (1, _ => false, _ => new List<Curve>())
            };
            XYZ Middle(int i) => set.Curves(i).FirstOrDefault()?.Evaluate(0.5, true);
            // Hidden bars are skipped; of the rest, the bar whose midpoint lies furthest along the
            // view direction wins, and ties go to the lower index. If every bar is hidden, bar 0
            // is used.
            var bar = Enumerable.Range(0, set.Count).Where(i => !set.Hidden(i))
                .OrderBy(i => -(Middle(i)?.DotProduct(view.ViewDirection) ?? 0)).ThenBy(i => i).FirstOrDefault();
            // The placement falls back from to, to the chosen bar's midpoint, then to at.
            return RebarBendingDetail.Create(doc, view.Id, e.Id, bar, type, to ?? Middle(bar) ?? at, rotation);
        }

        /// A reference to one drawn bar of a rebar in the view.
        static Reference OneBar(Element rebar, View view)
        {
            var geometry = rebar.get_Geometry(new Options { View = view, ComputeReferences = true });
            if (geometry is null) return null;
            return geometry.Select(g => g switch
            {
                Curve c => c.Reference,
                Solid s => s.Edges.Cast<Edge>().FirstOrDefault()?.Reference,
                _ => null
            }).FirstOrDefault(r => r is not null);
        }

        /// The outward direction at the start (0) or end (1) of a curve.
        static XYZ Out(Curve c, int i) => c.ComputeDerivatives(i, true).BasisX.Normalize() * (2 * i - 1);

        /// Set apart the labels that can move: rebar details, and tags that have a leader or are turned.
        static Dictionary<ElementId, Box> Texts(Document doc, View view, List<Element> labels) =>
            Apart(doc, view, labels.Where(t => Realistic(t)
                || (t is IndependentTag a && !Bending(t) && (a.HasLeader || a.TagOrientation != TagOrientation.Horizontal))).ToList(),
            (t, by) => { if (Realistic(t)) RebarBendingDetail.SetTagRelativePosition(t, RebarBendingDetail.GetTagRelativePosition(t) + by); else ((IndependentTag)t).TagHeadPosition += by; });

        static bool Realistic(Element label) => RebarBendingDetail.IsBendingDetail(label)
            && RebarBendingDetail.IsRealisticBendingDetail(label);

        /// The room each label has, found by shifting the labels in each of the four directions.
        static Dictionary<ElementId, Box> Apart(Document doc, View view, List<Element> labels, Action<Element, XYZ> push)
        {
            // With no labels, nothing is shifted and the result is empty.
            if (labels.Count == 0) return new Dictionary<ElementId, Box>();
            var right = Shift(view.RightDirection);
            var left = Shift(-view.RightDirection);
            var up = Shift(view.UpDirection);
            var down = Shift(-view.UpDirection);
            // A combined box can only be built once all four pushes measured this label.
            // Each side comes from the push toward that side, less the 300 push. For example, a
            // left-push X0 of 1000 gives a box edge at 1300.
            return right.Keys.Where(id => left.ContainsKey(id) && up.ContainsKey(id)
                        && down.ContainsKey(id))
                .ToDictionary(id => id, id => new Box(
                left[id].X0 + 300, down[id].Y0 + 300, right[id].X1 - 300, up[id].Y1 - 300));

            Dictionary<ElementId, Box> Shift(XYZ by)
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
        }

        /// A wall's thickness; anything else has none.
        static double Width(Element e) => e is Wall w ? w.Width : 0;
    }
}
