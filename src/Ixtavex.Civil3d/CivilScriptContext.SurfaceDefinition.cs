using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Ixtavex.Civil3d;

public partial class CivilScriptContext : ScriptContext
{
    /// <summary>
    /// Defines the surface by the brick's keys among points and breaklines ([x, y, z] in mm), contours
    /// (lines of [x, y, z]) and outline ([x, y]). What an earlier brick added under a key is taken out
    /// before the key's new operations go in, and each key's operations are recorded under OpsKey by
    /// their place in the surface's list.
    /// </summary>
    private void Defined(TinSurface s, JsonElement o, IEnumerable<string> keys)
    {
        var had = Get(s, OpsKey) is string ops
            ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(ops)!
            : new Dictionary<string, List<string>>();
        var gone = keys.Where(had.ContainsKey).SelectMany(k => had[k]).Select(int.Parse).OrderByDescending(i => i).ToList();
        foreach (int i in gone) s.Operations.Remove(s.Operations[i]);
        // What stays moves down one place for each operation taken out before it.
        foreach (string k in had.Keys.ToList())
            had[k] = had[k].Select(int.Parse).Where(i => !gone.Contains(i)).Select(i => (i - gone.Count(g => g < i)).ToString()).ToList();
        foreach (string key in keys)
        {
            int first = s.Operations.Count;
            switch (key)
            {
                case "points":
                    if (Arr(o, key).Any()) s.PointsDefinition.AddPoints(Collection3(o.GetProperty(key)));
                    break;
                case "breaklines":
                    foreach (JsonElement line in Arr(o, key))
                        s.BreaklinesDefinition.AddStandardBreaklines(Collection3(line), MidOrdinate, 0, 0, 0);
                    break;
                case "contours":
                    var space = (BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite);
                    foreach (JsonElement line in Arr(o, key))
                    {
                        // Contours are read off drawn lines, so each is drawn, added and erased again.
                        var drawn = new Polyline3d(Poly3dType.SimplePoly, Collection3(line), false);
                        space.AppendEntity(drawn);
                        Transaction.AddNewlyCreatedDBObject(drawn, true);
                        s.ContoursDefinition.AddContours(new ObjectIdCollection { drawn.ObjectId }, MidOrdinate, 0, 0, 0);
                        drawn.Erase();
                    }
                    break;
                case "outline":
                    if (Arr(o, key).Any())
                    {
                        var ring = Points2(o, key);
                        s.BoundariesDefinition.AddBoundaries(new Point3dCollection(ring.Append(ring[0]).Select(P3).ToArray()),
                            MidOrdinate, SurfaceBoundaryType.Outer, true);
                    }
                    break;
            }
            had[key] = Enumerable.Range(first, s.Operations.Count - first).Select(i => i.ToString()).ToList();
        }
        Put(s, OpsKey, JsonSerializer.Serialize(had));
    }

    /// <summary>
    /// The first family and size of the domain in the parts list whose description and size name hold
    /// the text wanted, ignoring case; with nothing wanted, the first.
    /// </summary>
    private (ObjectId family, ObjectId size) Part(PartsList kit, DomainType domain, string? want)
    {
        var parts = kit.GetPartFamilyIds(domain).Cast<ObjectId>()
            .Select(f => (PartFamily)Transaction.GetObject(f, OpenMode.ForRead))
            .SelectMany(f => f.GetPartSizeIds().Cast<ObjectId>().Select(size => (family: f.ObjectId, size,
                text: f.Description + " " + ((PartSize)Transaction.GetObject(size, OpenMode.ForRead)).SizeName)))
            .ToList();
        var hit = parts.FirstOrDefault(p => p.text.IndexOf(want ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
        return hit.text != null
            ? (hit.family, hit.size)
            : throw new ArgumentException($"no {domain} in parts list \"{kit.Name}\" matches \"{want}\"; it holds: "
                                          + string.Join(" | ", parts.Select(p => p.text)));
    }

    // what a site holds: its feature lines
    private IEnumerable<ObjectId> SiteDependents(ObjectId site) =>
        ((Site)Transaction.GetObject(site, OpenMode.ForRead)).GetFeatureLineIds().Cast<ObjectId>();

    // a sample line's station, in the unit every other brick's lengths use
    private double Station(ObjectId sampleLine) =>
        ((SampleLine)Transaction.GetObject(sampleLine, OpenMode.ForRead)).Station / mm;

    /// <summary>A sample line group along the alignment, with a sample line at each of the stations, in mm.</summary>
    private ObjectId MakeSampleLines(JsonElement o, string name)
    {
        ObjectId group = SampleLineGroup.Create(name, Ref(o, "alignment"));
        foreach ((JsonElement station, int i) in Arr(o, "stations").Select((s, i) => (s, i)))
            SampleLine.Create($"{name} {i + 1}", group, station.GetDouble() * mm);
        return group;
    }

    /// <summary>
    /// A label style of the kind named (line, the default, curve, pipe, structure, parcel or contour),
    /// with a text component for each of the components named.
    /// </summary>
    private ObjectId MakeLabelStyle(JsonElement o, string name)
    {
        var styles = CivilDoc.Styles.LabelStyles;
        LabelStyleCollection kind = (Str(o, "kind") ?? "line") switch
        {
            "line" => styles.GeneralLineLabelStyles,
            "curve" => styles.GeneralCurveLabelStyles,
            "pipe" => styles.PipeLabelStyles.PlanProfileLabelStyles,
            "structure" => styles.StructureLabelStyles.LabelStyles,
            "parcel" => styles.ParcelLabelStyles.AreaLabelStyles,
            "contour" => styles.SurfaceLabelStyles.ContourLabelStyles,
            var other => throw new ArgumentException($"label style kind \"{other}\": use line, curve, pipe, structure, parcel or contour"),
        };
        ObjectId id = kind.Add(name);
        var style = (LabelStyle)Transaction.GetObject(id, OpenMode.ForWrite);
        foreach (JsonElement component in Arr(o, "components"))
            style.AddComponent(component.GetString()!, LabelStyleComponentType.Text);
        return id;
    }
}

/// <summary>
/// The grading surface made, whether every sample reached the ground with a daylight line that does not
/// cross itself, the shortest and longest run out to daylight, and what went wrong.
/// </summary>
public record GradingResult(ObjectId Group, bool Clean, double MinReach, double MaxReach, List<string> Problems);

/// <summary>Cubic yards, fill already scaled by shrink, and the volume surface they were taken from.</summary>
public record CutFillResult(double Cut, double Fill, double Net, string VolumeSurface);

public record SlopeReport(List<ZoneResult> Zones);

/// <summary>Slopes in percent, areas in square feet.</summary>
public record ZoneResult(string Name, double MinSlope, double MaxSlope, double UnderSqFt, double OverSqFt, double BareSqFt, List<Point3d> Peaks, bool Pass);

/// <summary>A zone bounded by a closed polyline, and the steepest slope allowed in it, in percent.</summary>
public record SlopeZone(string Name, ObjectId Boundary, double MaxSlope);
