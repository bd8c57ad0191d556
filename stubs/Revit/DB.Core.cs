// Stand-in for the Revit API (Autodesk.Revit.DB: ids, elements, types, locations, parameters, categories): plain behaviour so the add-in's code runs here.
// Elements keep what they are given and refer to each other by id; each one's extent is a box from what it is made of;
// parameters hold typed values, and the built-in ones an element carries come from its kind.
using System.Reflection;

namespace Autodesk.Revit.DB;

static class Err
{
    internal static Exception Arg(string m) => new Exceptions.ArgumentException(m);
    internal static Exception Op(string m) => new Exceptions.InvalidOperationException(m);
}

public class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory category) : this((long)category) { }
    public ElementId(BuiltInParameter parameter) : this((long)parameter) { }
    public long Value { get; }
    public int IntegerValue => (int)Value;
    public static ElementId InvalidElementId { get; } = new(-1);
    public bool Equals(ElementId o) => o?.Value == Value;
    public override bool Equals(object o) => Equals(o as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ElementId a, ElementId b) => a?.Value == b?.Value;
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    public override string ToString() => Value.ToString();
}

/// An element of this model, or of a linked model through its link instance.
public class LinkElementId
{
    public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
    internal LinkElementId(ElementId linkInstanceId, ElementId linkedElementId) { LinkInstanceId = linkInstanceId; LinkedElementId = linkedElementId; }
    public ElementId HostElementId { get; } = ElementId.InvalidElementId;
    public ElementId LinkInstanceId { get; } = ElementId.InvalidElementId;
    public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
}

public enum StorageType { None, Integer, Double, String, ElementId }
public enum CategoryType { Model, Annotation, Internal }

/// A category: its name is its built-in name in words; tags, dimensions and the like are annotation.
public class Category
{
    internal Category(BuiltInCategory bic)
    {
        BuiltInCategory = bic; Id = new ElementId(bic);
        // Category names here are the enum name after its first four characters, with a space put
        // before each capital that follows a lowercase letter, so OST_GenericModel gives "Generic
        // Model"; Revit gives the category's localized display name, which can differ.
        Name = System.Text.RegularExpressions.Regex.Replace(bic.ToString()[4..], "(?<=[a-z])(?=[A-Z])", " ");
        CategoryType = Name.EndsWith("Tags") || bic is BuiltInCategory.OST_Dimensions or BuiltInCategory.OST_GenericAnnotation or BuiltInCategory.OST_TitleBlocks or BuiltInCategory.OST_Viewers or BuiltInCategory.OST_SpotElevations or BuiltInCategory.OST_TextNotes ? CategoryType.Annotation
            : bic is BuiltInCategory.OST_Lines or BuiltInCategory.OST_SketchLines or BuiltInCategory.OST_Sketch or BuiltInCategory.OST_IOSSketchGrid or BuiltInCategory.OST_Views or BuiltInCategory.OST_Sheets ? CategoryType.Internal : CategoryType.Model;
    }
    public ElementId Id { get; }
    public string Name { get; }
    public BuiltInCategory BuiltInCategory { get; }
    public CategoryType CategoryType { get; }
    public bool get_Visible(View view) => !view.HiddenCategories.Contains(Id);
    public static Category GetCategory(Document doc, BuiltInCategory bic) => doc.Settings.Categories.Of(bic);
    internal static Category GetCategory(Document doc, ElementId id) => doc.Settings.Categories.FirstOrDefault(c => c.Id == id);
}

public class Categories : List<Category>
{
    internal Categories() : base(Enum.GetValues<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID).Select(b => new Category(b))) { }
    internal Category Of(BuiltInCategory bic) => Find(c => c.BuiltInCategory == bic);
}
public class Settings { public Categories Categories { get; } = new(); }
public class CategorySet : List<Category> { public bool Insert(Category c) { if (c is null || Contains(c)) return false; Add(c); return true; } }

