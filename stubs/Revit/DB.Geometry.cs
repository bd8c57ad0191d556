// Stand-in for the Revit API (Autodesk.Revit.DB geometry: points, transforms, curves, boxes, solids): plain behaviour so the add-in's code runs here.
// The maths is real. Solids are boxes (in their own frame); faces and edges are a box's sides and edges; boolean
// operations and intersections are done on those boxes.
namespace Autodesk.Revit.DB;

public class XYZ
{
    public XYZ() { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);
    internal double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
    public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static XYZ operator /(XYZ a, double k) => new(a.X / k, a.Y / k, a.Z / k);
    public XYZ Negate() => -this;
    public double DotProduct(XYZ b) => X * b.X + Y * b.Y + Z * b.Z;
    public XYZ CrossProduct(XYZ b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public double DistanceTo(XYZ b) => (this - b).GetLength();
    public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : this / l; }
    public bool IsZeroLength() => GetLength() < 1e-9;
    public bool IsAlmostEqualTo(XYZ b) => IsAlmostEqualTo(b, 1e-9);
    internal bool IsAlmostEqualTo(XYZ b, double tolerance) => DistanceTo(b) <= tolerance;
    public double AngleTo(XYZ b) => Math.Acos(Math.Clamp(Normalize().DotProduct(b.Normalize()), -1, 1));
    /// The angle from this to b about normal, in [0, 2π).
    public double AngleOnPlaneTo(XYZ b, XYZ normal)
    {
        var n = normal.Normalize();
        XYZ p = (this - n * DotProduct(n)).Normalize(), q = (b - n * b.DotProduct(n)).Normalize();
        var a = Math.Atan2(p.CrossProduct(q).DotProduct(n), p.DotProduct(q));
        return a < 0 ? a + 2 * Math.PI : a;
    }
    public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
}

public class UV { public UV(double u, double v) { U = u; V = v; } public double U { get; } public double V { get; } }

/// An affine map: the images of the three axes and of the origin.
public class Transform
{
    public Transform(Transform t) { Origin = t.Origin; BasisX = t.BasisX; BasisY = t.BasisY; BasisZ = t.BasisZ; }
    Transform() { }
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public static Transform Identity => new();
    public bool AlmostEqual(Transform t) => Origin.IsAlmostEqualTo(t.Origin) && BasisX.IsAlmostEqualTo(t.BasisX) && BasisY.IsAlmostEqualTo(t.BasisY) && BasisZ.IsAlmostEqualTo(t.BasisZ);
    internal bool IsIdentity => AlmostEqual(Identity);
    public static Transform CreateTranslation(XYZ v) => new() { Origin = v };
    public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
    internal static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ at)
    {
        var k = axis.Normalize();
        XYZ R(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
        return new() { BasisX = R(XYZ.BasisX), BasisY = R(XYZ.BasisY), BasisZ = R(XYZ.BasisZ), Origin = at - R(at) };
    }
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    public Transform Multiply(Transform t) => new() { Origin = OfPoint(t.Origin), BasisX = OfVector(t.BasisX), BasisY = OfVector(t.BasisY), BasisZ = OfVector(t.BasisZ) };
    /// [B|o]⁻¹ = [B⁻¹ | −B⁻¹o], with B⁻¹ by the adjugate.
    public Transform Inverse
    {
        get
        {
            XYZ a = BasisX, b = BasisY, c = BasisZ;
            double det = a.DotProduct(b.CrossProduct(c));
            XYZ r0 = b.CrossProduct(c) / det, r1 = c.CrossProduct(a) / det, r2 = a.CrossProduct(b) / det;
            var t = new Transform { BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z) };
            t.Origin = -t.OfVector(Origin);
            return t;
        }
    }
}

public class Plane
{
    public XYZ Origin { get; private init; }
    internal XYZ Normal { get; private init; }
    internal XYZ XVec, YVec;
    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
    {
        var n = normal.Normalize();
        var x = (Math.Abs(n.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n)).Normalize();
        return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x) };
    }
}

public abstract class GeometryObject { public Reference Reference { get; internal set; } }

public class IntersectionResult
{
    public XYZ XYZPoint { get; internal set; }
    public double Parameter { get; internal set; }
    public double Distance { get; internal set; }
    public UV UVPoint { get; internal set; }
}

