/*
 * Builds Revit electrical items and groups from JSON entries and reads them back. It renumbers
 * circuits by moving slots in a panel schedule, places panel schedules on sheets, draws wires
 * between two ends, and turns circuits, wires, schedules and their sheet instances into
 * dictionaries. For groups, Park records origins and splits each pinned group a print touches away
 * from its other instances: it gives those instances a duplicated type, or ungroups the group when
 * its entry is marked unique. After the print, Unpark rebuilds the groups from their current
 * members, returns the other instances to the rebuilt type and deletes the temporary types,
 * relinking unique ids through the Ctx. Park must run before the print and Unpark after it, since
 * they share c.Origins and c.Alone.
 */
namespace Ixtavex.Revit;

using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Ixtavex.Core;

public static partial class Print
{
    // a circuit's number is its panel and its slot, so taking a slot moves the number
    private static void Renumber(Document doc, ElectricalSystem circuit, Element panel, int slot)
    {
        // Slots can only be moved through a schedule view of the panel, so an existing
        // non-template one is reused.
        var sched = new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>()
            .FirstOrDefault(v => !v.IsPanelScheduleTemplate() && v.GetPanel() == panel.Id);
        // Remembers whether the view is made here, so only a view made for this move is deleted
        // afterwards.
        var made = sched is null;
        sched ??= PanelScheduleView.CreateInstanceView(doc, panel.Id);
        sched.GetCellsBySlotNumber(circuit.StartSlot, out var row, out var col);
        sched.GetCellsBySlotNumber(slot, out var toRow, out var toCol);
        // An empty cell list means the slot has no cell on this schedule, and CanMoveSlotTo
        // rejects an occupied or invalid target, so both cases throw before anything is moved.
        if (row.Count is 0 || toRow.Count is 0 || !sched.CanMoveSlotTo(row[0], col[0], toRow[0], toCol[0]))
            throw Bad($"circuit {circuit.CircuitNumber} cannot take slot {slot} on {panel.Name}: it is taken or the panel has none");
        sched.MoveSlotTo(row[0], col[0], toRow[0], toCol[0]);
        // The temporary schedule is deleted, leaving no extra view in the model.
        if (made) doc.Delete(sched.Id);
    }

    private static Element PlacePanelSchedule(Ctx c, JsonObject o, PanelScheduleView p)
    {
        // The sheet comes from the entry's "sheet" reference, and the origin is the entry's "at"
        // point with z fixed at 0.
        var instance = PanelScheduleSheetInstance.Create(c.Doc, p.Id, In(c, o, "sheet"));
        instance.Origin = c.Xy(o["at"], 0);
        return instance;
    }

    private static Element MakeWire(Ctx c, JsonObject o)
    {
        var doc = c.Doc;
        // Both ends are resolved before anything is created, so a bad end fails without leaving a
        // half-made wire.
        var from = End(c, o, "from");
        var to = End(c, o, "to");
        var a = from.Origin;
        var b = to.Origin;
        // Without a "type" the first WireType the collector finds is used.
        var typeId = o["type"] is null
            ? new FilteredElementCollector(doc).OfClass(typeof(WireType)).FirstElementId()
            : c.Type(o).Id;
        // The middle vertex is pushed sideways by 300 mm, the existing comment's unit reading
        // MmPerFt as millimetres per foot. For a=(0,0,0) and b=(10,0,0), b-a crossed with Z is
        // (0,-10,0), which normalises to (0,-1,0), so the vertex lands at (5,-300/MmPerFt,0) and
        // the arc bulges toward -Y.
        var clear = (b - a).CrossProduct(XYZ.BasisZ).Normalize() * (300 / MmPerFt);
        // Any style other than "chamfer", including none, gives an arc wire.
        return Wire.Create(doc, typeId, In(c, o, "view").Id, o["style"]?.GetValue<string>() is "chamfer" ? WiringType.Chamfer : WiringType.Arc,
            new List<XYZ> { a, (a + b) / 2 + clear, b }, from, to);
    }

