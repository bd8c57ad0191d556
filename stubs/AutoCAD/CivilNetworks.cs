// Stand-in for AutoCAD / Civil 3D (Autodesk.Civil.DatabaseServices pipe and pressure networks): plain
// behaviour so the add-in's code runs here. Parts take their sizes from the parts list (metres, shown in
// drawing units); a pipe's end points carry its centreline; connections are kept on both sides.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using static Autodesk.Aec.ApplicationServices.UnitsConverter;

namespace Autodesk.Civil.DatabaseServices;

public enum DomainType { Pipe, Structure }
public enum ConnectorPositionType { Start, End }
public enum StructureControlSumpType { ByDepth, ByElevation }
public enum PressurePartDomainType { Pipe, Fitting, Appurtenance }

public sealed class Network : Entity
{
    public ObjectId PartsListId { get; set; }
    public ObjectId ReferenceSurfaceId { get; set; }

    /// <summary>A network named as asked, or with " (2)", " (3)"... added while that name is taken.</summary>
    public static ObjectId Create(CivilDocument document, ref string networkName)
    {
        var db = document.Database;
        string wanted = string.IsNullOrEmpty(networkName) ? $"Network ({db.Count("Network")})" : networkName, name = wanted;
        for (int n = 2; db.All<Network>().Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)); n++) name = $"{wanted} ({n})";
        networkName = name;
        var net = new Network { PartsListId = new PartsListCollection(db).FirstOrDefault() };
        return Add(db, net, "Network", name);
    }

    public ObjectIdCollection GetPipeIds() => Db.Ids<Pipe>(p => p.NetworkId == ObjectId);
    public ObjectIdCollection GetStructureIds() => Db.Ids<Structure>(s => s.NetworkId == ObjectId);

    /// <summary>
    /// applyRules is ignored in this stub, so no design rules run on the new pipe, unlike Civil 3D,
    /// which applies the parts list's rules when it is true.
    /// </summary>
    public void AddLinePipe(ObjectId partFamilyId, ObjectId partSizeId, LineSegment3d line, ref ObjectId newPipeId, bool applyRules)
    {
        var pipe = new Pipe { NetworkId = ObjectId, StartPoint = line.StartPoint, EndPoint = line.EndPoint };
        pipe.SwapPartFamilyAndSize(partFamilyId, partSizeId);
        newPipeId = Add(Db, pipe, "Pipe", null, "PipeStyles");
    }

    /// <summary>A structure at the location: its rim at the location's elevation, its sump the size's depth below.</summary>
    public void AddStructure(ObjectId partFamilyId, ObjectId partSizeId, Point3d location, double rotation, ref ObjectId newStructureId, bool applyRules)
    {
        // applyRules is ignored here as well: the rim comes straight from the location's elevation
        // and the sump from the size's depth, with no rules applied.
        var s = new Structure { NetworkId = ObjectId, Position = location, Rotation = rotation, RimElevation = location.Z, AutomaticRimSurfaceAdjustment = true };
        s.SwapPartFamilyAndSize(partFamilyId, partSizeId);
        s.SumpElevation = location.Z - FromMetres(Db, s.Size.B);
        newStructureId = Add(Db, s, "Structure", null, "StructureStyles");
    }
}

public abstract class Part : Entity
{
    internal ObjectId FamilyId, SizeId;
    internal double Rotation;

    public ObjectId NetworkId { get; internal set; }
    public abstract Point3d Position { get; set; }
    internal PartFamily Family => Get<PartFamily>(FamilyId) ?? throw new InvalidOperationException($"{Name} has no part family");
    internal PartSize Size => Get<PartSize>(SizeId) ?? throw new InvalidOperationException($"{Name} has no part size");
    public string PartDescription => Family.Description;
    public string PartSizeName => Size.SizeName;