/// A curve over a raw parameter range [P0, P1]; a bound curve has a finite range.
public abstract class Curve : GeometryObject
{
    internal double P0, P1;
    public bool IsBound { get; internal set; } = true;
    internal abstract XYZ At(double t);
    internal abstract XYZ Tangent(double t);
    internal abstract Curve Make(double t0, double t1);
    public abstract double Length { get; }
    internal double GetEndParameter(int end) => end == 0 ? P0 : P1;
    public XYZ GetEndPoint(int end) => At(end == 0 ? P0 : P1);
    public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? P0 + parameter * (P1 - P0) : parameter);
    public double ComputeNormalizedParameter(double raw) => (raw - P0) / (P1 - P0);
    /// The point and the first derivative (as BasisX), with a frame round it.
    public Transform ComputeDerivatives(double parameter, bool normalized)
    {
        var t = normalized ? P0 + parameter * (P1 - P0) : parameter;
        var d = Tangent(t) * (normalized ? P1 - P0 : 1);
        var y = (Math.Abs(d.Normalize().Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ).CrossProduct(d).Normalize();
        var tr = Transform.Identity; tr.Origin = At(t); tr.BasisX = d; tr.BasisY = y; tr.BasisZ = d.Normalize().CrossProduct(y);
        return tr;
    }
    public abstract IntersectionResult Project(XYZ point);
    public double Distance(XYZ point) => Project(point).Distance;
    public abstract Curve CreateTransformed(Transform t);
    public abstract Curve CreateReversed();
    public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    public Curve Clone() => Make(P0, P1);
    internal void MakeBound(double start, double end) { P0 = start; P1 = end; IsBound = true; }
    internal IntersectionResult Hit(double t, XYZ p) { var q = At(t); return new() { XYZPoint = q, Parameter = t, Distance = q.DistanceTo(p) }; }
}

public class Line : Curve
{
    public XYZ Origin { get; private set; }
    public XYZ Direction { get; private set; }
    internal override XYZ At(double t) => Origin + Direction * t;
    internal override XYZ Tangent(double t) => Direction;
    internal override Curve Make(double t0, double t1) => new Line { Origin = Origin, Direction = Direction, P0 = t0, P1 = t1, IsBound = IsBound };
    public override double Length => IsBound ? P1 - P0 : double.PositiveInfinity;
    public static Line CreateBound(XYZ a, XYZ b)
    {
        var len = a.DistanceTo(b);
        // Only lines shorter than 1e-9 are refused here. Revit also refuses lines shorter than its
        // short-curve tolerance, so a line built here may throw in Revit.
        return len < 1e-9 ? throw Err.Arg("The points are too close together.") : new Line { Origin = a, Direction = (b - a) / len, P0 = 0, P1 = len };
    }
    public static Line CreateUnbound(XYZ origin, XYZ direction) => new() { Origin = origin, Direction = direction.Normalize(), P1 = 1, IsBound = false };
    public override IntersectionResult Project(XYZ p) { var t = (p - Origin).DotProduct(Direction); return Hit(IsBound ? Math.Clamp(t, P0, P1) : t, p); }
    public override Curve CreateTransformed(Transform t) => IsBound ? CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1))) : CreateUnbound(t.OfPoint(Origin), t.OfVector(Direction));
    public override Curve CreateReversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));
}

