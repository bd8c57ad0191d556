// Stand-in for AutoCAD / Civil 3D (Autodesk.Civil.DatabaseServices.Styles): plain behaviour so the add-in's
// code runs here. Styles, parts lists and pressure parts lists are objects of the drawing; each collection
// is the live styles of its kind, oldest first.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.Civil.DatabaseServices.Styles;

public class StyleBase : DBObject
{
    internal StyleBase() { }
    internal string Kind;
    public string Name { get; set; }
}

/// <summary>
/// Only Text exists in this stub; Civil 3D's enum has further component kinds such as lines and
/// blocks.
/// </summary>
public enum LabelStyleComponentType { Text }

public sealed class LabelStyle : StyleBase
{
    public ObjectIdCollection GetComponents(LabelStyleComponentType componentType) =>
        Db.Ids<LabelStyleComponent>(c => c.OwnerId == ObjectId && c.Type == componentType);

    public ObjectId AddComponent(string name, LabelStyleComponentType componentType) =>
        Db.Add(new LabelStyleComponent { Name = name, Type = componentType, OwnerId = ObjectId });
}

public sealed class LabelStyleComponent : DBObject
{
    internal LabelStyleComponentType Type;
    public string Name { get; set; }
}

public class StyleCollectionBase : IEnumerable<ObjectId>
{
    readonly Database db;
    readonly string kind;
    internal StyleCollectionBase(Database db, string kind) { this.db = db; this.kind = kind; }

    IEnumerable<StyleBase> Styles => db.All<StyleBase>().Where(s => s.Kind == kind);
    StyleBase Find(string name) => Styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    public int Count => Styles.Count();
    public ObjectId this[int index] => Styles.ElementAtOrDefault(index)?.ObjectId ?? throw new ArgumentOutOfRangeException(nameof(index));
    public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new ArgumentException($"no style \"{name}\" in {kind}");
    public bool Contains(string name) => Find(name) != null;

    public ObjectId Add(string name)
    {
        if (string.IsNullOrEmpty(name) || Contains(name)) throw new ArgumentException($"style name \"{name}\" is empty or taken in {kind}");
        var style = Make();
        style.Name = name;
        style.Kind = kind;
        return db.Add(style);
    }

    internal virtual StyleBase Make() => new();
    public IEnumerator<ObjectId> GetEnumerator() => Styles.Select(s => s.ObjectId).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LabelStyleCollection : StyleCollectionBase
{
    internal LabelStyleCollection(Database db, string kind) : base(db, kind) { }
    internal override StyleBase Make() => new LabelStyle();
}

public sealed class PartsListCollection : StyleCollectionBase
{
    internal PartsListCollection(Database db) : base(db, "PartsListSet") { }
    internal override StyleBase Make() => new PartsList();
}

public sealed class PressurePartListCollection : StyleCollectionBase
{
    internal PressurePartListCollection(Database db) : base(db, "PressurePartLists") { }
    internal override StyleBase Make() => new PressurePartList();
}

public sealed class StylesRoot
{
    internal static readonly string[] Kinds =
    {
        "AlignmentStyles", "ProfileStyles", "SurfaceStyles", "PointStyles", "StructureStyles", "PipeStyles",
        "AssemblyStyles", "FeatureLineStyles", "ProfileViewStyles", "ProfileViewBandSetStyles",
        "AlignmentLabelSetStyles", "ProfileLabelSetStyles",
    };
    internal static readonly string[] LabelKinds =
    {
        "GeneralLineLabelStyles", "GeneralCurveLabelStyles", "PipePlanProfileLabelStyles", "StructureLabelStyles",
        "ParcelAreaLabelStyles", "SurfaceContourLabelStyles",
    };

    readonly Database db;
    internal StylesRoot(Database db) { this.db = db; }
    StyleCollectionBase Of(string kind) => new(db, kind);

    public StyleCollectionBase AlignmentStyles => Of(nameof(AlignmentStyles));
    public StyleCollectionBase ProfileStyles => Of(nameof(ProfileStyles));
    public StyleCollectionBase SurfaceStyles => Of(nameof(SurfaceStyles));
    public StyleCollectionBase PointStyles => Of(nameof(PointStyles));
    public StyleCollectionBase StructureStyles => Of(nameof(StructureStyles));
    public StyleCollectionBase PipeStyles => Of(nameof(PipeStyles));
    public StyleCollectionBase AssemblyStyles => Of(nameof(AssemblyStyles));
    public StyleCollectionBase FeatureLineStyles => Of(nameof(FeatureLineStyles));
    public StyleCollectionBase ProfileViewStyles => Of(nameof(ProfileViewStyles));
    public StyleCollectionBase ProfileViewBandSetStyles => Of(nameof(ProfileViewBandSetStyles));
    public PartsListCollection PartsListSet => new(db);
    public LabelStylesRoot LabelStyles => new(db);
    public LabelSetStylesRoot LabelSetStyles => new(db);
    public PressurePartListCollection GetPressurePartLists() => new(db);
}

public sealed class LabelSetStylesRoot
{
    readonly Database db;
    internal LabelSetStylesRoot(Database db) { this.db = db; }
    public StyleCollectionBase AlignmentLabelSetStyles => new(db, nameof(AlignmentLabelSetStyles));
    public StyleCollectionBase ProfileLabelSetStyles => new(db, nameof(ProfileLabelSetStyles));
}

public sealed class LabelStylesRoot
{
    readonly Database db;
    internal LabelStylesRoot(Database db) { this.db = db; }
    public LabelStyleCollection GeneralLineLabelStyles => new(db, nameof(GeneralLineLabelStyles));
    public LabelStyleCollection GeneralCurveLabelStyles => new(db, nameof(GeneralCurveLabelStyles));
    public PipeLabelStylesRoot PipeLabelStyles => new(db);
    public StructureLabelStylesRoot StructureLabelStyles => new(db);
    public ParcelLabelStylesRoot ParcelLabelStyles => new(db);
    public SurfaceLabelStylesRoot SurfaceLabelStyles => new(db);
}

public sealed class PipeLabelStylesRoot
{
    readonly Database db;
    internal PipeLabelStylesRoot(Database db) { this.db = db; }
    public LabelStyleCollection PlanProfileLabelStyles => new(db, "PipePlanProfileLabelStyles");
}

public sealed class StructureLabelStylesRoot
{
    readonly Database db;
    internal StructureLabelStylesRoot(Database db) { this.db = db; }
    public LabelStyleCollection LabelStyles => new(db, "StructureLabelStyles");
}

public sealed class ParcelLabelStylesRoot
{
    readonly Database db;
    internal ParcelLabelStylesRoot(Database db) { this.db = db; }
    public LabelStyleCollection AreaLabelStyles => new(db, "ParcelAreaLabelStyles");
}

public sealed class SurfaceLabelStylesRoot
{
    readonly Database db;
    internal SurfaceLabelStylesRoot(Database db) { this.db = db; }
    public LabelStyleCollection ContourLabelStyles => new(db, "SurfaceContourLabelStyles");
}

/// <summary>Part families, each with sizes, by domain (pipes, structures).</summary>
public sealed class PartsList : StyleBase
{
    public ObjectIdCollection GetPartFamilyIds(DomainType domain) =>
        Db.Ids<PartFamily>(f => f.OwnerId == ObjectId && f.Domain == domain);

