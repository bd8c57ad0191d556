/*
 * Exposes civil drawing data to scripts through the transaction held by the base context: name
 * lookups, read-only summaries of surfaces, alignments, networks, catchments, pipes and
 * structures, surface profiles along paths, and creation of pressure part lists and corridors.
 * Every object is opened through that one Transaction, so the returned objects stay usable only
 * while it is open. Lengths, elevations and areas are scaled by the multiplier from FeetPerUnit,
 * while plan X/Y positions stay in drawing units. Pressure part lists are driven entirely by
 * reflection, with members looked up by name at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Ixtavex.Civil3d;

/// <summary>
/// Global functions available to an arbitrary civil script.
/// </summary>
public partial class CivilScriptContext : ScriptContext
{
    public CivilScriptContext(
        Document document, CivilDocument civilDoc, Database database, Transaction transaction)
        : base(document, database, transaction) => CivilDoc = civilDoc;

    public CivilDocument CivilDoc { get; }

    public Surface FindSurface(string name) => Find<Surface>(CivilDoc.GetSurfaceIds(), name, "Surface");

    public Alignment FindAlignment(string name) => Find<Alignment>(CivilDoc.GetAlignmentIds(), name, "Alignment");

    public Network FindNetwork(string name) => Find<Network>(CivilDoc.GetPipeNetworkIds(), name, "Network");

    public List<SurfaceInfo> Surfaces()
    {
        var found = new List<SurfaceInfo>();
        foreach (ObjectId id in CivilDoc.GetSurfaceIds())
        {
            // Ids that do not open as a Surface are skipped rather than failing the whole listing.
            if (Transaction.GetObject(id, OpenMode.ForRead) is not Surface surface) continue;
            // Only TIN surfaces report a point count; for any other surface type the
            // null-conditional chain leaves the count null.
            var tin = surface as TinSurface;
            found.Add(new SurfaceInfo(
                surface.Name, surface.GetType().Name, surface.Layer,
                tin?.GetGeneralProperties()?.NumberOfPoints));
        }
        return found;
    }

    public List<AlignmentInfo> Alignments()
    {
        var found = new List<AlignmentInfo>();
        foreach (ObjectId id in CivilDoc.GetAlignmentIds())
        {
            if (Transaction.GetObject(id, OpenMode.ForRead) is not Alignment a) continue;
            found.Add(new AlignmentInfo(a.Name, a.Length, a.StartingStation, a.EndingStation));
        }
        return found;
    }

    public List<NetworkInfo> Networks()
    {
        var found = new List<NetworkInfo>();
        foreach (ObjectId id in CivilDoc.GetPipeNetworkIds())
        {
            if (Transaction.GetObject(id, OpenMode.ForRead) is not Network n) continue;
            // Only the number of pipe and structure ids is read; the parts themselves are not
            // opened.
            found.Add(new NetworkInfo(n.Name, n.GetPipeIds().Count, n.GetStructureIds().Count));
        }
        return found;
    }

    // ---- profiles, catchments and pipe runs ----

    public double ElevationAt(Surface surface, double x, double y) => surface.FindElevationAtXY(x, y);

    /// <summary>Surface elevation at each point of a path, with station in drawing units.</summary>
    public List<ProfilePoint> ProfileAlong(Surface surface, IList<Point2d> points)
    {
        var profile = new List<ProfilePoint>();
        double station = 0;
        // Station is the running sum of straight distances between consecutive points, and grade
        // is rise over run from the previous point. For example, points (0,0) and (3,4) with
        // elevations 10 and 12 give stations 0 and 5 and grades 0 and 0.4. Elevations and grade
        // are not unit-converted.
        for (var i = 0; i < points.Count; i++)
        {
            // Cancellation is checked on the first point and then every 1000 points, which keeps
            // the check cheap on long paths.
            if (i % 1000 == 0) ThrowIfCancelled();
            var elevation = surface.FindElevationAtXY(points[i].X, points[i].Y);
            var run = i == 0 ? 0d : points[i].GetDistanceTo(points[i - 1]);
            station += run;
            profile.Add(new ProfilePoint(
                station, elevation, run == 0 ? 0 : (elevation - profile[i - 1].Elevation) / run));
        }
        return profile;
    }

    /// <summary>Areas in square feet, discharge points in drawing units.</summary>
    public List<CatchmentInfo> Catchments()
    {
        var found = new List<CatchmentInfo>();
        // Areas scale by the square of the length factor. For example, a factor of 3.28084 turns
        // each square unit into about 10.764 square feet.
        var squareFeetPerSquareUnit = Math.Pow(FeetPerUnit(), 2);
        foreach (ObjectId groupId in CivilDoc.GetCatchmentGroups())
        {
            // A direct cast is used here, so an id that is not a CatchmentGroup throws instead of
            // being skipped.
            var group = (CatchmentGroup)Transaction.GetObject(groupId, OpenMode.ForRead);
            foreach (ObjectId catchmentId in group.GetAllCatchmentIds())
            {
                if (Transaction.GetObject(catchmentId, OpenMode.ForRead) is not Catchment c) continue;
                found.Add(new CatchmentInfo(
                    c.Name, group.Name,
                    c.Area2d * squareFeetPerSquareUnit,
                    c.DischargePoint.X, c.DischargePoint.Y,
                    c.TimeOfConcentration > 0 ? c.TimeOfConcentration : null));
            }
        }
        return found;
    }

    /// <summary>Pipe runs with lengths and inverts in feet and inner size in inches.</summary>
    public List<PipeInfo> PipeRuns(string network)
    {
        var pipes = new List<PipeInfo>();
        var feetPerUnit = FeetPerUnit();
        foreach (ObjectId id in FindNetwork(network).GetPipeIds())
        {
            var pipe = (Pipe)Transaction.GetObject(id, OpenMode.ForRead);
            // Inverts are the pipe end point elevations minus half the inner height. For example,
            // an end Z of 100 with an inner height of 2 gives an invert of 99 before scaling.
            var radius = pipe.InnerHeight / 2;
            pipes.Add(new PipeInfo(
                pipe.Name, StructureName(pipe.StartStructureId), StructureName(pipe.EndStructureId),
                pipe.Length2D * feetPerUnit,
                pipe.InnerDiameterOrWidth * feetPerUnit * 12,
                (pipe.StartPoint.Z - radius) * feetPerUnit,
                (pipe.EndPoint.Z - radius) * feetPerUnit,
                pipe.Slope));
        }
        return pipes;
    }

    public List<StructureInfo> StructuresOf(string network)
    {
        var structures = new List<StructureInfo>();
        var feetPerUnit = FeetPerUnit();
        foreach (ObjectId id in FindNetwork(network).GetStructureIds())
        {
            if (Transaction.GetObject(id, OpenMode.ForRead) is not Structure s) continue;
            structures.Add(new StructureInfo(
                s.Name, s.Position.X, s.Position.Y,
                s.RimElevation * feetPerUnit, s.SumpElevation * feetPerUnit));
        }
        return structures;
    }

    /// <summary>
    /// Add catalog parts to a pressure part list by description, copying style and render material
    /// from the first part of the same domain already in that list. The part list is reached by
    /// reflection. Returns the descriptions that were added.
    /// </summary>
    public List<string> AddPressureParts(object partList, IEnumerable<string> descriptions)
    {
        // Matching ignores case, and repeated descriptions collapse to one entry.
        var wanted = new HashSet<string>(descriptions, StringComparer.OrdinalIgnoreCase);
        var catalog = partList.GetType().GetProperty("Catalog")!.GetValue(partList)!;

        // Picks the catalog's GetParts overload whose first parameter is the domain enum. First
        // throws if no such overload exists.
        var getCatalogParts = catalog.GetType().GetMethods().First(
            m => m.Name == "GetParts" && m.GetParameters()[0].ParameterType.Name == "PressurePartDomainType");
        // The enum type found here both selects the part list's matching GetParts overload and
        // parses the domain names below.
        var domainType = getCatalogParts.GetParameters()[0].ParameterType;
        var getListParts = partList.GetType().GetMethod("GetParts", [domainType])!;
        var addPart = partList.GetType().GetMethod("AddPart")!;

        var added = new List<string>();
        var catalogHolds = new List<string>();
        foreach (var domain in new[] { "Pipe", "Fitting", "Appurtenance" })
        {
            var enumValue = Enum.Parse(domainType, domain);

            var listed = getListParts.Invoke(partList, [enumValue]);
            // The template is the first part already in the list for this domain. If the list has
            // none, parts are added with their catalog style and material unchanged.
            var template = ((System.Collections.IEnumerable)listed).Cast<object>().FirstOrDefault();
            var catalogSet = getCatalogParts.Invoke(catalog, [enumValue]);

            foreach (var catalogPart in (System.Collections.IEnumerable)catalogSet)
            {
                var description = catalogPart.GetType().GetProperty("Description")!.GetValue(catalogPart) as string;
                if (description is null) continue;
                // Every catalog description seen is kept so the error message can show what the
                // catalog offers.
                catalogHolds.Add(description);
                if (!wanted.Contains(description)) continue;
                if (template is not null)
                {
                    // The template's style and render material are written onto the catalog part
                    // object before it is passed to AddPart.
                    catalogPart.GetType().GetProperty("StyleId")!.SetValue(
                        catalogPart, template.GetType().GetProperty("StyleId")!.GetValue(template));
                    catalogPart.GetType().GetProperty("RenderMaterialId")!.SetValue(
                        catalogPart, template.GetType().GetProperty("RenderMaterialId")!.GetValue(template));
                }
                addPart.Invoke(partList, [catalogPart]);
                // A description that matches more than one catalog part, or parts in several
                // domains, is added each time, so the result can hold repeats.
                added.Add(description);
            }
        }
        // The check runs only after all three domains are processed, so matched parts are already
        // added when the exception for unmatched descriptions is thrown.
        var absent = wanted.Except(added, StringComparer.OrdinalIgnoreCase).ToList();
        if (absent.Count > 0)
            throw new InvalidOperationException(
                $"not in the catalog: {string.Join(", ", absent)}; it holds: {string.Join(" | ", catalogHolds)}");
        return added;
    }

    /// <summary>
    /// Create a pressure part list over the given catalog, then add parts by description.
    /// </summary>
    public List<string> MakePressurePartList(string name, string catalog, IEnumerable<string> descriptions)
    {
        // Indexing [0] requires at least one available part list. That first list is opened for
        // write and its catalog is set to the given name before the new list is created.
        var list = Transaction.GetObject(
            PressurePartList.GetAvailablePartLists(Database)[0], OpenMode.ForWrite);
        var listCatalog = list.GetType().GetProperty("Catalog")!.GetValue(list)!;
        listCatalog.GetType().GetMethod("SetCatalog")!.Invoke(listCatalog, [catalog]);
        var id = CivilDoc.Styles.GetPressurePartLists().Add(name);
        // The newly added list is opened for write so AddPressureParts can add parts to it.
        return AddPressureParts(Transaction.GetObject(id, OpenMode.ForWrite), descriptions);
    }

    private string StructureName(ObjectId id) => id.IsNull
        ? ""
        : ((Structure)Transaction.GetObject(id, OpenMode.ForRead)).Name;

    /// <summary>Polyline vertices of a straight-segment path; a closed path repeats its first vertex.</summary>
    private static List<Point2d> PathVertices(Polyline p)
    {
        // Vertices are projected to 2D, dropping Z.
        var points = Enumerable.Range(0, p.NumberOfVertices).Select(i => p.GetPoint3dAt(i))
            .Select(v => new Point2d(v.X, v.Y)).ToList();
        // A nonzero bulge marks an arc segment. On an open polyline the last vertex's bulge is
        // ignored because no segment follows it.
        if (Enumerable.Range(0, p.NumberOfVertices).Any(i => p.GetBulgeAt(i) != 0 && (p.Closed || i + 1 < p.NumberOfVertices)))
            throw new ArgumentException(
                $"path {p.Handle} has arcs; pipes are straight, so give a path of straight segments");
        // Repeating the first vertex makes the path return to its start. For example, a closed
        // square of 4 vertices yields 5 points.
        if (p.Closed) points.Add(points[0]);
        return points;
    }

    private ObjectId ByHandle(string handle)
    {
        // The handle text is read as hexadecimal, so "1A" becomes 26. Text that is not hex makes
        // Convert.ToInt64 throw.
        return Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
    }

    private ObjectId NewPolyline(List<Point2d> points)
    {
        var p = new Polyline();
        // Zero bulge and zero widths give plain straight segments.
        for (var i = 0; i < points.Count; i++) p.AddVertexAt(i, points[i], 0, 0, 0);
        // The polyline goes into whichever space is current, not always model space.
        var space = (BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite);
        space.AppendEntity(p);
        // Registering the new entity with the transaction ties it to this transaction's commit or
        // abort.
        Transaction.AddNewlyCreatedDBObject(p, true);
        return p.ObjectId;
    }

    private object BuildCorridor(System.Text.Json.JsonElement s)
    {
        // The null-forgiving operators treat alignment, profile, assembly and name as required
        // keys.
        var alignment = FindAlignment(Str(s, "alignment")!);
        // The profile is looked up only among this alignment's profiles.
        var profile = Find<Profile>(alignment.GetProfileIds(), Str(s, "profile")!, "Profile");
        // The assembly ids are copied into an ObjectIdCollection so the same Find helper can
        // search them.
        var assembly = Find<Assembly>(
            new ObjectIdCollection(CivilDoc.AssemblyCollection.Cast<ObjectId>().ToArray()),
            Str(s, "assembly")!, "Assembly");

        // The baseline and region always get the fixed names "Baseline 1" and "Region 1".
        var id = CivilDoc.CorridorCollection.Add(Str(s, "name")!, "Baseline 1", alignment.ObjectId,
            profile.ObjectId, "Region 1", assembly.ObjectId);
        var corridor = (Corridor)Transaction.GetObject(id, OpenMode.ForWrite);

        // a single target surface for every link that targets one
        if (Str(s, "surface") is { } surface)
        {
            var surfaceId = FindSurface(surface).ObjectId;
            foreach (var region in corridor.Baselines.SelectMany(b => b.BaselineRegions))
            {
                // Targets are fetched, edited and written back with SetTargets. Non-surface
                // targets keep their existing ids.
                var targets = region.GetTargets();
                foreach (var target in targets.Where(t =>
                    t.TargetType == SubassemblyLogicalNameType.Surface))
                    target.TargetIds = new ObjectIdCollection { surfaceId };
                region.SetTargets(targets);
            }
        }
        // Rebuilding after the targets are set makes the summary below reflect the new surface
        // target.
        corridor.Rebuild();

        // Length sums each region's station span in drawing units. linkTargetIds counts only
        // surface targets that hold at least one id.
        var regions = corridor.Baselines.SelectMany(b => b.BaselineRegions).ToList();
        return new
        {
            kind = "corridor",
            name = corridor.Name,
            handle = corridor.Handle.ToString(),
            alignment = alignment.Name,
            profile = profile.Name,
            assembly = assembly.Name,
            sampledLengthDrawingUnits = regions.Sum(g => g.EndStation - g.StartStation),
            sampledStations = regions.Sum(g => g.SortedStations().Length),
            outOfDate = corridor.IsOutOfDate,
            linkTargetIds = regions.Sum(g => g.GetTargets().Count(
                t => t.TargetType == SubassemblyLogicalNameType.Surface && t.TargetIds.Count > 0))
        };
    }

}
