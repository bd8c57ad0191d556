// Stand-in for AutoCAD / Civil 3D (Autodesk.Civil.DatabaseServices assemblies, subassemblies and
// corridors): plain behaviour so the add-in's code runs here. A stock subassembly is a slab of Width at
// Slope and Depth, drawn outward on its side from where it is attached; a corridor has one baseline and
// one region over the alignment (and the layout profile's PVI range), sampled every 10 m and at geometry
// points when rebuilt, with one surface target per subassembly.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Runtime;
using static Autodesk.Aec.ApplicationServices.UnitsConverter;

namespace Autodesk.Civil.DatabaseServices;

public enum AssemblyType { UndividedCrownedRoad }
public enum SubassemblySideType { Left, Right }
public enum SubassemblyLogicalNameType { Surface }

/// <summary>A point of a subassembly: offset from the assembly's baseline (right positive) and elevation.</summary>
public sealed class Point
{
    internal ObjectId SubassemblyId;
    internal Point(ObjectId subassembly, double offset, double elevation) { SubassemblyId = subassembly; Offset = offset; Elevation = elevation; }
    public double Offset { get; }
    public double Elevation { get; }
}

public sealed class Subassembly : Entity
{
    internal string StockClass;
    internal double OriginOffset, OriginElevation;

    public SubassemblySideType Side { get; set; } = SubassemblySideType.Right;
    public List<ParamDouble> ParamsDouble { get; internal set; } = new();
    public List<ParamLong> ParamsLong { get; internal set; } = new();
    public List<ParamBool> ParamsBool { get; internal set; } = new();
    public List<ParamString> ParamsString { get; internal set; } = new();

    double Param(string key) => ParamsDouble.First(p => p.Key == key).Value;

    /// <summary>Top inside, top outside, bottom outside and bottom inside.</summary>
    public List<Point> Points
    {
        get
        {
            double s = Side == SubassemblySideType.Left ? -1 : 1, w = Param("Width"), top = OriginElevation + Param("Slope") * w;
            return new List<Point>
            {
                new(ObjectId, OriginOffset, OriginElevation),
                new(ObjectId, OriginOffset + s * w, top),
                new(ObjectId, OriginOffset + s * w, top - Param("Depth")),
                new(ObjectId, OriginOffset, OriginElevation - Param("Depth")),
            };
        }
    }
}

public sealed class SubassemblyCollection
{
    readonly Database db;
    internal SubassemblyCollection(Database db) { this.db = db; }

    /// <summary>A stock subassembly of the class, with the parameters Width (3.5 m), Slope (-0.02) and Depth (0.2 m).</summary>
    public ObjectId ImportStockSubassembly(string subassemblyName, string stockSubassemblyClassName, Point3d location)
    {
        // Every class name gets the same three parameters with the same values. Civil 3D loads the
        // named stock class with that class's own parameters and defaults.
        if (string.IsNullOrEmpty(stockSubassemblyClassName)) throw new ArgumentException("name a stock subassembly class");
        var sub = new Subassembly
        {
            StockClass = stockSubassemblyClassName,
            ParamsDouble = { new ParamDouble("Width", FromMetres(db, 3.5)), new ParamDouble("Slope", -0.02), new ParamDouble("Depth", FromMetres(db, 0.2)) },
        };
        return Entity.Add(db, sub, "Subassembly", subassemblyName);
    }
}

public sealed class AssemblyGroup
{
    internal List<ObjectId> Members = new();
    internal AssemblyGroup() { }
    public ObjectIdCollection GetSubassemblyIds() => new(Members.Where(id => !id.IsErased));
}

public sealed class Assembly : Entity
{
    public Point3d Location { get; set; }
    public List<AssemblyGroup> Groups { get; internal set; } = new();
    internal override IEnumerable<Point3d> Outline => new[] { Location };

    /// <summary>Attached at the baseline, as a new group.</summary>
    public void AddSubassembly(ObjectId subassemblyId)
    {
        var sub = Attachable(subassemblyId);
        Db.Changing(this);
        sub.OriginOffset = 0; sub.OriginElevation = 0;
        Groups.Add(new AssemblyGroup { Members = { subassemblyId } });
    }

    /// <summary>Attached at a point of a subassembly already in the assembly, in that one's group.</summary>
    public void AddSubassembly(ObjectId subassemblyId, Point attachPoint)
    {
        var sub = Attachable(subassemblyId);
        var group = Groups.FirstOrDefault(g => g.Members.Contains(attachPoint.SubassemblyId))
            ?? throw new ArgumentException("the point is not on a subassembly of this assembly");
        Db.Changing(this);
        sub.OriginOffset = attachPoint.Offset; sub.OriginElevation = attachPoint.Elevation;
        group.Members.Add(subassemblyId);
    }

    Subassembly Attachable(ObjectId id)
    {
        var sub = Get<Subassembly>(id) ?? throw new ArgumentException($"{id.Handle} is not a subassembly");
        if (Db.All<Assembly>().Any(a => a.Groups.Any(g => g.Members.Contains(id)))) throw new ArgumentException($"{sub.Name} is already in an assembly");
        Db.Changing(sub);
        return sub;
    }
}

public sealed class AssemblyCollection : IEnumerable<ObjectId>
{
    readonly Database db;
    internal AssemblyCollection(Database db) { this.db = db; }

    public ObjectId Add(string assemblyName, AssemblyType assemblyType, Point3d location) =>
        Entity.Add(db, new Assembly { Location = location }, "Assembly", assemblyName, "AssemblyStyles");

