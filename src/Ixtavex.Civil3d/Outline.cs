using System;
using System.Linq;

namespace Ixtavex.Civil3d;

/// <summary>Pure polygon math: do two outlines overlap, by the separating axis
/// test on their edge normals? Needs no drawing.</summary>
public static class Outline
{
    /// <summary>True when no edge normal of <paramref name="a"/> or
    /// <paramref name="b"/> separates them by more than
    /// <paramref name="margin"/>; outlines that only touch still meet.</summary>
    public static bool Meet((double X, double Y)[] a, (double X, double Y)[] b, double margin = 0)
    {
        (double X, double Y)[][] shapes = { a, b };
        foreach ((double X, double Y)[] shape in shapes)
            for (int i = 0; i < shape.Length; i++)
            {
                var p = shape[i];
                // The modulo closes the outline, pairing the last vertex with the first.
                var q = shape[(i + 1) % shape.Length];
                double ex = p.Y - q.Y, ey = q.X - p.X;   // edge normal
                double len = Math.Sqrt(ex * ex + ey * ey);
                // Repeated vertices give a zero-length edge with no normal, so it is skipped; a
                // single point then never separates.
                if (len == 0) continue;
                var (aMin, aMax) = Span(a, ex / len, ey / len);
                var (bMin, bMax) = Span(b, ex / len, ey / len);
                // Strict comparison: equal extents touch and still meet. A positive margin demands
                // a wider gap before separating.
                if (aMax + margin < bMin || bMax + margin < aMin) return false;
            }
        return true;
    }

    static (double Min, double Max) Span((double X, double Y)[] shape, double nx, double ny) =>
        (shape.Min(c => c.X * nx + c.Y * ny), shape.Max(c => c.X * nx + c.Y * ny));
}
