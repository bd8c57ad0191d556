// Stand-in for AutoCAD / Civil 3D (Autodesk.AutoCAD.DatabaseServices: entities, tables, layouts and page
// setups): plain behaviour so the add-in's code runs here. Curves are evaluated with real geometry and
// extents are boxes around their points.
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Imitates AutoCAD's database objects with plain in-memory behaviour. Curves are parameterised and
/// sampled into outline points, and an entity's extents are the box around those points. Spaces and
/// layer tables find their members by owner id in the database. Page setups take their paper from a
/// small fixed device list.
/// </summary>
public enum Poly3dType { SimplePoly }
public enum SegmentType { Line, Arc }
public enum PlotType { Layout }

public abstract class Entity : DBObject
{
    public string Layer { get; set; }
    internal virtual IEnumerable<Point3d> Outline => Enumerable.Empty<Point3d>();
    /// <summary>The box around the entity, or null when it has no extent.</summary>
    public Extents3d? Bounds => Extents3d.Of(Outline);
    /// <summary>
    /// Where Outline yields no points this throws InvalidOperationException, whereas AutoCAD
    /// reports null extents with its own runtime exception (eNullExtents).
    /// </summary>
    public Extents3d GeometricExtents => Bounds ?? throw new InvalidOperationException("the entity has no extents");
}

public abstract class Curve : Entity
{
    internal abstract double EndParam { get; }
    public abstract Point3d GetPointAtParameter(double value);
    public Point3d StartPoint => GetPointAtParameter(0);
    public Point3d EndPoint => GetPointAtParameter(EndParam);
    internal override IEnumerable<Point3d> Outline =>
        Enumerable.Range(0, 65).Select(i => GetPointAtParameter(EndParam * i / 64));
}

/// <summary>A table entity: only named by the scripts' usings.</summary>
public class Table : Entity { }