    public IEnumerator<ObjectId> GetEnumerator() => db.Ids<Assembly>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class SubassemblyTargetInfo
{
    internal string SubassemblyName;
    public SubassemblyLogicalNameType TargetType { get; internal set; }
    public ObjectIdCollection TargetIds { get; set; } = new();
    internal SubassemblyTargetInfo Copy() => new() { SubassemblyName = SubassemblyName, TargetType = TargetType, TargetIds = new ObjectIdCollection(TargetIds) };
}

public sealed class SubassemblyTargetInfoCollection : IEnumerable<SubassemblyTargetInfo>
{
    internal List<SubassemblyTargetInfo> Items = new();
    public IEnumerator<SubassemblyTargetInfo> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class BaselineRegion
{
    internal Corridor Owner;
    internal List<SubassemblyTargetInfo> Targets = new();
    internal double[] Stations = new double[0];

    internal string Name;
    internal ObjectId AssemblyId;
    public double StartStation { get; internal set; }
    public double EndStation { get; internal set; }

    /// <summary>The stations the last rebuild sampled.</summary>
    public double[] SortedStations() => (double[])Stations.Clone();

    /// <summary>A copy: changes reach the region only through SetTargets.</summary>
    public SubassemblyTargetInfoCollection GetTargets() => new() { Items = Targets.Select(t => t.Copy()).ToList() };

    public void SetTargets(SubassemblyTargetInfoCollection targets)
    {
        Owner.Db?.Changing(Owner);
        Targets = targets.Select(t => t.Copy()).ToList();
        Owner.OutOfDate = true;
    }
}

public sealed class Baseline
{
    internal string Name;
    internal ObjectId AlignmentId, ProfileId;
    public List<BaselineRegion> BaselineRegions { get; internal set; } = new();
}

public sealed class Corridor : Entity
{
    internal bool OutOfDate = true;
    public List<Baseline> Baselines { get; internal set; } = new();
    public bool IsOutOfDate => OutOfDate;

    /// <summary>Samples each region again: every 10 m from its start, its ends and the alignment's geometry points.</summary>
    public void Rebuild()
    {
        // Only the sampled stations and the out-of-date flag change here. No corridor geometry,
        // points or surfaces are built, which Civil 3D's rebuild does from the assembly and its
        // targets.
        Db.Changing(this);
        foreach (var b in Baselines)
        {
            var alignment = Get<Alignment>(b.AlignmentId) ?? throw new InvalidOperationException($"the alignment of {Name} is gone");
            double step = FromMetres(Db, 10);
            foreach (var r in b.BaselineRegions)
            {
                var stations = new List<double> { r.StartStation, r.EndStation };
                for (double s = r.StartStation; s < r.EndStation; s += step) stations.Add(s);
                stations.AddRange(alignment.GeometryStations().Where(s => s > r.StartStation && s < r.EndStation));
                r.Stations = stations.OrderBy(s => s).Aggregate(new List<double>(), (l, s) => { if (l.Count == 0 || s - l[l.Count - 1] > 1e-6) l.Add(s); return l; }).ToArray();
            }
        }
        OutOfDate = false;
    }
}

public sealed class CorridorCollection : IEnumerable<ObjectId>
{
    readonly Database db;
    internal CorridorCollection(Database db) { this.db = db; }

    public ObjectId this[string corridorName] =>
        db.All<Corridor>().FirstOrDefault(c => string.Equals(c.Name, corridorName, StringComparison.OrdinalIgnoreCase))?.ObjectId
        ?? throw new ArgumentException($"no corridor \"{corridorName}\"");

    public ObjectId Add(string corridorName, string baselineName, ObjectId alignmentId, ObjectId profileId, string baselineRegionName, ObjectId assemblyId)
    {
        Alignment alignment = Live<Alignment>(alignmentId);
        Profile profile = Live<Profile>(profileId);
        Assembly assembly = Live<Assembly>(assemblyId);
        if (profile.AlignmentId != alignmentId) throw new ArgumentException($"profile {profile.Name} is not of alignment {alignment.Name}");
        if (db.All<Corridor>().Any(c => string.Equals(c.Name, corridorName, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"a corridor named \"{corridorName}\" already exists");
        double start = alignment.StartingStation, end = alignment.EndingStation;
        if (profile.Pvis.Count >= 2) { start = Math.Max(start, profile.Pvis[0].RawStation); end = Math.Min(end, profile.Pvis[profile.Pvis.Count - 1].RawStation); }
        var corridor = new Corridor();
        var region = new BaselineRegion
        {
            Owner = corridor, Name = baselineRegionName, StartStation = start, EndStation = end, AssemblyId = assemblyId,
            Targets = assembly.Groups.SelectMany(g => g.GetSubassemblyIds()).Select(id => new SubassemblyTargetInfo
            {
                SubassemblyName = Live<Subassembly>(id).Name, TargetType = SubassemblyLogicalNameType.Surface,
            }).ToList(),
        };
        corridor.Baselines.Add(new Baseline { Name = baselineName, AlignmentId = alignmentId, ProfileId = profileId, BaselineRegions = { region } });
        return Entity.Add(db, corridor, "Corridor", corridorName);
    }

    T Live<T>(ObjectId id) where T : DBObject =>
        !id.IsNull && id.Database.Find(id.Value) is T o && !o.IsErased ? o : throw new ArgumentException($"{id.Handle} is not a live {typeof(T).Name}");

    public IEnumerator<ObjectId> GetEnumerator() => db.Ids<Corridor>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