/// A circular arc: centre, radius, X and Y directions, over an angle range.
public class Arc : Curve
{
    internal XYZ Center { get; private set; }
    internal double Radius { get; private set; }
    XYZ x, y;
    internal override XYZ At(double t) => Center + (x * Math.Cos(t) + y * Math.Sin(t)) * Radius;
    internal override XYZ Tangent(double t) => (y * Math.Cos(t) - x * Math.Sin(t)) * Radius;
    internal override Curve Make(double t0, double t1) => new Arc { Center = Center, Radius = Radius, x = x, y = y, P0 = t0, P1 = t1, IsBound = IsBound };
    public override double Length => Radius * (P1 - P0);
    internal static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        => new() { Center = center, Radius = radius, x = xAxis.Normalize(), y = yAxis.Normalize(), P0 = startAngle, P1 = endAngle };
    public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) => Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);
    /// The arc from start to end through a point on it.
    public static Arc Create(XYZ start, XYZ end, XYZ pointOnArc)
    {
        XYZ a = start - pointOnArc, b = end - pointOnArc, n = a.CrossProduct(b);
        if (n.GetLength() < 1e-9) throw Err.Arg("The points are in a line.");
        var c = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(n) / (2 * n.DotProduct(n));
        var xa = (start - c).Normalize();
        var ya = (start - c).CrossProduct(pointOnArc - c).Normalize().CrossProduct(xa);
        var e = Math.Atan2((end - c).DotProduct(ya), (end - c).DotProduct(xa));
        return Create(c, start.DistanceTo(c), 0, e <= 1e-12 ? e + 2 * Math.PI : e, xa, ya);
    }
    public override IntersectionResult Project(XYZ p)
    {
        var v = p - Center;
        var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x));
        if (t < P0) t += 2 * Math.PI;
        if (t > P1) t = t - P1 < P0 + 2 * Math.PI - t ? P1 : P0;
        return Hit(t, p);
    }
    public override Curve CreateTransformed(Transform t) => new Arc { Center = t.OfPoint(Center), Radius = Radius, x = t.OfVector(x), y = t.OfVector(y), P0 = P0, P1 = P1 };
    /// The same arc run backwards: its Y axis turned over about its mid-angle.
    public override Curve CreateReversed() { double s = P0 + P1; return new Arc { Center = Center, Radius = Radius, x = x * Math.Cos(s) + y * Math.Sin(s), y = x * Math.Sin(s) - y * Math.Cos(s), P0 = P0, P1 = P1 }; }
    public override IList<XYZ> Tessellate() { int n = Math.Max(2, (int)Math.Ceiling((P1 - P0) / (Math.PI / 24))); return Enumerable.Range(0, n + 1).Select(i => At(P0 + (P1 - P0) * i / n)).ToList(); }
}

public class CurveLoop : List<Curve>
{
    /// <summary>
    /// Any curves are taken, in any order and with gaps between them. Revit's CurveLoop.Create
    /// throws when the curves do not join end to start.
    /// </summary>
    public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); l.AddRange(curves); return l; }
    public double GetExactLength() => this.Sum(c => c.Length);
    internal bool IsOpen() => Count == 0 || !this[^1].GetEndPoint(1).IsAlmostEqualTo(this[0].GetEndPoint(0), 1e-6);
    public void Transform(Transform t) { var r = this.Select(c => c.CreateTransformed(t)).ToList(); Clear(); AddRange(r); }
    public void Flip() { var r = this.AsEnumerable().Reverse().Select(c => c.CreateReversed()).ToList(); Clear(); AddRange(r); }
    /// Each line moved sideways by distance (to its left about normal) and the corners met again.
    public static CurveLoop CreateViaOffset(CurveLoop loop, double distance, XYZ normal)
    {
        // Each curve is treated as the straight line between its ends, and corners are met using X
        // and Y only, so arcs come back as chords and the loop is all lines. Revit offsets arcs as
        // arcs.
        var lines = loop.Select(c => { var s = normal.CrossProduct((c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize()).Normalize() * distance; return (a: c.GetEndPoint(0) + s, u: c.GetEndPoint(1) - c.GetEndPoint(0)); }).ToList();
        var pts = lines.Select((q, i) =>
        {
            var p = lines[(i + lines.Count - 1) % lines.Count];
            double den = p.u.X * q.u.Y - p.u.Y * q.u.X;
            return Math.Abs(den) < 1e-12 ? q.a : p.a + p.u * (((q.a - p.a).X * q.u.Y - (q.a - p.a).Y * q.u.X) / den);
        }).ToList();
        return Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % pts.Count])).ToList());
    }
}

public class CurveArray : List<Curve> { public void Append(Curve c) => Add(c); }
public class CurveArrArray : List<CurveArray> { public void Append(CurveArray c) => Add(c); }
public class ReferenceArray : List<Reference> { public void Append(Reference r) => Add(r); }

public class Outline
{
    public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
    public XYZ MinimumPoint { get; set; }
    public XYZ MaximumPoint { get; set; }
    public void AddPoint(XYZ p) => (MinimumPoint, MaximumPoint) = Box.Of(new[] { MinimumPoint, MaximumPoint, p });
    public bool Contains(XYZ p, double tolerance) => Box.Overlap(p, p, MinimumPoint, MaximumPoint, tolerance);
    public bool Intersects(Outline o, double tolerance) => Box.Overlap(MinimumPoint, MaximumPoint, o.MinimumPoint, o.MaximumPoint, tolerance);
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
}

