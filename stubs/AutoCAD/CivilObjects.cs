// Stand-in for AutoCAD / Civil 3D (Autodesk.Civil.DatabaseServices: the Civil entity, points, point groups,
// sites, feature lines, labels, catchments, parcels, profile views and sample lines): plain behaviour so
// the add-in's code runs here. Objects keep what is set on them; relations are read from the drawing.
using System.Collections;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>A section: only named by the scripts' usings.</summary>
public class Section : Entity { }

/// <summary>A named Civil object in model space.</summary>
public abstract class Entity : Autodesk.Aec.DatabaseServices.Entity
{
    public string Name { get; set; }

    public string StyleName => StyleId.IsNull || StyleId.IsErased ? "" : ((StyleBase)StyleId.Database.Find(StyleId.Value)).Name;

    /// <summary>Adds the entity to the drawing's model space, named "{kind} (n)" when no name is given,
    /// on the layer given or the current one, with the style given or the first of its kind.</summary>
    internal static ObjectId Add(Database db, Entity e, string kind, string name, string styles = null,
        ObjectId style = default, ObjectId layer = default)
    {
        e.Name = string.IsNullOrEmpty(name) ? $"{kind} ({db.Count(kind)})" : name;
        e.StyleId = !style.IsNull ? style : styles == null ? ObjectId.Null : new StyleCollectionBase(db, styles).FirstOrDefault();
        if (!layer.IsNull) e.Layer = ((LayerTableRecord)db.Find(layer.Value)).Name;
        return ((BlockTableRecord)db.Find(db.CurrentSpaceId.Value)).AppendEntity(e);
    }

    internal T Get<T>(ObjectId id) where T : DBObject =>
        !id.IsNull && id.Database.Find(id.Value) is T o && !o.IsErased ? o : null;

    /// <summary>The points an entity is drawn through (polylines, feature lines, points).</summary>
    internal static List<Point3d> PointsOf(ObjectId id, out bool closed)
    {
        var o = id.IsNull ? null : id.Database.Find(id.Value);
        closed = o is Polyline { Closed: true } || o is Polyline3d { Closed: true } || o is FeatureLine { Closed: true };
        return o switch
        {
            Polyline3d p => p.Vertices.ToList(),
            Polyline p => Enumerable.Range(0, p.NumberOfVertices).Select(p.GetPoint3dAt).ToList(),
            FeatureLine f => f.Points.ToList(),
            CogoPoint c => new List<Point3d> { c.Location },
            Autodesk.AutoCAD.DatabaseServices.Entity e => e.Outline.ToList(),
            _ => throw new ArgumentException($"object {id.Handle} has no points"),
        };
    }
}

public sealed class CogoPoint : Entity
{
    internal uint PointNumber;
    public string PointName { get; set; }
    public double Easting { get; set; }
    public double Northing { get; set; }
    public double Elevation { get; set; }
    public string RawDescription { get; set; } = "";
    public Point3d Location => new(Easting, Northing, Elevation);
    internal override IEnumerable<Point3d> Outline => new[] { Location };
}

public sealed class CogoPointCollection
{
    readonly Database db;
    internal CogoPointCollection(Database db) { this.db = db; }

    /// <summary>A point numbered one past the highest number in the drawing, with the default point style.</summary>
    public ObjectId Add(Point3d location, string rawDescription, bool useNextPointNumSetting)
    {
        // useNextPointNumSetting is ignored in this stub: the number is always one past the
        // highest in the drawing, whereas Civil 3D takes it from the drawing's point numbering
        // settings when the flag is true.
        uint number = db.All<CogoPoint>().Select(p => p.PointNumber).DefaultIfEmpty(0u).Max() + 1;
        var p = new CogoPoint
        {
            PointNumber = number, Easting = location.X, Northing = location.Y, Elevation = location.Z,
            RawDescription = rawDescription ?? "", PointName = "",
        };
        return Entity.Add(db, p, "Point", number.ToString(), style: CivilState.Of(db).PointStyleId);
    }
}

/// <summary>Which points a group holds: raw descriptions matching any of the comma-separated patterns
/// (* and ? wildcards, case ignored).</summary>
public sealed class StandardPointGroupQuery
{
    public string IncludeRawDescriptions { get; set; } = "";

