/*
 * Zooms the current view onto a set of entities: Follow unions the bounds of those not erased and
 * hands the box to Frame, which maps it into view coordinates and sets the view's size and centre.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
namespace Ixtavex.Civil3d;
public static class Camera
{
    public static void Follow (Document doc, Transaction tr, IEnumerable<ObjectId> ids)
    {
 var exts = ids
 .Where(id => !id.IsErased)
 .Select(id => ((Entity)tr.GetObject(id, OpenMode.ForRead)).Bounds)
 .OfType<Extents3d>()
 .ToList();
 if (exts.Count == 0) return;
 Extents3d all = exts[0];
 foreach (Extents3d e in exts) all.AddExtents(e);
 Frame(doc, all);
    }
    public static void Frame (Document doc , Extents3d ext )
    {
 using ViewTableRecord view = doc.Editor.GetCurrentView();
 Matrix3d wcsToDcs = (Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
 * Matrix3d.Displacement(view.Target - Point3d.Origin)
 * Matrix3d.PlaneToWorld(view.ViewDirection)).Inverse();
 ext.TransformBy(wcsToDcs);
 // Pads by 30% but keeps at least a twentieth of the current size: a 10-wide box in a 400-wide
 // view gives 20, not 13.
 view.Width = Math.Max((ext.MaxPoint.X - ext.MinPoint.X) * 1.3, view.Width / 20);
 view.Height = Math.Max((ext.MaxPoint.Y - ext.MinPoint.Y) * 1.3, view.Height / 20);
 view.CenterPoint = new Point2d(
 (ext.MinPoint.X + ext.MaxPoint.X) / 2,
 (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
 doc.Editor.SetCurrentView(view);
    }
}