    // an electrical item back to the JSON it was built from: a circuit built from a chosen panel, a wire from its ends and style
    private static Dictionary<string, object?> ReadElectrical(Element e)
    {
        // Entries whose type matches no case return null, and so do panel schedule templates.
        var doc = e.Document;
        return e switch
        {
            ElectricalSystem c => new()
            {
                ["builder"] = "circuit",
                ["system"] = c.SystemType is not ElectricalSystemType.UndefinedSystemType ? c.SystemType.ToString() : null,
                ["panel"] = Ref(c.BaseEquipment?.Id, doc),
                ["members"] = c.Elements.Cast<Element>().Select(x => x.UniqueId).ToList(),
                ["number"] = c.BaseEquipment is null ? null : (object?)c.StartSlot,
                ["load_name"] = c.LoadName
            },
            Wire w => new()
            {
                ["builder"] = "wire",
                ["view"] = Ref(w.OwnerViewId, doc),
                ["circuit"] = Ref(w.MEPSystem?.Id, doc),
                ["from"] = Ref(Far(w, 0), doc),
                ["to"] = Ref(Far(w, 1), doc),
                ["type"] = Query.Type(w) is { } t ? $"{t.FamilyName}: {t.Name}" : null,
                ["style"] = w.WiringType is WiringType.Chamfer ? "chamfer" : "arc"
            },
            PanelScheduleView p when !p.IsPanelScheduleTemplate() => new()
                { ["builder"] = "panel_schedule", ["panel"] = Ref(p.GetPanel(), doc), ["name"] = p.Name },
            PanelScheduleSheetInstance s => new()
            {
                ["builder"] = "viewport",
                ["sheet"] = Ref(s.OwnerViewId, doc),
                ["view"] = Ref(s.ScheduleId, doc),
                ["at"] = new[] { Query.Mm(s.Origin.X), Query.Mm(s.Origin.Y) }
            },
            _ => null
        };
    }

    /// <summary>
    /// Takes the i-th End connector in Id order and returns the owner of the first element it
    /// connects to other than the wire itself. It returns null when there is no such connector or
    /// nothing is attached.
    /// </summary>
    private static ElementId? Far(Wire w, int i) =>
        w.ConnectorManager.Connectors.Cast<Connector>().Where(k => k.ConnectorType is ConnectorType.End)
            .OrderBy(k => k.Id).ElementAtOrDefault(i) is { } end
            ? end.AllRefs.Cast<Connector>().FirstOrDefault(r => r.Owner.Id != w.Id)?.Owner.Id
            : null;

    // a group keeps its member elements, so moving is retyping and moving the group's members
    private static XYZ Origin(Group g) => ((LocationPoint)g.Location).Point;

    /// <summary>
    /// The group's turn is the plan angle of the first member that has a curve location. A line
    /// from (0,0) to (0,5) gives atan2(5,0)=π/2, and a group with no curve members gives 0.
    /// </summary>
    private static double Turn(Group g) => g.GetMemberIds().Select(g.Document.GetElement)
        .Select(e => e.Location).OfType<LocationCurve>()
        .Select(l => l.Curve.GetEndPoint(1) - l.Curve.GetEndPoint(0))
        .Select(v => Math.Atan2(v.Y, v.X)).FirstOrDefault();

    /// <summary>
    /// Elements with neither a point nor a curve location fall back to their bounding-box minimum,
    /// or the origin when they have no box.
    /// </summary>
    private static XYZ Spot(Element e) => e.Location switch
    {
        LocationPoint p => p.Point,
        LocationCurve k => k.Curve.GetEndPoint(0),
        _ => e.get_BoundingBox(null)?.Min ?? XYZ.Zero
    };

    // a mirrored instance's members read back into the pattern's frame, so its shape
    // comes out reflected; a change carried to one would flip it without showing it
    private static void Same(Group g, Group x)
    {
        // Members are paired by their position in GetMemberIds, so the check assumes both
        // instances list corresponding members in the same order.
        var a = g.GetMemberIds().Select(i => Spot(g.Document.GetElement(i))).ToList();
        var b = x.GetMemberIds().Select(i => Spot(x.Document.GetElement(i))).ToList();
        // With pattern offsets (0,0),(1,0) and an instance turned by π/2 holding (0,0),(0,1), the
        // rotation maps (1,0) to (0,1) and the difference is zero. A reflected copy leaves a gap
        // above a millimetre in plan, and height is ignored.
        var turn = Transform.CreateRotation(XYZ.BasisZ, Turn(x) - Turn(g));
        if (a.Count != b.Count
            || a.Zip(b, (p, q) => turn.OfVector(p - a[0]) - (q - b[0]))
                .Any(v => new XYZ(v.X, v.Y, 0).GetLength() > 1.0 / MmPerFt)) // a millimetre
            throw new JsonRpcDispatchException("REVIT.GROUP_MIRRORED",
                $"group {x.Name} (id {x.Id}) is a mirrored copy of the type {g.GroupType.Name}: Revit's API can't carry a member's change to it; change the member in Revit's Edit Group");
    }

