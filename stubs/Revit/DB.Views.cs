// Stand-in for the Revit API (Autodesk.Revit.DB views, sheets, viewports, schedules and annotation: tags, dimensions, text, regions,
// revisions; image and PDF export): plain behaviour so the add-in's code runs here.
// Views and annotation are records that keep what they are given. A view shows its own annotation and the model
// elements of the categories it does not hide, within its range. Exports are small valid files: a blank PNG of the
// asked size, a PDF with a page per view.
namespace Autodesk.Revit.DB;

/// <summary>
/// Views, sheets and annotation here are plain records held in the document. View.Make adds each
/// new view and appends " (2)", " (3)" and so on to a name that is already taken. Shows decides
/// what a view displays, and subclasses narrow it through InRange: plans by the heights of their
/// view range, sections and callouts by overlap with their crop box. Paper sizes come from Outline,
/// which is the crop box divided by the scale or, for a sheet, its title block's size. Viewport
/// boxes, exported image heights and PDF page sizes are all taken from that outline. A PDF page
/// uses 864 points per foot, which is 72 points per inch times 12.
/// </summary>
public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, DraftingView, Legend, SystemBrowser, AreaPlan, Section, Detail, PanelSchedule, Internal }
public enum ViewFamily { ThreeDimensional, Elevation, Section, Detail, FloorPlan, CeilingPlan, AreaPlan, Drafting }
public enum ViewDuplicateOption { Duplicate, WithDetailing }
public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, ViewDepthPlane }

public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; internal set; } }
public class BoundingBoxUV { internal BoundingBoxUV(double u0, double v0, double u1, double v1) { Min = new UV(u0, v0); Max = new UV(u1, v1); } public UV Min { get; } public UV Max { get; } }

public class View : Element
{
    internal HashSet<ElementId> HiddenCategories = new();
    internal ViewType Kind;
    internal ElementId Parent = ElementId.InvalidElementId, Referenced = ElementId.InvalidElementId;
    int scale = 100;
    BoundingBoxXYZ crop = new() { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
    static BoundingBoxXYZ Copy(BoundingBoxXYZ b) => new() { Min = b.Min, Max = b.Max, Transform = new Transform(b.Transform) };
    public ViewType ViewType => Kind;
    public int Scale { get => scale; set { scale = value >= 1 ? value : throw Err.Arg("A scale is at least 1."); Touch(); } }
    public bool IsTemplate { get; internal set; }
    /// <summary>
    /// Any id is accepted in this stub. In Revit, setting an id that is not a template suitable for
    /// this view throws.
    /// </summary>
    public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
    public BoundingBoxXYZ CropBox { get => Copy(crop); set { crop = Copy(value); Touch(); } }
    public bool CropBoxActive { get; set; }
    public bool CropBoxVisible { get; set; } = true;
    public XYZ Origin => crop.Transform.Origin;
    public XYZ RightDirection => crop.Transform.BasisX.Normalize();
    public XYZ UpDirection => crop.Transform.BasisY.Normalize();
    public XYZ ViewDirection => crop.Transform.BasisZ.Normalize();
    /// The view's extent on paper, in feet: its crop box at its scale.
    public BoundingBoxUV Outline => Paper();
    internal virtual BoundingBoxUV Paper() => new(crop.Min.X / Scale, crop.Min.Y / Scale, crop.Max.X / Scale, crop.Max.Y / Scale);
    public Level GenLevel => Document.GetElement(LevelId) as Level;
    public bool IsCallout => Parent != ElementId.InvalidElementId;
    public ElementId GetCalloutParentId() => Parent;
    public bool CanCategoryBeHidden(ElementId categoryId) => Category.GetCategory(Document, categoryId) is not null;
    public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId);
    public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) HiddenCategories.Add(categoryId); else HiddenCategories.Remove(categoryId); Touch(); }
    public bool CanViewBeDuplicated(ViewDuplicateOption option) => this is not ViewSheet && (this is not ViewSchedule || option == ViewDuplicateOption.Duplicate);
    /// A copy of this view; with its detailing, its annotation is copied too.
    public ElementId Duplicate(ViewDuplicateOption option)
    {
        if (!CanViewBeDuplicated(option)) throw Err.Op("This view cannot be duplicated.");
        var copy = (View)CloneInto(Document);
        copy.Category = Category;
        int n = 1; while (Document.Elements.Values.OfType<View>().Any(v => v.Name == $"{Name} Copy {n}")) n++;
        copy.Name = $"{Name} Copy {n}";
        if (option == ViewDuplicateOption.WithDetailing)
            foreach (var e in Document.Elements.Values.Where(e => e.OwnerViewId == Id).ToList()) { var c = e.CloneInto(Document); c.Category = e.Category; c.OwnerViewId = copy.Id; }
        return copy.Id;
    }
    /// Whether this view shows e: its own annotation, or model elements it does not hide, inside its range.
    internal bool Shows(Element e)
    {
        if (e is ElementType or View || e.Category is null) return false;
        if (e.ViewSpecific) return e.OwnerViewId == Id;
        return !HiddenCategories.Contains(e.Category.Id) && e.Category.CategoryType == CategoryType.Model && Kind is not (ViewType.DrawingSheet or ViewType.Schedule or ViewType.DraftingView or ViewType.Legend) && InRange(e);
    }
    internal virtual bool InRange(Element e) => true;
    /// Sets which way the view looks: right, up, and towards the viewer.
    internal void Face(XYZ origin, XYZ right, XYZ up) { var t = Transform.Identity; t.Origin = origin; t.BasisX = right; t.BasisY = up; t.BasisZ = right.CrossProduct(up); crop.Transform = t; }
    internal static T Make<T>(Document d, ElementId typeId, ViewType kind, string name, BuiltInCategory bic = BuiltInCategory.OST_Views) where T : View, new()
    {
        var v = d.Add(new T { TypeId = typeId, Kind = kind }, bic);
        var first = name; for (int n = 2; d.Elements.Values.OfType<View>().Any(x => x != v && x.Name == name); n++) name = $"{first} ({n})";
        v.Name = name;
        return v;
    }
    internal static void Of(Document d, ElementId typeId, ViewFamily family) { if (d.GetElement(typeId) is not ViewFamilyType { } t || t.ViewFamily != family) throw Err.Arg($"The type is not a {family} view type."); }
}

