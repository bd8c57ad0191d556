/*
 * Places Revit spot elevations on an element's end or location points, with the text set
 * diagonally up and right of each point. Points feeds Place: each point moves onto the nearest
 * upward-facing planar face found through Solids, and OnFace does the projection. Spotted collects
 * the ids of elements that spot dimensions in a view already reference. At and MoveTo read and set
 * a spot's text position.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtavex.Revit;

static class Spots {
    /// <summary>
    /// Leg length in paper millimetres; Place scales it to model feet.
    /// </summary>
    const double LegMm = 4;

    /// <summary>The element's end or location points, each lifted onto the nearest upward-facing face.</summary>
    static List<(Reference, XYZ)> Points(Element e, View view) {
        var curve = (e.Location as LocationCurve)?.Curve;
        var ends = curve is not null ? new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) }
            : (e.Location as LocationPoint)?.Point is { } p ? [p]
            : new[] { e.get_BoundingBox(null) is { } b ? (b.Min + b.Max) / 2 : XYZ.Zero }; //no location
        // MEP curves keep a reference to the element itself and are not lifted onto a face.
        if (e is MEPCurve) return ends.Select(a => (new Reference(e), a)).ToList();
        var topFaces = Solids(e.get_Geometry(new Options() { ComputeReferences = true, View = view }), Transform.Identity)
            .SelectMany(x => x.Item1.Faces.OfType<PlanarFace>().Select(f => (x, f)))
            .Where(a => a.f.Reference != null && a.x.Item2.OfVector(a.f.FaceNormal).Z > 0).Select(a => (a.f, a.x.Item2)).ToList();
        // The point is mapped into the face's geometry space, projected, then mapped back; the
        // closest result wins, or the element reference at the raw point if there are no faces.
        return ends.Select(a => topFaces.Select(x => (x.Item1.Reference, x.Item2.OfPoint(OnFace(x.Item1, x.Item2.Inverse.OfPoint(a))))) //lift onto the face
          .OrderBy(x => x.Item2.DistanceTo(a)).DefaultIfEmpty((new Reference(e), a)).First()).ToList();
    }

    static IEnumerable<(Solid, Transform)> Solids(GeometryElement? g, Transform t)
        => g is null ? Array.Empty<(Solid, Transform)>() : g.OfType<Solid>().Where(s => s.Volume > 0).Select(s => (s, t))
            .ToList() is { Count: > 0 } solids ? solids
            : g.OfType<GeometryInstance>().SelectMany(i => Solids(i.GetSymbolGeometry(), t.Multiply(i.Transform))); //instances keep theirs in the symbol
    internal static XYZ OnFace(PlanarFace f, XYZ q) { //the face's point nearest `q`, or the nearest triangle's centroid if it won't project
        if (f.Project(q) is { } r) return r.XYZPoint;
        var mesh = f.Triangulate();
        return Enumerable.Range(0, mesh.NumTriangles).Select(mesh.get_Triangle).Select(t => (t.get_Vertex(0) + t.get_Vertex(1) + t.get_Vertex(2)) / 3).OrderBy(m => m.DistanceTo(q)).First();
    }

    /// <summary>Spot Dimensions on the element's points.</summary>
    internal static List<SpotDimension> Place(Document doc, View view, Element e, ElementType? type, bool leader) { //one per point, text up and right of it
        // At 1:100, 4 / 304.8 × 100 ≈ 1.31 ft.
        double s = LegMm / 304.8 * view.Scale;
        var up = (view.RightDirection + view.UpDirection) * s; var right = up + view.RightDirection * s; Exception? skipped = null;
        var made = new List<SpotDimension>();
        foreach (var (reference, at) in Points(e, view)) {
            SpotDimension? d = null;
            try {
                d = doc.Create.NewSpotElevation(view, reference, at, at + up, at + right, at, leader);
                if (type is not null) d.ChangeTypeId(type.Id);
                made.Add(d);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException x) { if (d is not null) doc.Delete(d.Id); skipped = x; } //a reading it won't give
        }
        // Failures are swallowed unless nothing was placed at all.
        if (made.Count == 0 && skipped is not null) throw skipped;
        if (e is not FamilyInstance) return made;
        doc.Regenerate();
        // If any spot has no bounding box in the view after regeneration, every spot made here is
        // deleted and an empty list is returned.
        if (made.All(s => s.get_BoundingBox(view) is not null)) return made;
        doc.Delete(made.Select(s => s.Id).ToList()); return new();
    }

    internal static HashSet<ElementId> Spotted(Document doc, View view) => new FilteredElementCollector(doc, view.Id).OfClass(typeof(SpotDimension)).Cast<SpotDimension>()
        .SelectMany(s => s.References.Cast<Reference>().Select(r => r.ElementId)).ToHashSet();
    internal static XYZ At(SpotDimension s) => s.TextPosition;
    internal static void MoveTo(SpotDimension s, XYZ to) => s.TextPosition = to;
}