    internal bool Matches(string description) =>
        IncludeRawDescriptions.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).Any(p =>
            Regex.IsMatch(description ?? "", "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
}

public sealed class PointGroup : DBObject
{
    StandardPointGroupQuery query = new();
    List<long> members = new();

    public string Name { get; set; }
    public bool IsPointStyleOverridden { get; set; }
    public ObjectId PointStyleId { get; set; }

    public void SetQuery(StandardPointGroupQuery query) =>
        this.query = new StandardPointGroupQuery { IncludeRawDescriptions = query.IncludeRawDescriptions };

    /// <summary>Takes the points the query matches now.</summary>
    public void Update() => members = Db.All<CogoPoint>().Where(p => query.Matches(p.RawDescription)).Select(p => p.Id).ToList();

    internal IEnumerable<CogoPoint> Points => members.Select(Db.Find).OfType<CogoPoint>().Where(p => !p.IsErased);
}

public sealed class PointGroupCollection : IEnumerable<ObjectId>
{
    readonly Database db;
    internal PointGroupCollection(Database db) { this.db = db; }

    public ObjectId Add(string groupName)
    {
        if (db.All<PointGroup>().Any(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"point group \"{groupName}\" already exists");
        return db.Add(new PointGroup { Name = groupName });
    }

    public IEnumerator<ObjectId> GetEnumerator() => db.Ids<PointGroup>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Site : DBObject
{
    public string Name { get; set; }

    public static ObjectId Create(CivilDocument document, string name) =>
        document.Database.All<Site>().Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            ? throw new ArgumentException($"site \"{name}\" already exists")
            : document.Database.Add(new Site { Name = name });

    public ObjectIdCollection GetFeatureLineIds() => Db.Ids<FeatureLine>(f => f.SiteId == ObjectId);
}

/// <summary>A line through 3D points, made from a polyline; a closed one repeats its first point last.</summary>
public sealed class FeatureLine : Entity
{
    internal List<Point3d> Vertices = new();
    internal bool Closed;
    internal ObjectId SiteId;

    public static ObjectId Create(string featureLineName, ObjectId entityId, ObjectId siteId)
    {
        var points = PointsOf(entityId, out bool closed);
        var line = new FeatureLine { Vertices = points, Closed = closed, SiteId = siteId };
        return Add(entityId.Database, line, "Feature Line", featureLineName, "FeatureLineStyles");
    }

    internal IEnumerable<Point3d> Points => Closed && Vertices.Count > 0 ? Vertices.Append(Vertices[0]) : Vertices;
    /// <summary>
    /// type is ignored in this stub and every point comes back, whereas Civil 3D returns only the
    /// kind of points asked for, such as PI or elevation points.
    /// </summary>
    public Point3dCollection GetPoints(Autodesk.Civil.FeatureLinePointType type) => new(Points.ToArray());
    public double Length2D => Points.Zip(Points.Skip(1), (a, b) => new Point2d(a.X, a.Y).GetDistanceTo(new Point2d(b.X, b.Y))).Sum();
    internal override IEnumerable<Point3d> Outline => Vertices;
}

public abstract class Label : Entity
{
    internal ObjectId FeatureId;
    public Point3d LabelLocation { get; set; }
    internal override IEnumerable<Point3d> Outline => new[] { LabelLocation };

    internal static ObjectId Add(Label label, ObjectId target, ObjectId style, Point3d at, string kind)
    {
        label.FeatureId = target;
        label.LabelLocation = at;
        return Add(target.Database, label, kind, null, style: style);
    }

    /// <summary>The point a fraction of the way along a curve, pipe or line-like object.</summary>
    internal static Point3d Along(ObjectId target, double ratio)
    {
        var o = target.Database.Find(target.Value) ?? throw new ArgumentException($"no object {target.Handle}");
        return o switch
        {
            Curve c => c.GetPointAtParameter(Math.Max(0, Math.Min(1, ratio)) * c.EndParam),
            Pipe p => p.StartPoint + (p.EndPoint - p.StartPoint) * ratio,
            PressurePipe p => p.StartPoint + (p.EndPoint - p.StartPoint) * ratio,
            Autodesk.AutoCAD.DatabaseServices.Entity e when e.Bounds is Extents3d b => b.MinPoint + (b.MaxPoint - b.MinPoint) * 0.5,
            _ => throw new ArgumentException($"object {target.Handle} cannot be labelled along"),
        };
    }
}

public sealed class GeneralSegmentLabel : Label
{
    public static ObjectId Create(ObjectId curveId, double ratio) =>
        Add(new GeneralSegmentLabel(), curveId, new LabelStyleCollection(curveId.Database, "GeneralLineLabelStyles").FirstOrDefault(),
            Along(curveId, ratio), "Segment Label");
}

public sealed class PipeLabel : Label
{
    public static ObjectId Create(ObjectId pipeId, double ratio, ObjectId styleId) =>
        Add(new PipeLabel(), pipeId, styleId, Along(pipeId, ratio), "Pipe Label");
}

public sealed class StructureLabel : Label
{
    public static ObjectId Create(ObjectId structureId, ObjectId styleId, Point3d location) =>
        Add(new StructureLabel(), structureId, styleId, location, "Structure Label");
}

public sealed class ParcelAreaLabel : Label
{
    public static ObjectId Create(ObjectId parcelId, ObjectId styleId) =>
        Add(new ParcelAreaLabel(), parcelId, styleId, Along(parcelId, 0.5), "Parcel Area Label");
}

/// <summary>Contour labels where a line crosses a surface; located at the line's first point.</summary>
public sealed class SurfaceContourLabelGroup : Label
{
    internal List<Point2d> Line = new();

    /// <summary>
    /// Only the major style is used; minorStyleId and userStyleId are ignored in this stub, unlike
    /// Civil 3D, which labels minor and user contours with their own styles.
    /// </summary>
    public static ObjectId Create(ObjectId surfaceId, Point2dCollection points, ObjectId majorStyleId, ObjectId minorStyleId, ObjectId userStyleId)
    {
        var first = points.Count > 0 ? points[0] : throw new ArgumentException("a contour label line needs points");
        return Add(new SurfaceContourLabelGroup { Line = points.ToList() }, surfaceId, majorStyleId, new Point3d(first.X, first.Y, 0), "Contour Label");
    }
}

/// <summary>
/// Empty in this stub: Civil 3D's Parcel has members of its own, while this one has only those of
/// Entity.
/// </summary>
public sealed class Parcel : Entity { }

public sealed class CatchmentGroup : DBObject
{
    public string Name { get; set; }

    public static ObjectId Create(CivilDocument document, string name) => document.Database.Add(new CatchmentGroup { Name = name });

    public ObjectIdCollection GetAllCatchmentIds() => Db.Ids<Catchment>(c => c.GroupId == ObjectId);
}

public sealed class Catchment : Entity
{
    internal ObjectId GroupId;

    /// <summary>A catchment of the group inside a closed boundary: its area is the boundary's plan area.</summary>
    public static ObjectId Create(string name, ObjectId groupId, ObjectId boundaryId)
    {
        var ring = ((Autodesk.AutoCAD.DatabaseServices.Entity)boundaryId.Database.Find(boundaryId.Value)).Outline.ToList();
        double twice = ring.Select((p, i) => p.X * ring[(i + 1) % ring.Count].Y - ring[(i + 1) % ring.Count].X * p.Y).Sum();
        return Add(groupId.Database, new Catchment { GroupId = groupId, Area2d = Math.Abs(twice) / 2 }, "Catchment", name);
    }

    public double Area2d { get; set; }
    public Point3d DischargePoint { get; set; }
    public double TimeOfConcentration { get; set; }
}

public sealed class ProfileView : Entity
{
    internal ObjectId AlignmentId;
    public Point3d Location { get; set; }
    internal override IEnumerable<Point3d> Outline => new[] { Location };

    /// <summary>
    /// bandSetId is ignored in this stub; the view keeps only its alignment, insert point, name and
    /// style, with no bands.
    /// </summary>
    public static ObjectId Create(ObjectId alignmentId, Point3d insertPosition, string profileViewName, ObjectId bandSetId, ObjectId profileViewStyleId) =>
        Add(alignmentId.Database, new ProfileView { AlignmentId = alignmentId, Location = insertPosition }, "Profile View",
            profileViewName, style: profileViewStyleId);
}

public sealed class SampleLineGroup : Entity
{
    internal ObjectId AlignmentId;

    public static ObjectId Create(string groupName, ObjectId alignmentId) =>
        Add(alignmentId.Database, new SampleLineGroup { AlignmentId = alignmentId }, "Sample Line Group", groupName);

    public ObjectIdCollection GetSampleLineIds() => Db.Ids<SampleLine>(s => s.GroupId == ObjectId);
}

public sealed class SampleLine : Entity
{
    internal ObjectId GroupId;
    public double Station { get; set; }

    /// <summary>
    /// Only the station is stored; no line is laid across the alignment, unlike Civil 3D, which
    /// creates the sample line's geometry at that station.
    /// </summary>
    public static ObjectId Create(string sampleLineName, ObjectId groupId, double station) =>
        Add(groupId.Database, new SampleLine { GroupId = groupId, Station = station }, "Sample Line", sampleLineName);
}