public class PlanViewRange
{
    internal readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> Planes = new();
    public ElementId GetLevelId(PlanViewPlane plane) => Planes.TryGetValue(plane, out var p) ? p.Level : ElementId.InvalidElementId;
    public void SetLevelId(PlanViewPlane plane, ElementId level) => Planes[plane] = (level, Planes.GetValueOrDefault(plane).Offset);
    internal PlanViewRange Copy() { var r = new PlanViewRange(); foreach (var (k, v) in Planes) r.Planes[k] = v; return r; }
}
/// <summary>
/// This is always false in this stub, so no view reports a non-rectangular crop shape. In Revit, it
/// reports whether such a shape has been set.
/// </summary>
public class ViewCropRegionShapeManager { public bool ShapeSet => false; }

/// A plan: what lies between its view range's depth and top on its level.
public class ViewPlan : View
{
    internal PlanViewRange Range = new();
    internal ElementId SchemeId = ElementId.InvalidElementId;
    public AreaScheme AreaScheme => Document.GetElement(SchemeId) as AreaScheme;
    public PlanViewRange GetViewRange() => Range.Copy();
    public void SetViewRange(PlanViewRange range)
    {
        if (range.Planes.Values.Any(p => Document.GetElement(p.Level) is not Level)) throw Err.Arg("The view range names an element that is not a level.");
        Range = range.Copy(); Touch();
    }
    public ViewCropRegionShapeManager GetCropRegionShapeManager() => new();
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Append(LevelId).Append(SchemeId);
    double Z(PlanViewPlane p) => Document.GetElement(Range.GetLevelId(p)) is Level l ? l.Elevation + Range.Planes[p].Offset : 0;
    internal override bool InRange(Element e) => e.Extent() is not var (a, b) || b.Z >= Z(PlanViewPlane.ViewDepthPlane) - 1e-6 && a.Z <= Z(PlanViewPlane.TopClipPlane) + 1e-6;
    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        => Plan(document, viewFamilyTypeId, document.GetElement(levelId) as Level ?? throw Err.Arg("No such level."), (document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan);
    internal static ViewPlan Plan(Document document, ElementId typeId, Level level, ViewType kind)
    {
        var v = Make<ViewPlan>(document, typeId, kind, level.Name);
        v.LevelId = level.Id;
        v.Face(new XYZ(0, 0, level.Elevation), XYZ.BasisX, XYZ.BasisY);
        foreach (var (p, off) in new[] { (PlanViewPlane.TopClipPlane, 7.5), (PlanViewPlane.CutPlane, 4.0), (PlanViewPlane.BottomClipPlane, 0.0), (PlanViewPlane.ViewDepthPlane, 0.0) }) v.Range.Planes[p] = (level.Id, off);
        return v;
    }
    public static ViewPlan CreateAreaPlan(Document document, ElementId areaSchemeId, ElementId levelId)
    {
        var v = Plan(document, document.Elements.Values.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.AreaPlan)?.Id, document.GetElement(levelId) as Level ?? throw Err.Arg("No such level."), ViewType.AreaPlan);
        v.SchemeId = areaSchemeId;
        return v;
    }
}

public class ViewOrientation3D
{
    public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
    public XYZ EyePosition { get; }
    /// <summary>
    /// This is internal in this stub. In Revit, UpDirection is public on ViewOrientation3D.
    /// </summary>
    internal XYZ UpDirection { get; }
    public XYZ ForwardDirection { get; }
}