    /// <summary>Takes another family and size; the size must belong to the family.</summary>
    public void SwapPartFamilyAndSize(ObjectId partFamilyId, ObjectId partSizeId)
    {
        var family = Get<PartFamily>(partFamilyId) ?? throw new ArgumentException("not a part family");
        var size = Get<PartSize>(partSizeId) ?? throw new ArgumentException("not a part size");
        if (size.OwnerId != partFamilyId) throw new ArgumentException($"size {size.SizeName} is not of family {family.Description}");
        if (family.Domain != (this is Pipe ? DomainType.Pipe : DomainType.Structure))
            throw new ArgumentException($"{family.Description} is not a {(this is Pipe ? "pipe" : "structure")} family");
        Db?.Changing(this);
        FamilyId = partFamilyId; SizeId = partSizeId;
    }

    internal double Units(double metres) => FromMetres(Db ?? FamilyId.Database, metres);
}

public sealed class Pipe : Part
{
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
    public ObjectId StartStructureId { get; private set; }
    public ObjectId EndStructureId { get; private set; }

    public double InnerDiameterOrWidth => Units(Size.A);
    public double InnerHeight => Units(Size.A);
    public double OuterHeight => Units(Size.B);
    public double Length2D => new Point2d(StartPoint.X, StartPoint.Y).GetDistanceTo(new Point2d(EndPoint.X, EndPoint.Y));
    /// <summary>Rise over plan run from start to end.</summary>
    public double Slope => Length2D == 0 ? 0 : (EndPoint.Z - StartPoint.Z) / Length2D;

    /// <summary>The pipe's midpoint; setting it moves the pipe.</summary>
    public override Point3d Position
    {
        get => StartPoint + (EndPoint - StartPoint) * 0.5;
        set { var move = value - Position; StartPoint += move; EndPoint += move; }
    }

    /// <summary>
    /// Only the pipe records the structure, the pipe's end point is left where it is, and
    /// applyRules is ignored, unlike Civil 3D, which applies the connection rules when it is true.
    /// </summary>
    public void ConnectToStructure(ConnectorPositionType position, ObjectId structureId, bool applyRules)
    {
        if (Get<Structure>(structureId) == null) throw new ArgumentException($"{structureId.Handle} is not a structure");
        Db?.Changing(this);
        if (position == ConnectorPositionType.Start) StartStructureId = structureId; else EndStructureId = structureId;
    }

    internal override IEnumerable<Point3d> Outline => new[] { StartPoint, EndPoint };
}

public sealed class Structure : Part
{
    public override Point3d Position { get; set; }
    public double RimElevation { get; set; }
    public double SumpElevation { get; set; }
    public bool AutomaticRimSurfaceAdjustment { get; set; }
    public StructureControlSumpType ControlSumpBy { get; set; }
    internal override IEnumerable<Point3d> Outline => new[] { Position };
}

public sealed class PressurePipeNetwork : Entity
{
    public ObjectId PartsListId { get; set; }
    public ObjectId ReferenceSurfaceId { get; set; }

    public static ObjectId Create(Database database, string networkName) =>
        Add(database, new PressurePipeNetwork { PartsListId = new PressurePartListCollection(database).FirstOrDefault() },
            "Pressure Network", networkName);

    public ObjectIdCollection GetPipeIds() => Db.Ids<PressurePipe>(p => p.NetworkId == ObjectId);
    public ObjectIdCollection GetFittingIds() => Db.Ids<PressureFitting>(p => p.NetworkId == ObjectId);
    public ObjectIdCollection GetAppurtenanceIds() => Db.Ids<PressureAppurtenance>(p => p.NetworkId == ObjectId);

    public ObjectId AddLinePipe(LineSegment3d line, PressurePartSize partSize) =>
        Add(Db, PressurePart.Of(new PressurePipe { StartPoint = line.StartPoint, EndPoint = line.EndPoint }, this, partSize, PressurePartDomainType.Pipe, 2),
            "Pressure Pipe", null);

    public ObjectId AddFitting(Point3d position, PressurePartSize partSize) =>
        Add(Db, PressurePart.Of(new PressureFitting { Position = position }, this, partSize, PressurePartDomainType.Fitting, partSize.Ports.Length),
            "Fitting", null);