public sealed class Arc : Curve
{
    public Arc(Point3d center, double radius, double startAngle, double endAngle)
    { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    double Sweep => ((EndAngle - StartAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
    internal override double EndParam => Sweep;
    public override Point3d GetPointAtParameter(double value) =>
        new(Center.X + Radius * Math.Cos(StartAngle + value), Center.Y + Radius * Math.Sin(StartAngle + value), Center.Z);
}

public sealed class Line : Curve
{
    Point3d start, end;
    public Line(Point3d pointer1, Point3d pointer2) { start = pointer1; end = pointer2; }
    internal override double EndParam => start.DistanceTo(end);
    public override Point3d GetPointAtParameter(double value) =>
        EndParam == 0 ? start : start + (end - start) * (value / EndParam);
}

/// <summary>A plan polyline at elevation 0: vertices with bulges (arc segments).</summary>
public sealed class Polyline : Curve
{
    List<Point2d> points = new();
    List<double> bulges = new();

    public int NumberOfVertices => points.Count;
    public bool Closed { get; set; }

    /// <summary>
    /// The start and end widths are ignored and never stored in this stub, unlike AutoCAD, which
    /// keeps a width for each vertex.
    /// </summary>
    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        points.Insert(index, pt);
        bulges.Insert(index, bulge);
    }

    public Point3d GetPoint3dAt(int index) => new(points[index].X, points[index].Y, 0);
    public double GetBulgeAt(int index) => bulges[index];
    public SegmentType GetSegmentType(int index) => bulges[index] != 0 ? SegmentType.Arc : SegmentType.Line;

    int Segments => Closed ? points.Count : Math.Max(points.Count - 1, 0);
    internal override double EndParam => Segments;

    public override Point3d GetPointAtParameter(double value)
    {
        if (points.Count == 0) throw new InvalidOperationException("the polyline has no vertices");
        if (value < -1e-9 || value > Segments + 1e-9) throw new ArgumentOutOfRangeException(nameof(value));
        int i = Math.Min((int)Math.Floor(Math.Max(value, 0)), Math.Max(Segments - 1, 0));
        double f = Math.Max(value, 0) - i;
        if (Segments == 0) return GetPoint3dAt(0);
        Point2d a = points[i], b = points[(i + 1) % points.Count];
        var p = bulges[i] == 0 ? a + (b - a) * f : PlanArc.FromBulge(a, b, bulges[i]).At(f);
        return new Point3d(p.X, p.Y, 0);
    }

    internal override IEnumerable<Point3d> Outline =>
        Enumerable.Range(0, Segments).SelectMany(i => Enumerable.Range(0, bulges[i] == 0 ? 1 : 32)
                .Select(k => GetPointAtParameter(i + k / (bulges[i] == 0 ? 1.0 : 32))))
            .Concat(points.Count > 0 ? new[] { GetPointAtParameter(Segments) } : new Point3d[0]);
}

/// <summary>A polyline of straight segments through 3D vertices.</summary>
public sealed class Polyline3d : Curve
{
    internal List<Point3d> Vertices;
    public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
    {
        Vertices = vertices.ToList();
        Closed = closed;
    }
    public bool Closed { get; set; }
    internal override double EndParam => Closed ? Vertices.Count : Math.Max(Vertices.Count - 1, 0);
    public override Point3d GetPointAtParameter(double value)
    {
        int i = Math.Min((int)Math.Floor(Math.Max(value, 0)), Math.Max((int)EndParam - 1, 0));
        if (EndParam == 0) return Vertices[0];
        Point3d a = Vertices[i], b = Vertices[(i + 1) % Vertices.Count];
        return a + (b - a) * (value - i);
    }
    internal override IEnumerable<Point3d> Outline => Vertices;
}

public sealed class MText : Entity
{
    public string Contents { get; set; } = "";
    public Point3d Location { get; set; }
    public double TextHeight { get; set; }
    public double Rotation { get; set; }
    /// <summary>
    /// Extents here are only the location point, while AutoCAD's MText extents enclose the laid-out
    /// text.
    /// </summary>
    internal override IEnumerable<Point3d> Outline => new[] { Location };
}

/// <summary>A space (model space) holding entities.</summary>
public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
{
    public string Name { get; set; }

    public ObjectId AppendEntity(Entity entity)
    {
        if (Db == null) throw new InvalidOperationException("the space is not in a drawing");
        entity.OwnerId = ObjectId;
        entity.Layer ??= (Db.Find(Db.Clayer.Value) as LayerTableRecord)?.Name ?? "0";
        return Db.Add(entity);
    }

    public IEnumerator<ObjectId> GetEnumerator() =>
        Db.All<Entity>().Where(e => e.OwnerId == ObjectId).Select(e => e.ObjectId).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTable : DBObject
{
    IEnumerable<LayerTableRecord> Records => Db.All<LayerTableRecord>().Where(r => r.OwnerId == ObjectId);
    public bool Has(string name) => Records.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    public ObjectId Add(LayerTableRecord record)
    {
        if (string.IsNullOrEmpty(record.Name) || Has(record.Name)) throw new ArgumentException($"layer name \"{record.Name}\" is empty or taken");
        record.OwnerId = ObjectId;
        return Db.Add(record);
    }
}

public sealed class LayerTableRecord : DBObject
{
    public string Name { get; set; }
}

/// <summary>A view: what a document shows, in display coordinates.</summary>
public sealed class ViewTableRecord : DBObject
{
    internal ViewTableRecord() { }
    public double Width { get; set; } = 420;
    public double Height { get; set; } = 297;
    public Point2d CenterPoint { get; set; } = new(210, 148.5);
    public Point3d Target { get; set; } = Point3d.Origin;
    public Vector3d ViewDirection { get; set; } = new(0, 0, 1);
    public double ViewTwist { get; set; }

    internal ViewTableRecord CopyView() => (ViewTableRecord)MemberwiseClone();
}

/// <summary>A page setup: device, paper and what to plot.</summary>
public class PlotSettings : DBObject
{
    public PlotSettings(bool modelType) { ModelType = modelType; }
    public bool ModelType { get; private set; }
    public Point2d PlotPaperSize { get; internal set; } = new(420, 297);
    public string CanonicalMediaName { get; internal set; } = "A3 (420 x 297 mm)";
    public string PlotConfigurationName { get; internal set; } = "None";
    internal PlotType PlotType;

    public void CopyFrom(DBObject other)
    {
        var from = other as PlotSettings ?? throw new ArgumentException("copy from a page setup or layout");
        ModelType = from.ModelType; PlotPaperSize = from.PlotPaperSize;
        CanonicalMediaName = from.CanonicalMediaName; PlotConfigurationName = from.PlotConfigurationName;
        PlotType = from.PlotType;
    }
}

public sealed class Layout : PlotSettings
{
    internal Layout(string name, bool model) : base(model) { LayoutName = name; }
    public string LayoutName { get; set; }
}

/// <summary>The layouts of the active drawing.</summary>
public sealed class LayoutManager
{
    readonly Database db;
    LayoutManager(Database db) { this.db = db; }

    public static LayoutManager Current => new(
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database
        ?? throw new InvalidOperationException("no drawing is open"));

    public string CurrentLayout
    {
        get => db.CurrentLayout;
        set => db.CurrentLayout = Find(value)?.LayoutName ?? throw new ArgumentException($"no layout \"{value}\"");
    }

    public ObjectId GetLayoutId(string name) => Find(name)?.ObjectId ?? ObjectId.Null;

    Layout Find(string name) =>
        db.All<Layout>().FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Sets a page setup's device and paper from the devices this stand-in has: "None" (no paper) and
/// PDF devices (any name containing PDF), whose papers are the ISO A sizes.</summary>
public sealed class PlotSettingsValidator
{
    static readonly string[] pdfMedia =
        { "A4 (297 x 210 mm)", "A3 (420 x 297 mm)", "A2 (594 x 420 mm)", "A1 (841 x 594 mm)", "A0 (1189 x 841 mm)" };

    PlotSettingsValidator() { }
    public static PlotSettingsValidator Current { get; } = new();

    internal static string[] Media(string device) =>
        device == null || device == "None" ? new string[0]
        : device.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0 ? pdfMedia
        : throw new ArgumentException($"no plot device \"{device}\" here");

    static Point2d Size(string media)
    {
        var m = Regex.Match(media, @"\(([\d.]+) x ([\d.]+) mm\)");
        return new Point2d(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
    }

    public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
    {
        var media = Media(plotDeviceName);
        plotSet.PlotConfigurationName = plotDeviceName;
        string chosen = mediaName ?? (media.Contains(plotSet.CanonicalMediaName) ? plotSet.CanonicalMediaName : media.FirstOrDefault());
        if (chosen != null) SetCanonicalMediaName(plotSet, chosen);
    }

    /// <summary>
    /// Does nothing in this stub because the device and paper lists are fixed, whereas AutoCAD
    /// rereads the installed plot devices and their media here.
    /// </summary>
    public void RefreshLists(PlotSettings plotSet) { }

    public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet)
    {
        var names = new StringCollection();
        names.AddRange(Media(plotSet.PlotConfigurationName));
        return names;
    }

    public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName)
    {
        if (!Media(plotSet.PlotConfigurationName).Contains(mediaName))
            throw new ArgumentException($"{plotSet.PlotConfigurationName} has no paper \"{mediaName}\"");
        plotSet.CanonicalMediaName = mediaName;
        plotSet.PlotPaperSize = Size(mediaName);
    }

    public void SetPlotType(PlotSettings plotSet, PlotType plotType) => plotSet.PlotType = plotType;
}