public class View3D : View
{
    ViewOrientation3D orientation = new(new XYZ(-100, -100, 100), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());
    public bool IsPerspective { get; private set; }
    public ViewOrientation3D GetOrientation() => orientation;
    public void SetOrientation(ViewOrientation3D o) { orientation = o; Face(o.EyePosition, o.ForwardDirection.CrossProduct(o.UpDirection).Normalize(), o.UpDirection); Touch(); }
    public void ToggleToPerspective() { IsPerspective = true; Touch(); }
    public void ToggleToIsometric() { IsPerspective = false; Touch(); }
    public bool CanToggleBetweenPerspectiveAndIsometric() => true;
    internal static View3D Make3D(Document d, ElementId typeId, bool perspective)
    {
        Of(d, typeId, ViewFamily.ThreeDimensional);
        var v = Make<View3D>(d, typeId, ViewType.ThreeD, perspective ? "3D View 1" : "{3D}");
        v.IsPerspective = perspective; v.SetOrientation(v.orientation);
        return v;
    }
    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => Make3D(document, viewFamilyTypeId, false);
    public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId) => Make3D(document, viewFamilyTypeId, true);
}

/// A section, elevation or callout: what its box holds.
public class ViewSection : View
{
    internal override bool InRange(Element e)
    {
        if (e.Extent() is not var (a, b)) return true;
        var box = CropBox; var (lo, hi) = Box.Of(Box.Corners(a, b).Select(box.Transform.Inverse.OfPoint));
        return Box.Overlap(lo, hi, box.Min, box.Max, 1e-6);
    }
    public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
    {
        Of(document, viewFamilyTypeId, ViewFamily.Section);
        var v = Make<ViewSection>(document, viewFamilyTypeId, ViewType.Section, "Section 1");
        v.CropBox = sectionBox; v.CropBoxActive = true;
        return v;
    }
    /// A view of the parent's kind cropped to the rectangle between the two points.
    public static View CreateCallout(Document document, ElementId parentViewId, ElementId viewFamilyTypeId, XYZ point1, XYZ point2)
    {
        var parent = document.GetElement(parentViewId) as View ?? throw Err.Arg("No such parent view.");
        var v = parent is ViewPlan p ? ViewPlan.Plan(document, viewFamilyTypeId, p.GenLevel, p.ViewType) : (View)Make<ViewSection>(document, viewFamilyTypeId, parent.ViewType, "Callout");
        v.Name = "Callout of " + parent.Name; v.Parent = parentViewId;
        var (lo, hi) = Box.Of(new[] { point1, point2 });
        var crop = parent.CropBox; crop.Min = new XYZ(lo.X, lo.Y, crop.Min.Z); crop.Max = new XYZ(hi.X, hi.Y, crop.Max.Z);
        v.CropBox = crop; v.CropBoxActive = true;
        return v;
    }
}

public class ViewDrafting : View
{
    public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId) { Of(document, viewFamilyTypeId, ViewFamily.Drafting); return Make<ViewDrafting>(document, viewFamilyTypeId, ViewType.DraftingView, "Drafting 1"); }
}

public static class ReferenceableViewUtils
{
    /// Points a marker view (a callout, section or elevation shown elsewhere) at another view.
    public static void ChangeReferencedView(Document doc, ElementId referenceId, ElementId desiredViewId)
    {
        if (doc.GetElement(referenceId) is not View v || doc.GetElement(desiredViewId) is not View) throw Err.Arg("Both ids must name views.");
        v.Referenced = desiredViewId; v.Touch();
    }
}

/// An elevation marker: up to four elevations round a point.
public class ElevationMarker : Element
{
    internal XYZ At; internal int MarkerScale;
    public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int scale)
    {
        View.Of(document, viewFamilyTypeId, ViewFamily.Elevation);
        return document.Add(new ElevationMarker { TypeId = viewFamilyTypeId, At = origin, MarkerScale = scale, Location = new LocationPoint(origin) }, BuiltInCategory.OST_Elev);
    }
    /// An elevation looking out from the marker: index 0 to 3 turn a quarter each, starting towards +X.
    public ViewSection CreateElevation(Document document, ElementId planViewId, int index)
    {
        var v = View.Make<ViewSection>(document, TypeId, ViewType.Elevation, "Elevation 1");
        var look = new XYZ(Math.Cos(index * Math.PI / 2), Math.Sin(index * Math.PI / 2), 0);
        v.Face(At, look.CrossProduct(XYZ.BasisZ), XYZ.BasisZ);
        v.Scale = MarkerScale; v.HostIdOf = Id;
        return v;
    }
}

