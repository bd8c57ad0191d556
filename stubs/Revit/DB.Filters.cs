// Stand-in for the Revit API (Autodesk.Revit.DB collectors and element filters): plain behaviour so the add-in's code runs here.
// A collector filters what the document holds; each filter tests one thing about an element, boxes by their overlap.
namespace Autodesk.Revit.DB;

public class FilteredElementCollector : IEnumerable<Element>
{
    IEnumerable<Element> items;
    public FilteredElementCollector(Document document) { items = document.Elements.Values; }
    /// The elements a view shows: its own annotation, and the model elements of the categories it does not hide.
    public FilteredElementCollector(Document document, ElementId viewId) { var v = document.GetElement(viewId) as View ?? throw Err.Arg("viewId is not a view."); items = document.Elements.Values.Where(v.Shows); }
    /// The document's elements among the given ids.
    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) { var ids = elementIds.ToHashSet(); items = document.Elements.Values.Where(e => ids.Contains(e.Id)); }
    /// The model elements of a linked model that a host view does not hide.
    public FilteredElementCollector(Document hostDocument, ElementId viewId, ElementId linkId)
    {
        var v = hostDocument.GetElement(viewId) as View ?? throw Err.Arg("viewId is not a view.");
        var d = (hostDocument.GetElement(linkId) as RevitLinkInstance)?.GetLinkDocument() ?? throw Err.Arg("linkId is not a loaded link.");
        items = d.Elements.Values.Where(e => !e.ViewSpecific && e is not ElementType && e.Category is { CategoryType: CategoryType.Model } c && !v.HiddenCategories.Contains(c.Id));
    }
    FilteredElementCollector Keep(Func<Element, bool> f) { items = items.Where(f); return this; }
    public FilteredElementCollector OfClass(Type type) => Keep(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Keep(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => Keep(e => e.Category?.Id == categoryId);
    public FilteredElementCollector WhereElementIsElementType() => Keep(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Keep(e => e is not ElementType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Keep(filter.PassesFilter);
    public FilteredElementCollector OwnedByView(ElementId viewId) => Keep(e => e.OwnerViewId == viewId);
    public ICollection<ElementId> ToElementIds() => items.Select(e => e.Id).ToList();
    public Element FirstElement() => items.FirstOrDefault();
    public ElementId FirstElementId() => items.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    public IEnumerator<Element> GetEnumerator() => items.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class ElementFilter
{
    readonly Func<Element, bool> test; readonly bool inverted;
    private protected ElementFilter(Func<Element, bool> test, bool inverted) { this.test = test; this.inverted = inverted; }
    public bool PassesFilter(Element element) => element is not null && test(element) != inverted;
}

public class ElementClassFilter : ElementFilter { public ElementClassFilter(Type type, bool inverted = false) : base(type.IsInstanceOfType, inverted) { } }
public class ElementMulticlassFilter : ElementFilter { public ElementMulticlassFilter(IList<Type> types, bool inverted = false) : base(e => types.Any(t => t.IsInstanceOfType(e)), inverted) { } }
public class ElementCategoryFilter : ElementFilter { public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) : base(e => e.Category?.BuiltInCategory == category, inverted) { } }
public class ElementMulticategoryFilter : ElementFilter
{
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted = false) : base(e => e.Category is { } c && categories.Contains(c.BuiltInCategory), inverted) { }
}
/// Types pass; inverted, everything else passes.
public class ElementIsElementTypeFilter : ElementFilter { public ElementIsElementTypeFilter(bool inverted = false) : base(e => e is ElementType, inverted) { } }
public class ElementWorksetFilter : ElementFilter { public ElementWorksetFilter(WorksetId worksetId, bool inverted = false) : base(e => e.WorksetId == worksetId, inverted) { } }
/// Elements whose box overlaps the outline, within tolerance.
public class BoundingBoxIntersectsFilter : ElementFilter
{
    public BoundingBoxIntersectsFilter(Outline outline, double tolerance = 0, bool inverted = false) : base(e => e.Extent() is var (a, b) && Box.Overlap(a, b, outline.MinimumPoint, outline.MaximumPoint, tolerance), inverted) { }
}
/// Elements whose box overlaps the solid's box, measured in the solid's own frame.
public class ElementIntersectsSolidFilter : ElementFilter
{
    public ElementIntersectsSolidFilter(Solid solid, bool inverted = false) : base(e => solid.Volume > 0 && e.Extent() is var (a, b) && Box.Of(Box.Corners(a, b).Select(solid.T.Inverse.OfPoint)) is var (lo, hi) && Box.Overlap(lo, hi, solid.Min, solid.Max, -1e-9), inverted) { }
}
public class LogicalAndFilter : ElementFilter { public LogicalAndFilter(ElementFilter a, ElementFilter b) : base(e => a.PassesFilter(e) && b.PassesFilter(e), false) { } }
public class LogicalOrFilter : ElementFilter
{
    public LogicalOrFilter(ElementFilter a, ElementFilter b) : this(new List<ElementFilter> { a, b }) { }
    public LogicalOrFilter(IList<ElementFilter> filters) : base(e => filters.Any(f => f.PassesFilter(e)), false) { }
}
