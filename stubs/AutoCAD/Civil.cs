// Stand-in for AutoCAD / Civil 3D (Autodesk.Civil, .ApplicationServices, .Settings, .Runtime and
// Autodesk.Aec.*): plain behaviour so the add-in's code runs here. The Civil document is a view of the
// drawing's database: its lists are the live objects of each kind, oldest first.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;

namespace Autodesk.Aec.ApplicationServices
{
    public static class UnitsConverter
    {
        /// <summary>What one unit of <paramref name="from"/> is in <paramref name="to"/>; undefined units count as metres.</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to) => Metres(from) / Metres(to);

        internal static double Metres(UnitsValue u) => u switch
        {
            UnitsValue.Inches => 0.0254,
            UnitsValue.Feet => 0.3048,
            UnitsValue.Millimeters => 0.001,
            UnitsValue.Centimeters => 0.01,
            _ => 1,
        };

        /// <summary>A length in metres, in the drawing's units.</summary>
        internal static double FromMetres(Database db, double metres) => metres / Metres(db.Insunits);
    }
}

namespace Autodesk.Aec.DatabaseServices
{
    /// <summary>An entity drawn by a style.</summary>
    public abstract class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public ObjectId StyleId { get; set; }
    }
}

namespace Autodesk.Civil
{
    public class CivilException : Exception
    {
        public CivilException(string message) : base(message) { }
    }

    /// <summary>Thrown when a point asked of a surface lies off it.</summary>
    public class PointNotOnEntityException : CivilException
    {
        public PointNotOnEntityException(string message) : base(message) { }
    }

    public enum FeatureLinePointType { AllPoints, ElevationPoint }
    public enum SurfaceBoundaryType { Outer }
}

namespace Autodesk.Civil.Runtime
{
    public sealed class ParamDouble { internal ParamDouble(string key, double value) { Key = key; Value = value; } public string Key { get; } public double Value { get; set; } }
    public sealed class ParamLong { internal ParamLong(string key, long value) { Key = key; Value = value; } public string Key { get; } public long Value { get; set; } }
    public sealed class ParamBool { internal ParamBool(string key, bool value) { Key = key; Value = value; } public string Key { get; } public bool Value { get; set; } }
    public sealed class ParamString { internal ParamString(string key, string value) { Key = key; Value = value; } public string Key { get; } public string Value { get; set; } }
}

namespace Autodesk.Civil.Settings
{
    using Autodesk.Civil.ApplicationServices;

    /// <summary>One drawing setting; setting it changes the drawing.</summary>
    public sealed class Property<T>
    {
        readonly Func<T> get;
        readonly Action<T> set;
        internal Property(Func<T> get, Action<T> set) { this.get = get; this.set = set; }
        public T Value { get => get(); set => set(value); }
    }

    public sealed class SettingsRoot
    {
        readonly CivilState state;
        internal SettingsRoot(CivilState state) { this.state = state; }
        public SettingsDrawing DrawingSettings => new(state);

        /// <summary>
        /// Only SettingsPoint is served here, and any other settings type throws
        /// NotSupportedException. Civil 3D returns the settings object for each kind of settings it
        /// defines.
        /// </summary>
        public T GetSettings<T>() where T : class =>
            typeof(T) == typeof(SettingsPoint) ? (T)(object)new SettingsPoint(state)
            : throw new NotSupportedException($"no {typeof(T).Name} settings here");
    }

    public sealed class SettingsDrawing
    {
        readonly CivilState state;
        internal SettingsDrawing(CivilState state) { this.state = state; }
        public SettingsAmbient AmbientSettings => new(state);
    }

    public sealed class SettingsAmbient
    {
        readonly CivilState state;
        internal SettingsAmbient(CivilState state) { this.state = state; }
        public SettingsGeneral General => new(state);
    }

    public sealed class SettingsGeneral
    {
        readonly CivilState state;
        internal SettingsGeneral(CivilState state) { this.state = state; }
        public Property<bool> ShowEventViewer => state.Property(() => state.ShowEventViewer, v => state.ShowEventViewer = v);
    }