public class ViewSheet : View
{
    internal override IEnumerable<ElementId> HangsOn() => Enumerable.Empty<ElementId>();
    public string SheetNumber { get => get_Parameter(BuiltInParameter.SHEET_NUMBER)?.AsString() ?? ""; set => get_Parameter(BuiltInParameter.SHEET_NUMBER).Set(value); }
    public override string Name { get => get_Parameter(BuiltInParameter.SHEET_NAME)?.AsString() ?? base.Name; set { SetBuiltin(BuiltInParameter.SHEET_NAME, value); base.Name = value; } }
    public ISet<ElementId> GetAllPlacedViews() => Document.Elements.Values.OfType<Viewport>().Where(p => p.SheetId == Id).Select(p => p.ViewId).ToHashSet();
    public ICollection<ElementId> GetAllViewports() => Document.Elements.Values.OfType<Viewport>().Where(p => p.SheetId == Id).Select(p => p.Id).ToList();
    /// The paper: its title block's size, else A1.
    internal override BoundingBoxUV Paper()
    {
        var s = Document.Elements.Values.OfType<FamilyInstance>().FirstOrDefault(f => f.OwnerViewId == Id && f.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks)?.Symbol?.Size ?? new XYZ(841 / 304.8, 594 / 304.8, 0);
        return new BoundingBoxUV(0, 0, s.X, s.Y);
    }
    /// A sheet numbered after the last, with its title block placed at its origin.
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        var s = Make<ViewSheet>(document, ElementId.InvalidElementId, ViewType.DrawingSheet, "Unnamed", BuiltInCategory.OST_Sheets);
        int n = 101; while (document.Elements.Values.OfType<ViewSheet>().Any(x => x.SheetNumber == $"A{n}")) n++;
        s.SheetNumber = $"A{n}"; s.Name = "Unnamed";
        if (document.GetElement(titleBlockTypeId) is FamilySymbol tb) document.Add(new FamilyInstance { TypeId = tb.Id, OwnerViewId = s.Id, Location = new LocationPoint(XYZ.Zero) }, BuiltInCategory.OST_TitleBlocks);
        return s;
    }
}

public enum ViewportRotation { None }

/// A view placed on a sheet: its box is the view's paper extent round its centre.
public class Viewport : Element
{
    XYZ center;
    ViewportRotation rotation;
    public ViewportRotation Rotation { get => rotation; set { rotation = value; Touch(); } }
    public ElementId SheetId => OwnerViewId;
    public ElementId ViewId { get; internal set; }
    public XYZ GetBoxCenter() => center;
    public void SetBoxCenter(XYZ at) { center = at; Touch(); }
    public Outline GetBoxOutline()
    {
        var o = (Document.GetElement(ViewId) as View).Outline; var h = new XYZ((o.Max.U - o.Min.U) / 2, (o.Max.V - o.Min.V) / 2, 0);
        return new Outline(center - h, center + h);
    }
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Append(ViewId);
    internal override void Moved(Transform t, XYZ by) { center = t.OfPoint(center); base.Moved(t, by); }
    /// Detail numbers are unique on a sheet.
    internal bool NumberTaken(string number) => Document.Elements.Values.OfType<Viewport>().Any(x => x != this && x.SheetId == SheetId && x.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() == number);
    /// A view goes on one sheet only (a legend on several); sheets and templates go on none.
    public static bool CanAddViewToSheet(Document document, ElementId sheetId, ElementId viewId)
        => document.GetElement(sheetId) is ViewSheet && document.GetElement(viewId) is View v && v is not ViewSheet && !v.IsTemplate && (v.ViewType == ViewType.Legend || !document.Elements.Values.OfType<Viewport>().Any(p => p.ViewId == viewId));
    public static Viewport Create(Document document, ElementId sheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, sheetId, viewId)) throw Err.Arg("The view cannot be placed on that sheet.");
        var p = document.Add(new Viewport { OwnerViewId = sheetId, ViewId = viewId, center = point }, BuiltInCategory.OST_Viewports);
        p.SetBuiltin(BuiltInParameter.VIEWPORT_DETAIL_NUMBER, document.Elements.Values.OfType<Viewport>().Count(x => x.SheetId == sheetId).ToString());
        return p;
    }
}

/// A schedule placed on a sheet.
public class ScheduleSheetInstance : Element
{
    XYZ point;
    public ElementId ScheduleId { get; internal set; }
    public XYZ Point { get => point; set { point = value; Touch(); } }
    /// <summary>
    /// This is always false in this stub. In Revit, it is true for a revision schedule placed
    /// inside a title block.
    /// </summary>
    public bool IsTitleblockRevisionSchedule => false;
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Append(ScheduleId);
    internal override void Moved(Transform t, XYZ by) { point = t.OfPoint(point); base.Moved(t, by); }
    public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        => document.GetElement(viewSheetId) is ViewSheet && document.GetElement(scheduleId) is ViewSchedule ? document.Add(new ScheduleSheetInstance { OwnerViewId = viewSheetId, ScheduleId = scheduleId, point = origin }, BuiltInCategory.OST_ScheduleGraphics) : throw Err.Arg("A schedule goes on a sheet.");
}

