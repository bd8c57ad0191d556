/*
 * Yields view-plane points pushed outward past each visible bubble end of the view's grids and
 * levels, with the offset used. Each offset comes from how far the datum's measured box exceeds
 * its curve. Unless links or grids are hidden, both ends of every grid in each loaded linked
 * document follow, transformed by the link and offset by the largest earlier gap.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
 
namespace Ixtavex.Revit;
 
public static partial class TagView
{
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
struct Built
{
public Element e;
public TagOrientation orientation;
public XYZ at;
}
 
static System.Collections.Generic.IEnumerable<(Element e, double X, double Y, double gap)> Bubbles(Document doc, View view)
{
var gaps = new System.Collections.Generic.List<double>();
foreach (var dp in new FilteredElementCollector(doc, view.Id)
.WherePasses(new ElementMulticlassFilter([typeof(Grid), typeof(Level)]))
.Cast<DatumPlane>())
{
foreach (var c in dp.GetCurvesInView(DatumExtentType.ViewSpecific, view))
{
var ends = new[] { DatumEnds.End0, DatumEnds.End1 }
.Select((e, i) => (e, i))
.Where(p => dp.IsBubbleVisibleInView(p.e, view))
.Select(p => p.i)
.ToArray();
var (ax, ay) = P(c.GetEndPoint(0), view);
var (bx, by) = P(c.GetEndPoint(1), view);
var dx = Math.Abs(bx - ax);
var dy = Math.Abs(by - ay);
var length = Math.Sqrt(dx * dx + dy * dy);
// Spreads the box's excess along the dominant axis over the visible ends; e.g. dx=10, dy=0, box
// width 12, one end: (12-10)*10/(1*20) = 1. Otherwise falls back to a scale-proportional default.
var gap = Measure(dp, view) is { } box && c is Line && ends.Length > 0 && length > 0
? (dx >= dy ? box.X1 - box.X0 - dx : box.Y1 - box.Y0 - dy) * length / (ends.Length * (2 * Math.Max(dx, dy) + Math.Min(dx, dy)))
: 0.01968503937007874 * view.Scale;
gaps.Add(gap);
foreach (var i in ends)
{
var (x, y) = P(c.GetEndPoint(i) + Out(c, i) * gap, view);
yield return (dp, x, y, gap);
}
}
}
if (view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_RvtLinks)) || view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Grids)))
yield break;
// The loop above has fully filled gaps by now; with no local datums the default offset applies.
var maxGap = gaps.DefaultIfEmpty(0.01968503937007874 * view.Scale).Max();
foreach (var e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
{
var ld = e.GetLinkDocument();
if (ld == null) continue;
foreach (var g in new FilteredElementCollector(ld).OfClass(typeof(Grid)).Cast<Grid>())
{
var t = e.GetTotalTransform();
foreach (var i in new[] { 0, 1 })
{
var (x, y) = P(t.OfPoint(g.Curve.GetEndPoint(i)) + t.OfVector(Out(g.Curve, i)) * maxGap, view);
yield return (g, x, y, maxGap);
}
}
}
}
}