/// Box helpers: overlap, corners, and the axis-aligned box round points.
static class Box
{
    internal static bool Overlap(XYZ a0, XYZ a1, XYZ b0, XYZ b1, double tol)
        => a0.X <= b1.X + tol && b0.X <= a1.X + tol && a0.Y <= b1.Y + tol && b0.Y <= a1.Y + tol && a0.Z <= b1.Z + tol && b0.Z <= a1.Z + tol;
    internal static IEnumerable<XYZ> Corners(XYZ a, XYZ b) => from x in new[] { a.X, b.X } from y in new[] { a.Y, b.Y } from z in new[] { a.Z, b.Z } select new XYZ(x, y, z);
    internal static (XYZ, XYZ) Of(IEnumerable<XYZ> pts)
    {
        var l = pts.ToList();
        return (new XYZ(l.Min(p => p.X), l.Min(p => p.Y), l.Min(p => p.Z)), new XYZ(l.Max(p => p.X), l.Max(p => p.Y), l.Max(p => p.Z)));
    }
}

public class Options { public bool ComputeReferences { get; set; } public View View { get; set; } }

/// A box solid: Min..Max in its own frame T.
public class Solid : GeometryObject
{
    internal readonly XYZ Min, Max;
    internal readonly Transform T;
    internal readonly Element Of;
    internal Solid(XYZ min, XYZ max, Transform t, Element of) { Min = min; Max = max; T = t ?? Transform.Identity; Of = of; }
    internal XYZ Size => Max - Min;
    public double Volume => Math.Max(0, Size.X) * Math.Max(0, Size.Y) * Math.Max(0, Size.Z);
    internal (XYZ, XYZ) World => Box.Of(Box.Corners(Min, Max).Select(T.OfPoint));
    public XYZ ComputeCentroid() => T.OfPoint((Min + Max) / 2);
    public BoundingBoxXYZ GetBoundingBox() => new() { Min = Min, Max = Max, Transform = new Transform(T) };
    public FaceArray Faces { get { var f = new FaceArray(); for (int i = 0; i < 6; i++) f.Add(new PlanarFace(this, i / 2, i % 2 == 1, i)); return f; } }
    public EdgeArray Edges
    {
        get
        {
            var e = new EdgeArray(); var c = Box.Corners(Min, Max).ToList();
            for (int i = 0; i < 8; i++) for (int j = i + 1; j < 8; j++)
                    if (new[] { c[i].X != c[j].X, c[i].Y != c[j].Y, c[i].Z != c[j].Z }.Count(b => b) == 1) e.Add(new Edge(Line.CreateBound(T.OfPoint(c[i]), T.OfPoint(c[j])), this, e.Count));
            return e;
        }
    }
    /// The stretches of a curve inside (or outside) the box, found by sampling the curve.
    public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
    {
        var inv = T.Inverse; var r = new SolidCurveIntersection();
        bool In(double t) { var p = inv.OfPoint(curve.Evaluate(t, false)); return Box.Overlap(p, p, Min, Max, 1e-9) != (options?.ResultType == SolidCurveIntersectionMode.CurveSegmentsOutside); }
        // The curve is sampled at 401 evenly spaced parameters, so segment ends are only as exact
        // as one step (a 400-unit line gives ends to within 1), and pieces shorter than a step can
        // be missed. Unbound curves give no segments. Revit computes the crossings exactly.
        double t0 = curve.GetEndParameter(0), t1 = curve.GetEndParameter(1), step = (t1 - t0) / 400; double? start = null;
        for (int i = 0; i <= 400 && curve.IsBound; i++)
        {
            double t = t0 + step * i;
            if (In(t)) start ??= t;
            else if (start is { } s) { Add(s, t - step); start = null; }
        }
        if (start is { } s2) Add(s2, t1);
        return r;
        void Add(double a, double b) { if (b - a > 1e-9) { var k = curve.Clone(); k.MakeBound(a, b); r.Add(k); } }
    }
}

public enum SolidCurveIntersectionMode { CurveSegmentsInside, CurveSegmentsOutside }
public class SolidCurveIntersectionOptions { public SolidCurveIntersectionMode ResultType { get; set; } }
public class SolidCurveIntersection : List<Curve> { public int SegmentCount => Count; public Curve GetCurveSegment(int i) => this[i]; }
public class FaceArray : List<Face> { }
public class EdgeArray : List<Edge> { }

