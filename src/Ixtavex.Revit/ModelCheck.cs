using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Ixtavex.Revit;

/// <summary>The model's bodies, their solids and connections, for the clash check and the build checks.</summary>
public static class ModelCheck
{
    /// <summary>One element as placed in the host: compared by reference, since the check keys on it.</summary>
    public sealed class Body
    {
        public required Element E;
        /// <summary>From the element's model to the host.</summary>
        public required Transform T;
        public Transform By => T;
        /// <summary>In host coordinates.</summary>
        public required Outline Box;
        /// <summary>The model's name.</summary>
        public required string File;
    }

    /// <summary>The model against its loaded links and the other open models asked for.</summary>
    public static object Run(Document doc, List<Document> against, JsonObject p)
    {
        List<(Document Doc, Transform T)> partners =
        [
            .. new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Where(l => l.GetLinkDocument() is not null).Select(l => (l.GetLinkDocument(), l.GetTotalTransform())),
            // Another open model is placed by shared coordinates: its internal frame to shared, then to the host's.
            .. against.Where(d => !d.Equals(doc)).Select(d => (d, doc.ActiveProjectLocation.GetTotalTransform()
                .Multiply(d.ActiveProjectLocation.GetTotalTransform().Inverse))),
        ];
        var connected = Connected(new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => Connectors(e).Any()));
        return Clash.Run(doc, partners, connected, p);
    }

    /// <summary>One body per model instance of a category that has solids.</summary>
    public static IEnumerable<Body> Bodies(Document doc, Transform t) =>
        from e in new FilteredElementCollector(doc).WhereElementIsNotElementType()
        // Rooms, areas and spaces are volumes of air, not things that can collide.
        where e.Category is { CategoryType: CategoryType.Model } && !e.ViewSpecific && e is not (RevitLinkInstance or SpatialElement)
        let box = e.get_BoundingBox(null)
        where box is not null && Solids(e.get_Geometry(new Options())).Any()
        select new Body { E = e, T = t, Box = Box(box, t.Multiply(box.Transform)), File = doc.Title };

    /// <summary>Every solid with volume, through nested instances; nothing for no geometry.</summary>
    public static IEnumerable<Solid> Solids(GeometryElement? g)
    {
        foreach (var o in g ?? Enumerable.Empty<GeometryObject>())
            if (o is Solid { Volume: > 0 } s) yield return s;
            else if (o is GeometryInstance i)
                foreach (var n in Solids(i.GetInstanceGeometry())) yield return n;
    }

    /// <summary>Whether any solid of one set meets one of the other, and the box round the meetings, in host coordinates.</summary>
    public static (bool hit, Outline? box) Overlap(List<Solid> a, List<Solid> b, Transform toHost)
    {
        Outline? box = null;
        foreach (var x in a)
            foreach (var y in b)
            {
                Solid both;
                // Revit gives up on some pairs of solids; such a pair says nothing either way.
                try { both = BooleanOperationsUtils.ExecuteBooleanOperation(x, y, BooleanOperationsType.Intersect); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { continue; }
                if (both is null || both.Volume <= 0) continue;
                var o = both.GetBoundingBox();
                var at = Box(o, toHost.Multiply(o.Transform));
                if (box is null) box = at;
                else { box.AddPoint(at.MinimumPoint); box.AddPoint(at.MaximumPoint); }
            }
        return (box is not null, box);
    }

    /// <summary>Each element's connector partners.</summary>
    public static Dictionary<ElementId, HashSet<ElementId>> Connected(IEnumerable<Element> elements)
    {
        var map = new Dictionary<ElementId, HashSet<ElementId>>();
        foreach (var e in elements)
            map[e.Id] = Connectors(e).SelectMany(c => c.AllRefs.Cast<Connector>())
                .Select(r => r.Owner.Id).Where(id => id != e.Id).ToHashSet();
        return map;
    }

    /// <summary>An element's connectors; none without a connector manager.</summary>
    public static IEnumerable<Connector> Connectors(Element e) =>
        (e switch
        {
            MEPCurve c => c.ConnectorManager,
            FamilyInstance i => i.MEPModel?.ConnectorManager,
            FabricationPart fp => fp.ConnectorManager,
            _ => null,
        })?.Connectors.Cast<Connector>() ?? [];

    /// <summary>
    /// Joined through connectors: in one document by the map, directly or through one fitting between;
    /// across documents, a connector of e within a millimetre of one of the other's.
    /// </summary>
    public static bool Related(Document doc, Dictionary<ElementId, HashSet<ElementId>> map, Element e, Body other)
    {
        if (other.E.Document.Equals(doc))
            return map.TryGetValue(e.Id, out var near) && (near.Contains(other.E.Id)
                || near.Any(n => doc.GetElement(n) is FamilyInstance && map.TryGetValue(n, out var far) && far.Contains(other.E.Id)));
        var theirs = Connectors(other.E).Select(c => other.T.OfPoint(c.Origin)).ToList();
        return Connectors(e).Any(c => theirs.Any(q => q.DistanceTo(c.Origin) < 1 / 304.8));
    }

    /// <summary>The axis-aligned box round the eight corners of a box, moved by t.</summary>
    public static Outline Box(BoundingBoxXYZ b, Transform t)
    {
        var corners = (from x in new[] { b.Min.X, b.Max.X } from y in new[] { b.Min.Y, b.Max.Y } from z in new[] { b.Min.Z, b.Max.Z }
                       select t.OfPoint(new XYZ(x, y, z))).ToList();
        return new Outline(new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
            new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)));
    }

    /// <summary>An element id as a number; the unused flag keeps it apart from Query.Id where both are imported.</summary>
    public static long Id(ElementId id, bool _ = false) => Query.Id(id);

    /// <summary>A point in mm.</summary>
    public static double[] Point(XYZ p) => Query.Point(p);

    /// <summary>A bar piece shorter than a millimetre: what a coupler or end treatment holds, not concrete.</summary>
    public static bool IsInHardware(Curve c) => c.Length < 1 / 304.8;
}