    // a patch cannot change a group under a group or a tag off its element, so open them
    // up, do the printing, and close them again (a print closes open editing groups)
    private static List<Parked> Park(UIApplication ui, Ctx c, List<JsonObject> objects, List<Element> deletes)
    {
        // Origins are recorded before any change, so MoveGroup and Unpark measure moves from where
        // the group stood before the print.
        foreach (var o in objects)
            if (Builder(o) == "group" && Old(c.Doc, o) is Group g) c.Origins[g.Id] = Origin(g);
        // Holds the GroupId of every element that is edited or deleted. Ungrouped elements add
        // InvalidElementId, which matches no group.
        var touched = objects.Select(o => Old(c.Doc, o)).Concat(deletes).OfType<Element>().Select(e => e.GroupId).ToHashSet();
        // Only pinned group entries whose own group holds a touched element are opened.
        var groups = objects.Where(o => (Builder(o) is "group" or "group_type") && Old(c.Doc, o) is { } g
            && g.Pinned && touched.Contains(g.Id)).ToList();
        var parked = new List<Parked>();
        if (groups.Count > 0) // a step that does nothing must not close anyone's editing group: no transaction there
            new ScriptContext { UIApp = ui }.Transact("Ixtavex print groups", () => OpenGroups(c, objects, groups, touched, parked));
        return parked;
    }

    private static void OpenGroups(Ctx c, List<JsonObject> objects, List<JsonObject> groups, HashSet<ElementId> touched, List<Parked> parked)
    {
        foreach (JsonObject o in groups)
        {
            Group g = (Group)Old(c.Doc, o);
            List<Group> older = g.GroupType.Groups.Cast<Group>().Where(x => x.Id != g.Id).ToList();
            // A group that is the only instance of its type needs no splitting, and a group
            // already retyped as another parked group's instance is skipped.
            if (older.Count == 0 || parked.Any(p => p.Others.Any(x => x.Item1.Id == g.Id))) continue;
            if (o["unique"]?.GetValue<bool>() ?? false)
            {
                // The members are recorded by id under the name "Type (entry id)" so Unpark can
                // build a fresh group of them. The entry is removed from the caller's list so the
                // print does not handle that group.
                c.Alone.Add((g.UniqueId, $"{g.GroupType.Name} ({o["id"]})", g.GetMemberIds()));
                g.UngroupMembers();
                objects.Remove(o);
                continue;
            }
            // Every other instance is checked for mirroring before anything is retyped, so a
            // mirrored copy throws before the split starts.
            foreach (Group x in older) Same(g, x);
            GroupType copy = (GroupType)g.GroupType.Duplicate($"{g.GroupType.Name} ({o["id"]})");
            // Each other instance keeps the unique ids of its members taken before retyping, plus
            // its turn relative to the pattern.
            Parked p = new Parked(g, copy, older.Select(x => (x, x.GetMemberIds().Select(i => c.Doc.GetElement(i).UniqueId).ToList(),
                Turn(x) - Turn(g))).ToList(), g.GetMemberIds(), o["unique"]?.GetValue<bool>() ?? false, o);
            parked.Add(p);
            foreach ((Group x, List<string> was, double _) in p.Others)
            {
                // Retyping rebuilds the instance's members with new ids, so each old unique id is
                // relinked to the member at the same position.
                x.GroupType = copy;
                var now = x.GetMemberIds();
                for (int i = 0; i < was.Count && i < now.Count; i++) c.Relink(was[i], c.Doc.GetElement(now[i]));
            }
        }
    }

    private static void Unpark(UIApplication ui, Ctx c, List<Parked> parked)
    {
        if (parked.Count == 0 && c.Alone.Count == 0) return;
        new ScriptContext { UIApp = ui }.Transact("Ixtavex print groups", () =>
        {
            foreach (var (id, name, members) in c.Alone)
            {
                // Members deleted during the print are dropped before regrouping.
                var g = c.Doc.Create.NewGroup(members.Where(i => c.Doc.GetElement(i) is not null).ToList());
                g.GroupType.Name = name;
                c.Relink(id, g);
            }
            foreach (var p in parked)
            {
                var (g, type, others, before, _, o) = p;
                var oldType = g.GroupType;
                var oldName = g.GroupType.Name;
                var oldUid = g.UniqueId;
                var oldAt = c.Origins[g.Id];
                var oldMembers = g.GetMemberIds();
                g.UngroupMembers();
                // The edited members form a new group, whose type becomes the one every instance
                // shares.
                var regrouped = c.Doc.Create.NewGroup(oldMembers);
                var newOrigin = Origin(regrouped);
                // diff is how far the new group's origin sits from where the group should be,
                // either the entry's "at" or its recorded origin. The other instances are moved by
                // diff, turned by their own angle, so they follow that shift in their own frame.
                var diff = newOrigin - (o["at"] is { } at ? c.Xy(at, newOrigin.Z) : oldAt);
                foreach (var (k, ids, turn) in others)
                {
                    k.GroupType = regrouped.GroupType;
                    var v = Transform.CreateRotation(XYZ.BasisZ, turn).OfVector(new(diff.X, diff.Y, 0));
                    if (!v.IsZeroLength()) ElementTransformUtils.MoveElement(c.Doc, k.Id, v);
                    var newMembers = k.GetMemberIds();
                    // Member j of the other instance is matched through the pattern's member
                    // before[j]. If before is [5,6,7] and 6 was deleted, leaving [5,7,9], then j=1
                    // is skipped and j=2 finds 7 at index 1.
                    for (var j = 0; j < ids.Count; j++)
                        if (oldMembers.IndexOf(before[j]) is var s && s >= 0 && s < newMembers.Count)
                            c.Relink(ids[j], c.Doc.GetElement(newMembers[s]));
                }
                // Both the old type and the copy are unused once the pattern is ungrouped and the
                // others are retyped.
                c.Doc.Delete(new List<ElementId> { oldType.Id, type.Id });
                // The original type name goes back on the rebuilt type, and the group's old unique
                // id is relinked to it.
                regrouped.GroupType.Name = oldName;
                c.Relink(oldUid, regrouped);
            }
        });
    }

