/*
 * Builds, updates and checks Revit annotations from JSON objects, resolving element ids, views,
 * types and plan points through the shared Ctx. The Make methods create angular and radial
 * dimensions, tags and spot elevations. FillTag and the second SpatialTag lambda bring an existing
 * element up to date, while StaysTag, Redrawn and the third lambda decide whether an existing
 * element can be kept. Shift and Redrawn consult c.Resketched, so elements already in that set are
 * neither moved nor rejected for lacking "rebuild": false. Drawings is a separate entry point that
 * binds a document session and collects Read's entries for every instance outside a sketch.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Ixtavex.Revit;

public static partial class Print
{
    /// <summary>The start points of a filled region's first boundary or of a revision cloud's sketch.</summary>
    private static IEnumerable<XYZ> Outline(Ctx c, Element e)
        => (e is FilledRegion f ? f.GetBoundaries()[0].Cast<Curve>() : ((RevisionCloud)e).GetSketchCurves()).Select(k => k.GetEndPoint(0));

    /// <summary>
    /// Only the first two references shape the arc, and their lines must not be parallel, because
    /// the vertex and sign formulas divide by Cross(across, otherAcross).
    /// </summary>
    private static Element MakeAngle(Ctx c, JsonObject o)
    {
        // Each id in "refs" is looked up through c.Find and turned into a dimension reference by
        // DimRef.
        var refs = o["refs"]!.AsArray().Select(d => DimRef(c.Find(d!.GetValue<string>()))).ToList();
        // A point on a straight grid or wall face and its direction in plan. For a face this gives a horizontal
        // direction inside it: a wall face with normal (1,0,0) crossed with Z gives (0,-1,0).
        (XYZ, XYZ) DimLine(Ctx c, Reference r)
        {
            Element el = c.Doc.GetElement(r);
            // A grid whose curve is not a Line falls through to the face test and is rejected
            // unless the reference is a planar face.
            return el is Grid g && g.Curve is Line a ? (a.Origin, a.Direction)
                : el.GetGeometryObjectFromReference(r) is PlanarFace f ? (f.Origin, f.FaceNormal.CrossProduct(XYZ.BasisZ))
                : throw new InvalidOperationException($"{o["id"]}: an angular dimension is between straight grids or walls");
        }
        var lines = refs.Select(r => DimLine(c, r)).ToList();
        double Cross(XYZ q, XYZ r) => q.X * r.Y - q.Y * r.X;
        var at = c.Xy(o["at"], 0.0);
        var (corner, across) = lines[0];
        var (otherCorner, otherAcross) = lines[1];
        // This is the 2D intersection of the two lines. For corner (0,0) across (1,0) and
        // otherCorner (5,3) otherAcross (0,1), the ratio is 5/1, which gives a vertex of (5,0).
        var vertex = new XYZ(corner.X, corner.Y, 0) + across * (Cross(otherCorner - corner, otherAcross) / Cross(across, otherAcross));
        var away = at - vertex;
        // The signs are the coefficients of away split along the two directions, so each end lies
        // on the ray facing "at", at the same radius. With vertex (5,0) and at (8,4), away is
        // (3,4) of length 5, which gives ends (10,0) and (5,5) on an arc through (8,4).
        var arc = Arc.Create(vertex + across * (away.GetLength() * Math.Sign(Cross(away, otherAcross) / Cross(across, otherAcross))),
                             vertex + otherAcross * (away.GetLength() * Math.Sign(Cross(across, away) / Cross(across, otherAcross))), at);
        // Without "type", the document's default angular dimension type is used.
        return AngularDimension.Create(c.Doc, In(c, o, "view"), arc, refs,
                                       (DimensionType)(o["type"] is null ? c.Doc.GetElement(c.Doc.GetDefaultElementTypeId(ElementTypeGroup.AngularDimensionType))! : c.Type(o)));
    }

    // The point is taken to be where the text goes.
    private static Element MakeRadial(Ctx c, JsonObject o)
    {
        // "diameter" defaults to false when absent.
        var d = RadialDimension.Create(c.Doc, In(c, o, "view"), DimRef(Find(c, o, "ref")), (bool?)o["diameter"] ?? false);
        d.TextPosition = c.Xy(o["at"], 0.0);
        return d;
    }

    // A tag's reference, with or without a leader. The text is where the file says.
    private static Element MakeTag(Ctx c, JsonObject o)
    {
        var on = new Reference(Find(c, o, "on"));
        bool leader = (bool?)o["leader"] ?? false;
        var at = c.Xy(o["at"], 0.0);
        // Without "type", Revit picks the tag by the element's category. Otherwise the given tag
        // type's id is used.
        return o["type"] is null
            ? IndependentTag.Create(c.Doc, In(c, o, "view").Id, on, leader, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, at)
            : IndependentTag.Create(c.Doc, c.Type(o).Id, In(c, o, "view").Id, on, leader, TagOrientation.Horizontal, at);
    }

    private static void FillTag(Ctx c, JsonObject o, Element e)
    {
        var t = (IndependentTag)e;
        Retype(c, o, t);
        t.HasLeader = (bool?)o["leader"] ?? false;
        // The head is placed at the file's plan point with Z set to 0.
        t.TagHeadPosition = c.Xy(o["at"], 0.0);
    }

    // Same view, and the tag keeps or takes the reference.
    private static bool StaysTag(Ctx c, JsonObject o, Element e)
    {
        var t = (IndependentTag)e;
        var on = Find(c, o, "on");
        if (!SameView(c, o, e)) return false;
        // A tag that already points at the element is kept without change.
        if (t.GetTaggedLocalElementIds().Contains(on.Id)) return true;
        try
        {
            // The new reference is added before the old ones are removed, so the tag always has at
            // least one reference. A Revit argument error means it cannot take the new one, so the
            // tag is replaced.
            var old = t.GetTaggedReferences().ToList();
            t.AddReferences(new List<Reference> { new(on) });
            t.RemoveReferences(old);
            return true;
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
    }

    // A room, area or space tag. Without a leader it must sit inside what it tags.
    private static Drawing SpatialTag => new(
        (c, o) =>
        {
            // The creating step checks placement with Within before making anything. Rooms are
            // tagged through a LinkElementId, areas need a plan view, and any other element type
            // throws.
            var on = Find(c, o, "on");
            var view = In(c, o, "view");
            var at = c.Xy(o["at"], 0);
            Within(o, on, at);
            var uv = new UV(at.X, at.Y);
            return on switch
            {
                Autodesk.Revit.DB.Architecture.Room _ => c.Doc.Create.NewRoomTag(new LinkElementId(on.Id), uv, view.Id),
                Area a => c.Doc.Create.NewAreaTag((ViewPlan)view, a, uv),
                Autodesk.Revit.DB.Mechanical.Space s => c.Doc.Create.NewSpaceTag(s, uv, view),
                _ => throw new KeyNotFoundException($"{o["on"]} is no room, area or space"),
            };
        },
        (c, o, e) =>
        {
            // The updating step checks placement against the file's point, then moves the head by
            // the difference while keeping its current Z. Moves shorter than the tolerance are
            // skipped.
            var t = (SpatialElementTag)e;
            Within(o, Find(c, o, "on"), c.Xy(o["at"], 0.0));
            Retype(c, o, t);
            t.HasLeader = (bool?)o["leader"] ?? false;
            var move = c.Xy(o["at"], t.TagHeadPosition.Z) - t.TagHeadPosition;
            if (move.GetLength() > 0.0016404199475065617) ElementTransformUtils.MoveElement(c.Doc, t.Id, move);
        },
        (c, o, e) => SameView(c, o, e) && Tagged((SpatialElementTag)e)?.Id == Find(c, o, "on").Id
    );

    // Without a leader the head must sit inside the first boundary loop: a ray-casting test over its corners.
    private static void Within(JsonObject o, Element on, XYZ at)
    {
        // A tag with a leader may sit anywhere.
        if ((bool?)o["leader"] ?? false) return;
        // Only the start point of each segment is used, so curved boundaries are tested as their
        // chords. A non-spatial element or an unenclosed one yields no points.
        List<XYZ> edge = (on as SpatialElement)?.GetBoundarySegments(new SpatialElementBoundaryOptions())
                               ?.FirstOrDefault()?.Select(b => b.GetCurve().GetEndPoint(0)).ToList()
                         ?? new List<XYZ>();
        var inside = false;
        // Each edge crossing the point's horizontal line to its right flips the parity. In the
        // square (0,0),(4,0),(4,4),(0,4) with at (1,2), only the edge at x=4 counts, so the point
        // is inside.
        for (int i = 0, j = edge.Count - 1; i < edge.Count; j = i++)
            if ((edge[i].Y > at.Y) != (edge[j].Y > at.Y) &&
                at.X < (edge[j].X - edge[i].X) * (at.Y - edge[i].Y) / (edge[j].Y - edge[i].Y) + edge[i].X)
                inside = !inside;
        // With no points the loop never runs, so the check fails and the message adds the
        // not-enclosed note.
        if (!inside) throw new InvalidOperationException($"a tag with no leader must sit inside its room, area or space: {o["at"]!.ToJsonString()} is outside {o["on"]}{(edge.Count == 0 ? " (it is not enclosed)" : "")}; move it inside, or give it leader: true");
    }

    /// <summary>
    /// Other tag kinds give null, so the keep test in SpatialTag fails for them.
    /// </summary>
    private static Element? Tagged(SpatialElementTag t) => t switch
    {
        Autodesk.Revit.DB.Architecture.RoomTag r => r.Room,
        AreaTag a => a.Area,
        Autodesk.Revit.DB.Mechanical.SpaceTag s => s.Space,
        _ => null,
    };

    /// <summary>
    /// When "rebuild" is absent it does not compare equal to false, so only a resketched element is
    /// kept.
    /// </summary>
    private static bool Redrawn(Ctx c, JsonObject o, Element e) => SameView(c, o, e) &&
        ((bool?)o["rebuild"] == false || c.Resketched.Contains(e.Id));

    // Moves the element so the low corner of its outline is where the file says.
    private static void Shift(Ctx c, JsonObject o, Element e)
    {
        XYZ Low(IEnumerable<XYZ> ps) => new(ps.Min(p => p.X), ps.Min(p => p.Y), 0.0);
        // Elements already resketched are left where they are.
        if (c.Resketched.Contains(e.Id)) return;
        var low = Low(o["outline"]!.AsArray().Select(n => c.Xy(n, 0.0)));
        // The corners compared are the minimum X and Y of the outline points, not a geometric
        // bounding box. If the file's low corner is (10,5) and the element's is (9,5), it moves by
        // (1,0,0).
        if (low.DistanceTo(Low(Outline(c, e))) > 0.0032808398950131233)
            ElementTransformUtils.MoveElement(c.Doc, e.Id, low - Low(Outline(c, e)));
        // Regeneration is needed before the outline is read again to confirm the move.
        c.Doc.Regenerate();
        if (low.DistanceTo(Low(Outline(c, e))) > 0.0032808398950131233)
            throw new InvalidOperationException("Revit did not move its outline where the file says; not printed");
    }

    // What comes with its owner: title blocks and the like, loose viewports, revision schedules,
    // and what the owner's sketches hold.
    internal static bool OwnPart(Element owner, Element e) => e.Category.BuiltInCategory switch
    {
        BuiltInCategory.OST_TitleBlocks or BuiltInCategory.OST_Cameras or BuiltInCategory.OST_IOSSketchGrid => true,
        unchecked((BuiltInCategory)(-2009609)) => true,
        _ when e is Viewport v && v.SheetId == ElementId.InvalidElementId => true,
        _ when e is ScheduleSheetInstance { IsTitleblockRevisionSchedule: true } => true,
        _ when e is ViewSchedule { IsTitleblockRevisionSchedule: true } => true,
        _ => owner.GetDependentElements(new ElementClassFilter(typeof(Sketch))).Select(owner.Document.GetElement).OfType<Sketch>().Any(s => s.GetAllElements().Contains(e.Id)),
    };

    private static void MoveSection(Ctx c, JsonObject o, View v)
    {
        var a = c.Xy(o["line"]![0], 0.0);
        var b = c.Xy(o["line"]![1], 0.0);
        // The section's viewer element is moved when one exists; otherwise the view itself is.
        var viewer = v.GetDependentElements(new ElementCategoryFilter(BuiltInCategory.OST_Viewers)).FirstOrDefault() ?? v.Id;
        var box = v.CropBox;
        // The crop box's middle in its own X, at local Y and Z zero, is taken to model space and
        // flattened onto Z=0.
        var centre = box.Transform.OfPoint(new XYZ((box.Min.X + box.Max.X) / 2, 0, 0));
        centre = new XYZ(centre.X, centre.Y, 0);
        // It turns about a vertical axis through that centre by the plan angle from the crop's X
        // axis to the line a→b.
        ElementTransformUtils.RotateElement(c.Doc, viewer, Line.CreateBound(centre, centre + XYZ.BasisZ), box.Transform.BasisX.AngleOnPlaneTo(b - a, XYZ.BasisZ));
        ElementTransformUtils.MoveElement(c.Doc, viewer, (a + b) / 2 - centre);
        c.Doc.Regenerate();
        // The crop box is read again after regeneration. Its width becomes the line's length about
        // its current middle, and Y and Z are kept.
        double middle = ((box = v.CropBox).Min.X + box.Max.X) / 2, half = a.DistanceTo(b) / 2;
        if (Math.Abs(box.Max.X - box.Min.X - 2 * half) <= 0.0032808398950131233) return;
        box.Min = new XYZ(middle - half, box.Min.Y, box.Min.Z);
        box.Max = new XYZ(middle + half, box.Max.Y, box.Max.Z);
        v.CropBox = box;
    }

    // Revit may place more than one spot; the first is kept.
    private static Element MakeSpot(Ctx c, JsonObject o)
    {
        // Spots.Place returns a list of the spots it made.
        var made = Spots.Place(c.Doc, In(c, o, "view"), Find(c, o, "on"), o["type"] is null ? null : c.Type(o), true);
        if (made.Count == 0) throw new KeyNotFoundException($"{o["on"]} has no face Revit puts a spot on in {o["view"]}");
        // The extra spots are deleted so only the first one stays.
        if (made.Count > 1) c.Doc.Delete((from s in made.Skip(1) select s.Id).ToList());
        return made[0];
    }

    // Every element outside a sketch that reads as a drawing, keyed by UniqueId, without empty values.
    public static object Drawings(UIApplication ui, JsonObject p)
    {
        DocumentSession.Bind(ui, p);
        var doc = DocumentSession.Require();
        // Elements held by any sketch are left out.
        var sketched = new FilteredElementCollector(doc).OfClass(typeof(Sketch)).Cast<Sketch>().SelectMany(s => s.GetAllElements()).ToHashSet();
        // Elements for which Read gives null are skipped. Values that are null or empty
        // collections are dropped, but strings are not collections, so empty strings remain.
        return new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .Where(e => !sketched.Contains(e.Id)).Select(e => (e.UniqueId, Entry: Read(e))).Where(x => x.Entry is not null)
            .ToDictionary(x => x.UniqueId, x => x.Entry!.Where(kv => kv.Value is not null and not System.Collections.ICollection { Count: 0 }).ToDictionary(kv => kv.Key, kv => kv.Value));
    }
}
