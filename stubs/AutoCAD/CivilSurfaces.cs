// Stand-in for AutoCAD / Civil 3D (Autodesk.Civil.DatabaseServices surfaces): plain behaviour so the
// add-in's code runs here. A TIN surface is the Delaunay triangulation of the points its operations give
// (points, breakline and contour vertices, point groups, pasted surfaces), clipped to its outer boundaries;
// its elevation is interpolated on the triangle under the point. A volume surface is the difference of two.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>
/// Keeps a list of operations per TIN surface and builds its mesh only when first queried. Adding
/// or removing an operation logs the surface with its database and drops the cached Mesh. The next
/// query gathers the operations' points; a later point at the same XY, rounded to a millionth,
/// replaces an earlier one. It triangulates those points and keeps only triangles whose centroid
/// lies inside some boundary. Elevation comes from the triangle under the point, found through a
/// cell grid; a volume surface subtracts base from comparison elevations and samples a grid for
/// volumes.
/// </summary>
public abstract class Surface : Entity
{
    /// <summary>Throws PointNotOnEntityException off the surface.</summary>
    public double FindElevationAtXY(double x, double y) =>
        ElevationAt(x, y) ?? throw new PointNotOnEntityException($"({x}, {y}) is not on surface {Name}");

    internal abstract double? ElevationAt(double x, double y);
    internal abstract Extents3d? Box { get; }
}

public abstract class SurfaceOperation { internal SurfaceOperation() { } }

public sealed class SurfaceBreakline
{
    internal Point3d[] Points;
    public Point3dCollection Vertices => new(Points);
}

public sealed class SurfaceBoundary
{
    internal Point3d[] Points;
    public Point3dCollection Vertices => new(Points);
}

