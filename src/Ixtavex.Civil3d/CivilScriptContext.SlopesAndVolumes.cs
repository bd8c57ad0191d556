using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Ixtavex.Core;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using Entity = Autodesk.Civil.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace Ixtavex.Civil3d
{
    /// <summary>
    /// What a Civil 3D script can reach: the Civil document's surfaces,
    /// alignments, networks and sites.
    /// </summary>
    public partial class CivilScriptContext : ScriptContext
    {
        /// <summary>
        /// How steep <paramref name="surface"/> is inside each zone: the least
        /// and greatest triangle slope, the area under and over the zone's
        /// limit and the area the surface leaves bare (square feet), and up to
        /// five of the steepest places over the limit.
        /// </summary>
        public SlopeReport CheckSlopes(string surface,
            IEnumerable<SlopeZone> zones)
        {
            // Only a TIN surface exposes triangles, so any other surface kind is refused before
            // any zone is read.
            if (!(FindSurface(surface) is TinSurface tin))
                throw new InvalidOperationException(
                    $"Surface \"{surface}\" is not a TIN surface");
            // Squared because it scales an area; with one unit equal to one foot the factor is 1.
            double factor = Math.Pow(FeetPerUnit(), 2);
            var faces = tin.GetTriangles(false).Cast<TinSurfaceTriangle>()
                .Select(t => (a: Plan(t.Vertex1), b: Plan(t.Vertex2),
                              c: Plan(t.Vertex3), slope: Gradient(t)))
                .ToList();
            var results = new List<ZoneResult>();
            foreach (var z in zones)
            {
                var ring = (Polyline)Transaction.GetObject(z.Boundary, OpenMode.ForRead);
                var loop = Outline(ring);
                Extents3d e = ring.GeometricExtents;
                // The lattice spacing is chosen so the boundary's extents hold about 10,000 cells:
                // extents of 500 by 200 units give a cell of √10 ≈ 3.16 units.
                double cell = Math.Sqrt(
                    (e.MaxPoint.X - e.MinPoint.X) * (e.MaxPoint.Y - e.MinPoint.Y)
                    / 10000);
                double ox = e.MinPoint.X, oy = e.MinPoint.Y;
                int nx = (int)Math.Ceiling((e.MaxPoint.X - ox) / cell),
                    ny = (int)Math.Ceiling((e.MaxPoint.Y - oy) / cell);
                var covered = new double?[nx, ny];
                var swept = new List<(Point2d at, double slope)>();
                foreach (var (a, b, c, slope) in faces)
                {
                    // The index range covers every cell whose centre could lie in the face; the
                    // half-cell offset turns centre positions into indices, and the clamps keep
                    // faces reaching past the extents on the grid.
                    int x0 = Math.Max(0, (int)Math.Floor(
                            (Math.Min(a.X, Math.Min(b.X, c.X)) - ox) / cell - .5)),
                        x1 = Math.Min(nx - 1, (int)Math.Ceiling(
                            (Math.Max(a.X, Math.Max(b.X, c.X)) - ox) / cell - .5)),
                        y0 = Math.Max(0, (int)Math.Floor(
                            (Math.Min(a.Y, Math.Min(b.Y, c.Y)) - oy) / cell - .5)),
                        y1 = Math.Min(ny - 1, (int)Math.Ceiling(
                            (Math.Max(a.Y, Math.Max(b.Y, c.Y)) - oy) / cell - .5));
                    for (int x = x0; x <= x1; x++)
                        for (int y = y0; y <= y1; y++)
                            if (InTriangle(new Point2d(
                                    ox + (x + .5) * cell, oy + (y + .5) * cell), a, b, c))
                                covered[x, y] = slope;
                    // A face whose middle is inside the boundary counts toward
                    // the least and greatest slope even when it is too small to
                    // hold a lattice point; only the lattice counts toward the areas.
                    var mid = new Point2d((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3);
                    // An empty index range means the face lies wholly off the lattice's extents,
                    // so it is skipped even when its middle would test inside.
                    if (x1 >= x0 && y1 >= y0 && Encloses(loop, mid))
                        swept.Add((mid, slope));
                }
                var pooled = new List<(Point2d at, double slope)>();
                int missed = 0;
                for (int x = 0; x < nx; x++)
                    for (int y = 0; y < ny; y++)
                    {
                        var at = new Point2d(ox + (x + .5) * cell, oy + (y + .5) * cell);
                        if (!Encloses(loop, at))
                            continue;
                        // A lattice point inside the boundary with no face over it counts as bare
                        // area rather than toward the under or over areas.
                        if (covered[x, y] is double slope)
                            pooled.Add((at, slope));
                        else
                            missed++;
                    }
                // Sampled points and face middles are pooled so the extremes and peaks see small
                // faces; the areas use the lattice alone, so a face middle is never counted as
                // area.
                var pool = pooled.Concat(swept).ToList();
                // A zone that neither lattice nor face middle reaches has no slope to report, so
                // it fails rather than reporting empty extremes.
                if (pool.Count == 0)
                    throw new InvalidOperationException(
                        $"Zone \"{z.Name}\" has no part of {surface} inside its boundary");
                double cellSqFt = cell * cell * factor;
                // A cell exactly at the limit counts in neither area, so under plus over can fall
                // short of the covered area.
                double under = pooled.Count(c => c.slope < z.MaxSlope) * cellSqFt,
                    over = pooled.Count(c => c.slope > z.MaxSlope) * cellSqFt;
                var peaks = pool.Where(c => c.slope > z.MaxSlope)
                    .OrderByDescending(c => c.slope).Take(5)
                    .Select(c =>
                        new Point3d(c.at.X, c.at.Y,
                            tin.FindElevationAtXY(c.at.X, c.at.Y))).ToList();
                // A zone passes only when nothing is over its limit and no lattice point inside it
                // is bare.
                results.Add(new ZoneResult(z.Name, pool.Min(c => c.slope),
                    pool.Max(c => c.slope), under, over, missed * cellSqFt, peaks,
                    peaks.Count == 0 && missed == 0));
            }
            return new SlopeReport(results);
        }

        private static List<Point2d> Outline(Polyline ring)
        {
            // An arc segment is followed two degrees at a time; a straight
            // segment gives only its start vertex.
            const double sweep = Math.PI / 90;
            var loop = new List<Point2d>();
            for (int v = 0; v < ring.NumberOfVertices; v++)
            {
                // A bulge b spans an arc of 4·atan(|b|) radians; a half circle (b = 1) spans π and
                // so takes 90 steps.
                int n = ring.GetSegmentType(v) == SegmentType.Arc
                    ? (int)Math.Ceiling(4 * Math.Atan(Math.Abs(ring.GetBulgeAt(v)))
                        / sweep)
                    : 1;
                for (int k = 0; k < n; k++)
                {
                    // Parameter v + k/n walks segment v in n equal parameter steps, its end left
                    // to the next vertex's start.
                    Point3d p = ring.GetPointAtParameter(v + (double)k / n);
                    loop.Add(new Point2d(p.X, p.Y));
                }
            }
            return loop;
        }

        /// <summary>
        /// Whether <paramref name="p"/> is inside the closed outline
        /// <paramref name="ring"/>, by the even–odd crossing count.
        /// </summary>
        private static bool Encloses(List<Point2d> ring, Point2d p)
        {
            bool inside = false;
            // j trails i by one, wrapping to the last point, so the closing edge back to the first
            // point is tested too.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) &&
                    p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y)
                        / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Whether <paramref name="p"/> is inside or on the triangle
        /// <paramref name="a"/>, <paramref name="b"/>, <paramref name="c"/>,
        /// whichever way round its corners go.
        /// </summary>
        private static bool InTriangle(Point2d p, Point2d a, Point2d b, Point2d c)
        {
            double Turn(Point2d x, Point2d y, Point2d q) =>
                (y.X - x.X) * (q.Y - x.Y) - (y.Y - x.Y) * (q.X - x.X);
            double d1 = Turn(a, b, p), d2 = Turn(b, c, p), d3 = Turn(c, a, p);
            // True when all three turns share a sign or are zero, so either winding of the corners
            // works and points on an edge count as inside.
            return !(d1 < 0 || d2 < 0 || d3 < 0) || !(d1 > 0 || d2 > 0 || d3 > 0);
        }

        /// <summary>
        /// Where <paramref name="line"/> first crosses itself: the start of the
        /// later of the two crossing segments, or null.
        /// </summary>
        private static Point2d? Crossing(Point3dCollection line)
        {
            double Turn(Point3d a, Point3d b, Point3d c) =>
                (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            for (int i = 0; i < line.Count - 1; i++)
                for (int j = i + 2; j < line.Count - 1; j++)
                {
                    double d1 = Turn(line[i], line[i + 1], line[j]);
                    double d2 = Turn(line[i], line[i + 1], line[j + 1]);
                    double d3 = Turn(line[j], line[j + 1], line[i]);
                    double d4 = Turn(line[j], line[j + 1], line[i + 1]);
                    // Only strict sign changes count, so segments that merely touch or overlap in
                    // line are not taken as crossings.
                    if (d1 * d2 < 0 && d3 * d4 < 0)
                        return new Point2d(line[j].X, line[j].Y);
                }
            return null;
        }

        private ObjectId SurfaceIdOrNull(string name) =>
            CivilDoc.GetSurfaceIds().Cast<ObjectId>().FirstOrDefault(id =>
                !id.IsErased &&
                string.Equals(((Surface)Transaction.GetObject(id, OpenMode.ForRead)).Name, name,
                    StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// <paramref name="name"/>, or it followed by the first free number,
        /// so that a new surface takes no name already in use.
        /// </summary>
        private string Unused(string name)
        {
            string candidate = name;
            // A name already in use becomes "name (2)", then "name (3)", until one is free; the
            // match ignores case and skips erased surfaces.
            for (int n = 2; !SurfaceIdOrNull(candidate).IsNull; n++)
                candidate = $"{name} ({n})";
            return candidate;
        }

        /// <summary>
        /// Cut and fill between two surfaces, in cubic yards: a TIN volume
        /// surface of the pair is made under a free name, and its volumes are
        /// taken inside <paramref name="boundary"/> or, without one, over all
        /// of it. Fill is scaled by <paramref name="shrink"/>.
        /// </summary>
        public CutFillResult CutFill(string existing, string proposed,
            ObjectId? boundary = null, double shrink = 1)
        {
            string name = Unused($"{existing} to {proposed}");
            var volume = TinVolumeSurface.Create(name,
                FindSurface(existing).ObjectId, FindSurface(proposed).ObjectId);
            var solid = (TinVolumeSurface)Transaction.GetObject(volume, OpenMode.ForRead);
            double cut, fill;
            if (boundary is ObjectId bid)
            {
                // The boundary's outline, closed on its first point, at elevation zero.
                List<Point2d> ring =
                    Outline((Polyline)Transaction.GetObject(bid, OpenMode.ForRead));
                // The first point is appended so the bounding loop closes on itself.
                var loop = new Point3dCollection(ring.Append(ring[0])
                    .Select(p => new Point3d(p.X, p.Y, 0)).ToArray());
                SurfaceVolumeInfo v = solid.GetBoundedVolumes(loop);
                cut = v.Cut;
                fill = v.Fill;
            }
            else
            {
                VolumeSurfaceProperties v = solid.GetVolumeProperties();
                cut = v.UnadjustedCutVolume;
                fill = v.UnadjustedFillVolume;
            }
            // Cubic drawing units to cubic feet, then to cubic yards.
            double unit = Math.Pow(FeetPerUnit(), 3) / 27;
            // Net is cut less shrunk fill: 100 cu yd of cut and 80 of fill at shrink 1.25 give 0.
            return new CutFillResult(cut * unit, fill * unit * shrink,
                (cut - fill * shrink) * unit, name);
        }

        protected override ScriptContext Sub(Transaction tr) =>
            new CivilScriptContext(Document, CivilDoc, Database, tr);

        protected override IEnumerable<ObjectId> Dependents(ObjectId id)
        {
            var d = base.Dependents(id);
            switch (Transaction.GetObject(id, OpenMode.ForRead))
            {
                case Alignment a:
                    // Each profile and sample line group is followed by its own dependents, found
                    // by the same lookup.
                    return d.Concat(a.GetProfileIds().Cast<ObjectId>()
                        .Concat(a.GetSampleLineGroupIds().Cast<ObjectId>())
                        .SelectMany(p => Dependents(p).Prepend(p)));
                case SampleLineGroup g:
                    return d.Concat(g.GetSampleLineIds().Cast<ObjectId>()
                        .SelectMany(WithReferrers));
                default:
                    return d;
            }
        }

        // Besides what the base scans: pipe and pressure pipe networks, every
        // alignment's profiles and sample line groups, and what each site holds.
        protected override IEnumerable<ObjectId> Scanned() =>
            base.Scanned()
            .Concat(CivilDoc.GetPipeNetworkIds().Cast<ObjectId>())
            .Concat(CivilDoc.GetPressurePipeNetworkIds().Cast<ObjectId>())
            .Concat(CivilDoc.GetAlignmentIds().Cast<ObjectId>()
                .Select(a => (Alignment)Transaction.GetObject(a, OpenMode.ForRead))
                .SelectMany(a => a.GetProfileIds().Cast<ObjectId>()
                    .Concat(a.GetSampleLineGroupIds().Cast<ObjectId>())))
            .Concat(CivilDoc.GetSiteIds().Cast<ObjectId>().SelectMany(SiteDependents));

        protected override Dictionary<string, object> Said(DBObject o)
        {
            var d = base.Said(o);
            // What Civil 3D cannot say is logged; what was read before it stays.
            try
            {
                // Civil values are written after the base's, so they replace any base value under
                // the same key.
                foreach (KeyValuePair<string, object> key in CivilOf(o))
                    d[key.Key] = key.Value;

                string name = o is CogoPoint point ? point.PointName
                    : o is Entity entity ? entity.Name
                    : o is StyleBase style ? style.Name
                    : o is PointGroup group ? group.Name
                    : null;
                if (name != null) d["name"] = name;

                // A pipe network part gives description and size; an entity that is no part gives
                // its style name.
                string type = o is Part part ? part.PartDescription + " " + part.PartSizeName
                    : o is PressurePart pressurePart ? pressurePart.PartDescription
                    : o is Entity styled ? styled.StyleName
                    : null;
                if (type != null) d["type"] = type;

                if (o is TinVolumeSurface solid)
                    d["volumes"] = Volumes(solid);
            }
            catch (Autodesk.Civil.CivilException e)
            {
                PluginLog.Error(
                    $"print read of {o.GetType().Name} {o.Handle}: left out what Civil 3D could not say", e);
            }
            return d;
        }
    }
}