    public sealed class SettingsPoint
    {
        readonly CivilState state;
        internal SettingsPoint(CivilState state) { this.state = state; }
        public SettingsPointStyles Styles => new(state);
    }

    public sealed class SettingsPointStyles
    {
        readonly CivilState state;
        internal SettingsPointStyles(CivilState state) { this.state = state; }
        public Property<ObjectId> PointStyleId => state.Property(() => state.PointStyleId, v => state.PointStyleId = v);
        public Property<ObjectId> PointLabelStyleId => state.Property(() => state.PointLabelStyleId, v => state.PointLabelStyleId = v);
    }
}

namespace Autodesk.Civil.ApplicationServices
{
    using Autodesk.Aec.ApplicationServices;

    /// <summary>The drawing's Civil settings, kept as an object of the drawing so transactions cover them.</summary>
    internal sealed class CivilState : DBObject
    {
        public bool ShowEventViewer;
        public ObjectId PointStyleId, PointLabelStyleId;
        public string PressureCatalog = "Stand-in pressure catalog";

        public Property<T> Property<T>(Func<T> get, Action<T> set) => new(get, v => { Db.Changing(this); set(v); });

        public static CivilState Of(Database db) => (CivilState)db.Civil;

        /// <summary>A new drawing's Civil content: a "Standard" style in every style collection, a
        /// "Standard" parts list and pressure parts list, and the default point styles.</summary>
        public static void Template(Database db)
        {
            var state = new CivilState();
            db.Add(state);
            db.Civil = state;
            foreach (string kind in StylesRoot.Kinds) new StyleCollectionBase(db, kind).Add("Standard");
            foreach (string kind in StylesRoot.LabelKinds) new LabelStyleCollection(db, kind).Add("Standard");
            state.PointStyleId = new StyleCollectionBase(db, "PointStyles")[0];
            state.PointLabelStyleId = new LabelStyleCollection(db, "PointLabelStyles").Add("Standard");

            var parts = (PartsList)db.Find(new PartsListCollection(db).Add("Standard").Value);
            // sizes in metres: a pipe's inner and outer diameter, a structure's diameter and rim-to-sump depth
            parts.AddFamily(DomainType.Pipe, "Concrete Pipe", ("300 mm", 0.30, 0.35), ("450 mm", 0.45, 0.52), ("600 mm", 0.60, 0.69));
            parts.AddFamily(DomainType.Structure, "Concrete Manhole", ("1050 mm", 1.05, 1.5), ("1200 mm", 1.2, 2.0));

            var pressure = (PressurePartList)db.Find(new PressurePartListCollection(db).Add("Standard").Value);
            foreach (var part in PressurePartCatalog.Stock.Where(p => p.Description.Contains("150 mm")))
                pressure.AddPart(part);
        }
    }

    public sealed class CivilDocument
    {
        readonly Database db;
        CivilDocument(Database db) { this.db = db; }

        public static CivilDocument GetCivilDocument(Database database) =>
            database.Civil is CivilState ? new CivilDocument(database) : throw new ArgumentException("the drawing has no Civil content");

        internal Database Database => db;
        public StylesRoot Styles => new(db);
        public SettingsRoot Settings => new(CivilState.Of(db));
        public CogoPointCollection CogoPoints => new(db);
        public PointGroupCollection PointGroups => new(db);
        public AssemblyCollection AssemblyCollection => new(db);
        public SubassemblyCollection SubassemblyCollection => new(db);
        public CorridorCollection CorridorCollection => new(db);

        public ObjectIdCollection GetSurfaceIds() => db.Ids<Surface>();
        public ObjectIdCollection GetAlignmentIds() => db.Ids<Alignment>();
        public ObjectIdCollection GetPipeNetworkIds() => db.Ids<Network>();
        public ObjectIdCollection GetPressurePipeNetworkIds() => db.Ids<PressurePipeNetwork>();
        public ObjectIdCollection GetSiteIds() => db.Ids<Site>();
        public ObjectIdCollection GetCatchmentGroups() => db.Ids<CatchmentGroup>();
    }
}