public abstract class Face : GeometryObject
{
    public abstract IntersectionResult Project(XYZ point);
    public abstract IList<CurveLoop> GetEdgesAsCurveLoops();
    public abstract Mesh Triangulate();
    public abstract XYZ ComputeNormal(UV point);
}

/// One side of a box solid: the low or high side across one of its axes.
public class PlanarFace : Face
{
    readonly Solid s; readonly int axis; readonly bool hi;
    internal PlanarFace(Solid solid, int axis, bool hi, int index) { s = solid; this.axis = axis; this.hi = hi; if (s.Of != null) Reference = new Reference(s.Of) { Geometry = this, Index = index }; }
    int U => (axis + 1) % 3;
    int V => (axis + 2) % 3;
    XYZ At(double u, double v)
    {
        var a = new double[3]; a[axis] = hi ? s.Max[axis] : s.Min[axis]; a[U] = s.Min[U] + u; a[V] = s.Min[V] + v;
        return s.T.OfPoint(new XYZ(a[0], a[1], a[2]));
    }
    XYZ Axis(int i) => (i == 0 ? s.T.BasisX : i == 1 ? s.T.BasisY : s.T.BasisZ).Normalize();
    public XYZ FaceNormal => Axis(axis) * (hi ? 1 : -1);
    public XYZ Origin => At(0, 0);
    /// The foot of the point on this side, or null when it falls outside it.
    public override IntersectionResult Project(XYZ point)
    {
        var d = point - Origin;
        double u = d.DotProduct(Axis(U)), v = d.DotProduct(Axis(V));
        if (u < -1e-9 || v < -1e-9 || u > s.Size[U] + 1e-9 || v > s.Size[V] + 1e-9) return null;
        var q = At(u, v);
        return new IntersectionResult { XYZPoint = q, UVPoint = new UV(u, v), Distance = q.DistanceTo(point) };
    }
    List<XYZ> Ring => new() { At(0, 0), At(s.Size[U], 0), At(s.Size[U], s.Size[V]), At(0, s.Size[V]) };
    public override IList<CurveLoop> GetEdgesAsCurveLoops() { var r = Ring; return new List<CurveLoop> { CurveLoop.Create(r.Select((p, i) => (Curve)Line.CreateBound(p, r[(i + 1) % 4])).ToList()) }; }
    public override XYZ ComputeNormal(UV point) => FaceNormal;
    public override Mesh Triangulate() => new(Ring, new[] { (0, 1, 2), (0, 2, 3) });
}

public class Mesh : GeometryObject
{
    readonly List<XYZ> v; readonly (int, int, int)[] tris;
    internal Mesh(List<XYZ> vertices, (int, int, int)[] triangles) { v = vertices; tris = triangles; }
    public int NumTriangles => tris.Length;
    public MeshTriangle get_Triangle(int i) => new(v[tris[i].Item1], v[tris[i].Item2], v[tris[i].Item3]);
}
public class MeshTriangle { readonly XYZ[] v; internal MeshTriangle(params XYZ[] v) { this.v = v; } public XYZ get_Vertex(int i) => v[i]; }

public class Edge : GeometryObject
{
    readonly Curve curve;
    internal Edge(Curve c, Solid s, int index) { curve = c; if (s.Of != null) Reference = new Reference(s.Of) { Geometry = this, Index = 100 + index }; }
    public Curve AsCurve() => curve.Clone();
}

public class GeometryElement : List<GeometryObject>
{
    /// The box round what it holds.
    public BoundingBoxXYZ GetBoundingBox()
    {
        // Nested GeometryInstance objects, meshes and faces add no points here, so their extent is
        // left out. Revit's box covers all the geometry.
        var pts = this.SelectMany(o => o switch { Solid s => Box.Corners(s.Min, s.Max).Select(s.T.OfPoint), Curve c => c.Tessellate(), _ => Enumerable.Empty<XYZ>() }).ToList();
        if (pts.Count == 0) return null;
        var (a, b) = Box.Of(pts);
        return new BoundingBoxXYZ { Min = a, Max = b };
    }
    /// <summary>
    /// Solids and curves are transformed, but anything else, including a nested GeometryInstance,
    /// is passed through unchanged. Revit transforms all the geometry.
    /// </summary>
    public GeometryElement GetTransformed(Transform t) { var g = new GeometryElement(); g.AddRange(this.Select(o => o switch { Solid s => SolidUtils.CreateTransformed(s, t), Curve c => c.CreateTransformed(t), _ => o })); return g; }
}