public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith, HasValue, HasNoValue }
public enum ScheduleSortOrder { Ascending }

public class ScheduleFieldId : IEquatable<ScheduleFieldId>
{
    internal ScheduleFieldId(int i) { IntegerValue = i; }
    internal int IntegerValue { get; }
    public bool Equals(ScheduleFieldId o) => o?.IntegerValue == IntegerValue;
    public override bool Equals(object o) => Equals(o as ScheduleFieldId);
    public override int GetHashCode() => IntegerValue;
}

public class SchedulableField { internal SchedulableField(string name, ForgeTypeId spec) { Name = name; Spec = spec; } internal readonly string Name; internal readonly ForgeTypeId Spec; public string GetName(Document doc) => Name; }
public class ScheduleField
{
    internal ScheduleField(SchedulableField f, ScheduleFieldId id) { From = f; FieldId = id; }
    readonly SchedulableField From;
    public ScheduleFieldId FieldId { get; }
    public string GetName() => From.Name;
    public ForgeTypeId GetSpecTypeId() => From.Spec;
}

public class ScheduleFilter
{
    readonly object value;
    ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, object v) { FieldId = fieldId; FilterType = filterType; value = v; }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType, (object)value) { }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType, (object)value) { }
    public ScheduleFieldId FieldId { get; }
    public ScheduleFilterType FilterType { get; }
    public bool IsStringValue => value is string;
    public bool IsDoubleValue => value is double;
    public bool IsIntegerValue => value is int;
    public string GetStringValue() => value as string;
    public double GetDoubleValue() => value is double d ? d : 0;
    public int GetIntegerValue() => value is int i ? i : 0;
}

public class ScheduleSortGroupField { public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; } public ScheduleFieldId FieldId { get; } public ScheduleSortOrder SortOrder { get; set; } }

/// A schedule's fields, filters and sorting.
public class ScheduleDefinition
{
    readonly ViewSchedule schedule;
    List<ScheduleField> fields = new(); List<ScheduleFilter> filters = new(); List<ScheduleSortGroupField> sorts = new();
    int next;
    internal ScheduleDefinition(ViewSchedule s) { schedule = s; }
    internal ScheduleDefinition For(ViewSchedule s) => new(s) { CategoryId = CategoryId, next = next, fields = fields.ToList(), filters = filters.ToList(), sorts = sorts.ToList() };
    public ElementId CategoryId { get; internal set; }
    public int GetFieldCount() => fields.Count;
    public ScheduleField GetField(int index) => fields[index];
    public ScheduleField GetField(ScheduleFieldId id) => fields.FirstOrDefault(f => f.FieldId.Equals(id)) ?? throw Err.Arg("No such field.");
    public void RemoveField(int index) { var id = fields[index].FieldId; fields.RemoveAt(index); filters.RemoveAll(f => f.FieldId.Equals(id)); sorts.RemoveAll(s => s.FieldId.Equals(id)); schedule.Touch(); }
    public ScheduleField AddField(SchedulableField f) { var field = new ScheduleField(f ?? throw Err.Arg("No field."), new ScheduleFieldId(next++)); fields.Add(field); schedule.Touch(); return field; }
    /// What a schedule of this category can show: the parameters its elements carry, and those every instance has.
    public IList<SchedulableField> GetSchedulableFields()
        => schedule.Document.Elements.Values.Where(e => e.Category?.Id == CategoryId && e is not ElementType).SelectMany(e => e.Parameters).Select(p => (p.Definition.Name, p.Definition.Spec))
            .Concat(Builtins.Table.Where(t => t.Value.On == typeof(Element)).Select(t => (Builtins.Label(t.Key), Builtins.Spec(t.Value.Kind))))
            .GroupBy(x => x.Item1).Select(g => new SchedulableField(g.Key, g.First().Item2)).ToList();
    void Has(ScheduleFieldId id) { if (!fields.Any(x => x.FieldId.Equals(id))) throw Err.Arg("The field is not in the schedule."); }
    public void AddFilter(ScheduleFilter f) { Has(f.FieldId); filters.Add(f); schedule.Touch(); }
    public IList<ScheduleFilter> GetFilters() => filters.ToList();
    public void ClearFilters() { filters.Clear(); schedule.Touch(); }
    public void AddSortGroupField(ScheduleSortGroupField s) { Has(s.FieldId); sorts.Add(s); schedule.Touch(); }
    public IList<ScheduleSortGroupField> GetSortGroupFields() => sorts.ToList();
    public void ClearSortGroupFields() { sorts.Clear(); schedule.Touch(); }
}

