using System.Text.Json;
using System.Text.Json.Nodes;
using Ixtavex.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Ixtavex.Revit;

public static partial class Print
{
    // What Revit dragged, where the print was not to change it.
    static void Dragged(List<(Element, XYZ[])> held)
    {
        var moved = held.Where(h => h.Item1.IsValidObject)
            .Select(h => (h.Item1, Ft: Moved(h.Item1, h.Item2))).Where(m => m.Ft > 1 / MmPerFt).ToList();
        if (moved.Count > 0) throw new JsonRpcDispatchException("REVIT.MOVED",
            "Revit would drag what this print does not change with what it does: " +
            string.Join(", ", moved.Select(m => $"{m.Item1.Category?.Name} {m.Item1.Id} {m.Ft * MmPerFt:F0} mm")) +
            "; nothing was printed. Move them in the file too, or take them off what it moves.");
    }

    // a nested family, an owned part or a curtain panel belongs to what owns it
    static bool PartOf(Element part, Element e)
    {
        if (part is FamilyInstance f && f.SuperComponent is { } p) return p.Id.Equals(e.Id) || PartOf(p, e);
        if (part.Category is { } c && Query.Parts.Contains(c.BuiltInCategory) &&
            Query.Owner(part).Equals(e.Id)) return true;
        return e is Wall w && w.CurtainGrid is { } g && g.GetPanelIds().Contains(part.Id);
    }

    static IEnumerable<Element> Joined(Element e) => (((e as MEPCurve)?.ConnectorManager ??
        (e as FamilyInstance)?.MEPModel?.ConnectorManager)?.Connectors.Cast<Connector>() ?? [])
        .Select(Partner).OfType<Connector>().Select(k => k.Owner)
        .Concat(e.GetDependentElements(new ElementClassFilter(typeof(FamilyInstance))).Select(e.Document.GetElement)
            .OfType<FamilyInstance>().Where(f => f.Host?.Id == e.Id));

    static XYZ[] At(Element e) => e.Location switch
    {
        LocationPoint p => [p.Point],
        LocationCurve c => [c.Curve.GetEndPoint(0), c.Curve.GetEndPoint(1)],
        _ => e.get_BoundingBox(null) is { } b ? [b.Min, b.Max] : [],
    };

    // How far a held end came to rest. A curve may slide along itself, so
    // against its own locus, else an end that did not end where held is off
    static double Moved(Element e, XYZ[] was)
    {
        var ends = At(e);
        return e.Location is LocationCurve && !was[0].IsAlmostEqualTo(was[1])
            ? Math.Max(ends.Max(Line.CreateUnbound(was[0], was[1] - was[0]).Distance),
                Math.Min(ends[0].DistanceTo(was[0]), ends[1].DistanceTo(was[1])))
            : ends.Zip(was, (a, b) => a.DistanceTo(b)).DefaultIfEmpty().Max();
    }

    // a check every element passes
    static bool Always(Ctx c, JsonObject o, Element e) => true;
    // owned by the view it was asked for
    static bool SameView(Ctx c, JsonObject o, Element e) => e.OwnerViewId == In(c, o).Id;