    /// <summary>Sizes in metres: a pipe's inner and outer diameter, a structure's diameter and depth.</summary>
    internal void AddFamily(DomainType domain, string description, params (string name, double a, double b)[] sizes)
    {
        var family = Db.Add(new PartFamily { Domain = domain, Description = description, OwnerId = ObjectId });
        foreach (var (name, a, b) in sizes) Db.Add(new PartSize { SizeName = name, A = a, B = b, OwnerId = family });
    }
}

public sealed class PartFamily : DBObject
{
    internal PartFamily() { }
    public string Description { get; set; }
    public DomainType Domain { get; internal set; }
    public ObjectIdCollection GetPartSizeIds() => Db.Ids<PartSize>(s => s.OwnerId == ObjectId);
}

public sealed class PartSize : DBObject
{
    internal PartSize() { }
    internal double A, B; // metres
    public string SizeName { get; set; }
}

/// <summary>A pressure part (pipe, fitting or appurtenance) as a catalog or parts list holds it.</summary>
public sealed class PressurePartSize
{
    internal PressurePartDomainType Domain;
    internal double Diameter; // metres
    internal double[] Ports;  // plan directions of a fitting's or appurtenance's connections, degrees

    internal PressurePartSize(PressurePartDomainType domain, string description, double diameter, params double[] ports)
    { Domain = domain; Description = description; Diameter = diameter; Ports = ports; }

    public string Description { get; }
    public ObjectId StyleId { get; set; }
    public ObjectId RenderMaterialId { get; set; }
    internal PressurePartSize Copy() => (PressurePartSize)MemberwiseClone();
}

/// <summary>The drawing's pressure parts catalog: the stand-in's stock of parts under the name set.</summary>
public sealed class PressurePartCatalog
{
    internal static readonly PressurePartSize[] Stock =
    {
        new(PressurePartDomainType.Pipe, "PVC Pipe 100 mm", 0.10),
        new(PressurePartDomainType.Pipe, "PVC Pipe 150 mm", 0.15),
        new(PressurePartDomainType.Pipe, "PVC Pipe 200 mm", 0.20),
        new(PressurePartDomainType.Fitting, "Tee 150 mm", 0.15, 0, 180, 90),
        new(PressurePartDomainType.Fitting, "Elbow 90 150 mm", 0.15, 0, 90),
        new(PressurePartDomainType.Fitting, "Elbow 45 150 mm", 0.15, 0, 135),
        new(PressurePartDomainType.Fitting, "Tee 200 mm", 0.20, 0, 180, 90),
        new(PressurePartDomainType.Appurtenance, "Gate Valve 150 mm", 0.15, 0, 180),
        new(PressurePartDomainType.Appurtenance, "Gate Valve 200 mm", 0.20, 0, 180),
    };

    readonly Database db;
    internal PressurePartCatalog(Database db) { this.db = db; }

    /// <summary>
    /// Only the name is stored: no catalog is loaded, and GetParts below returns the same fixed
    /// Stock whatever name was set, unlike Civil 3D, which reads its parts from the named catalog.
    /// </summary>
    public void SetCatalog(string name)
    {
        var state = CivilState.Of(db);
        db.Changing(state);
        state.PressureCatalog = name;
    }

    public List<PressurePartSize> GetParts(PressurePartDomainType domain) =>
        Stock.Where(p => p.Domain == domain).Select(p => p.Copy()).ToList();
}

public sealed class PressurePartList : StyleBase
{
    List<PressurePartSize> parts = new();

    public static ObjectIdCollection GetAvailablePartLists(Database database) =>
        new(new PressurePartListCollection(database).ToArray());

    public PressurePartCatalog Catalog => new(Db);
    public List<PressurePartSize> GetParts(PressurePartDomainType domain) => parts.Where(p => p.Domain == domain).ToList();

    public void AddPart(PressurePartSize part)
    {
        Db?.Changing(this);
        parts.Add(part.Copy());
    }
}