public abstract class Definition
{
    public string Name { get; internal set; }
    internal ForgeTypeId Spec = SpecTypeId.Number;
    public ForgeTypeId GetDataType() => Spec;
}
public class InternalDefinition : Definition { public BuiltInParameter BuiltInParameter { get; internal set; } = BuiltInParameter.INVALID; }
class ExternalDefinition : Definition { }

/// A value on an element: its definition names it, its storage type says what it holds.
public class Parameter
{
    object value;
    internal Func<object> Read;
    internal Action<object> Write;
    internal readonly Element Element;
    internal Parameter(Element e, Definition d, StorageType s, ElementId id) { Element = e; Definition = d; StorageType = s; Id = id; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    internal ElementId Id { get; }
    public bool IsReadOnly { get; internal set; }
    internal object Value { get => Read is null ? value : Read(); set { if (Write is null) this.value = value; else Write(value); } }
    public bool HasValue => Value is not null && Value as ElementId != ElementId.InvalidElementId;
    public double AsDouble() => Value switch { double d => d, int i => i, _ => 0 };
    public int AsInteger() => Value switch { int i => i, double d => (int)d, _ => 0 };
    public string AsString() => Value as string;
    public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;
    /// The value as shown: lengths in millimetres, ids by the element's name.
    public string AsValueString() => StorageType switch
    {
        StorageType.Double => $"{Math.Round(AsDouble() * (Definition.Spec == SpecTypeId.Length ? 304.8 : 1), 4)}",
        StorageType.Integer => AsInteger().ToString(),
        StorageType.ElementId => Element?.Document?.GetElement(AsElementId())?.Name ?? "",
        _ => AsString(),
    };
    bool Put(object v, StorageType kind)
    {
        if (IsReadOnly) throw Err.Op($"The parameter {Definition.Name} is read-only.");
        if (kind != StorageType) return false;
        if (Element is Viewport box && Definition is InternalDefinition { BuiltInParameter: BuiltInParameter.VIEWPORT_DETAIL_NUMBER } && box.NumberTaken(v as string)) throw Err.Arg($"Detail number {v} is already in use on this sheet.");
        Value = v; Element?.Touch(); return true;
    }
    public bool Set(double v) => StorageType == StorageType.Integer ? Put((int)v, StorageType.Integer) : Put(v, StorageType.Double);
    public bool Set(int v) => StorageType == StorageType.Double ? Put((double)v, StorageType.Double) : Put(v, StorageType.Integer);
    public bool Set(string v) => Put(v, StorageType.String);
    public bool Set(ElementId v) => Put(v, StorageType.ElementId);
    /// Sets the value from text as AsValueString shows it; false when the text does not read as one.
    public bool SetValueString(string text) => StorageType switch
    {
        StorageType.Double => double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var d) && Set(d / (Definition.Spec == SpecTypeId.Length ? 304.8 : 1)),
        StorageType.Integer => int.TryParse(text, out var i) && Set(i),
        StorageType.ElementId => Element?.Document?.Elements.Values.FirstOrDefault(e => e.Name == text) is { } e && Set(e.Id),
        _ => Set(text),
    };
}
public class ParameterSet : List<Parameter> { }

public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    internal ForgeTypeId(string typeId) { TypeId = typeId; }
    readonly string TypeId;
    public bool Equals(ForgeTypeId o) => o?.TypeId == TypeId;
    public override bool Equals(object o) => Equals(o as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a?.TypeId == b?.TypeId;
    public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    public override string ToString() => TypeId;
}
public static class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("spec:length");
    public static ForgeTypeId Number { get; } = new("spec:number");
    public static class Int { public static ForgeTypeId Integer { get; } = new("spec:int"); }
    public static class Boolean { public static ForgeTypeId YesNo { get; } = new("spec:boolean"); }
    public static class String { public static ForgeTypeId Text { get; } = new("spec:string"); }
}
public static class UnitTypeId { public static ForgeTypeId Millimeters { get; } = new("unit:millimeters"); }
public static class GroupTypeId { public static ForgeTypeId Data { get; } = new("group:data"); public static ForgeTypeId Geometry { get; } = new("group:geometry"); }
public static class UnitUtils
{
    public static bool IsMeasurableSpec(ForgeTypeId spec) => spec == SpecTypeId.Length || spec == SpecTypeId.Number;
    /// <summary>
    /// Only millimetres with the length spec count as valid here, whereas Revit also accepts other
    /// length units, such as metres or feet, and units for other specs.
    /// </summary>
    public static bool IsValidUnit(ForgeTypeId spec, ForgeTypeId unit) => spec == SpecTypeId.Length && unit == UnitTypeId.Millimeters;
}
public enum UnitSystem { Metric }

