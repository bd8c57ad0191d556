// Stand-in for AutoCAD / Civil 3D (Autodesk.AutoCAD.Geometry): plain behaviour so the add-in's code runs here.
// Points, vectors, a 4x4 matrix, lines and point collections with real vector maths.
using System.Collections;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// Imitates AutoCAD's geometry value types with direct vector maths. It covers points, vectors and
/// a row-major 4x4 transform matrix, plus an unbounded 2D line and point collections. Shared
/// plan-arc maths handles bulged segments, and an axis-aligned box is built around sets of points.
/// </summary>
public struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double GetDistanceTo(Point2d p) => (p - this).Length;
    public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);
    public static Point2d operator +(Point2d p, Vector2d v) => new(p.X + v.X, p.Y + v.Y);
    public static Point2d operator -(Point2d p, Vector2d v) => new(p.X - v.X, p.Y - v.Y);
    public override string ToString() => $"({X},{Y})";
}

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => new(0, 0, 0);
    public double DistanceTo(Point3d p) => (p - this).Length;
    internal Point3d TransformBy(Matrix3d m) => m.Apply(this);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public override string ToString() => $"({X},{Y},{Z})";
}

public struct Vector2d
{
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    internal double Length => Math.Sqrt(X * X + Y * Y);
    public Vector2d GetNormal() => Length == 0 ? this : this / Length;
    /// <summary>The angle between the two, 0 to pi.</summary>
    public double GetAngleTo(Vector2d v) => Math.Abs(Math.Atan2(X * v.Y - Y * v.X, X * v.X + Y * v.Y));
    /// <summary>Turned anticlockwise by the angle.</summary>
    public Vector2d RotateBy(double angle) =>
        new(X * Math.Cos(angle) - Y * Math.Sin(angle), X * Math.Sin(angle) + Y * Math.Cos(angle));
    public static Vector2d operator +(Vector2d a, Vector2d b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2d operator -(Vector2d a, Vector2d b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2d operator *(Vector2d v, double s) => new(v.X * s, v.Y * s);
    public static Vector2d operator *(double s, Vector2d v) => v * s;
    public static Vector2d operator /(Vector2d v, double s) => new(v.X / s, v.Y / s);
    public override string ToString() => $"({X},{Y})";
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vector3d GetNormal() => Length == 0 ? this : this / Length;
    internal double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    /// <summary>The angle between the two, 0 to pi.</summary>
    public double GetAngleTo(Vector3d v) => Math.Atan2(CrossProduct(v).Length, DotProduct(v));
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
    public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
    public static Vector3d operator *(double s, Vector3d v) => v * s;
    public static Vector3d operator /(Vector3d v, double s) => new(v.X / s, v.Y / s, v.Z / s);
    public override string ToString() => $"({X},{Y},{Z})";
}

/// <summary>A 4x4 transform acting on column vectors (p' = M p).</summary>
public struct Matrix3d
{
    /// <summary>
    /// A default Matrix3d, with m null, acts as the identity in this stub, whereas a default
    /// AutoCAD Matrix3d holds zeros and the identity comes from Matrix3d.Identity.
    /// </summary>
    readonly double[] m; // row-major, 16 values; null means identity

    Matrix3d(double[] values) { m = values; }
    double this[int r, int c] => m == null ? (r == c ? 1 : 0) : m[r * 4 + c];

    public static Matrix3d Displacement(Vector3d v) =>
        new(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

    /// <summary>Rotation by angle (right-handed) about an axis through a point.</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var r = new Matrix3d(new double[]
        {
            t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
            t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
            t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
            0, 0, 0, 1,
        });
        var o = center - Point3d.Origin;
        return Displacement(o) * r * Displacement(-o);
    }

    /// <summary>From a plane through the origin with this normal to the world: the plane's X axis is
    /// chosen by the arbitrary axis rule (world Y or Z crossed with the normal).</summary>
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var z = normal.GetNormal();
        var x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64
            ? new Vector3d(0, 1, 0).CrossProduct(z) : new Vector3d(0, 0, 1).CrossProduct(z)).GetNormal();
        var y = z.CrossProduct(x);
        return new(new double[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1 });
    }

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var r = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
        return new(r);
    }

    /// <summary>Gauss-Jordan inverse; throws for a singular matrix.</summary>
    public Matrix3d Inverse()
    {
        var a = new double[4, 8];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++) { a[i, j] = this[i, j]; a[i, j + 4] = i == j ? 1 : 0; }
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
            if (Math.Abs(a[p, c]) < 1e-300) throw new InvalidOperationException("the matrix is singular");
            for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
            double d = a[c, c];
            for (int j = 0; j < 8; j++) a[c, j] /= d;
            for (int r = 0; r < 4; r++)
                if (r != c && a[r, c] != 0)
                {
                    double f = a[r, c];
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
        }
        var inv = new double[16];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) inv[i * 4 + j] = a[i, j + 4];
        return new(inv);
    }

    internal Point3d Apply(Point3d p)
    {
        double w = this[3, 0] * p.X + this[3, 1] * p.Y + this[3, 2] * p.Z + this[3, 3];
        return new Point3d(
            (this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3]) / w,
            (this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3]) / w,
            (this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]) / w);
    }
}