    // a group is made from its listed members, or placed from a type the model has
    private static Element MakeGroup(Ctx c, JsonObject o)
    {
        // A non-empty "members" list builds a new group. Its type name is the text after the last
        // ": " of "type", so "Model Group: Desk" names the type "Desk".
        if (o["members"]?.AsArray() is { Count: > 0 } members)
        {
            var group = c.Doc.Create.NewGroup(members.Select(m => c.Find(m!.GetValue<string>()).Id).ToList());
            group.GroupType.Name = o["type"]!.GetValue<string>().Split(": ").Last();
            return group;
        }
        // Without members a placed group needs "at". Its height is the entry level's project
        // elevation, or 0 when there is no level.
        return c.Doc.Create.PlaceGroup(c.Xy((o["at"] ?? throw new KeyNotFoundException("a group of a type the model has needs at")),
                o["level"] is { } l ? c.LevelOf(l).ProjectElevation : 0), c.Type(o) as GroupType
            ?? throw new KeyNotFoundException($"{o["type"]} is no group type"));
    }

    // a group takes its type, and a move carries its members with it
    private static void MoveGroup(Ctx c, JsonObject o, Element e)
    {
        var g = (Group)e;
        // The type is compared as "Family: Name", the same form the entry uses, so a group is
        // retyped only when that text differs.
        if ($"{g.GroupType.FamilyName}: {g.GroupType.Name}" != o["type"]?.GetValue<string>())
            g.GroupType = c.Type(o) as GroupType ?? throw new KeyNotFoundException($"{o["type"]} is no group type");
        // The move is the vector from the recorded origin to "at" at the same height. Without a
        // recorded origin the group is not moved.
        if (o["at"] is { } at && c.Origins.TryGetValue(e.Id, out var was) && !(c.Xy(at, was.Z) - was).IsZeroLength())
            ElementTransformUtils.MoveElement(c.Doc, e.Id, c.Xy(at, was.Z) - was);
    }

    // revit changes an element inside a group only by building it again where it stands,
    // so a patch that does that refuses rather than doing the build under the change's back
    private static Element Loose(Element e)
    {
        // Any element that belongs to a group makes this throw instead of being rebuilt.
        if (e.GroupId != ElementId.InvalidElementId)
            throw new JsonRpcDispatchException("REVIT.GROUPED",
                $"Revit changes it only by building it again, outside its group {e.Document.GetElement(e.GroupId).Name}; take the group's entry out of the file (it is ungrouped) to change it so");
        return e;
    }

    // an element is unpinned when its entry asks for it
    private static Element Unpinned(JsonObject o, Element? e)
    {
        // Only an explicit "unpin": true unpins, and a null element is passed through unchanged.
        if (e is not null && (o["unpin"]?.GetValue<bool>() ?? false)) e.Pinned = false;
        return e!;
    }

    // an element made in a design option lives there: the main model has none
    internal static string? Option(DesignOption? d) => d is null ? null
        : d.Document.GetElement(d.get_Parameter(BuiltInParameter.OPTION_SET_ID).AsElementId())?.Name + ": "
          + (d.get_Parameter(BuiltInParameter.OPTION_NAME)?.AsString() ?? d.Name);

    private static Element InOption(JsonObject o, Element e)
    {
        // A missing "design_option" means the main model, so it matches only an element with no
        // design option. The comparison text is "Set: Option".
        if (Option(e.DesignOption) != o["design_option"]?.GetValue<string>())
            throw new JsonRpcDispatchException("REVIT.DESIGN_OPTION",
                $"Revit builds only into the design option open for editing, " +
                $"now {Option(e.DesignOption) ?? "the main model"}; open {o["design_option"]?.GetValue<string>() ?? "the main model"} " +
                "in Revit (Manage > Design Options) and print again");
        return e;
    }
}