public class ViewSchedule : View
{
    internal ScheduleDefinition Def;
    public ScheduleDefinition Definition => Def ??= new ScheduleDefinition(this);
    internal override void Cloned() => Def = Def?.For(this);
    /// <summary>
    /// This is always false in this stub. In Revit, it is true for a schedule of that kind.
    /// </summary>
    public bool IsTitleblockRevisionSchedule => false;
    /// <summary>
    /// This is always false in this stub, even for a keynote legend. In Revit, it is true for an
    /// internal keynote schedule.
    /// </summary>
    public bool IsInternalKeynoteSchedule => false;
    public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
    {
        var cat = Category.GetCategory(document, categoryId) ?? throw Err.Arg("No such category.");
        var s = Make<ViewSchedule>(document, ElementId.InvalidElementId, ViewType.Schedule, cat.Name + " Schedule", BuiltInCategory.OST_Schedules);
        s.Definition.CategoryId = categoryId;
        return s;
    }
}

public enum TagMode { TM_ADDBY_CATEGORY }
public enum TagOrientation { Horizontal }

/// A label in a view on the elements it references; it goes when they go.
public class IndependentTag : Element
{
    internal List<Reference> Refs = new();
    XYZ head = XYZ.Zero;
    public XYZ TagHeadPosition { get => head; set { head = value; Touch(); } }
    public bool HasLeader { get; set; }
    public TagOrientation TagOrientation { get; set; }
    public ICollection<LinkElementId> GetTaggedElementIds() => Refs.Select(r => new LinkElementId(r.ElementId)).ToList();
    public ICollection<ElementId> GetTaggedLocalElementIds() => Refs.Select(r => r.ElementId).ToList();
    public IList<Reference> GetTaggedReferences() => Refs.ToList();
    public void AddReferences(IList<Reference> refs) { Refs.AddRange(refs); Touch(); }
    public void RemoveReferences(IList<Reference> refs) { Refs.RemoveAll(r => refs.Any(x => x.ElementId == r.ElementId)); Touch(); }
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Concat(Refs.Select(r => r.ElementId));
    internal override (XYZ, XYZ)? Extent() => (head - new XYZ(1, 0.3, 0), head + new XYZ(1, 0.3, 0));
    internal override void Moved(Transform t, XYZ by) { head = t.OfPoint(head); base.Moved(t, by); }
    /// A tag by category: the tag type loaded for the tagged element's category.
    public static IndependentTag Create(Document document, ElementId ownerViewId, Reference reference, bool addLeader, TagMode mode, TagOrientation orientation, XYZ point)
    {
        var e = document.GetElement(reference) ?? throw Err.Arg("The reference names no element.");
        var type = document.Elements.Values.OfType<FamilySymbol>().FirstOrDefault(s => s.Tags == e.Category?.BuiltInCategory) ?? throw Err.Arg($"No tag for {e.Category?.Name} is loaded.");
        return Create(document, type.Id, ownerViewId, reference, addLeader, orientation, point);
    }
    public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerViewId, Reference reference, bool addLeader, TagOrientation orientation, XYZ point)
    {
        var type = document.GetElement(symbolId) as FamilySymbol ?? throw Err.Arg("No such tag type.");
        if (document.GetElement(ownerViewId) is not View) throw Err.Arg("No such view.");
        return document.Add(new IndependentTag { TypeId = symbolId, OwnerViewId = ownerViewId, head = point, HasLeader = addLeader, TagOrientation = orientation, Refs = { reference } }, type.Category?.BuiltInCategory ?? BuiltInCategory.OST_GenericAnnotation);
    }
}

/// A room, area or space tag.
public class SpatialElementTag : Element
{
    XYZ head = XYZ.Zero;
    internal ElementId Tagged = ElementId.InvalidElementId;
    public XYZ TagHeadPosition { get => head; set { head = value; Touch(); } }
    public bool HasLeader { get; set; }
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Append(Tagged);
    internal override (XYZ, XYZ)? Extent() => (head - new XYZ(1, 0.3, 0), head + new XYZ(1, 0.3, 0));
    internal override void Moved(Transform t, XYZ by) { head = t.OfPoint(head); base.Moved(t, by); }
    internal static T Make<T>(Document d, Element on, View view, UV at, BuiltInCategory bic) where T : SpatialElementTag, new()
    {
        var type = d.Elements.Values.OfType<FamilySymbol>().FirstOrDefault(s => s.Tags == on.Category?.BuiltInCategory);
        return d.Add(new T { TypeId = type?.Id, OwnerViewId = view.Id, Tagged = on.Id, head = new XYZ(at.U, at.V, (on.Location as LocationPoint)?.Point.Z ?? 0) }, type?.Category?.BuiltInCategory ?? bic);
    }
}
public class AreaTag : SpatialElementTag { public Area Area => Document.GetElement(Tagged) as Area; }

public enum DimensionShape { Linear, Angular, Radial, SpotElevation, Diameter }
public class DimensionType : ElementType { }
public class SpotDimensionType : DimensionType { }