/// The kinds of change an updater is told about: any (0), additions (1), deletions (2).
public class ChangeType { internal readonly int Kind; internal ChangeType(int kind) { Kind = kind; } }

public partial class Element
{
    internal Element() { }
    string name = "";
    bool pinned;
    internal Dictionary<string, Parameter> Params = new();
    internal ElementId TypeId = ElementId.InvalidElementId;
    /// What this element hangs on: deleting that deletes this.
    internal ElementId HostIdOf = ElementId.InvalidElementId;
    /// A box of this element's extent, when it is kept as one.
    internal XYZ BoxMin, BoxMax;

    public Document Document { get; internal set; }
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public string UniqueId { get; internal set; } = "";
    public virtual string Name { get => name; set { name = value; Touch(); } }
    public Category Category { get; internal set; }
    public Location Location { get; internal set; }
    public bool Pinned { get => pinned; set { pinned = value; Touch(); } }
    public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
    public WorksetId WorksetId { get; internal set; } = WorksetId.InvalidWorksetId;
    public DesignOption DesignOption { get; internal set; }
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    public ElementId CreatedPhaseId => get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId() ?? ElementId.InvalidElementId;
    public ElementId DemolishedPhaseId => get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId() ?? ElementId.InvalidElementId;
    public bool IsValidObject => Document?.Elements.GetValueOrDefault(Id.Value) == this;
    internal Level LevelElement => Document?.GetElement(LevelId) as Level;
    internal double LevelZ => LevelElement?.Elevation ?? 0;

    internal void Touch() => Document?.Touched(this);
    public ElementId GetTypeId() => TypeId;
    public ElementId ChangeTypeId(ElementId typeId) { TypeId = typeId; Touch(); return Id; }

