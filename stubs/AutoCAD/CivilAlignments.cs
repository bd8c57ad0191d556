// Stand-in for AutoCAD / Civil 3D (Autodesk.Civil.DatabaseServices alignments and profiles): plain
// behaviour so the add-in's code runs here. An alignment is its lines and arcs in order, made from a
// polyline; a free curve joins the two lines around it at a radius (the lines are trimmed to its tangent
// points). Stations run from 0 along the plan length; offsets are positive to the right.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.Civil.DatabaseServices;

[Flags] public enum StationTypes { Incremental = 1 }
public enum CurveParamType { Radius }
public enum CurveType { Arc }
public enum ProfileType { EG, FG }

public sealed class PolylineOptions
{
    public ObjectId PlineId { get; set; }
    public bool AddCurvesBetweenTangents { get; set; }
    public bool EraseExistingEntities { get; set; }
}

public sealed class StationInfo
{
    internal StationInfo(double rawStation) { RawStation = rawStation; }
    public double RawStation { get; }
}

public abstract class AlignmentEntity
{
    internal Alignment Owner;
    internal AlignmentEntity() { }
    public int EntityId { get; internal set; }
    internal void Changing() => Owner?.Db?.Changing(Owner);
}

public sealed class AlignmentLine : AlignmentEntity
{
    Point2d p1, p2;
    internal AlignmentLine(Point2d a, Point2d b) { p1 = a; p2 = b; }
    public Point2d PassThroughPoint1 { get => p1; set { Changing(); p1 = value; } }
    public Point2d PassThroughPoint2 { get => p2; set { Changing(); p2 = value; } }
    public Point2d StartPoint => Owner.Segment(this).At(0);
    public Point2d EndPoint => Owner.Segment(this).At(1);
}

/// <summary>A fixed arc (from a polyline bulge) or a free curve joining its two neighbouring lines.</summary>
public sealed class AlignmentArc : AlignmentEntity
{
    internal bool Free;
    internal double FreeRadius;
    internal Point2d S, E;
    internal double Bulge;

    /// <summary>Setting the radius makes the arc a free curve joining its neighbours at that radius.</summary>
    public double Radius
    {
        get => Free ? FreeRadius : PlanArc.FromBulge(S, E, Bulge).Radius;
        set { Changing(); Free = true; FreeRadius = value; }
    }
}

internal sealed class Segment
{
    public AlignmentEntity Item;
    public Point2d A, B;
    public PlanArc? Arc;
    public double Length => Arc?.Length ?? A.GetDistanceTo(B);
    public Point2d At(double f) => Arc?.At(f) ?? A + (B - A) * f;
    public Vector2d Direction(double f) => Arc?.Tangent(f) ?? (B - A).GetNormal();
}

public sealed class AlignmentEntityCollection
{
    readonly Alignment a;
    internal AlignmentEntityCollection(Alignment a) { this.a = a; }

    public int Count => a.Items.Count;
    public AlignmentEntity GetEntityByOrder(int index) => a.Items[index];

    /// <summary>A free curve of the radius between two neighbouring entities.</summary>
    public AlignmentArc AddFreeCurve(int previousEntityId, int nextEntityId, double parameterValue,
        CurveParamType parameterType, bool isGreaterThan180, CurveType curveType)
    {
        // Neither parameterType, isGreaterThan180 nor curveType is read. parameterValue is always
        // taken as the radius. Because the turn angle is found with Atan2, the curve always sweeps
        // under 180 degrees. Civil 3D uses these arguments to choose which curve to build.
        int i = a.Items.FindIndex(e => e.EntityId == previousEntityId), j = a.Items.FindIndex(e => e.EntityId == nextEntityId);
        if (i < 0 || j != i + 1) throw new ArgumentException($"entities {previousEntityId} and {nextEntityId} are not neighbours");
        if (!(parameterValue > 0)) throw new ArgumentException("the radius must be above 0");
        a.Db?.Changing(a);
        var arc = new AlignmentArc { Free = true, FreeRadius = parameterValue, Owner = a, EntityId = a.NextEntityId++ };
        a.Items.Insert(j, arc);
        return arc;
    }
}

public sealed class Alignment : Entity
{
    internal List<AlignmentEntity> Items = new();
    internal int NextEntityId = 1;

