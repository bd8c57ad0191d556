using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Ixtavex.Revit;

/// <summary>Brings changed elements into the active view.</summary>
public static class Camera
{
    public static void Follow(UIApplication ui, IEnumerable<ElementId> ids)
    {
        if (ui.ActiveUIDocument is not { } here || here.Document.ActiveView is not { } view) return;
        var doc = here.Document;
        var boxes = ids.Select(doc.GetElement).OfType<Element>()
            .Select(e => e.get_BoundingBox(null)).OfType<BoundingBoxXYZ>()
            .Select(b => ModelCheck.Box(b, b.Transform)).ToList();
        // Deleted ids and elements without a box are dropped; if none remain, the view is left as it is.
        if (boxes.Count == 0) return;
        var all = boxes[0];
        foreach (var b in boxes) { all.AddPoint(b.MinimumPoint); all.AddPoint(b.MaximumPoint); }
        if (here.GetOpenUIViews().FirstOrDefault(w => w.ViewId == view.Id) is not { } window) return;
        var corners = window.GetZoomCorners();
        var now = corners[1] - corners[0];
        var size = all.MaximumPoint - all.MinimumPoint;
        // The 1.3 factor leaves a 30% margin. The floor of a twentieth of the current size caps the
        // zoom-in at 20x, so a point-sized element does not fill the screen.
        var half = new XYZ(Math.Max(size.X * 1.3, Math.Abs(now.X) / 20), Math.Max(size.Y * 1.3, Math.Abs(now.Y) / 20),
            Math.Max(size.Z * 1.3, Math.Abs(now.Z) / 20)) / 2;
        var middle = (all.MinimumPoint + all.MaximumPoint) / 2;
        window.ZoomAndCenterRectangle(middle - half, middle + half);
    }
}