    /// Gives this element the built-in parameters its kind carries, and binds those that mirror a property.
    internal void Wire()
    {
        foreach (var (bip, (kind, on)) in Builtins.Table)
            if (on.IsInstanceOfType(this) && (this is ElementType) == (typeof(ElementType).IsAssignableFrom(on) || Builtins.TypeSide.Contains(bip)) && !Params.ContainsKey(Builtins.Label(bip)))
                Params[Builtins.Label(bip)] = new Parameter(this, new InternalDefinition { Name = Builtins.Label(bip), BuiltInParameter = bip, Spec = Builtins.Spec(kind) }, kind, new ElementId(bip));
        foreach (var p in Params.Values.Where(p => p.Definition is InternalDefinition d && Builtins.Levels.Contains(d.BuiltInParameter))) { p.Read = () => LevelId; p.Write = v => LevelId = (ElementId)v; }
        // A pipe's outer diameter follows from its diameter: it is read, not set.
        if (get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) is { } od) { od.IsReadOnly = true; od.Read = () => get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.Value; }
        if (get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) is { } w) { w.Read = () => WorksetId.IntegerValue; w.Write = v => WorksetId = new WorksetId((int)v); }
        if (get_Parameter(BuiltInParameter.PHASE_CREATED) is { HasValue: false } p2 && Document.Phases.Count > 0) p2.Value = Document.Phases[^1].Id;
    }
    internal void SetBuiltin(BuiltInParameter bip, object v) { if (get_Parameter(bip) is { } p) p.Value = v; }
    public Parameter get_Parameter(BuiltInParameter bip) => Params.Values.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == bip);
    public Parameter get_Parameter(Definition definition) { Bound(); return Params.Values.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition.Name && p.Definition.GetType() == definition.GetType()); }
    public Parameter LookupParameter(string name) { Bound(); return Params.GetValueOrDefault(name); }
    public ParameterSet Parameters { get { Bound(); var s = new ParameterSet(); s.AddRange(Params.Values); return s; } }
    /// Adds the project parameters bound to this element's category.
    void Bound()
    {
        if (Document is null || Category is null) return;
        foreach (var (def, b) in Document.ParameterBindings.Items)
            if (b.Categories.Contains(Category) && (b is TypeBinding) == (this is ElementType) && !Params.ContainsKey(def.Name))
                Params[def.Name] = new Parameter(this, def, def.Spec == SpecTypeId.String.Text ? StorageType.String : def.Spec == SpecTypeId.Int.Integer || def.Spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer : StorageType.Double, ElementId.InvalidElementId);
    }

    /// The box round this element, from what it is made of.
    internal virtual (XYZ, XYZ)? Extent() => BoxMin is not null ? (BoxMin, BoxMax) : Location switch
    {
        LocationPoint lp => (lp.Point - new XYZ(0.5, 0.5, 0), lp.Point + new XYZ(0.5, 0.5, 1)),
        LocationCurve { Curve.IsBound: true } lc => Box.Of(lc.Curve.Tessellate()),
        _ => null,
    };
    /// <summary>
    /// The view argument is ignored here, so the same box comes back for every view; Revit gives
    /// the box as the element appears in the given view, and the model box when the view is null.
    /// </summary>
    public BoundingBoxXYZ get_BoundingBox(View view) => Extent() is var (a, b) ? new BoundingBoxXYZ { Min = a, Max = b } : null;
    /// One box solid from this element's extent, else its curve.
    internal GeometryElement Geometry()
    {
        var g = new GeometryElement();
        if (Extent() is var (a, b)) g.Add(new Solid(a, b, null, this));
        else if (Location is LocationCurve lc) { var c = lc.Curve.Clone(); c.Reference = new Reference(this); g.Add(c); }
        return g;
    }
    /// <summary>
    /// The options are ignored here, and the geometry is at most one box solid from the extent, or
    /// else the location curve, unlike Revit, which returns the element's real shapes as the
    /// options ask.
    /// </summary>
    public GeometryElement get_Geometry(Options options) => Geometry();
    public GeometryObject GetGeometryObjectFromReference(Reference r)
        => r.Geometry ?? Geometry().OfType<Solid>().SelectMany(s => s.Faces.Cast<GeometryObject>().Concat(s.Edges)).FirstOrDefault(g => g.Reference?.Index == r.Index);
    /// What deleting this element would take down: itself, what hangs on it, and what hangs on that.
    public IList<ElementId> GetDependentElements(ElementFilter filter)
        => Document.Hanging(Id).Prepend(Id).Where(i => filter?.PassesFilter(Document.GetElement(i)) != false).ToList();
    /// <summary>
    /// Always empty in this stub, while Revit returns the subelements of elements that have them.
    /// </summary>
    public IList<Subelement> GetSubelements() => new List<Subelement>();
    public static ChangeType GetChangeTypeAny() => new(0);
    public static ChangeType GetChangeTypeElementAddition() => new(1);
    public static ChangeType GetChangeTypeElementDeletion() => new(2);
    public override string ToString() => $"{GetType().Name} {Id} {Name}";

    /// What this element hangs on: deleting any of those deletes this.
    internal virtual IEnumerable<ElementId> HangsOn() => new[] { HostIdOf, OwnerViewId, this is ElementType ? null : TypeId }.Where(i => i is not null && i != ElementId.InvalidElementId);
    internal virtual void Regenerated() { }
    /// After a copy: parts that point back at their element are made afresh for the copy.
    internal virtual void Cloned() { }
    /// The location moved by t: a kept box follows, and what is hosted here moves along.
    internal virtual void Moved(Transform t, XYZ by)
    {
        if (BoxMin is not null) (BoxMin, BoxMax) = Box.Of(Box.Corners(BoxMin, BoxMax).Select(t.OfPoint));
        Touch();
        foreach (var e in Document?.Elements.Values.Where(e => e.HostIdOf == Id && e is not Sketch && e.Location is not null).ToList() ?? new()) e.Location.Shift(t);
    }
    /// A copy of this element registered in d: its own collections, location and parameter values.
    internal Element CloneInto(Document d, long id = 0, string uid = null)
    {
        var c = (Element)MemberwiseClone();
        for (var t = GetType(); t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (f.GetValue(c) is Array a) f.SetValue(c, a.Clone());
                else if (f.GetValue(c) is System.Collections.IEnumerable v and not string && v.GetType().IsGenericType && f.FieldType.GetConstructor(new[] { v.GetType() }) is { } copy) f.SetValue(c, copy.Invoke(new object[] { v }));
        c.Params = new();
        c.Cloned();
        c.Location = Location switch { LocationPoint p => new LocationPoint(p.Point, p.Rotation), LocationCurve lc => new LocationCurve(lc.Curve), _ => null };
        bool l = d.Loading; d.Loading = true;
        d.Add(c, BuiltInCategory.INVALID, id, uid);
        d.Loading = l;
        foreach (var p in Params.Values.Where(p => p.Read is null)) if (c.Params.TryGetValue(p.Definition.Name, out var q)) q.Value = p.Value;
        return c;
    }
}