    public ObjectId AddAppurtenance(Point3d position, PressurePartSize partSize) =>
        Add(Db, PressurePart.Of(new PressureAppurtenance { Position = position }, this, partSize, PressurePartDomainType.Appurtenance, partSize.Ports.Length),
            "Appurtenance", null);
}

public sealed class PressureConnection
{
    internal PressureConnection(ObjectId connectedId, Vector3d direction) { ConnectedId = connectedId; Direction = direction; }
    public ObjectId ConnectedId { get; }
    /// <summary>The plan direction the connection faces, away from the part.</summary>
    public Vector3d Direction { get; }
}

/// <summary>A pressure part with connections: a pipe's are its two ends (0 start, 1 end), a fitting's or
/// appurtenance's its ports, facing the directions its size gives.</summary>
public abstract class PressurePart : Entity
{
    internal ObjectId NetworkId;
    internal double[] Ports = new double[0];
    internal List<ObjectId> Links = new();

    public virtual Point3d Position { get; set; }
    public string PartDescription { get; internal set; }
    public int ConnectionCount => Links.Count;

    internal static T Of<T>(T part, PressurePipeNetwork net, PressurePartSize size, PressurePartDomainType domain, int links) where T : PressurePart
    {
        if (size.Domain != domain) throw new ArgumentException($"\"{size.Description}\" is not a {domain} part");
        part.NetworkId = net.ObjectId;
        part.PartDescription = size.Description;
        part.Ports = size.Ports;
        part.Links = Enumerable.Repeat(ObjectId.Null, links).ToList();
        return part;
    }

    internal virtual Vector3d Facing(int i) =>
        new(Math.Cos(Ports[i] * Math.PI / 180), Math.Sin(Ports[i] * Math.PI / 180), 0);

    public PressureConnection GetConnectionAt(int index) => new(Links[index], Facing(index));

    /// <summary>Joins this part's connection to the pipe's end (0 start, 1 end); both must be free.</summary>
    public void ConnectToPipe(int connection, ObjectId pipeId, int pipeEnd)
    {
        var pipe = Get<PressurePipe>(pipeId) ?? throw new ArgumentException($"{pipeId.Handle} is not a pressure pipe");
        if (ReferenceEquals(pipe, this)) throw new ArgumentException("a pipe cannot join itself");
        if (!Links[connection].IsNull) throw new InvalidOperationException($"{Name} connection {connection} is taken");
        if (!pipe.Links[pipeEnd].IsNull) throw new InvalidOperationException($"{pipe.Name} end {pipeEnd} is taken");
        Db.Changing(this); Db.Changing(pipe);
        Links[connection] = pipeId;
        pipe.Links[pipeEnd] = ObjectId;
    }
}

public sealed class PressurePipe : PressurePart
{
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
    public ObjectId StartPartId => Links[0];
    public ObjectId EndPartId => Links[1];

    public override Point3d Position
    {
        get => StartPoint + (EndPoint - StartPoint) * 0.5;
        set { var move = value - Position; StartPoint += move; EndPoint += move; }
    }

    internal override Vector3d Facing(int i)
    {
        var d = i == 0 ? StartPoint - EndPoint : EndPoint - StartPoint;
        return new Vector3d(d.X, d.Y, 0).GetNormal();
    }

    /// <summary>Frees the end (0 start, 1 end) and the connection it was joined to.</summary>
    public void DisconnectAt(int end)
    {
        var other = Get<PressurePart>(Links[end]);
        Db.Changing(this);
        Links[end] = ObjectId.Null;
        if (other == null) return;
        Db.Changing(other);
        for (int i = 0; i < other.Links.Count; i++)
            if (other.Links[i] == ObjectId) { other.Links[i] = ObjectId.Null; break; }
    }

    internal override IEnumerable<Point3d> Outline => new[] { StartPoint, EndPoint };
}

public sealed class PressureFitting : PressurePart
{
    internal override IEnumerable<Point3d> Outline => new[] { Position };
}

public sealed class PressureAppurtenance : PressurePart
{
    internal override IEnumerable<Point3d> Outline => new[] { Position };
}