/// The words a dimension or one of its segments shows round its value.
public class DimensionSegment
{
    internal DimensionSegment(XYZ origin) { Origin = origin; }
    public XYZ Origin { get; }
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Above { get; set; } = "";
    public string Below { get; set; } = "";
    public string ValueOverride { get; set; } = "";
}
public class DimensionSegmentArray : List<DimensionSegment> { public int Size => Count; }

/// A dimension string along a line over references; a segment between each pair when there are more than two.
public class Dimension : Element
{
    internal Curve Along;
    internal DimensionShape Shape;
    internal List<Reference> Refs = new();
    internal DimensionSegmentArray Segs = new();
    internal XYZ At;
    public Curve Curve => Along;
    public ReferenceArray References { get { var a = new ReferenceArray(); a.AddRange(Refs); return a; } }
    public DimensionShape DimensionShape => Shape;
    public int NumberOfSegments => Segs.Count;
    public DimensionSegmentArray Segments => Segs;
    public XYZ Origin => At;
    public XYZ TextPosition { get; set; }
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Above { get; set; } = "";
    public string Below { get; set; } = "";
    public string ValueOverride { get; set; } = "";
    public bool IsLocked { get; set; }
    public FamilyParameter FamilyLabel { get; set; }
    public bool AreSegmentsEqual { get; set; }
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Concat(Refs.Select(r => r.ElementId));
    internal override (XYZ, XYZ)? Extent() => At is null ? null : (At - new XYZ(0.5, 0.5, 0), At + new XYZ(0.5, 0.5, 0));
    internal override void Moved(Transform t, XYZ by) { At = At is null ? null : t.OfPoint(At); Along = Along?.CreateTransformed(t); base.Moved(t, by); }
    /// Where a reference sits: its face's or edge's point, else its element's.
    static XYZ Where(Reference r) => r.Geometry switch { PlanarFace f => f.Origin, Edge e => e.AsCurve().Evaluate(0.5, true), _ => r.Element.Extent() is var (a, b) ? (a + b) / 2 : XYZ.Zero };
    internal static T Make<T>(Document d, View view, Curve line, IEnumerable<Reference> refs, ElementId typeId, DimensionShape shape, BuiltInCategory bic = BuiltInCategory.OST_Dimensions) where T : Dimension, new()
    {
        var dim = d.Add(new T { TypeId = typeId, OwnerViewId = view?.Id, Along = line, Shape = shape, Refs = refs.ToList() }, bic);
        if (line is Line l && dim.Refs.Count >= 2)
        {
            var at = dim.Refs.Select(r => l.Project(Where(r)).Parameter).OrderBy(t => t).ToList();
            if (at.Count > 2) dim.Segs.AddRange(at.Zip(at.Skip(1), (a, b) => new DimensionSegment(l.Evaluate((a + b) / 2, false))));
            dim.At = l.Evaluate((at[0] + at[^1]) / 2, false);
        }
        else dim.At = line?.Evaluate(0.5, true) ?? Where(dim.Refs[0]);
        dim.TextPosition = dim.At;
        return dim;
    }
}
public class AngularDimension : Dimension
{
    public static AngularDimension Create(Document document, View view, Arc arc, IList<Reference> references, DimensionType type) => Make<AngularDimension>(document, view, arc, references, type?.Id, DimensionShape.Angular);
}
public class RadialDimension : Dimension
{
    public static RadialDimension Create(Document document, View view, Reference arcReference, bool diameter)
        => Make<RadialDimension>(document, view, null, new[] { arcReference }, document.GetDefaultElementTypeId(diameter ? ElementTypeGroup.DiameterDimensionType : ElementTypeGroup.RadialDimensionType), diameter ? DimensionShape.Diameter : DimensionShape.Radial);
}
/// A spot elevation: a height read at a point on a reference.
public class SpotDimension : Dimension { public bool HasLeader { get; internal set; } }

public class TextNoteType : ElementType { }
public class ModelTextType : ElementType { }

public class TextNote : Element
{
    XYZ coord; string text;
    public XYZ Coord { get => coord; set { coord = value; Touch(); } }
    public string Text { get => text; set { text = value; Touch(); } }
    internal override (XYZ, XYZ)? Extent() => (coord - new XYZ(0, 0.3, 0), coord + new XYZ(Math.Max(1, (text?.Length ?? 0) * 0.1), 0, 0));
    internal override void Moved(Transform t, XYZ by) { coord = t.OfPoint(coord); base.Moved(t, by); }
    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        => document.GetElement(viewId) is View ? document.Add(new TextNote { TypeId = typeId, OwnerViewId = viewId, coord = position, text = text }, BuiltInCategory.OST_TextNotes) : throw Err.Arg("No such view.");
}

