/*
 * Applies a print to a Revit document inside one enclosing transaction. After setup it snapshots
 * the curve of every ungrouped wall, loads families, and performs the requested deletes. It then
 * creates, updates or rebuilds each object in its own sub-transaction, so a refused change rolls
 * back alone and is reported in failed. Next it refuses the print if too many unasked rebuilds
 * happened, maps elements back to object ids, and carries marks and worksets onto MEP run parts
 * before joins and physics.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static partial class Print
{
    /// <summary>
    /// The print's one transaction: setup, families, deletes, then each object in its own sub-transaction, then
    /// pieces, marks, joins and physics. Runs inside <see cref="Run"/>'s Transact.
    /// </summary>
    static void Rebuild(Document doc, Ctx c, JsonObject? p, List<JsonObject> objects, List<JsonObject> later,
        List<Element> deletes, List<object> failed, List<string> rebuilt)
    {
        {
            Setup(c, p?["setup"], failed);
            foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall)))
                if (w.GroupId == ElementId.InvalidElementId && w.Location is LocationCurve l)
                    c.Lines[w.Id] = l.Curve.Clone();
            // Kept apart from c.Lines, which later steps change, so a failed object can put back
            // the curve its wall had before the print.
            var lines = new Dictionary<ElementId, Curve>(c.Lines);
            c.Load(p?["families"], failed);

            // Each is fetched again by the id it had before any delete: a rollback leaves the handles it touched
            // stale, and one taken down with an earlier delete is gone already.
            foreach (var e in deletes.Where(y => y is not Opening).Select(y => y.Id).ToList().Select(doc.GetElement).OfType<Element>())
            {
                using var sub = new SubTransaction(doc);
                var id = e.UniqueId;
                (string Category, string Name) gone = (e.Category?.Name, e.Name);
                sub.Start();
                try
                {
                    if (e is Group g) g.UngroupMembers();
                    else Remove(c, e);
                    doc.Regenerate();
                    sub.Commit();
                }
                catch (Exception ex) when (Refused(ex))
                {
                    sub.RollBack();
                    failed.Add(new { id, error = $"not deleted: Revit refused it ({gone.Category} {gone.Name}): {ex.Message}" });
                }
            }
            foreach (var o in objects.Except(later))
            {
                var id = o["id"]!.GetValue<string>();
                using var sub = new SubTransaction(doc);
                sub.Start();
                try
                {
                    var was = Unpinned(o, Old(doc, o));
                    // rebuild is true when an old element exists but can't be changed in place, so it
                    // must be deleted and built anew.
                    var rebuild = was is not null && !InPlace(c, o, was);
                    if (rebuild && o["rebuild"]?.GetValue<bool>() == false)
                        throw new InvalidOperationException(
                            "Revit can't change it in place here, and rebuilding it would take down what stands on it");
                    // Only a rebuild deletes anything here; the elements Remove returns go to
                    // Reteed with this object's id once the new element exists.
                    var others = rebuild ? Remove(c, Loose(was)) : new();
                    // An element changed in place is kept as it is; otherwise the element from
                    // Build passes through InOption first.
                    var made = was is not null && !rebuild ? was : InOption(o, Build(c, o));
                    Reteed(c, id, others);
                    Fields(c, o, made);
                    doc.Regenerate();
                    if (made != was) Unmark(made);
                    sub.Commit();
                    // Recorded only after the commit, so a rolled-back object leaves no entry;
                    // MadeIds keeps the id used to refetch handles that a later rollback
                    // invalidates.
                    c.Made[id] = made;
                    c.MadeIds[id] = made.Id;
                    if (rebuild) rebuilt.Add(id);
                }
                catch (Exception ex) when (Refused(ex))
                {
                    sub.RollBack();
                    c.Pieces.Remove(id);
                    // The rollback restores the old wall; [Lines] still points at the curve of the
                    // one this attempt already deleted, which no longer exists, and every join after
                    // it would keep that gap.
                    var gone = Old(doc, o);
                    if (gone is not null && lines.TryGetValue(gone.Id, out var curve))
                        c.Lines[gone.Id] = curve;
                    // Made entries from earlier objects whose handles this rollback invalidated
                    // are fetched again by their stored ids.
                    foreach (var k in c.Made.Keys.Where(k => !c.Made[k].IsValidObject && c.MadeIds.ContainsKey(k)).ToList())
                        c.Made[k] = doc.GetElement(c.MadeIds[k])!;
                    failed.Add(new { id, error = ex.Message });
                }
            }
            // Only objects without their own rebuild key count. With rebuild_room 2, three such
            // rebuilds give 3 > 2 and the throw abandons the whole print; two would pass.
            if (p?["rebuild_room"]?.GetValue<int>() is int room
                && objects.Count(o => o["rebuild"] == null && rebuilt.Contains(o["id"]!.GetValue<string>())) is var rebuilds
                && rebuilds > room)
                throw new JsonRpcDispatchException("REVIT.ROLLED_BACK",
                    $"Not printed, nothing changed: it would also rebuild {rebuilds} bar sets, " +
                    $"past the {room} more deletes or rebuilds a print makes unasked. " +
                    "If that is meant, print again with confirm_deletes: true.");

            // Pieces are mapped first and made elements second, so where both name the same
            // element the made entry's id wins; pieces that no longer resolve are skipped.
            foreach (var (id, pieces) in c.Pieces)
                foreach (var piece in pieces.Select(doc.GetElement).OfType<Element>()) c.Whose[piece.Id] = id;
            foreach (var (id, element) in c.Made) c.Whose[element.Id] = id;

            foreach (var id in c.Pieces.Keys.Union(c.Made.Keys))
            {
                if (c.Get(id) is MEPCurve run)
                {
                    var o = objects.FirstOrDefault(y => y["id"]!.GetValue<string>() == id);
                    // Without a print object for this run, its current Mark and Comments are
                    // reused, so the parts follow the run.
                    var mark = o is null
                        ? new() { ["Mark"] = run.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString(),
                                  ["Comments"] = run.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString() }
                        : o["params"]?.AsObject() ?? new JsonObject();
                    // n rises before each MEP part, so with Mark P4 the first part gets P4.2 and
                    // the next P4.3; an empty Mark and Comments are copied unchanged.
                    var n = 1;
                    foreach (var part in Parts(c, id, run).Where(x => x.Id != run.Id))
                    {
                        // Parts on another workset are moved to the run's, including the non-MEP
                        // parts skipped below.
                        if (doc.IsWorkshared && part.WorksetId != run.WorksetId)
                            part.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM).Set(run.WorksetId.IntegerValue);
                        if (part is not MEPCurve) continue;
                        n++;
                        foreach (var (key, value) in mark.Where(x => x.Key is "Mark" or "Comments"))
                            Assign(part, key, key == "Mark" && value?.ToString() is { Length: > 0 } m
                                ? $"{m}.{n}" : value);
                    }
                }
            }
            // Runs after Whose and the marks are settled.
            Joins(c, p, failed);
            Physics(c, objects, failed);
        }
    }
}