/// <summary>An unbounded line through two points.</summary>
public sealed class Line2d
{
    readonly Point2d a, b;
    public Line2d(Point2d point1, Point2d point2) { a = point1; b = point2; }

    /// <summary>The one point where the two lines meet, or null when they are parallel.</summary>
    public Point2d[] IntersectWith(Line2d other)
    {
        Vector2d d1 = b - a, d2 = other.b - other.a, w = other.a - a;
        double cross = d1.X * d2.Y - d1.Y * d2.X;
        if (Math.Abs(cross) <= 1e-12 * d1.Length * d2.Length) return null;
        double t = (w.X * d2.Y - w.Y * d2.X) / cross;
        return new[] { a + d1 * t };
    }
}

public sealed class Plane
{
    public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
    internal Point3d PointOnPlane { get; }
    internal Vector3d Normal { get; }
}

public sealed class LineSegment3d
{
    public LineSegment3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
    public Point3d StartPoint { get; }
    public Point3d EndPoint { get; }
}

public sealed class Point3dCollection : IEnumerable<Point3d>
{
    List<Point3d> items = new();
    public Point3dCollection() { }
    public Point3dCollection(Point3d[] points) { items.AddRange(points); }
    public int Count => items.Count;
    public Point3d this[int index] => items[index];
    public int Add(Point3d point) { items.Add(point); return items.Count - 1; }
    public IEnumerator<Point3d> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Point2dCollection : IEnumerable<Point2d>
{
    List<Point2d> items = new();
    public Point2dCollection(Point2d[] points) { items.AddRange(points); }
    internal int Count => items.Count;
    internal Point2d this[int index] => items[index];
    public IEnumerator<Point2d> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Plan arc maths shared by polylines, alignments and arcs: an arc from a start point, an end
/// point and a bulge (the tangent of a quarter of its signed sweep, positive anticlockwise).</summary>
internal readonly struct PlanArc
{
    public readonly Point2d Center;
    public readonly double Radius, StartAngle, Sweep;

    public PlanArc(Point2d center, double radius, double startAngle, double sweep)
    { Center = center; Radius = radius; StartAngle = startAngle; Sweep = sweep; }

    public static PlanArc FromBulge(Point2d s, Point2d e, double bulge)
    {
        var chord = e - s;
        double c = chord.Length, sweep = 4 * Math.Atan(bulge);
        var mid = s + chord * 0.5;
        var left = new Vector2d(-chord.Y, chord.X) / c;
        var center = mid + left * (c * (1 - bulge * bulge) / (4 * bulge));
        return new PlanArc(center, center.GetDistanceTo(s), Math.Atan2(s.Y - center.Y, s.X - center.X), sweep);
    }

    public double Length => Radius * Math.Abs(Sweep);
    public Point2d At(double fraction)
    {
        double a = StartAngle + Sweep * fraction;
        return new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
    }
    /// <summary>Unit direction of travel at the fraction.</summary>
    public Vector2d Tangent(double fraction)
    {
        double a = StartAngle + Sweep * fraction, s = Math.Sign(Sweep);
        return new Vector2d(-Math.Sin(a) * s, Math.Cos(a) * s);
    }
}

/// <summary>An axis-aligned box.</summary>
public struct Extents3d
{
    public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
    public Point3d MinPoint { get; private set; }
    public Point3d MaxPoint { get; private set; }

    public void AddExtents(Extents3d e)
    {
        MinPoint = new Point3d(Math.Min(MinPoint.X, e.MinPoint.X), Math.Min(MinPoint.Y, e.MinPoint.Y), Math.Min(MinPoint.Z, e.MinPoint.Z));
        MaxPoint = new Point3d(Math.Max(MaxPoint.X, e.MaxPoint.X), Math.Max(MaxPoint.Y, e.MaxPoint.Y), Math.Max(MaxPoint.Z, e.MaxPoint.Z));
    }

    /// <summary>Becomes the box around the eight transformed corners.</summary>
    public void TransformBy(Matrix3d m)
    {
        var corners = new List<Point3d>();
        foreach (double x in new[] { MinPoint.X, MaxPoint.X })
            foreach (double y in new[] { MinPoint.Y, MaxPoint.Y })
                foreach (double z in new[] { MinPoint.Z, MaxPoint.Z })
                    corners.Add(new Point3d(x, y, z).TransformBy(m));
        this = Of(corners).Value;
    }

    /// <summary>The box around the points, or null when there are none.</summary>
    internal static Extents3d? Of(IEnumerable<Point3d> points)
    {
        Extents3d? box = null;
        foreach (var p in points)
        {
            var e = new Extents3d(p, p);
            if (box is Extents3d b) { b.AddExtents(e); box = b; } else box = e;
        }
        return box;
    }
}