    static Element Find(Ctx c, JsonObject o, string key) =>
        c.Find(o[key]?.GetValue<string>() ?? throw new KeyNotFoundException($"{o["id"]} needs {key}"));
    static View In(Ctx c, JsonObject o, string key = "view") =>
        Find(c, o, key) as View ?? throw new KeyNotFoundException($"{o[key]} is not a view");
    static T Parse<T>(JsonNode? name) where T : struct, Enum => Enum.TryParse<T>(name?.GetValue<string>(), out var v) ? v
        : throw new KeyNotFoundException($"{name} is no {typeof(T).Name}");
    static ElementId Family(Ctx c, ViewFamily f) => new FilteredElementCollector(c.Doc)
        .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == f)?.Id
        ?? throw new KeyNotFoundException($"this model has no {f} view type");
    static void Retype(Ctx c, JsonObject o, Element e)
    {
        if (o["type"] is not null && !e.GetTypeId().Equals(c.Type(o).Id)) e.ChangeTypeId(c.Type(o).Id);
    }

    static void FillSheet(Ctx c, JsonObject o, Element e)
    {
        var s = (ViewSheet)e;
        if (o["number"]?.GetValue<string>() is { } n) s.SheetNumber = n;
        if (o["name"]?.GetValue<string>() is { } nm) e.Name = nm;
        if (Sheets.TitleBlockOn(c.Doc, s) is { } tb) Retype(c, o, tb);
    }

    // a plan is on the level it was asked for
    static bool OnLevel(Ctx c, JsonObject o, Element e) =>
        ((ViewPlan)e).GenLevel?.Id == c.LevelOf(o["level"]).Id;

    // --- the look layer: a plan looks as it was asked, template and crop and all

    static void Dress(Ctx c, JsonObject o, Element e)
    {
        var v = (View)e;
        Rename(v, o);
        if (o["scale"]?.GetValue<int>() is { } scale) v.Scale = scale;
        if (o["crop"] is { } crop)
        {
            var b = v.CropBox;
            b.Min = c.Xy(crop[0], b.Min.Z);
            b.Max = c.Xy(crop[1], b.Max.Z);
            v.CropBoxActive = true;
            v.CropBox = b;
        }

        if (o["template"]?.GetValue<string>() is { } template)
            v.ViewTemplateId = new FilteredElementCollector(c.Doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(t => t.IsTemplate && t.Name == template)?.Id
                ?? throw new KeyNotFoundException($"no view template {template} in this model");
    }

    // Revit will not hold two views with one name, so a taken name gets a
    // number after it, up to 99
    static void Rename(View v, JsonObject o)
    {
        if (o["name"]?.GetValue<string>() is not { } name || v.Name == name) return;
        for (var i = 2;; i++) { try { v.Name = name; break; } catch (Autodesk.Revit.Exceptions.ArgumentException) when (i < 100) { name = $"{o["name"]} ({i})"; } }
    }

    static bool Perspective(JsonObject o) => o["settings"]?["perspective"]?.GetValue<bool>() ?? false;

    // a 3D camera: perspective or not as asked, and aimed from `eye` at
    // `target` where an eye is given
    static void Aim(Ctx c, JsonObject o, Element e)
    {
        var v = (View3D)e;
        XYZ At(JsonNode p) => c.Xy(p, c.Ft(p[2])!.Value);
        if (Perspective(o) && !v.IsPerspective) v.ToggleToPerspective();
        if (!Perspective(o) && v.IsPerspective) v.ToggleToIsometric();
        if (o["settings"]?["eye"] is { } eye)
        {
            var f = (At(o["settings"]!["target"] ?? throw new KeyNotFoundException("a camera's eye needs a target [x, y, z]")) - At(eye)).Normalize();
            var r = f.CrossProduct(Math.Abs(f.Z) > 1 - 1e-4 ? XYZ.BasisY : XYZ.BasisZ);
            v.SetOrientation(new ViewOrientation3D(At(eye), r.CrossProduct(f).Normalize(), f));
        }
        Dress(c, o, e);
    }

    static Dictionary<string, object> Camera(View3D v)
    {
        double[] Xyz(XYZ q) => [Query.Mm(q.X), Query.Mm(q.Y), Query.Mm(q.Z)];
        var o = v.GetOrientation();
        return new() { ["eye"] = Xyz(o.EyePosition), ["target"] = Xyz(o.EyePosition + o.ForwardDirection * (1000 / MmPerFt)), ["perspective"] = v.IsPerspective };
    }

    // --- elevations sprout from a plan and turn to face; sections run along a line

    static Element MakeElevation(Ctx c, JsonObject o)
    {
        var at = c.Xy(o["at"], 0);
        var m = ElevationMarker.CreateElevationMarker(c.Doc, Family(c, ViewFamily.Elevation), at,
            o["scale"]?.GetValue<int>() ?? 100);
        var elevation = m.CreateElevation(c.Doc, In(c, o, "parent").Id, 0);
        ElementTransformUtils.RotateElement(c.Doc, m.Id, Line.CreateBound(at, at + XYZ.BasisZ), o["settings"]?["facing"]?.GetValue<int>() * Math.PI / 2 ?? 0);
        return elevation;
    }

    static Element MakeSection(Ctx c, JsonObject o)
    {
        var a = c.Xy(o["line"]![0], 0); var b = c.Xy(o["line"]![1], 0);
        var t = Transform.Identity;
        t.Origin = (a + b) / 2;
        t.BasisX = (b - a).Normalize();
        t.BasisY = XYZ.BasisZ;
        t.BasisZ = t.BasisX.CrossProduct(XYZ.BasisZ);
        var half = a.DistanceTo(b) / 2;
        return ViewSection.CreateSection(c.Doc, Family(c, ViewFamily.Section), new BoundingBoxXYZ
        {
            Transform = t,
            Min = new XYZ(-half, 0, -(c.Ft(o["settings"]?["depth"]) ?? 3000 / MmPerFt)),
            Max = new XYZ(half, c.Ft(o["settings"]?["height"]) ?? 10000 / MmPerFt, 0),
        });
    }

    // --- schedules: a table of the model

    static void FillSchedule(Ctx c, JsonObject o, Element e)
    {
        var s = (ViewSchedule)e;
        Rename(s, o);
        var d = s.Definition;
        d.ClearSortGroupFields(); d.ClearFilters();
        while (d.GetFieldCount() > 0) d.RemoveField(0);
        var pool = d.GetSchedulableFields();
        var fields = (o["fields"]?.AsArray() ?? []).Select(n => n!.GetValue<string>()).Distinct()
            .ToDictionary(n => n, n => d.AddField(pool.FirstOrDefault(f => f.GetName(c.Doc) == n)
                ?? throw new KeyNotFoundException($"{o["category"]} schedules have no field {n}")));
        foreach (var f in (o["filters"]?.AsArray() ?? []).Select(n => n!.AsObject()))
        {
            var field = fields[f["field"]!.GetValue<string>()];
            var how = Parse<ScheduleFilterType>(f["is"]);
            // length criteria come in mm, and Revit measures in feet
            d.AddFilter(f["value"] is JsonValue v && v.TryGetValue<string>(out var text) ? new ScheduleFilter(field.FieldId, how, text)
                : new ScheduleFilter(field.FieldId, how, f["value"]!.GetValue<double>() / (field.GetSpecTypeId().Equals(SpecTypeId.Length) ? MmPerFt : 1)));
        }
        foreach (var n in o["sorting"]?.AsArray() ?? []) d.AddSortGroupField(new ScheduleSortGroupField(fields[n!.GetValue<string>()].FieldId));
    }

    // --- dimensions: a string over the referenced elements, in a view
    static Element MakeDimension(Ctx c, JsonObject o)
    {
        var refs = new ReferenceArray();
        foreach (var e in o["refs"]!.AsArray().Select(n => c.Find(n!.GetValue<string>()))) refs.Append(DimRef(e));
        return o["type"] is not null
            ? c.Doc.Create.NewDimension(In(c, o), c.LineOf(o, 0), refs, (DimensionType)c.Type(o))
            : c.Doc.Create.NewDimension(In(c, o), c.LineOf(o, 0), refs);
    }

    // a wall is measured at its exterior face, a family instance at its
    // left-right centre plane where it has one, anything else as itself
    static Reference DimRef(Element e) => e switch
    {
        Wall w => HostObjectUtils.GetSideFaces(w, ShellLayerType.Exterior)[0],
        FamilyInstance f => f.GetReferences(FamilyInstanceReferenceType.CenterLeftRight)
            .FirstOrDefault() ?? new Reference(f),
        _ => new Reference(e),
    };

    static bool SameRefs(Ctx c, JsonObject o, Element e) => SameView(c, o, e) &&
        ((Dimension)e).References.Cast<Reference>().Select(r => r.ElementId).ToHashSet()
            .SetEquals((o["refs"]?.AsArray() as IEnumerable<JsonNode?> ?? [o["ref"]]).Select(n => c.Find(n!.GetValue<string>()).Id));
}
