/*
 * Applies geometry joins and unjoins between pairs of elements, places fixture family instances at
 * a point relative to a level, and attaches a placed element's duct connectors to a mechanical
 * system. Joins reads the "joins" and "unjoins" pair lists and skips pairs already in the wanted
 * state. It makes each remaining change in its own sub-transaction, so a refused change rolls back
 * alone and is recorded in the failed list. The Cuts array ranks categories, and Switched uses
 * that ranking to find joined pairs whose cut order is wrong. MakeFixture chooses face, hosted or
 * point placement, and lifts point-placed instances to the requested height.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
namespace Ixtavex.Revit;
public static partial class Print
{
    /// <summary>
    /// Ranking used by Switched. In a joined pair, the category listed earlier should cut the one
    /// listed later, so a door cuts a wall. Categories not listed here rank -1 and are never
    /// reordered.
    /// </summary>
    static readonly BuiltInCategory[] Cuts =
    [
        BuiltInCategory.OST_FabricationHangerTags, BuiltInCategory.OST_FabricationHangers,
        BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_FabricationDuctwork,
        BuiltInCategory.OST_Parts, BuiltInCategory.OST_Hole, BuiltInCategory.OST_CableTray,
        BuiltInCategory.OST_Conduit, BuiltInCategory.OST_Wire, BuiltInCategory.OST_ElectricalCircuit,
        BuiltInCategory.OST_GenericAnnotation, BuiltInCategory.OST_IOSModelGroups, BuiltInCategory.OST_MassOpening,
        BuiltInCategory.OST_Ramps, BuiltInCategory.OST_SWallRectOpening,
        BuiltInCategory.OST_Sketch, BuiltInCategory.OST_Stair,
        BuiltInCategory.OST_StairsLandings, BuiltInCategory.OST_StairsRailing,
        BuiltInCategory.OST_StairsRuns, BuiltInCategory.OST_StairsSupports, BuiltInCategory.OST_StructuralStiffener,
        BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves,
        BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctSystem,
        BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_DuctLinings,
        BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_StructConnectionHoles,
        BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeAccessory,
        BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
        BuiltInCategory.OST_PipeSegments, BuiltInCategory.OST_PipingSystem,
        BuiltInCategory.OST_Layers, BuiltInCategory.OST_Cornices, BuiltInCategory.OST_Ceilings,
        BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Curtainwallmullions,
        BuiltInCategory.OST_CurtainWallPanels, BuiltInCategory.OST_CurtaSystem,
        BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Walls
    ];
    /// <summary>
    /// Each entry is a two-id array [a, b]. Ids that c.Get resolves to null are skipped without a
    /// failure entry. A null p yields no work.
    /// </summary>
    static void Joins(Ctx c, JsonNode? p, List<object> failed)
    {
        // Pairs each list with the state it asks for, so one loop body serves both joining and
        // unjoining.
        foreach (var (d, join) in new[] { (p?["joins"], true), (p?["unjoins"], false) })
            foreach (var j in d?.AsArray() ?? [])
            {
                var a = j![0]!.GetValue<string>();
                string b = j[1]!.GetValue<string>();
                var x = c.Get(a);
                if (x is null) continue;
                var y = c.Get(b);
                if (y is null) continue;
                // Nothing to do when the join state already matches. A joined pair must also
                // already have the ranked cut order.
                if (JoinGeometryUtils.AreElementsJoined(c.Doc, x, y) == join
                    && (!join || !Switched(c.Doc, x, y))) continue;
                // A join is only attempted on elements that actually touch. Otherwise the pair is
                // reported and skipped.
                if (join && !JoinGeometryUtils.AreElementsJoined(c.Doc, x, y) && !Meet(x, y))
                { failed.Add(new { id = a, reason = "not joined to " + b + ": they do not meet" }); continue; }
                using SubTransaction st = new(c.Doc);
                // A sub-transaction per pair lets a refused change be rolled back without undoing
                // the pairs already handled.
                st.Start();
                try
                {
                    if (!join) JoinGeometryUtils.UnjoinGeometry(c.Doc, x, y);
                    else if (!JoinGeometryUtils.AreElementsJoined(c.Doc, x, y)) JoinGeometryUtils.JoinGeometry(c.Doc, x, y);
                    // Checked after joining, because a fresh join can come out in either order.
                    // Switching makes the earlier-ranked element the cutter.
                    if (join && Switched(c.Doc, x, y)) JoinGeometryUtils.SwitchJoinOrder(c.Doc, x, y);
                    st.Commit();
                }
                catch (Exception e) when (Refused(e))
                { st.RollBack(); failed.Add(new { id = a, reason = $"not {(join ? "joined to" : "unjoined from")} {b}: {e.Message}" }); }
            }
    }
    /// <summary>
    /// Returns false when x has no bounding box. The box test pads by 1 mm so that touching boxes
    /// pass. Each solid of x is then tried in place and shifted 1 mm along each of the six axis
    /// directions, so faces that only abut still count as meeting.
    /// </summary>
    static bool Meet(Element x, Element y)
    {
        var b = x.get_BoundingBox(null);
        return b is not null
            && new BoundingBoxIntersectsFilter(new Outline(b.Min, b.Max), 1 / MmPerFt).PassesFilter(y)
            && ModelCheck.Solids(x.get_Geometry(new Options())).Any(s =>
                new[] { XYZ.Zero, XYZ.BasisX, -XYZ.BasisX, XYZ.BasisY, -XYZ.BasisY, XYZ.BasisZ, -XYZ.BasisZ }
                    .Any(v => new ElementIntersectsSolidFilter(SolidUtils.CreateTransformed(s, Transform.CreateTranslation(v / MmPerFt))).PassesFilter(y)));
    }
    static bool Switched(Document doc, Element x, Element y)
    {
        // Unlisted categories, or elements with no category, give -1.
        int Rank(Element e) => Array.IndexOf(Cuts, e.Category?.BuiltInCategory ?? BuiltInCategory.INVALID);
        var (a, b) = (Rank(x), Rank(y));
        // True only when both elements are ranked with different ranks, they are joined, and the
        // later-ranked one is cutting the earlier one.
        return a >= 0 && b >= 0 && a != b
            && JoinGeometryUtils.AreElementsJoined(doc, x, y)
            && JoinGeometryUtils.IsCuttingElementInJoin(doc, a < b ? y : x, a < b ? x : y);
    }
    static Element MakeFixture(Ctx c, JsonObject o)
    {
        // The target height is the level's elevation plus "offset", which counts as 0 when absent.
        var at = c.Xy(o["at"], c.LevelOf(o["level"]).ProjectElevation + (c.Ft(o["offset"]) ?? 0));
        var symbol = c.Symbol(o);
        // Work-plane-based families go to face placement even when a host is given.
        if (symbol.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased) return OnFace(c, o, at);
        if (o["host"] is not null) return MakeHosted(c, o);
        var f = MakePoint(c, o);
        // Regeneration makes the Location reflect where Revit actually put the instance before the
        // height gap is measured.
        c.Doc.Regenerate();
        // Example: target Z 10 ft and placed Z 8 ft gives rise 2, so the instance moves up 2 ft. A
        // gap within 1e-9 is left alone.
        double rise = at.Z - ((LocationPoint)f.Location).Point.Z;
        if (Math.Abs(rise) > 1e-9)
            ElementTransformUtils.MoveElement(c.Doc, f.Id, XYZ.BasisZ * rise);
        return f;
    }
    /// <summary>
    /// A work-plane-based family on the nearest face at its point: of its host when given, else of any element whose
    /// face lies within reach (300 mm). A column host with the point more than 1 mm (1/304.8 ft) in front of its face
    /// is swapped for a reference plane at the point. PlaneAt reuses any plane with the same normal that passes
    /// within 1 mm of the point. The new plane is flipped if its normal points the other way.
    /// </summary>
    static Element OnFace(Ctx c, JsonObject o, XYZ at)
    {
        // 300 mm per axis, in feet (about 0.984 ft), used both as the search box half-size and the
        // distance limit.
        XYZ reach = new XYZ(1, 1, 1) * 300 / MmPerFt;
        double radians = (o["settings"]?["rotation_deg"]?.GetValue<double>() ?? 0) * Math.PI / 180;
        Element host = o["host"] is null ? null : c.Host(o);
        // An explicit host accepts any face distance. Otherwise the hit distance in Item2 must be
        // under 300 mm.
        bool InReach((Face, double, XYZ, XYZ) x) => o["host"] != null || x.Item2 < reach.X;
        IEnumerable<((Face, double, XYZ, XYZ), Element)> Hit(Element h) => Ixtavex.Revit.Place.Hits(h, at).Where(InReach).Select(x => (x, h));
        List<Element> near = host is not null ? [host] : new FilteredElementCollector(c.Doc).WhereElementIsNotElementType()
            .WherePasses(new BoundingBoxIntersectsFilter(new Outline(at - reach, at + reach))).ToList();
        // Takes the closest hit across all candidates. With no hits the default tuple has a null
        // face, which triggers the error below.
        var ((face, _, p, normal), by) = near.SelectMany(Hit).OrderBy(x => x.Item1.Item2).FirstOrDefault();
        if (face is null) throw Bad($"{o["id"]}: no face within 300 mm of its point to place {o["type"]} on: give its host");
        Reference r = face.Reference;
        // For a column, the point counts as in front when its signed distance along the face
        // normal exceeds 1 mm.
        if (by?.Category?.BuiltInCategory is BuiltInCategory b && (b == BuiltInCategory.OST_StructuralColumns || b == BuiltInCategory.OST_Columns) && (at - p).DotProduct(normal) > 1 / MmPerFt) { r = PlaneAt(normal); p = at; }
        // On near-horizontal faces (|normal.Z| > 0.9), the settings rotation turns X about Z to
        // set the direction. On other faces the direction runs horizontally along the face, and
        // the rotation is not applied.
        FamilyInstance f = c.Doc.Create.NewFamilyInstance(r, p, Math.Abs(normal.Z) > .9 ? Transform.CreateRotation(XYZ.BasisZ, radians).OfVector(XYZ.BasisX) : XYZ.BasisZ.CrossProduct(normal).Normalize(), c.Symbol(o));
        Parameter level = f.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
        // The level is only written when the instance exposes that parameter as writable.
        if (level != null && !level.IsReadOnly) level.Set(c.LevelOf(o["level"]).Id);
        return f;
        Reference PlaneAt(XYZ normal)
        {
            // The name holds the normal to six decimals and the plane's offset from the origin in
            // millimetres to one decimal.
            string name = $"Ixtavex plane {normal.X:F6} {normal.Y:F6} {normal.Z:F6} {normal.DotProduct(at) * MmPerFt:F1}";
            XYZ up = Math.Abs(normal.Z) > .9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(normal);
            // Only planes carrying this name prefix are reused.
            ReferencePlane plane = new FilteredElementCollector(c.Doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().FirstOrDefault(x => x.Name.StartsWith("Ixtavex plane ") && x.Normal.IsAlmostEqualTo(normal) && Math.Abs(x.Normal.DotProduct(at - x.BubbleEnd)) < 1 / MmPerFt);
            // The ends sit 1 ft either side of the point along up. If the created normal comes out
            // reversed, Flip makes it match.
            if (plane == null) { plane = c.Doc.Create.NewReferencePlane(at - up, at + up, normal.CrossProduct(up), null); if (plane.Normal.DotProduct(normal) < 0) plane.Flip(); plane.Name = name; }
            return plane.GetReference();
        }
    }

    static Element OnSystem(Ctx c, JsonObject o, Element e)
    {
        // Without "system" the element is returned untouched.
        if (o["system"]?.GetValue<string>() is not string s) return e;
        var type = (MEPSystemType)c.Doc.GetElement(Route.SystemType(c.Doc, null, s, null));
        // The served element must have an HVAC connector whose duct system type name equals the
        // system type's classification name, or placement fails.
        Connector? at = o["serves"]?.GetValue<string>() is string near
            ? Route.Ends(c.Find(near)).FirstOrDefault(k => k.Domain == Domain.DomainHvac
                && k.DuctSystemType.ToString() == type.SystemClassification.ToString())
              ?? throw Bad(near + " has no " + s + " duct connector")
            : null;
        var already = at?.MEPSystem;
        if (already is not null && already.GetTypeId() != type.Id)
            throw Bad($"{o["serves"]} is on {already.Name}, a {c.Doc.GetElement(already.GetTypeId()).Name} "
                + $"system, not {s}: give its system type");
        // Reuses the served connector's system, else any system of this type without base
        // equipment, else a new one. If the served connector's system is not a MechanicalSystem, a
        // new one is created.
        var system = (at is not null
                ? at.MEPSystem as MechanicalSystem
                : new FilteredElementCollector(c.Doc).OfClass(typeof(MechanicalSystem)).Cast<MechanicalSystem>()
                    .FirstOrDefault(existing => existing.GetTypeId() == type.Id && existing.BaseEquipment is null))
            ?? MechanicalSystem.Create(c.Doc, type.Id);
        var more = new ConnectorSet();
        // All HVAC connectors of the placed element join the system in one Add call.
        foreach (var k in Route.Ends(e).Where(k => k.Domain == Domain.DomainHvac)) more.Insert(k);
        system.Add(more);
        // The served connector becomes base equipment only when it had no system before.
        if (at is not null && at.MEPSystem is null) system.BaseEquipmentConnector = at;
        return e;
    }
}