public class FilledRegionType : ElementType { }
public class FilledRegion : Element
{
    internal List<CurveLoop> Loops = new();
    public IList<CurveLoop> GetBoundaries() => Loops.ToList();
    internal override (XYZ, XYZ)? Extent() => Box.Of(Loops.SelectMany(l => l.SelectMany(c => c.Tessellate())));
    internal override void Moved(Transform t, XYZ by) { Loops = Loops.Select(l => CurveLoop.Create(l.Select(c => c.CreateTransformed(t)).ToList())).ToList(); base.Moved(t, by); }
    public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        => boundaries.Count > 0 && !boundaries.Any(l => l.IsOpen()) ? document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, Loops = boundaries.ToList() }, BuiltInCategory.OST_DetailComponents) : throw Err.Arg("A region needs closed loops.");
}

public class Revision : Element
{
    public string Description { get; set; } = "";
    public string RevisionDate { get; set; } = "";
    public static Revision Create(Document document) => document.Add(new Revision(), BuiltInCategory.OST_Revisions);
}
public class RevisionCloud : Element
{
    internal List<Curve> Sketch = new();
    public ElementId RevisionId { get; set; }
    public IList<Curve> GetSketchCurves() => Sketch.ToList();
    internal override (XYZ, XYZ)? Extent() => Box.Of(Sketch.SelectMany(c => c.Tessellate()));
    internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Append(RevisionId);
    public static RevisionCloud Create(Document document, View view, ElementId revisionId, IList<Curve> curves) => document.Add(new RevisionCloud { OwnerViewId = view.Id, RevisionId = revisionId, Sketch = curves.ToList() }, BuiltInCategory.OST_RevisionClouds);
}

public enum ExportRange { SetOfViews }
public enum ImageFileType { PNG }
public enum ZoomFitType { FitToPage }
public enum FitDirectionType { Horizontal }
public enum ExportPaperFormat { Default }

public class ImageExportOptions
{
    internal IList<ElementId> Views = new List<ElementId>();
    public ExportRange ExportRange { get; set; }
    public string FilePath { get; set; } = "";
    public ImageFileType HLRandWFViewsFileType { get; set; }
    public ImageFileType ShadowViewsFileType { get; set; }
    public int PixelSize { get; set; } = 512;
    public ZoomFitType ZoomType { get; set; }
    public FitDirectionType FitDirection { get; set; }
    public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => Views = viewsAndSheets.ToList();
}

public class PDFExportOptions
{
    public bool Combine { get; set; }
    public string FileName { get; set; }
    public ExportPaperFormat PaperFormat { get; set; }
    public bool HideCropBoundaries { get; set; }
    public bool HideScopeBoxes { get; set; }
    public bool StopOnError { get; set; }
}

/// Small valid files for what a host would render.
static class Picture
{
    internal static string Safe(string name) => string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
    /// The asked pixel size goes across; the height follows the view's proportions.
    internal static (int, int) Size(View v, int pixels, FitDirectionType fit) { var o = v.Outline; return (pixels, Math.Max(1, (int)Math.Round(pixels * (o.Max.V - o.Min.V) / Math.Max(1e-9, o.Max.U - o.Min.U)))); }
    /// A white PNG of the given size.
    internal static void Png(string file, int width, int height)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // Every pixel is white, whatever the view holds. Revit's image export renders the view
        // itself.
        var raw = new MemoryStream(); var row = new byte[1 + width * 3]; Array.Fill(row, (byte)255); row[0] = 0;
        using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Fastest, true)) for (int y = 0; y < height; y++) z.Write(row);
        var head = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, width); System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(4), height);
        head[8] = 8; head[9] = 2;
        using var f = File.Create(file);
        f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        foreach (var (type, data) in new[] { ("IHDR", head), ("IDAT", raw.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            var chunk = new byte[8 + data.Length];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length); System.Text.Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4); data.CopyTo(chunk, 8);
            uint c = 0xFFFFFFFF;
            foreach (var b in chunk.Skip(4)) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            f.Write(chunk); var crc = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, ~c); f.Write(crc);
        }
    }
    /// A PDF with a page per view, the size of its paper, titled with its number and name.
    internal static void Pdf(string file, List<View> views)
    {
        // Each page carries only a title line. Revit's PDF export prints the view or sheet itself.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        foreach (var v in views)
        {
            var o = v.Outline;
            var title = new string((v is ViewSheet s ? s.SheetNumber + " - " + s.Name : v.Name).Where(c => c is >= ' ' and < '\x7f' and not ('(' or ')' or '\\')).ToArray());
            var text = $"BT /F1 18 Tf 36 36 Td ({title}) Tj ET";
            objs.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Math.Max(72, (o.Max.U - o.Min.U) * 864):0} {Math.Max(72, (o.Max.V - o.Min.V) * 864):0}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R >>");
        }
        objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", views.Select((_, i) => $"{5 + 2 * i} 0 R"))}] /Count {views.Count} >>";
        var sb = new System.Text.StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
        for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(x => $"{x:D10} 00000 n \n")));
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllText(file, sb.ToString(), System.Text.Encoding.ASCII);
    }
}
