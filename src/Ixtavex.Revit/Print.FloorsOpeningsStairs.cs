/*
 * Builds Revit elements from JSON drafts: beams, floors and ceilings (handing roofs and ramps to
 * other builders), rooms and spaces, floor, shaft and wall openings, hosted families, and stairs
 * with their railings. Each Make method reads the level, type and geometry through Ctx helpers and
 * returns the new element. Later handles deferred drafts one at a time, each inside its own
 * transaction group, and records results in c.Made and c.Stairs so later drafts can find earlier
 * stairs and railings. Flights, Runs and Walk read an existing stair back into draft form.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Ixtavex.Core;
using Draft = System.Collections.Generic.Dictionary<string, object?>;
namespace Ixtavex.Revit;
public static partial class Print {
 // ---- beam --------------------------------------------------------------
 static Element MakeBeam(Ctx c, JsonObject o) {
  var level = c.LevelOf(o["level"]);
  // The curve lies at the level's elevation plus the draft's offset, which is 0 when no offset is
  // given.
  var curve = OnAxis(c.CurveOf(o, level.ProjectElevation + (c.Ft(o["offset"]) ?? 0)));
  var beam = c.Doc.Create.NewFamilyInstance(curve, c.Symbol(o), level,
   StructuralType.Beam);
  // The reference level is set only when that parameter exists and is writable.
  if (beam.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM) is { IsReadOnly: false } b)
   _ = b.Set(level.Id);
  Ends(beam, c.Ft(o["offset"]) ?? 0);
  return beam;
 }
 /// <summary>
 /// Sets Z justification to 0, then writes the same offset to both end elevations; concrete family
 /// instances also get 0 for start and end Z justification.
 /// </summary>
 static void Ends(Element beam, double offset) {
  _ = beam.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(0);
  foreach (var p in new[] { BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION,
   BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION }) {
   if (beam.get_Parameter(p) is { IsReadOnly: false } x) _ = x.Set(offset);
  }
  if (beam is FamilyInstance { StructuralMaterialType: StructuralMaterialType.Concrete } fi) {
   foreach (var p in new[] { BuiltInParameter.START_Z_JUSTIFICATION,
    BuiltInParameter.END_Z_JUSTIFICATION })
    if (fi.get_Parameter(p) is { IsReadOnly: false } x) _ = x.Set(0);
  }
 }
 // ---- outline family ----------------------------------------------------
 // Floor, ceiling, roof, ramp: a closed boundary plus any holes
 static Element MakeOutline(Ctx c, JsonObject o) {
  var level = c.LevelOf(o["level"]);
  var z = level.ProjectElevation;
  // The outer loop comes first and the holes follow; with no "holes" the list holds only the
  // outline.
  var loops = new List<CurveLoop> { c.Loop(o["outline"], z) };
  loops.AddRange((o["holes"]?.AsArray() ?? []).Select(h => c.Loop(h, z)));
  var type = c.Type(o);
  // Roofs and ramps are passed to their own builders before the loops are used.
  if (type is RoofType) return MakeRoof(c, o);
  if (type.Category is { } cat && cat.BuiltInCategory == BuiltInCategory.OST_Ramps) return MakeRamp(c, o);
  Element made;
  if (type is CeilingType) {
   made = Ceiling.Create(c.Doc, loops, type.Id, level.Id);
  } else if (o["settings"]?["slope_arrow"] is { } arrow) {
   var line = Line.CreateBound(c.Xy(arrow[0], z), c.Xy(arrow[1], z));
   // The slope is rise divided by arrow length, so a 1 ft rise over a 10 ft arrow gives 0.1. A
   // slope arrow without "rise" throws on .Value, and Refused treats that as a refusal.
   made = Floor.Create(c.Doc, loops, type.Id, level.Id, false, line, c.Ft(o["settings"]!["rise"])!.Value / line.Length);
  } else {
   made = Floor.Create(c.Doc, loops, type.Id, level.Id);
  }
  // Offset picks the offset parameter for the element that was made, and it is set to 0 when the
  // draft has no offset.
  _ = made.get_Parameter(Offset(made)).Set(c.Ft(o["offset"]) ?? 0);
  if (made is Floor && c.Flag(o, "structural")) _ = made.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).Set(1);
  return made;
 }
 // ---- space -------------------------------------------------------------
 static Element MakeRoom(Ctx c, JsonObject o) {
  var level = c.LevelOf(o["level"]);
  // Only X and Y are used, so the height passed here does not matter.
  var at = c.Xy(o["at"], 0);
  // A builder of "space" makes an MEP space; any other builder makes a room.
  Element made = Builder(o) is "space"
   ? c.Doc.Create.NewSpace(level, new UV(at.X, at.Y))
   : c.Doc.Create.NewRoom(level, new UV(at.X, at.Y));
  Fill(made, o);
  return made;
 }
 /// <summary>
 /// Writes name, number and the four finishes from settings; a key that is absent or null, or a
 /// parameter the element lacks, is skipped.
 /// </summary>
 static void Fill(Element room, JsonObject o) {
  var s = o["settings"];
  foreach (var (key, p) in new (string, BuiltInParameter)[] { ("name", BuiltInParameter.ROOM_NAME),
   ("number", BuiltInParameter.ROOM_NUMBER) }) {
   if (s?[key]?.GetValue<string?>() is { } v) _ = room.get_Parameter(p)?.Set(v);
  }
  foreach (var (key, p) in new (string, BuiltInParameter)[] { ("floor", BuiltInParameter.ROOM_FINISH_FLOOR),
   ("wall", BuiltInParameter.ROOM_FINISH_WALL), ("ceiling", BuiltInParameter.ROOM_FINISH_CEILING),
   ("base", BuiltInParameter.ROOM_FINISH_BASE) }) {
   if (s?["finishes"]?[key]?.GetValue<string?>() is { } v) _ = room.get_Parameter(p)?.Set(v);
  }
 }
 // ---- openings ----------------------------------------------------------
 static Element MakeOpening(Ctx c, JsonObject o) {
  // "type" is required. "floor" and "shaft" are handled by name, and any other value is treated as
  // a wall opening.
  switch (o["type"]!.GetValue<string>()) {
  case "floor": {
    var host = c.Host(o);
    // The outline is placed at the top of the host's bounding box.
    var top = host.get_BoundingBox(null).Max.Z;
    return c.Doc.Create.NewOpening(host, c.Curves(o["outline"], top), true);
   }
  case "shaft": {
    var level = c.LevelOf(o["level"]);
    // The shaft runs from "level" to "top_level", and its profile sits at the base level's
    // elevation.
    return c.Doc.Create.NewOpening(level, c.LevelOf(o["top_level"]), c.Curves(o["outline"], level.ProjectElevation));
   }
  default:
   var (min, max) = WallHole(c, o);
   return c.Doc.Create.NewOpening((Wall)c.Host(o), min, max);
  }
 }
 /// <summary>
 /// Gives opposite corners of the hole. min is the point minus half the width along the wall; max
 /// is the point plus half the width plus the height straight up. With width 4, height 7 and the
 /// point at (10,0,z) on a wall along X, the corners are (8,0,z) and (12,0,z+7).
 /// </summary>
 static (XYZ min, XYZ max) WallHole(Ctx c, JsonObject o) {
  if (((Wall)c.Host(o)).Location is LocationCurve { Curve: Line axis }) {
   var along = axis.Direction * (c.Ft(o["settings"]!["width"])!.Value / 2);
   var at = c.Xy(o["at"], c.LevelOf(o["level"]).ProjectElevation + (c.Ft(o["offset"]) ?? 0));
   return (at - along, at + along + XYZ.BasisZ * c.Ft(o["settings"]!["height"])!.Value);
  }
  // A curved wall has no axis to hold the opening against
  throw new Ixtavex.Core.JsonRpcDispatchException("REVIT.INVALID_INPUT", "a wall opening needs a straight wall");
 }
 // ---- hosted ------------------------------------------------------------
 // Doors, windows, generic families placed in a host
 static Element MakeHosted(Ctx c, JsonObject o) {
  var level = c.LevelOf(o["level"]);
  var made = c.Doc.Create.NewFamilyInstance(c.Xy(o["at"], level.ProjectElevation), c.Symbol(o), c.Host(o),
   level, StructuralType.NonStructural);
  // The offset becomes the sill height only when one is given.
  if (c.Ft(o["offset"]) is { } offset) _ = made.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(offset);
  Swing(c, o, made);
  return made;
 }
 static void Swing(Ctx c, JsonObject o, FamilyInstance made) {
  // A flip happens only when the current state differs from the request, so the same draft can be
  // applied again without toggling back.
  if (o["settings"]?["flip_facing"]?.GetValue<bool>() is { } f && made.FacingFlipped != f) made.flipFacing();
  if (o["settings"]?["flip_hand"]?.GetValue<bool>() is { } h && made.HandFlipped != h) made.flipHand();
 }
 // A refused operation is reported per element; anything else is left to the
 // whole-batch transaction so an unexpected failure cannot leave part done
 static bool Refused(Exception ex) => ex is Autodesk.Revit.Exceptions.ApplicationException
  or JsonRpcDispatchException or KeyNotFoundException or InvalidOperationException;
 // ---- stairs and railings -----------------------------------------------
 static void Later(UIApplication ui, Ctx c, List<JsonObject> later, List<object> failed, List<string> rebuilt) {
  foreach (var o in later) {
   var id = o["id"]!.GetValue<string>();
   var old = Old(c.Doc, o);
   try {
    bool keep;
    using (var group = new TransactionGroup(c.Doc, "Ixtavex print")) {
     group.Start();
     // An existing element is kept only when "rebuild" is explicitly false; if "rebuild" is
     // missing, the element is rebuilt.
     keep = old is not null && o["rebuild"]?.GetValue<bool>() is false;
     // The stair is built before Transact because its edit scope commits its own transactions
     // inside the group.
     var stair = Builder(o) == "stair" && !keep ? MakeStair(c, o) : null;
     var replaced = false;
     // Keyed by id so a later child finds an earlier stair or host railing
     c.Made[id] = new ScriptContext { UIApp = ui }.Transact("Ixtavex print", () => {
      Element e;
      if (keep) {
       e = Kept(c, o, old!);
      } else {
       if (stair is not null) {
        e = stair;
       } else {
        // MakeOnLater either claims a railing the stair already made or draws a new one.
        var made = MakeOnLater(c, o, old, out var kind);
        // The old element is deleted only after its replacement exists.
        if (old is not null) c.Doc.Delete(old.Id);
        // A stair carries its railings, so it is never rebuilt around them
        if (Builder(o) != "platform_railing" && Builder(o) != "stair" && stair is null
         && kind != RailingPlacement.Auto) {
         // When a railing is drawn on a host stair, the stair railing that Claim returns is
         // deleted so it does not stay alongside the drawn one.
         var hostRailing = Claim(c, o, old);
         if (hostRailing is not null) c.Doc.Delete(hostRailing.Id);
        }
        // Only elements that replaced an existing one are reported as rebuilt; new ones are not.
        replaced = old is not null;
        e = made;
       }
      }
      return e;
     });
     // Assimilate merges the stair scope and the transaction into one undo step.
     group.Assimilate();
     if (replaced) rebuilt.Add(id);
    }
   } catch (Exception ex) when (Refused(ex)) {
    PluginLog.Error("print " + id, ex);
    failed.Add(new { id, message = ex.Message });
   }
  }
 }
 static Element Kept(Ctx c, JsonObject o, Element old) {
  // The type is changed only when it differs.
  if (old.GetTypeId() != c.Type(o).Id) old.ChangeTypeId(c.Type(o).Id);
  // The height offset is applied only to railings whose host is not a stair.
  if (old is Railing r && c.Doc.GetElement(r.HostId) is not Stairs)
   _ = r.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET).Set(c.Ft(o["offset"]) ?? 0);
  return old;
 }
 static Stairs MakeStair(Ctx c, JsonObject o) {
  var doc = c.Doc;
  var level = c.LevelOf(o["level"]);
  using var edit = new StairsEditScope(doc, "Ixtavex print stair");
  var stair = (Stairs)doc.GetElement(edit.Start(level.Id, c.LevelOf(o["top_level"]).Id));
  using (var t = new Transaction(doc, "Ixtavex print stair")) {
   _ = t.Start();
   stair.ChangeTypeId(c.Type(o).Id);
   // The flights are the main "line" followed by settings.flights; each is a pair of points, and
   // their height is set aside here.
   var drawn = ((o["line"], (o["settings"]?["flights"]?.AsArray() ?? [])) switch { var (l, f) => new[] { l }.Concat(f) })
    .Select(f => (a: c.Xy(f![0], 0), b: c.Xy(f![1], 0))).ToList();
   var tread = ((StairsType)c.Type(o)).MinTreadDepth;
   // Risers are counted per flight as round(length / tread) + 1 and then summed: two 10 ft flights
   // with a 1 ft tread give 11 + 11 = 22.
   stair.DesiredRisersNumber = drawn.Sum(f => (int)Math.Round(f.a.DistanceTo(f.b) / tread) + 1);
   StairsRun? below = null;
   foreach (var (a, b) in drawn) {
    // Each run starts at the level's elevation plus the top elevation of the run before it; the
    // first run uses only the level's elevation.
    var up = XYZ.BasisZ * (level.ProjectElevation + (below?.TopElevation ?? 0));
    var run = StairsRun.CreateStraightRun(doc, stair.Id,
     Line.CreateBound(a + up, b + up), StairsRunJustification.Center);
    if (c.Ft(o["settings"]?["width"]) is { } w) run.ActualRunWidth = w;
    // An automatic landing joins each run to the one before it.
    if (below is not null) StairsLanding.CreateAutomaticLanding(doc, below.Id, run.Id);
    below = run;
   }
   _ = t.Commit();
  }
  // The edit scope's commit is where the stair's changes land: it counts as the request's commit time.
  var commitWatch = System.Diagnostics.Stopwatch.StartNew();
  _ = edit.Commit(new Failures());
  // Commit time is added only when timing is being collected.
  if (PluginLog.Timing.Value is { } split) split.CommitMs += commitWatch.ElapsedMilliseconds;
  // Its railings are its own, claimed by where they sit rather than drawn again.
  c.Stairs.Add(stair.Id);
  return stair;
 }
 /// <summary>
 /// Runs are sorted by base elevation, so the first is the lowest.
 /// </summary>
 internal static List<StairsRun> Runs(Stairs s) => s.GetStairsRuns().Select(i => (StairsRun)s.Document.GetElement(i))
  .OrderBy(r => r.BaseElevation).ToList();
 /// <summary>
 /// Returns the start of the first path curve and the end of the last one, or null when the run has
 /// no path.
 /// </summary>
 internal static double[][]? Walk(StairsRun r) {
  var p = r.GetStairsPath();
  if (p is null) return null;
  return [Query.Point(p.First().GetEndPoint(0)), Query.Point(p.Last().GetEndPoint(1))];
 }
 // Every flight after the first, with the level this stair tops out at
 static Draft Flights(Stairs s) => new() {
  ["top_level"] = s.Document.GetElement(s.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM).AsElementId())?.Name,
  ["settings"] = new Draft {
   ["flights"] = Runs(s).Skip(1).Select(Walk).OfType<double[][]>().Select(w => w.Select(p => p.Take(2))).ToList(),
   ["width"] = Runs(s).FirstOrDefault()?.ActualRunWidth * MmPerFt,
  },
 };
 /// <summary>
 /// Returns null unless "host" names a Stairs element. For a stair made in this run, it picks the
 /// untaken railing whose plan midpoint lies nearest this line's midpoint; otherwise it returns the
 /// old element only if it is one of the stair's railings. A returned railing's type is made to
 /// match the draft.
 /// </summary>
 static Railing? Claim(Ctx c, JsonObject o, Element? old) {
  if (o["host"]?.GetValue<string>() is not { } stair || c.Get(stair) is not Stairs s) return null;
  var railings = s.GetAssociatedRailings();
  Railing? r;
  if (c.Stairs.Contains(s.Id)) {
   // The line is chained at height 0 because railings are compared in plan.
   var line = Arcs.Chain(o["line"]!.AsArray(), 0, false);
   var mid = (line[0].GetEndPoint(0) + line.Last().GetEndPoint(1)) / 2;
   // Each railing is compared by where it sits; only one not already taken counts
   var taken = c.Made.Values.Select(e => e.Id).ToHashSet();
   r = railings.Where(i => !taken.Contains(i)).Select(i => (Railing)c.Doc.GetElement(i))
    .OrderBy(x => Flat(Middle(x)).DistanceTo(mid)).FirstOrDefault();
  } else {
   r = old is Railing h && railings.Contains(h.Id) ? h : null;
  }
  if (r is not null && r.GetTypeId() != c.Type(o).Id) r.ChangeTypeId(c.Type(o).Id);
  return r;
 }
 /// <summary>How a later railing came to be: claimed from the stair that made it (Auto), or drawn from its line.</summary>
 enum RailingPlacement { Auto, Drawn }
 /// <summary>A railing of a stair made in this run is the stair's own, claimed by where it sits; any other is drawn anew
 /// from its line.</summary>
 static Element MakeOnLater(Ctx c, JsonObject o, Element? old, out RailingPlacement kind) {
  // A claim counts only when it is a different element from the old one; otherwise a new railing
  // is drawn.
  if (Claim(c, o, old) is { } own && own.Id != old?.Id) { kind = RailingPlacement.Auto; return own; }
  kind = RailingPlacement.Drawn;
  return MakeRailing(c, o);
 }
 /// <summary>
 /// This is the midpoint of the chord from the path's first point to its last, not a point along
 /// the path.
 /// </summary>
 static XYZ Middle(Railing x) { var p = x.GetPath(); return (p.First().GetEndPoint(0) + p.Last().GetEndPoint(1)) / 2; }
 static XYZ Flat(XYZ p) => new(p.X, p.Y, 0);
 static Railing MakeRailing(Ctx c, JsonObject o) {
  var level = c.LevelOf(o["level"]);
  var line = Arcs.Chain(o["line"]!.AsArray(), level.ProjectElevation, false);
  // A single curve passes through OnAxis, while a chain of several curves is used as it is.
  var railing = Railing.Create(c.Doc,
   CurveLoop.Create(line.Count != 1 ? line : [OnAxis(line[0])]),
   c.Type(o).Id, level.Id);
  _ = railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET).Set(c.Ft(o["offset"]) ?? 0);
  // The railing gets a host only when the draft names one.
  if (o["host"] is not null) railing.HostId = c.Host(o).Id;
  return railing;
 }
}
