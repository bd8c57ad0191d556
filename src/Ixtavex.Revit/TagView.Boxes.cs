/*
 * Finds, moves and measures annotation labels in a view's 2D plane, where a point is its dot
 * products with the view's right and up directions. Measure and Flat project bounding boxes into
 * that plane as Box rectangles. Nearby yields candidate offsets for relocating a label, and Box
 * and Bar test overlaps between labels and segments. Signature and DimensionKey build string keys
 * for comparing elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// <summary>
/// Reading, moving and measuring annotation labels (tags, spot dimensions, bending details) in a view.
/// </summary>
public static partial class TagView
{
    /// <summary>
    /// Eight unit directions, axis-aligned ones first and then diagonals; Nearby scales them by a
    /// ring index.
    /// </summary>
    private static readonly (int, int)[] Around = { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (-1, 1), (1, -1), (-1, -1) };

    private static XYZ At(Element label)
    {
        // Bending details are tested before the type switch, and anything that is neither a
        // bending detail nor a tag is cast to SpotDimension, so other element types throw
        // InvalidCastException.
        if (RebarBendingDetail.IsBendingDetail(label))
            return RebarBendingDetail.GetPosition(label);
        return label switch
        {
            IndependentTag tag => tag.TagHeadPosition,
            SpatialElementTag tag => tag.TagHeadPosition,
            _ => Spots.At((SpotDimension)label),
        };
    }

    private static void MoveTo(Element label, XYZ to)
    {
        if (RebarBendingDetail.IsBendingDetail(label))
        {
            RebarBendingDetail.SetPosition(label, to);
            return;
        }
        if (label is IndependentTag tag)
        {
            tag.TagHeadPosition = to;
            return;
        }
        if (label is SpatialElementTag spatial)
        {
            spatial.TagHeadPosition = to;
            return;
        }
        Spots.MoveTo((SpotDimension)label, to);
    }

    /// <summary>
    /// Point locations use the point and bound curves use their normalized midpoint; anything else
    /// falls back to the centre of its view bounding box, or null when there is none.
    /// </summary>
    private static XYZ Anchor(Element e, View view) => e.Location switch
    {
        LocationPoint p => p.Point,
        LocationCurve { Curve: { IsBound: true } c } => c.Evaluate(0.5, true),
        _ => e.get_BoundingBox(view) is { } bb ? (bb.Min + bb.Max) / 2 : null,
    };

    private static IEnumerable<(double, double)> Nearby(Box b)
    {
        // The zero offset comes first, then four rings of eight offsets, giving 33 candidates; for
        // a 10 by 4 box the gap is 1, so ring 1 right is (11, 0) and ring 2 up-right is (22, 10).
        yield return (0, 0);
        double w = b.X1 - b.X0;
        double h = b.Y1 - b.Y0;
        double gap = h / 4;
        for (int k = 1; k <= 4; k++)
        {
            foreach (var (dx, dy) in Around)
                yield return (dx * k * (w + gap), dy * k * (h + gap));
        }
    }

    internal static Box? Measure(Element e, View view)
    {
        BoundingBoxXYZ b = e.get_BoundingBox(view);
        if (b == null)
            return null;
        return Flat(b, view);
    }

    internal static Box Flat(BoundingBoxXYZ b, View view)
    {
        // All eight corners go through the box's Transform before projection, so a rotated box
        // still yields the enclosing view-plane rectangle from the min and max.
        var corners = new[] { b.Min.X, b.Max.X }
            .SelectMany(x => new[] { b.Min.Y, b.Max.Y }, (x, y) => new { x, y })
            .SelectMany(a => new[] { b.Min.Z, b.Max.Z }, (a, z) => P(b.Transform.OfPoint(new XYZ(a.x, a.y, z)), view))
            .ToList();
        return new Box(corners.Min(c => c.Item1), corners.Min(c => c.Item2), corners.Max(c => c.Item1), corners.Max(c => c.Item2));
    }

    private static (double, double) P(XYZ q, View view) =>
        (q.DotProduct(view.RightDirection), q.DotProduct(view.UpDirection));

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Relies on ElementId's string form being its integer value.
    /// </summary>
    private static long Id(ElementId id) => long.Parse(id.ToString());

    private static JsonRpcDispatchException Input(string message) =>
        new JsonRpcDispatchException("REVIT.INVALID_INPUT", message);

    internal static (double, double) Origin(View v)
    {
        BoundingBoxXYZ crop = v.CropBox;
        // Without a crop box, the outline minimum is multiplied by the view scale; for example, U
        // 0.1 at scale 100 gives 10.
        if (crop == null)
            return (v.Outline.Min.U * v.Scale, v.Outline.Min.V * v.Scale);
        return (Flat(crop, v).X0, Flat(crop, v).Y0);
    }

    internal static double Distance((double, double) a, (double, double) b) =>
        Math.Sqrt(Math.Pow(a.Item1 - b.Item1, 2) + Math.Pow(a.Item2 - b.Item2, 2));

    /// <summary>
    /// Faces are sorted, so the same set in any order gives the same key.
    /// </summary>
    internal static string DimensionKey(Dimension d, IEnumerable<string> faces) =>
        $"{d.GetTypeId()}|{string.Join(",", faces.OrderBy(f => f))}";

    internal static string Signature(Element e, View v)
    {
        string head = $"{e.Category?.Id}|{e.GetTypeId()}|{(e as TextNote)?.Text}|{(e as CurveElement)?.LineStyle?.Id}|";
        Curve curve = (e as CurveElement)?.GeometryCurve;
        string tail = curve == null
            ? ""
            : $"{Math.Round(curve.Length, 2)}|{(curve is Line line ? Math.Round(Math.Abs(line.Direction.DotProduct(v.RightDirection)), 2) : -1d)}";
        return string.Concat(head, tail);
    }

    private sealed record Twinned(
        List<(IndependentTag, Element, XYZ)> Pairs,
        int Already,
        List<object> CouldNot,
        View View,
        List<(Line, ReferenceArray, DimensionType, Dimension)> Dims,
        List<ElementId> Copies,
        (double, double) At);

    internal readonly record struct Box(double X0, double Y0, double X1, double Y1)
    {
        /// <summary>
        /// Strict comparisons mean boxes that only share an edge do not hit, while Holds counts
        /// points on the border.
        /// </summary>
        public bool Hits(Box o) => X0 < o.X1 && o.X0 < X1 && Y0 < o.Y1 && o.Y0 < Y1;

        public bool Holds((double, double) q) => X0 <= q.Item1 && q.Item1 <= X1 && Y0 <= q.Item2 && q.Item2 <= Y1;

        /// <summary>
        /// Only the X and Y of the offset are used.
        /// </summary>
        public Box Shift(XYZ by) => new Box(X0 + by.X, Y0 + by.Y, X1 + by.X, Y1 + by.Y);
    }

    private readonly record struct Bar(double X0, double Y0, double X1, double Y1, double R)
    {
        /// <summary>
        ///     True if the segment, widened by R, crosses the box.
        /// </summary>
        public bool Hits(Box b)
        {
            // Clips the segment's parameter range [0, 1] against each box edge pushed out by R,
            // narrowing the enter and leave bounds; a zero step means the segment is parallel to
            // that edge and is rejected only if its start lies outside.
            var enter = 0d;
            var leave = 1d;
            var dx = X1 - X0;
            var dy = Y1 - Y0;
            var edges = new[]
            {
                (-dx, X0 - b.X0 + R),
                (dx, b.X1 + R - X0),
                (-dy, Y0 - b.Y0 + R),
                (dy, b.Y1 + R - Y0)
            };
            foreach (var (step, room) in edges)
            {
                // For a segment from (0, 0) to (10, 0) with R 0 against X 4..6 and Y -1..1, enter
                // becomes 0.4 and leave 0.6, the dy edges have room 1, so the result is true.
                if (step == 0
                        ? room < 0
                        : step < 0
                            ? (enter = Math.Max(enter, room / step)) > leave
                            : (leave = Math.Min(leave, room / step)) < enter)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