public class Subelement { internal Element Of; public Reference GetReference() => new(Of); }

/// A type: instances take its family name and parameters.
public class ElementType : Element
{
    internal string FamilyText = "";
    public virtual string FamilyName => FamilyText;
    /// <summary>
    /// No check is made here that the name is free; Revit throws ArgumentException when the name is
    /// already in use.
    /// </summary>
    public ElementType Duplicate(string name) { var c = (ElementType)CloneInto(Document); c.Category = Category; c.Name = name; return c; }
}

public abstract class Location
{
    internal Element Owner;
    internal bool Move(XYZ by) { Shift(Transform.CreateTranslation(by)); return true; }
    internal abstract void Shift(Transform t);
}

public class LocationPoint : Location
{
    XYZ point; double rotation;
    internal LocationPoint(XYZ p, double rotation = 0) { point = p; this.rotation = rotation; }
    public XYZ Point { get => point; set => Shift(Transform.CreateTranslation(value - point)); }
    public double Rotation => rotation;
    internal override void Shift(Transform t)
    {
        var x = t.OfVector(new XYZ(Math.Cos(rotation), Math.Sin(rotation), 0));
        rotation = Math.Atan2(x.Y, x.X);
        var was = point; point = t.OfPoint(point);
        Owner?.Moved(t, point - was);
    }
}

public class LocationCurve : Location
{
    Curve curve;
    internal readonly List<ElementId>[] Joins = { new(), new() };
    internal LocationCurve(Curve c) { curve = c; }
    public Curve Curve { get => curve; set { curve = value; Owner?.Touch(); } }
    internal override void Shift(Transform t) { curve = curve.CreateTransformed(t); Owner?.Moved(t, null); }
    public ElementArray get_ElementsAtJoin(int end) { var a = new ElementArray(); a.AddRange(Joins[end].Select(Owner.Document.GetElement).Where(e => e is not null)); return a; }
}

public class ElementArray : List<Element> { }
public class ElementSet : List<Element> { public bool Insert(Element e) { if (e is null || Contains(e)) return false; Add(e); return true; } }

public class Material : Element
{
    public Color Color { get; set; } = new(128, 128, 128);
    /// <summary>
    /// The name is not checked against existing materials here; Revit throws when a material of
    /// that name already exists.
    /// </summary>
    public static ElementId Create(Document doc, string name) => doc.Add(new Material { Name = name }, BuiltInCategory.OST_Materials).Id;
}
public class Color { public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; } internal readonly byte Red, Green, Blue; }
public class Phase : Element { }
public class PhaseArray : List<Phase> { public int Size => Count; }
public class DesignOption : Element { public bool IsPrimary { get; internal set; } }