public sealed class SurfaceOperationAddBreakline : SurfaceOperation, IEnumerable<SurfaceBreakline>
{
    internal List<SurfaceBreakline> Lines = new();
    public IEnumerator<SurfaceBreakline> GetEnumerator() => Lines.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class SurfaceOperationAddBoundary : SurfaceOperation, IEnumerable<SurfaceBoundary>
{
    internal List<SurfaceBoundary> Boundaries = new();
    public IEnumerator<SurfaceBoundary> GetEnumerator() => Boundaries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

internal sealed class PointsOperation : SurfaceOperation { internal Point3d[] Points; }
internal sealed class PointGroupOperation : SurfaceOperation { internal ObjectId Group; }
internal sealed class PasteOperation : SurfaceOperation { internal ObjectId Surface; }

/// <summary>A surface's operations, in the order they were added.</summary>
public sealed class SurfaceOperationCollection
{
    readonly TinSurface surface;
    internal SurfaceOperationCollection(TinSurface surface) { this.surface = surface; }
    public int Count => surface.Ops.Count;
    public SurfaceOperation this[int index] => surface.Ops[index];
    public void Remove(SurfaceOperation operation) => surface.Change(() => surface.Ops.Remove(operation));
}

public sealed class SurfaceDefinitionPoints
{
    readonly TinSurface s;
    internal SurfaceDefinitionPoints(TinSurface s) { this.s = s; }
    public SurfaceOperation AddPoints(Point3dCollection points) => s.Added(new PointsOperation { Points = points.ToArray() });
}

public sealed class SurfaceDefinitionBreaklines
{
    readonly TinSurface s;
    internal SurfaceDefinitionBreaklines(TinSurface s) { this.s = s; }

    /// <summary>
    /// The four distance and angle arguments are ignored here, and in the other
    /// AddStandardBreaklines and in AddContours too; Civil 3D uses them to tessellate curves and
    /// weed vertices, whereas here the points are used exactly as given.
    /// </summary>
    public SurfaceOperationAddBreakline AddStandardBreaklines(Point3dCollection points, double midOrdinateDistance,
        double maximumDistance, double weedingDistance, double weedingAngle) =>
        s.Added(new SurfaceOperationAddBreakline { Lines = { new SurfaceBreakline { Points = points.ToArray() } } });

    /// <summary>Breaklines through each entity's points (polylines, 3D polylines, feature lines).</summary>
    public SurfaceOperationAddBreakline AddStandardBreaklines(ObjectIdCollection entities, double midOrdinateDistance,
        double maximumDistance, double weedingDistance, double weedingAngle) =>
        s.Added(new SurfaceOperationAddBreakline
        {
            Lines = entities.Select(id => new SurfaceBreakline { Points = Closed(Entity.PointsOf(id, out bool c), c) }).ToList()
        });

    internal static Point3d[] Closed(List<Point3d> points, bool closed) =>
        (closed && points.Count > 0 && points[0].DistanceTo(points[points.Count - 1]) > 0 ? points.Append(points[0]) : points).ToArray();
}

public sealed class SurfaceDefinitionContours
{
    readonly TinSurface s;
    internal SurfaceDefinitionContours(TinSurface s) { this.s = s; }

    /// <summary>Contours from each entity's points, kept as the lines they are.</summary>
    public SurfaceOperationAddBreakline AddContours(ObjectIdCollection entities, double midOrdinateDistance,
        double maximumDistance, double weedingDistance, double weedingAngle) =>
        s.Added(new SurfaceOperationAddBreakline
        {
            Lines = entities.Select(id => new SurfaceBreakline { Points = SurfaceDefinitionBreaklines.Closed(Entity.PointsOf(id, out bool c), c) }).ToList()
        });
}

public sealed class SurfaceDefinitionBoundaries
{
    readonly TinSurface s;
    internal SurfaceDefinitionBoundaries(TinSurface s) { this.s = s; }

    /// <summary>
    /// boundaryType and useNonDestructiveBreakline are ignored here, in both overloads: every
    /// boundary acts as an outer one that keeps only triangles whose centroid lies inside some
    /// ring, whereas Civil 3D also honours hide, show and data-clip boundaries.
    /// </summary>
    public SurfaceOperationAddBoundary AddBoundaries(Point3dCollection points, double midOrdinateDistance,
        Autodesk.Civil.SurfaceBoundaryType boundaryType, bool useNonDestructiveBreakline) =>
        s.Added(new SurfaceOperationAddBoundary { Boundaries = { new SurfaceBoundary { Points = points.ToArray() } } });

    public SurfaceOperationAddBoundary AddBoundaries(ObjectIdCollection entities, double midOrdinateDistance,
        Autodesk.Civil.SurfaceBoundaryType boundaryType, bool useNonDestructiveBreakline) =>
        s.Added(new SurfaceOperationAddBoundary
        {
            Boundaries = entities.Select(id => new SurfaceBoundary { Points = SurfaceDefinitionBreaklines.Closed(Entity.PointsOf(id, out _), true) }).ToList()
        });
}

public sealed class SurfaceDefinitionPointGroups
{
    readonly TinSurface s;
    internal SurfaceDefinitionPointGroups(TinSurface s) { this.s = s; }
    public SurfaceOperation AddPointGroup(ObjectId pointGroupId) => s.Added(new PointGroupOperation { Group = pointGroupId });
}

public sealed class GeneralSurfaceProperties
{
    internal GeneralSurfaceProperties(int points) { NumberOfPoints = points; }
    public int NumberOfPoints { get; }
}

public sealed class TinSurfaceVertex
{
    internal TinSurfaceVertex(Point3d location) { Location = location; }
    public Point3d Location { get; }
}

public sealed class TinSurfaceTriangle
{
    internal TinSurfaceTriangle(Point3d a, Point3d b, Point3d c) { Vertex1 = new(a); Vertex2 = new(b); Vertex3 = new(c); }
    public TinSurfaceVertex Vertex1 { get; }
    public TinSurfaceVertex Vertex2 { get; }
    public TinSurfaceVertex Vertex3 { get; }
}

public sealed class TinSurface : Surface
{
    internal List<SurfaceOperation> Ops = new();
    Mesh mesh;

    public static ObjectId Create(Database database, string surfaceName) =>
        Add(database, new TinSurface(), "Surface", surfaceName, "SurfaceStyles");

    public SurfaceOperationCollection Operations => new(this);
    public SurfaceDefinitionPoints PointsDefinition => new(this);
    public SurfaceDefinitionBreaklines BreaklinesDefinition => new(this);
    public SurfaceDefinitionContours ContoursDefinition => new(this);
    public SurfaceDefinitionBoundaries BoundariesDefinition => new(this);
    public SurfaceDefinitionPointGroups PointGroupsDefinition => new(this);

    public void PasteSurface(ObjectId surfaceId) => Added(new PasteOperation { Surface = surfaceId });

    /// <summary>Triangulates again from the operations (and the current state of pasted surfaces and point groups).</summary>
    public void Rebuild() { mesh = null; _ = Mesh; }

    public GeneralSurfaceProperties GetGeneralProperties() => new(Mesh.Points.Length);

    /// <summary>
    /// includeInvisible is ignored here; triangles removed by boundaries are gone from the mesh, so
    /// they are never returned either way.
    /// </summary>
    public List<TinSurfaceTriangle> GetTriangles(bool includeInvisible)
    {
        var m = Mesh;
        return Enumerable.Range(0, m.Triangles.Length / 3)
            .Select(t => new TinSurfaceTriangle(m.Points[m.Triangles[3 * t]], m.Points[m.Triangles[3 * t + 1]], m.Points[m.Triangles[3 * t + 2]]))
            .ToList();
    }

    internal T Added<T>(T op) where T : SurfaceOperation { Change(() => Ops.Add(op)); return op; }
    internal void Change(Action change) { Db?.Changing(this); change(); mesh = null; }

    internal Mesh Mesh => mesh ??= Build();
    internal override double? ElevationAt(double x, double y) => Mesh.ElevationAt(x, y);
    internal override Extents3d? Box => Extents3d.Of(Mesh.Points);
    internal override IEnumerable<Point3d> Outline => Mesh.Points;

    Mesh Build()
    {
        var points = new Dictionary<(long, long), Point3d>();
        void Put(Point3d p) => points[((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6))] = p;
        var outers = new List<Point3d[]>();
        foreach (var op in Ops)
            switch (op)
            {
                case PointsOperation p: foreach (var q in p.Points) Put(q); break;
                case SurfaceOperationAddBreakline b: foreach (var q in b.Lines.SelectMany(l => l.Points)) Put(q); break;
                case PointGroupOperation g: foreach (var q in (Get<PointGroup>(g.Group)?.Points).EmptyIfNull()) Put(q.Location); break;
                case PasteOperation s: foreach (var q in (Get<TinSurface>(s.Surface)?.Mesh.Points).EmptyIfNull()) Put(q); break;
                case SurfaceOperationAddBoundary b: outers.AddRange(b.Boundaries.Select(x => x.Points)); break;
            }
        return new Mesh(points.Values.ToArray(), outers);
    }
}

internal static class Enumerables
{
    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();
}

/// <summary>Triangles over points (Bowyer-Watson), with a grid of cells for finding the one under a point.</summary>
internal sealed class Mesh
{
    public Point3d[] Points;
    public int[] Triangles; // three point indexes each
    double ox, oy, cell;
    int nx, ny;
    int[] cellStart, cellItems;

    public Mesh(Point3d[] points, List<Point3d[]> outers)
    {
        Points = points;
        var tris = Delaunay(points);
        if (outers.Count > 0)
            tris = tris.Where(t =>
            {
                double cx = (points[t.a].X + points[t.b].X + points[t.c].X) / 3, cy = (points[t.a].Y + points[t.b].Y + points[t.c].Y) / 3;
                return outers.Any(o => Inside(o, cx, cy));
            }).ToList();
        Triangles = tris.SelectMany(t => new[] { t.a, t.b, t.c }).ToArray();
        Index();
    }

    internal static bool Inside(Point3d[] ring, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            if ((ring[i].Y > y) != (ring[j].Y > y)
                && x < (ring[j].X - ring[i].X) * (y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        return inside;
    }

    static List<(int a, int b, int c)> Delaunay(Point3d[] p)
    {
        int n = p.Length;
        var result = new List<(int, int, int)>();
        if (n < 3) return result;
        double minX = p.Min(q => q.X), maxX = p.Max(q => q.X), minY = p.Min(q => q.Y), maxY = p.Max(q => q.Y);
        double d = Math.Max(maxX - minX, maxY - minY);
        if (d == 0) return result;
        double mx = (minX + maxX) / 2, my = (minY + maxY) / 2;
        var xs = p.Select(q => q.X).Concat(new[] { mx - 50 * d, mx, mx + 50 * d }).ToArray();
        var ys = p.Select(q => q.Y).Concat(new[] { my - 50 * d, my + 50 * d, my - 50 * d }).ToArray();
        var tris = new List<Tri> { new(n, n + 1, n + 2, xs, ys) };
        var edges = new Dictionary<long, int>();
        for (int i = 0; i < n; i++)
        {
            edges.Clear();
            for (int t = tris.Count - 1; t >= 0; t--)
            {
                if (!tris[t].Encircles(xs[i], ys[i])) continue;
                foreach (var (u, v) in new[] { (tris[t].A, tris[t].B), (tris[t].B, tris[t].C), (tris[t].C, tris[t].A) })
                {
                    long key = (long)Math.Min(u, v) * (n + 3) + Math.Max(u, v);
                    edges[key] = edges.TryGetValue(key, out int c) ? c + 1 : 1;
                }
                tris[t] = tris[tris.Count - 1];
                tris.RemoveAt(tris.Count - 1);
            }
            foreach (var e in edges.Where(e => e.Value == 1))
                tris.Add(new Tri((int)(e.Key / (n + 3)), (int)(e.Key % (n + 3)), i, xs, ys));
        }
        foreach (var t in tris)
        {
            if (t.A >= n || t.B >= n || t.C >= n) continue;
            double area = (xs[t.B] - xs[t.A]) * (ys[t.C] - ys[t.A]) - (ys[t.B] - ys[t.A]) * (xs[t.C] - xs[t.A]);
            if (Math.Abs(area) > 1e-12 * d * d) result.Add((t.A, t.B, t.C));
        }
        return result;
    }

    readonly struct Tri
    {
        public readonly int A, B, C;
        readonly double cx, cy, r2;
        public Tri(int a, int b, int c, double[] x, double[] y)
        {
            A = a; B = b; C = c;
            double dd = 2 * (x[a] * (y[b] - y[c]) + x[b] * (y[c] - y[a]) + x[c] * (y[a] - y[b]));
            if (Math.Abs(dd) < 1e-300) { cx = cy = 0; r2 = double.PositiveInfinity; return; }
            double a2 = x[a] * x[a] + y[a] * y[a], b2 = x[b] * x[b] + y[b] * y[b], c2 = x[c] * x[c] + y[c] * y[c];
            cx = (a2 * (y[b] - y[c]) + b2 * (y[c] - y[a]) + c2 * (y[a] - y[b])) / dd;
            cy = (a2 * (x[c] - x[b]) + b2 * (x[a] - x[c]) + c2 * (x[b] - x[a])) / dd;
            r2 = (x[a] - cx) * (x[a] - cx) + (y[a] - cy) * (y[a] - cy);
        }
        public bool Encircles(double x, double y) => (x - cx) * (x - cx) + (y - cy) * (y - cy) < r2 * (1 + 1e-12);
    }

    void Index()
    {
        int count = Triangles.Length / 3;
        if (count == 0) return;
        double minX = Points.Min(q => q.X), maxX = Points.Max(q => q.X), minY = Points.Min(q => q.Y), maxY = Points.Max(q => q.Y);
        int side = Math.Max(1, Math.Min(512, (int)Math.Sqrt(count)));
        ox = minX; oy = minY;
        cell = Math.Max(maxX - minX, maxY - minY) / side;
        if (cell <= 0) cell = 1;
        nx = (int)((maxX - minX) / cell) + 1; ny = (int)((maxY - minY) / cell) + 1;
        var lists = new List<int>[nx * ny];
        for (int t = 0; t < count; t++)
        {
            var (x0, y0, x1, y1) = Span(t);
            for (int i = x0; i <= x1; i++)
                for (int j = y0; j <= y1; j++) (lists[i * ny + j] ??= new List<int>()).Add(t);
        }
        cellStart = new int[nx * ny + 1];
        for (int k = 0; k < lists.Length; k++) cellStart[k + 1] = cellStart[k] + (lists[k]?.Count ?? 0);
        cellItems = lists.Where(l => l != null).SelectMany(l => l).ToArray();
    }

    (int, int, int, int) Span(int t)
    {
        var q = new[] { Points[Triangles[3 * t]], Points[Triangles[3 * t + 1]], Points[Triangles[3 * t + 2]] };
        int Cx(double x) => Math.Max(0, Math.Min(nx - 1, (int)Math.Floor((x - ox) / cell)));
        int Cy(double y) => Math.Max(0, Math.Min(ny - 1, (int)Math.Floor((y - oy) / cell)));
        return (Cx(q.Min(v => v.X)), Cy(q.Min(v => v.Y)), Cx(q.Max(v => v.X)), Cy(q.Max(v => v.Y)));
    }

    public double? ElevationAt(double x, double y)
    {
        if (cellStart == null) return null;
        int i = (int)Math.Floor((x - ox) / cell), j = (int)Math.Floor((y - oy) / cell);
        if (i < 0 || j < 0 || i >= nx || j >= ny) return null;
        for (int k = cellStart[i * ny + j]; k < cellStart[i * ny + j + 1]; k++)
        {
            int t = cellItems[k];
            Point3d a = Points[Triangles[3 * t]], b = Points[Triangles[3 * t + 1]], c = Points[Triangles[3 * t + 2]];
            double d = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            double l1 = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / d;
            double l2 = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / d;
            double l3 = 1 - l1 - l2;
            if (l1 >= -1e-9 && l2 >= -1e-9 && l3 >= -1e-9) return l1 * a.Z + l2 * b.Z + l3 * c.Z;
        }
        return null;
    }
}

public sealed class VolumeSurfaceProperties
{
    internal VolumeSurfaceProperties(double cut, double fill) { UnadjustedCutVolume = cut; UnadjustedFillVolume = fill; }
    public double UnadjustedCutVolume { get; }
    public double UnadjustedFillVolume { get; }
    /// <summary>Cut less fill.</summary>
    public double UnadjustedNetVolume => UnadjustedCutVolume - UnadjustedFillVolume;
}

public sealed class SurfaceVolumeInfo
{
    internal SurfaceVolumeInfo(double cut, double fill) { Cut = cut; Fill = fill; }
    public double Cut { get; }
    public double Fill { get; }
}

/// <summary>The comparison surface less the base surface, where both are. Volumes are summed over a
/// 200 x 200 grid across where both surfaces' boxes overlap: cut where the comparison lies below the base,
/// fill where it lies above.</summary>
public sealed class TinVolumeSurface : Surface
{
    internal ObjectId BaseId, ComparisonId;

    public static ObjectId Create(string volumeSurfaceName, ObjectId baseSurfaceId, ObjectId comparisonSurfaceId) =>
        Create(volumeSurfaceName, baseSurfaceId, comparisonSurfaceId, ObjectId.Null);

    public static ObjectId Create(string volumeSurfaceName, ObjectId baseSurfaceId, ObjectId comparisonSurfaceId, ObjectId styleId) =>
        Add(baseSurfaceId.Database, new TinVolumeSurface { BaseId = baseSurfaceId, ComparisonId = comparisonSurfaceId },
            "Volume Surface", volumeSurfaceName, "SurfaceStyles", styleId);

    Surface Base => Get<Surface>(BaseId) ?? throw new InvalidOperationException($"the base surface of {Name} is gone");
    Surface Comparison => Get<Surface>(ComparisonId) ?? throw new InvalidOperationException($"the comparison surface of {Name} is gone");

    /// <summary>
    /// Does nothing here, since elevations and volumes are worked out from the two source surfaces
    /// on every query and so always follow their current state.
    /// </summary>
    public void Rebuild() { }

    internal override double? ElevationAt(double x, double y) =>
        Base.ElevationAt(x, y) is double b && Comparison.ElevationAt(x, y) is double c ? c - b : null;

    internal override Extents3d? Box
    {
        get
        {
            if (Base.Box is not Extents3d a || Comparison.Box is not Extents3d b) return null;
            double x0 = Math.Max(a.MinPoint.X, b.MinPoint.X), y0 = Math.Max(a.MinPoint.Y, b.MinPoint.Y);
            double x1 = Math.Min(a.MaxPoint.X, b.MaxPoint.X), y1 = Math.Min(a.MaxPoint.Y, b.MaxPoint.Y);
            return x1 < x0 || y1 < y0 ? null : new Extents3d(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));
        }
    }

    /// <summary>
    /// Volumes come from sampling cell centres rather than from the triangles themselves, so they
    /// only approximate what Civil 3D reports for the same surfaces.
    /// </summary>
    public VolumeSurfaceProperties GetVolumeProperties()
    {
        var (cut, fill) = Volumes(null);
        return new VolumeSurfaceProperties(cut, fill);
    }

    public SurfaceVolumeInfo GetBoundedVolumes(Point3dCollection polygon)
    {
        var (cut, fill) = Volumes(polygon.ToArray());
        return new SurfaceVolumeInfo(cut, fill);
    }

    (double cut, double fill) Volumes(Point3d[] inside)
    {
        if (Box is not Extents3d box) return (0, 0);
        const int n = 200;
        double w = (box.MaxPoint.X - box.MinPoint.X) / n, h = (box.MaxPoint.Y - box.MinPoint.Y) / n;
        double cut = 0, fill = 0;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                double x = box.MinPoint.X + (i + 0.5) * w, y = box.MinPoint.Y + (j + 0.5) * h;
                if (inside != null && !Mesh.Inside(inside, x, y)) continue;
                if (ElevationAt(x, y) is not double d) continue;
                if (d < 0) cut -= d * w * h; else fill += d * w * h;
            }
        return (cut, fill);
    }
}