    /// <summary>
    /// Neither siteId nor labelSetId is read, and neither is
    /// polylineOptions.AddCurvesBetweenTangents. The polyline's lines and arcs are copied as they
    /// are. Civil 3D, when that option is true, also puts a curve between each pair of tangents.
    /// </summary>
    public static ObjectId Create(CivilDocument document, PolylineOptions polylineOptions, string alignmentName,
        ObjectId siteId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
    {
        var db = document.Database;
        if (db.All<Alignment>().Any(x => string.Equals(x.Name, alignmentName, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"an alignment named \"{alignmentName}\" already exists");
        var pline = db.Find(polylineOptions.PlineId.Value) as Polyline
            ?? throw new ArgumentException("PlineId is not a polyline");
        var a = new Alignment();
        int n = pline.NumberOfVertices, segments = pline.Closed ? n : n - 1;
        for (int i = 0; i < segments; i++)
        {
            var s = pline.GetPoint3dAt(i); var e = pline.GetPoint3dAt((i + 1) % n);
            Point2d s2 = new(s.X, s.Y), e2 = new(e.X, e.Y);
            double bulge = pline.GetBulgeAt(i);
            a.Items.Add(bulge == 0 ? new AlignmentLine(s2, e2) : new AlignmentArc { S = s2, E = e2, Bulge = bulge });
        }
        foreach (var item in a.Items) { item.Owner = a; item.EntityId = a.NextEntityId++; }
        var id = Add(db, a, "Alignment", alignmentName, "AlignmentStyles", styleId, layerId);
        if (polylineOptions.EraseExistingEntities) pline.Erase();
        return id;
    }

    public AlignmentEntityCollection Entities => new(this);
    /// <summary>
    /// This stub fixes the start at 0. A Civil 3D alignment can start at another reference station,
    /// which shifts every station read from it.
    /// </summary>
    public double StartingStation => 0;
    public double EndingStation => StartingStation + Length;
    public double Length => Layout().Sum(s => s.Length);

    public ObjectIdCollection GetProfileIds() => Db.Ids<Profile>(p => p.AlignmentId == ObjectId);
    public ObjectIdCollection GetSampleLineGroupIds() => Db.Ids<SampleLineGroup>(g => g.AlignmentId == ObjectId);

    /// <summary>Incremental stations: every 10 m (in drawing units) from the start.</summary>
    public StationInfo[] GetStationSet(StationTypes type)
    {
        double step = Autodesk.Aec.ApplicationServices.UnitsConverter.FromMetres(Db, 10), end = EndingStation;
        var stations = new List<StationInfo>();
        for (int k = 0; StartingStation + k * step <= end + 1e-9; k++) stations.Add(new StationInfo(StartingStation + k * step));
        return stations.ToArray();
    }

    /// <summary>The plan point at a station and offset (positive to the right).</summary>
    public void PointLocation(double station, double offset, ref double easting, ref double northing)
    {
        var (p, d) = At(station);
        var at = p + new Vector2d(d.Y, -d.X) * offset;
        easting = at.X; northing = at.Y;
    }

    internal (Point2d point, Vector2d direction) At(double station)
    {
        double s = station - StartingStation;
        var segs = Layout();
        if (segs.Count == 0 || s < -1e-6 || s > segs.Sum(x => x.Length) + 1e-6)
            throw new ArgumentOutOfRangeException(nameof(station), $"station {station} is not on alignment {Name}");
        foreach (var seg in segs)
        {
            if (s <= seg.Length || seg == segs[segs.Count - 1])
            {
                double f = seg.Length == 0 ? 0 : Math.Max(0, Math.Min(1, s / seg.Length));
                return (seg.At(f), seg.Direction(f));
            }
            s -= seg.Length;
        }
        throw new InvalidOperationException();
    }

    /// <summary>Stations where entities meet, with the start and end.</summary>
    internal IEnumerable<double> GeometryStations()
    {
        double s = StartingStation;
        yield return s;
        foreach (var seg in Layout()) yield return s += seg.Length;
    }

    internal Segment Segment(AlignmentEntity item) =>
        Layout().FirstOrDefault(s => s.Item == item) ?? throw new InvalidOperationException("the entity has no geometry");

    internal List<Segment> Layout()
    {
        var segs = new List<Segment>();
        for (int i = 0; i < Items.Count; i++)
            switch (Items[i])
            {
                case AlignmentLine l:
                    Point2d a = l.PassThroughPoint1, b = l.PassThroughPoint2;
                    if (Fillet(i - 1) is PlanArc before) a = before.At(1);
                    if (Fillet(i + 1) is PlanArc after) b = after.At(0);
                    segs.Add(new Segment { Item = l, A = a, B = b });
                    break;
                case AlignmentArc arc:
                    var pa = arc.Free ? Fillet(i) : PlanArc.FromBulge(arc.S, arc.E, arc.Bulge);
                    if (pa is PlanArc p) segs.Add(new Segment { Item = arc, A = p.At(0), B = p.At(1), Arc = p });
                    break;
            }
        return segs;
    }

    /// <summary>The free curve at index i, tangent to the lines before and after it.</summary>
    PlanArc? Fillet(int i)
    {
        if (i <= 0 || i + 1 >= Items.Count || Items[i] is not AlignmentArc { Free: true } arc) return null;
        if (Items[i - 1] is not AlignmentLine l1 || Items[i + 1] is not AlignmentLine l2) return null;
        Vector2d d1 = (l1.PassThroughPoint2 - l1.PassThroughPoint1).GetNormal(), d2 = (l2.PassThroughPoint2 - l2.PassThroughPoint1).GetNormal();
        var meet = new Line2d(l1.PassThroughPoint1, l1.PassThroughPoint2).IntersectWith(new Line2d(l2.PassThroughPoint1, l2.PassThroughPoint2));
        if (meet == null) return null;
        double turn = Math.Atan2(d1.X * d2.Y - d1.Y * d2.X, d1.X * d2.X + d1.Y * d2.Y), r = arc.FreeRadius;
        var start = meet[0] - d1 * (r * Math.Tan(Math.Abs(turn) / 2));
        var center = start + new Vector2d(-d1.Y, d1.X) * (r * Math.Sign(turn));
        return new PlanArc(center, r, Math.Atan2(start.Y - center.Y, start.X - center.X), turn);
    }

    internal override IEnumerable<Point3d> Outline =>
        Layout().SelectMany(s => Enumerable.Range(0, 17).Select(k => s.At(k / 16.0))).Select(p => new Point3d(p.X, p.Y, 0));
}

public sealed class ProfilePVI
{
    internal Profile Owner;
    double elevation;
    internal ProfilePVI(Profile owner, double station, double elevation) { Owner = owner; RawStation = station; this.elevation = elevation; }
    public double RawStation { get; }
    public double Elevation { get => elevation; set { Owner?.Db?.Changing(Owner); elevation = value; } }
}

public sealed class ProfilePVICollection : IEnumerable<ProfilePVI>
{
    readonly Profile p;
    internal ProfilePVICollection(Profile p) { this.p = p; }

    public int Count => p.Pvis.Count;

    /// <summary>A PVI at the station, kept in station order; a station already taken is refused.</summary>
    public ProfilePVI AddPVI(double rawStation, double elevation)
    {
        if (p.Pvis.Any(v => Math.Abs(v.RawStation - rawStation) < 1e-9)) throw new ArgumentException($"a PVI is already at station {rawStation}");
        p.Db?.Changing(p);
        var pvi = new ProfilePVI(p, rawStation, elevation);
        p.Pvis.Insert(p.Pvis.Count(v => v.RawStation < rawStation), pvi);
        return pvi;
    }

    public void Remove(ProfilePVI pvi) { p.Db?.Changing(p); p.Pvis.Remove(pvi); }

    public IEnumerator<ProfilePVI> GetEnumerator() => p.Pvis.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Profile : Entity
{
    internal ObjectId AlignmentId;
    internal List<ProfilePVI> Pvis = new();

    public ProfileType ProfileType { get; internal set; }
    public ProfilePVICollection PVIs => new(this);
    public double ElevationMin => Pvis.Count == 0 ? 0 : Pvis.Min(v => v.Elevation);
    public double ElevationMax => Pvis.Count == 0 ? 0 : Pvis.Max(v => v.Elevation);

    /// <summary>An existing-ground profile: the surface's elevation at the alignment's geometry points and
    /// incremental stations, where the surface is under them.</summary>
    public static ObjectId CreateFromSurface(string profileName, ObjectId alignmentId, ObjectId surfaceId,
        ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
    {
        var alignment = Of<Alignment>(alignmentId);
        var surface = Of<Surface>(surfaceId);
        var p = new Profile { AlignmentId = alignmentId, ProfileType = ProfileType.EG };
        // Elevations are sampled only at geometry points and at the 10 m stations. Civil 3D's
        // surface profile also gets a point wherever the alignment crosses an edge of the
        // surface's triangles, so it can have more PVIs.
        foreach (double st in alignment.GeometryStations().Concat(alignment.GetStationSet(StationTypes.Incremental).Select(s => s.RawStation))
                     .OrderBy(s => s).Aggregate(new List<double>(), (l, s) => { if (l.Count == 0 || s - l[l.Count - 1] > 1e-6) l.Add(s); return l; }))
        {
            var (at, _) = alignment.At(st);
            if (surface.ElevationAt(at.X, at.Y) is double z) p.Pvis.Add(new ProfilePVI(p, st, z));
        }
        return Add(alignmentId.Database, p, "Profile", profileName, "ProfileStyles", styleId, layerId);
    }

    /// <summary>A finished-grade profile with no PVIs yet.</summary>
    public static ObjectId CreateByLayout(string profileName, ObjectId alignmentId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
    {
        Of<Alignment>(alignmentId);
        return Add(alignmentId.Database, new Profile { AlignmentId = alignmentId, ProfileType = ProfileType.FG },
            "Profile", profileName, "ProfileStyles", styleId, layerId);
    }

    static T Of<T>(ObjectId id) where T : DBObject =>
        !id.IsNull && id.Database.Find(id.Value) is T o && !o.IsErased ? o : throw new ArgumentException($"{id.Handle} is not a live {typeof(T).Name}");
}