/// Which built-in parameters each kind of element carries, and what they hold.
static class Builtins
{
    internal static readonly Dictionary<BuiltInParameter, (StorageType Kind, Type On)> Table = new();
    static Builtins()
    {
        void On<T>(StorageType k, string names) { foreach (var n in names.Split(' ')) Table[Enum.Parse<BuiltInParameter>(n)] = (k, typeof(T)); }
        const StorageType D = StorageType.Double, I = StorageType.Integer, S = StorageType.String, E = StorageType.ElementId;
        On<Element>(S, "ALL_MODEL_INSTANCE_COMMENTS ALL_MODEL_MARK RBS_SYSTEM_CLASSIFICATION_PARAM RBS_SYSTEM_NAME_PARAM");
        On<Element>(E, "PHASE_CREATED PHASE_DEMOLISHED REBAR_ELEM_BAR_TYPE"); On<Element>(I, "ELEM_PARTITION_PARAM REBAR_ELEM_ATTACHMENT_SEGMENT_INDEX"); On<Element>(D, "REBAR_ELEM_BAR_SPACING");
        On<WallType>(E, "AUTO_PANEL_WALL");
        On<BasePoint>(D, "BASEPOINT_ANGLETON_PARAM BASEPOINT_EASTWEST_PARAM BASEPOINT_ELEVATION_PARAM BASEPOINT_NORTHSOUTH_PARAM");
        On<FamilySymbol>(D, "CASING_WIDTH EQUIPMENT_MODEL_WIDTH_PARAM FAMILY_WIDTH_PARAM"); On<FamilySymbol>(S, "STRUCTURAL_SECTION_SHAPE_NAME");
        On<Ceiling>(D, "CEILING_HEIGHTABOVELEVEL_PARAM"); On<HostObject>(E, "CLEAR_COVER_BOTTOM CLEAR_COVER_OTHER CLEAR_COVER_TOP");
        On<FamilyInstance>(I, "START_Z_JUSTIFICATION END_Z_JUSTIFICATION Z_JUSTIFICATION");
        On<FamilyInstance>(D, "FAMILY_BASE_LEVEL_OFFSET_PARAM FAMILY_TOP_LEVEL_OFFSET_PARAM INSTANCE_ELEVATION_PARAM INSTANCE_SILL_HEIGHT_PARAM STRUCTURAL_BEAM_END0_ELEVATION STRUCTURAL_BEAM_END1_ELEVATION");
        On<FamilyInstance>(E, "FAMILY_LEVEL_PARAM FAMILY_TOP_LEVEL_PARAM INSTANCE_REFERENCE_LEVEL_PARAM INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM");
        On<Extrusion>(D, "EXTRUSION_END_PARAM"); On<Floor>(D, "FLOOR_HEIGHTABOVELEVEL_PARAM"); On<Floor>(I, "FLOOR_PARAM_IS_STRUCTURAL"); On<Floor>(E, "LEVEL_PARAM");
        On<DesignOption>(S, "OPTION_NAME"); On<DesignOption>(E, "OPTION_SET_ID");
        On<Structure.PathReinforcement>(D, "PATH_REIN_SPACING"); On<Structure.PathReinforcement>(E, "PATH_REIN_TYPE_1");
        On<Structure.AreaReinforcement>(I, "REBAR_SYSTEM_ACTIVE_TOP_DIR_1 REBAR_SYSTEM_ACTIVE_TOP_DIR_2 REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1 REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2");
        On<Structure.AreaReinforcement>(E, "REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1 REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2 REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1 REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2");
        On<Structure.AreaReinforcement>(D, "REBAR_SYSTEM_SPACING_TOP_DIR_1 REBAR_SYSTEM_SPACING_TOP_DIR_2 REBAR_SYSTEM_SPACING_BOTTOM_DIR_1 REBAR_SYSTEM_SPACING_BOTTOM_DIR_2");
        On<MEPCurve>(D, "RBS_CABLETRAY_HEIGHT_PARAM RBS_CABLETRAY_WIDTH_PARAM RBS_CONDUIT_DIAMETER_PARAM RBS_CURVE_DIAMETER_PARAM RBS_CURVE_HEIGHT_PARAM RBS_CURVE_WIDTH_PARAM RBS_PIPE_OUTER_DIAMETER RBS_PIPE_DIAMETER_PARAM");
        On<MEPCurve>(S, "RBS_CALCULATED_SIZE"); On<MEPCurve>(E, "RBS_START_LEVEL_PARAM SCHEDULE_LEVEL_PARAM RBS_PIPING_SYSTEM_TYPE_PARAM RBS_DUCT_SYSTEM_TYPE_PARAM");
        On<ConnectorElement>(D, "RBS_CONNECTOR_DIAMETER_PARAM"); On<Structure.RebarBarType>(D, "REBAR_BAR_DIAMETER");
        On<RoofBase>(E, "ROOF_BASE_LEVEL_PARAM"); On<RoofBase>(D, "ROOF_LEVEL_OFFSET_PARAM");
        On<SpatialElement>(S, "ROOM_FINISH_BASE ROOM_FINISH_CEILING ROOM_FINISH_FLOOR ROOM_FINISH_WALL ROOM_NAME ROOM_NUMBER");
        On<ViewSheet>(S, "SHEET_NAME SHEET_NUMBER"); On<View>(S, "VIEWER_CROP_REGION"); On<View>(E, "VIEW_PHASE"); On<Viewport>(S, "VIEWPORT_DETAIL_NUMBER");
        On<Architecture.Stairs>(E, "STAIRS_BASE_LEVEL_PARAM STAIRS_TOP_LEVEL_PARAM"); On<Architecture.Stairs>(D, "STAIRS_BASE_OFFSET STAIRS_TOP_OFFSET");
        On<Architecture.Railing>(D, "STAIRS_RAILING_HEIGHT_OFFSET"); On<Toposolid>(D, "TOPOSOLID_HEIGHTABOVELEVEL_PARAM");
        On<Wall>(E, "WALL_BASE_CONSTRAINT WALL_HEIGHT_TYPE"); On<Wall>(D, "WALL_BASE_OFFSET WALL_TOP_OFFSET WALL_USER_HEIGHT_PARAM"); On<WallSweep>(D, "WALL_SWEEP_WALL_OFFSET_PARAM");
    }
    static readonly Dictionary<BuiltInParameter, string> Labels = new()
    {
        [BuiltInParameter.ALL_MODEL_MARK] = "Mark", [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = "Comments", [BuiltInParameter.PHASE_CREATED] = "Phase Created",
        [BuiltInParameter.PHASE_DEMOLISHED] = "Phase Demolished", [BuiltInParameter.ROOM_NAME] = "Name", [BuiltInParameter.ROOM_NUMBER] = "Number",
        [BuiltInParameter.SHEET_NUMBER] = "Sheet Number", [BuiltInParameter.SHEET_NAME] = "Sheet Name", [BuiltInParameter.ELEM_PARTITION_PARAM] = "Workset",
    };
    /// The name shown: a few are given, the rest are the built-in name in words.
    internal static string Label(BuiltInParameter b) => Labels.GetValueOrDefault(b) ?? string.Join(" ", b.ToString().Replace("_PARAM", "").Split('_').Select(w => w[..1] + w[1..].ToLowerInvariant()));
    internal static readonly BuiltInParameter[] Levels = { BuiltInParameter.LEVEL_PARAM, BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.RBS_START_LEVEL_PARAM, BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, BuiltInParameter.ROOF_BASE_LEVEL_PARAM };
    internal static readonly BuiltInParameter[] TypeSide = { BuiltInParameter.AUTO_PANEL_WALL, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.STRUCTURAL_SECTION_SHAPE_NAME, BuiltInParameter.CASING_WIDTH, BuiltInParameter.EQUIPMENT_MODEL_WIDTH_PARAM, BuiltInParameter.REBAR_BAR_DIAMETER };
    internal static ForgeTypeId Spec(StorageType k) => k == StorageType.Double ? SpecTypeId.Length : k == StorageType.String ? SpecTypeId.String.Text : k == StorageType.Integer ? SpecTypeId.Int.Integer : SpecTypeId.Number;
}
