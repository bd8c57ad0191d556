using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// <summary>
/// The place method: instances of a loaded "Family: Type" at points in mm, each on the nearest face
/// within reach, or on the named host's nearest face.
/// </summary>
public static class Place
{
    /// <summary>
    /// Reads type*, at* (one point or a list, mm), reach (mm, default 300), host (uid or id), deg and level.
    /// Returns the new instances' uids, and the points that found no face.
    /// </summary>
    public static object Run(UIApplication ui, JsonObject p)
    {
        DocumentSession.Bind(ui, p);
        var doc = DocumentSession.Require();
        var name = PluginRuntime.GetRequiredString(p, "type");
        var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        var symbol = symbols.FirstOrDefault(s => string.Equals($"{s.FamilyName}: {s.Name}", name, StringComparison.OrdinalIgnoreCase))
            ?? throw Query.Invalid($"No family type '{name}' is loaded", name, symbols.Select(s => $"{s.FamilyName}: {s.Name}"));
        var at = p["at"] ?? throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", "'at' is required.");
        List<XYZ> points = at.AsArray().All(n => n is JsonArray)
            ? at.AsArray().Select(n => Mm(n!.AsArray())).ToList() : [Mm(at.AsArray())];
        var reach = (PluginRuntime.GetOptionalDouble(p, "reach") ?? 300) / 304.8;
        var turn = (PluginRuntime.GetOptionalDouble(p, "deg") ?? 0) * Math.PI / 180;
        var named = PluginRuntime.GetOptionalString(p, "host");
        var host = named is null ? null
            : (long.TryParse(named, out var id) ? doc.GetElement(new ElementId(id)) : doc.GetElement(named))
              ?? throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"No element '{named}' in {doc.Title}.");
        var levelName = PluginRuntime.GetOptionalString(p, "level");
        var level = levelName is null ? null
            : new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l => string.Equals(l.Name, levelName, StringComparison.OrdinalIgnoreCase))
              ?? throw Query.Invalid($"No level '{levelName}'", levelName,
                  new FilteredElementCollector(doc).OfClass(typeof(Level)).Select(l => l.Name));

        var made = new List<string>();
        var couldNot = new List<object>();
        new ScriptContext { UIApp = ui }.Transact("Ixtavex place", () =>
        {
            if (!symbol.IsActive) symbol.Activate();
            foreach (var point in points)
            {
                var near = new Outline(point - new XYZ(reach, reach, reach), point + new XYZ(reach, reach, reach));
                var candidates = host is not null ? [host]
                    : new FilteredElementCollector(doc).WhereElementIsNotElementType()
                        .WherePasses(new BoundingBoxIntersectsFilter(near))
                        // Building elements only: not rooms or spaces, and not what this call placed.
                        .Where(e => e.Category is { CategoryType: CategoryType.Model } && e is not SpatialElement
                            && !made.Contains(e.UniqueId)).ToList();
                var hit = candidates.SelectMany(e => Hits(e, point).Select(h => (h, e)))
                    .Where(x => host is not null || x.h.Distance < reach)
                    .OrderBy(x => x.h.Distance).FirstOrDefault();
                if (hit.e is null)
                {
                    couldNot.Add(new { at = Query.Point(point), reason = host is null
                        ? $"no face within {reach * 304.8:F0} mm" : $"no face of {host.Name} faces this point" });
                    continue;
                }
                var (face, _, on, normal) = hit.h;
                // On a floor or ceiling the rotation turns the instance about Z; on a wall it stands upright.
                var direction = Math.Abs(normal.Z) > .9
                    ? Transform.CreateRotation(XYZ.BasisZ, turn).OfVector(XYZ.BasisX)
                    : XYZ.BasisZ.CrossProduct(normal).Normalize();
                var f = doc.Create.NewFamilyInstance(face.Reference, on, direction, symbol);
                if (level is not null && f.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM) is { IsReadOnly: false } l)
                    l.Set(level.Id);
                made.Add(f.UniqueId);
            }
        });
        return new { made, couldNot };
    }

    /// <summary>Each face of the element's solids that the point projects onto, nearest first, with the foot and the normal there.</summary>
    public static IEnumerable<(Face Face, double Distance, XYZ Point, XYZ Normal)> Hits(Element e, XYZ at) =>
        ModelCheck.Solids(e.get_Geometry(new Options { ComputeReferences = true }))
            .SelectMany(s => s.Faces.Cast<Face>())
            .Select(f => (f, r: f.Project(at)))
            .Where(x => x.r is not null)
            .Select(x => (x.f, x.r.Distance, x.r.XYZPoint, x.f.ComputeNormal(x.r.UVPoint)))
            .OrderBy(x => x.Distance);

    static XYZ Mm(JsonArray a) => new(a[0]!.GetValue<double>() / 304.8, a[1]!.GetValue<double>() / 304.8,
        a.Count > 2 ? a[2]!.GetValue<double>() / 304.8 : 0);
}