public class GeometryInstance : GeometryObject
{
    internal GeometryElement Symbol = new();
    public Transform Transform { get; internal set; } = Transform.Identity;
    public GeometryElement GetSymbolGeometry() => Symbol;
    public GeometryElement GetInstanceGeometry() => Symbol.GetTransformed(Transform);
}

/// A reference to an element, or to one face or edge of its geometry.
public class Reference
{
    public Reference(Element element) { ElementId = element.Id; Element = element; }
    internal readonly Element Element;
    internal GeometryObject Geometry;
    internal int Index = -1;
    public ElementId ElementId { get; }
    /// What the reference is to: a face, an edge or curve, or the whole element.
    public ElementReferenceType ElementReferenceType => Geometry switch { Face => ElementReferenceType.REFERENCE_TYPE_SURFACE, Edge or Curve => ElementReferenceType.REFERENCE_TYPE_LINEAR, _ => ElementReferenceType.REFERENCE_TYPE_NONE };
}
public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE }

public static class SolidUtils { public static Solid CreateTransformed(Solid s, Transform t) => new(s.Min, s.Max, t.Multiply(s.T), s.Of); }

public enum BooleanOperationsType { Union, Intersect }

/// Boolean operations on box solids, in world axes: a union is the box round both, an intersection their overlap.
public static class BooleanOperationsUtils
{
    public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType how)
    {
        // Rotated solids are first replaced by their world-axis boxes, so an intersection of two
        // rotated solids can keep volume that neither holds. A disjoint intersection gives a
        // zero-size box at the larger of the two minimums. Revit works on the true shapes.
        var (a0, a1) = a.World; var (b0, b1) = b.World;
        if (how == BooleanOperationsType.Union) { var (lo, hi) = Box.Of(new[] { a0, a1, b0, b1 }); return new Solid(lo, hi, null, a.Of); }
        var min = new XYZ(Math.Max(a0.X, b0.X), Math.Max(a0.Y, b0.Y), Math.Max(a0.Z, b0.Z));
        return Box.Overlap(a0, a1, b0, b1, 0) ? new Solid(min, new XYZ(Math.Min(a1.X, b1.X), Math.Min(a1.Y, b1.Y), Math.Min(a1.Z, b1.Z)), null, a.Of) : new Solid(min, min, null, a.Of);
    }
    /// Keeps the part of the box on the plane's normal side, cut across the world axis nearest the normal.
    public static Solid CutWithHalfSpace(Solid s, Plane plane)
    {
        var (lo, hi) = s.World; var n = plane.Normal;
        // A tilted plane cuts as if it were square to the nearest world axis through its origin.
        // For example, a normal of (1,1,0.5) cuts across X at Origin.X. Revit cuts along the real
        // plane.
        int i = Math.Abs(n.X) >= Math.Abs(n.Y) && Math.Abs(n.X) >= Math.Abs(n.Z) ? 0 : Math.Abs(n.Y) >= Math.Abs(n.Z) ? 1 : 2;
        double[] a = { lo.X, lo.Y, lo.Z }, b = { hi.X, hi.Y, hi.Z };
        if (n[i] > 0) a[i] = Math.Max(a[i], plane.Origin[i]); else b[i] = Math.Min(b[i], plane.Origin[i]);
        return new Solid(new XYZ(a[0], a[1], a[2]), new XYZ(b[0], b[1], b[2]), null, s.Of);
    }
}

public static class GeometryCreationUtilities
{
    /// The box round the profile swept along direction by distance.
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ direction, double distance)
    {
        // Loops are not checked, so open, crossing or empty profiles are all taken, and a profile
        // with no points at all throws from Min. Revit rejects a profile whose loops are not
        // closed.
        var pts = profile.SelectMany(l => l.SelectMany(c => c.Tessellate())).ToList();
        var (lo, hi) = Box.Of(pts.Concat(pts.Select(p => p + direction.Normalize() * distance)));
        return new Solid(lo, hi, null, null);
    }
}
