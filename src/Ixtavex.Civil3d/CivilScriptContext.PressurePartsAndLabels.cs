/*
 * Builds Civil 3D objects from JSON descriptions and removes them again, working through the
 * context's open Transaction and scaling JSON lengths by mm into drawing units. A pressure fitting
 * or appurtenance is placed at a plan point with a size picked from the network's parts list. Each
 * pipe ending at that point is then tied to the free port that best faces it. Labels take their
 * kind from the target object's type, and styles are found by name or fall back to the first in
 * their collection. Surface helpers rebuild TIN and volume surfaces, report volumes in cubic
 * metres and grade single triangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Ixtavex.Civil3d;

public partial class CivilScriptContext : ScriptContext
{
    private static readonly string[] SurfaceKeys = { "points", "breaklines", "contours", "outline" };

    // --- pressure networks ---

    // a fitting or appurtenance placed where the JSON puts it: pipes joined straight to one another
    // at that spot are parted, then every pipe of the network is offered to the part's free ports
    private ObjectId MakePressurePart(JsonElement o, PressurePartDomainType domain)
    {
        var net = (PressurePipeNetwork)Transaction.GetObject(Ref(o, "network"), OpenMode.ForWrite);
        var at = At(o);
        // Only plan X and Y come from the JSON point; the height comes from PressureZ.
        var on = new Point3d(at.X, at.Y, PressureZ(net, o, at));
        var size = PressureSize(net, domain, Str(o, "type"));
        var id = domain == PressurePartDomainType.Fitting
            ? net.AddFitting(on, size)
            : net.AddAppurtenance(on, size);
        var part = (PressurePart)Transaction.GetObject(id, OpenMode.ForRead);
        // Ends are numbered 0 for start and 1 for end, the same index that DisconnectAt and
        // ConnectToPipe take. Only an end that touches another pipe is disconnected; an end
        // already on a fitting is left as it is.
        foreach (var other in net.GetPipeIds().Cast<ObjectId>().Select(p => (PressurePipe)Transaction.GetObject(p, OpenMode.ForRead)))
            for (var end = 0; end <= 1; end++)
            {
                var endPoint = end == 0 ? other.StartPoint : other.EndPoint;
                if (!On(endPoint, on)) continue;
                var endPart = end == 0 ? other.StartPartId : other.EndPartId;
                if (!endPart.IsNull && Transaction.GetObject(endPart, OpenMode.ForRead) is PressurePipe)
                    { other.UpgradeOpen(); other.DisconnectAt(end); }
            }
        // The pipes are read again after the disconnects, keeping only those not erased with an
        // end within one millimetre of the part.
        var pipes = net.GetPipeIds().Cast<ObjectId>().Select(p => (PressurePipe)Transaction.GetObject(p, OpenMode.ForRead)).Where(p => !p.IsErased && (On(p.StartPoint, on) || On(p.EndPoint, on))).ToList();
        // GetAngleTo gives 0 to π, so the pair farthest from a right angle is the most nearly
        // straight run. For a tee, two run pipes at angle π score π/2 and a branch paired with
        // either run scores 0, so the run pair moves to the front and is joined first.
        if (pipes.Count > 2
            && pipes.SelectMany((a, i) => pipes.Skip(i + 1).Select(b => (a, b)))
                    .OrderByDescending(t => Math.Abs((t.a.EndPoint - t.a.StartPoint).GetAngleTo(t.b.EndPoint - t.b.StartPoint) - Math.PI / 2))
                    .First() is var skew)
            pipes = new List<PressurePipe> { skew.a, skew.b }.Concat(pipes.Where(p => !ReferenceEquals(p, skew.a) && !ReferenceEquals(p, skew.b))).ToList();
        // Join skips any pipe whose touching end is already connected.
        foreach (var pipe in pipes) Join(part, pipe.ObjectId);
        return id;
    }

    /// <summary>
    /// Indices of the part's ports that have nothing connected.
    /// </summary>
    private static List<int> Free(PressurePart part) =>
        Enumerable.Range(0, part.ConnectionCount).Where(i => part.GetConnectionAt(i).ConnectedId.IsNull).ToList();

    /// <summary>
    /// A plan-only match within one millimetre in drawing units; Z is ignored.
    /// </summary>
    private bool On(Point3d a, Point3d b) => new Point2d(a.X, a.Y).GetDistanceTo(new Point2d(b.X, b.Y)) <= mm;
    /// <summary>
    /// Points from the shared point toward the pipe's far end.
    /// </summary>
    private Vector3d Away(PressurePipe pipe, Point3d at) => (On(pipe.StartPoint, at) ? pipe.EndPoint : pipe.StartPoint) - at;

    private void Join(PressurePart part, ObjectId pipeId)
    {
        var pipe = (PressurePipe)Transaction.GetObject(pipeId, OpenMode.ForRead);
        // If the start is not at the part, the end is assumed to be.
        var end = On(pipe.StartPoint, part.Position) ? 0 : 1;
        if (!(end == 0 ? pipe.StartPartId : pipe.EndPartId).IsNull) return;
        var free = Free(part);
        if (free.Count == 0) throw new ArgumentException(part.Name + " has no free port left for " + pipe.Name);
        // On an untouched part the first pipe takes port 0. After that, the free port whose
        // direction is closest to the pipe's outward vector wins: with free ports facing east and
        // north, a pipe heading north gets the north port at angle 0.
        var port = free.Count == part.ConnectionCount ? 0 :
            free.OrderBy(i => part.GetConnectionAt(i).Direction.GetAngleTo(Away(pipe, part.Position))).First();
        part.UpgradeOpen();
        part.ConnectToPipe(port, pipeId, end);
    }

    // the JSON names one of the sizes in the network's parts list by a part of its description
    private PressurePartSize PressureSize(PressurePipeNetwork net, PressurePartDomainType domain, string want)
    {
        var list = (Autodesk.Civil.DatabaseServices.Styles.PressurePartList)Transaction.GetObject(net.PartsListId, OpenMode.ForRead);
        var sizes = list.GetParts(domain).Cast<PressurePartSize>().ToList();
        // Case-insensitive substring match, and the first size in list order wins. The error lists
        // every description so the caller can pick one.
        return sizes.FirstOrDefault(s => s.Description.IndexOf(want ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
            ?? throw new ArgumentException($"no {domain} in pressure parts list \"{list.Name}\" matches \"{want}\"; it holds: "
                                           + string.Join(" | ", sizes.Select(s => s.Description)));
    }

    private double PressureZ(PressurePipeNetwork net, JsonElement o, Point2d p)
    {
        // Without "elevation", the height is the network's reference surface at p minus "depth"
        // (default 0) in millimetres. With it, the elevation is absolute.
        if (!o.TryGetProperty("elevation", out _))
            return Ground((Autodesk.Civil.DatabaseServices.Surface)Transaction.GetObject(net.ReferenceSurfaceId, OpenMode.ForRead), p)
                 - Num(o, "depth", 0) * mm;
        return Num(o, "elevation", 0) * mm;
    }

    private ObjectId MakeLabel(JsonElement o)
    {
        var target = Ref(o, "target");
        var styles = CivilDoc.Styles.LabelStyles;
        switch (Transaction.GetObject(target, OpenMode.ForRead))
        {
            case Pipe:
                // Every Pipe gets a plan/profile label created with ratio 0.5 along it.
                return PipeLabel.Create(target, 0.5, Style(styles.PipeLabelStyles.PlanProfileLabelStyles, o));
            case Structure st:
                // A structure label sits at "at" if given, otherwise at the structure's plan
                // position, with Z set to 0.
                var at = o.TryGetProperty("at", out _) ? At(o) : new Point2d(st.Position.X, st.Position.Y);
                return StructureLabel.Create(target, Style(styles.StructureLabelStyles.LabelStyles, o), new Point3d(at.X, at.Y, 0));
            case Parcel: return ParcelAreaLabel.Create(target, Style(styles.ParcelLabelStyles.AreaLabelStyles, o));
            case Autodesk.Civil.DatabaseServices.Surface:
                var s = Style(styles.SurfaceLabelStyles.ContourLabelStyles, o);
                // The one contour label style is passed in all three style slots.
                return SurfaceContourLabelGroup.Create(target, new Point2dCollection(Points2(o, "line").ToArray()), s, s, s);
            default:
                // Any other target gets a general segment label. Its style is only changed when
                // "type" names one, because Style would otherwise throw or return the first.
                var label = GeneralSegmentLabel.Create(target, 0.5);
                if (Str(o, "type") != null)
                    ((Autodesk.Civil.DatabaseServices.Label)Transaction.GetObject(label, OpenMode.ForWrite)).StyleId = Style(styles.GeneralLineLabelStyles, o);
                return label;
        }
    }

    // give back everything it took from the drawing. An assembly takes its subassemblies with it
    protected override void Erase(ObjectId id)
    {
        // The subassemblies in every group of the assembly are erased ahead of the assembly
        // itself.
        if (Transaction.GetObject(id, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Assembly asm)
            foreach (var sub in asm.Groups.Cast<AssemblyGroup>().SelectMany(g => g.GetSubassemblyIds().Cast<ObjectId>()))
                Transaction.GetObject(sub, OpenMode.ForWrite).Erase();
        base.Erase(id);
        // The group is reopened with erased objects allowed. An erased point group gets its handle
        // appended to its name, which keeps that name distinct from any other group.
        if (Transaction.GetObject(id, OpenMode.ForRead, true) is PointGroup g && g.IsErased)
            ((PointGroup)Transaction.GetObject(id, OpenMode.ForWrite, true)).Name += $" (erased {id.Handle})";
    }

    private string NameOf(ObjectId id) => ((Autodesk.Civil.DatabaseServices.Entity)Transaction.GetObject(id, OpenMode.ForRead)).Name;

    private ObjectId Styled(ObjectId id, StyleCollectionBase styles, JsonElement o)
    {
        ((Autodesk.Civil.DatabaseServices.Entity)Transaction.GetObject(id, OpenMode.ForWrite)).StyleId = Style(styles, o);
        return id;
    }

    private static ObjectId Style(StyleCollectionBase styles, JsonElement o, string key = "type")
    {
        var want = Str(o, key);
        // Lookup is by exact style name. A named but unknown style throws, and an absent key falls
        // back to the collection's first style.
        if (want != null) return styles.Contains(want)
            ? styles[want]
            : throw new ArgumentException($"the drawing has no style \"{want}\" of this kind; name one it has, or none for its first");
        return First(styles);
    }

    /// <summary>
    /// An empty collection throws rather than returning a null id.
    /// </summary>
    private static ObjectId First(StyleCollectionBase styles) =>
        styles.Count > 0 ? styles[0] : throw new ArgumentException("the drawing has no styles of this kind: it was not started from a Civil 3D template");

    // a JSON list of [x, y, z] points read as coordinates, each scaled by mm into drawing units
    private List<Point3d> Points3(JsonElement o, string key) => Collection3(o.GetProperty(key)).Cast<Point3d>().ToList();

    /// <summary>
    /// Each point is read as indices 0, 1 and 2, all three scaled by mm.
    /// </summary>
    private Point3dCollection Collection3(JsonElement points) =>
        new(points.EnumerateArray().Select(p => new Point3d(p[0].GetDouble() * mm, p[1].GetDouble() * mm, p[2].GetDouble() * mm)).ToArray());

    /// <summary>
    /// The rebuild after adding the point group makes the surface's triangles include those points.
    /// </summary>
    private static void Built(TinSurface surface, ObjectId group)
    {
        surface.PointGroupsDefinition.AddPointGroup(group);
        surface.Rebuild();
    }

    // a volume surface takes the ground as its base and the drawn form as its target
    private ObjectId MakeEarthwork(JsonElement o, string name)
    {
        // The ground is passed as the base surface and the drawn form as the comparison. The
        // rebuild fills in the volumes that Volumes reads.
        var id = TinVolumeSurface.Create(name, Ref(o, "surface"), Ref(o, "target"), Style(CivilDoc.Styles.SurfaceStyles, o));
        ((TinVolumeSurface)Transaction.GetObject(id, OpenMode.ForWrite)).Rebuild();
        return id;
    }

    // cubic metres, the unit a bulk earthworks quantity is paid in
    private object Volumes(TinVolumeSurface surface)
    {
        // Dividing by mm cubed gives cubic millimetres, and dividing by 1e9 gives cubic metres,
        // rounded to two places. With mm = 0.001 (a metre drawing), 5 units become 5e9 mm³ and
        // then 5 m³.
        double M3(double units) => Math.Round(units / Math.Pow(mm, 3) / 1e9, 2);
        var v = surface.GetVolumeProperties();
        return new Dictionary<string, double>
        {
            ["cut_m3"] = M3(v.UnadjustedCutVolume),
            ["fill_m3"] = M3(v.UnadjustedFillVolume),
            ["net_m3"] = M3(v.UnadjustedNetVolume),
        };
    }

    // a triangle's grade, in percent, from its normal: plan part over vertical part
    internal static double Gradient(TinSurfaceTriangle t)
    {
        // The cross product of two edges is the triangle's normal. For the plane z = 0.1x the
        // normal is along (-0.1, 0, 1), giving 10 percent. A vertical triangle has n.Z of 0 and
        // gives infinity.
        var n = (t.Vertex2.Location - t.Vertex1.Location).CrossProduct(t.Vertex3.Location - t.Vertex1.Location);
        return 100 * Math.Sqrt(n.X * n.X + n.Y * n.Y) / Math.Abs(n.Z);
    }

    internal static Point2d Plan(TinSurfaceVertex v) => new(v.Location.X, v.Location.Y);
    /// <summary>
    /// Parses the text before the first '|'; int.Parse throws if that text is not a whole number.
    /// </summary>
    internal static int LeadingNumber(string mark) => int.Parse(mark.Split('|')[0]);

    /// <summary>
    /// The In and Out lists pair a pipe name with its invert. Floor starts at double.MaxValue, so
    /// any smaller value set from them replaces it.
    /// </summary>
    private sealed record Node(ObjectId Id, Point2d At, double Rim)
    {
        public List<(string pipe, double invert)> In { get; } = new();
        public List<(string pipe, double invert)> Out { get; } = new();
        public double Floor { get; set; } = double.MaxValue;
    }
}
