using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixtavex.Core;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace Ixtavex.Revit;

/// <summary>
/// Everything about the drawing package at once, and nothing that lets two
/// members of it disagree because they were written at different times.
///
/// A sheet is a page: who drew it, who checked it, what version of the set it
/// is. Its number is its place in the set, and a set is not the stack of views
/// that happen to be open. So this is the whole package in one operation: the
/// sheets and what goes on them, the order, which schedules sit where, and the
/// view each drawing shows. One transaction group for all of it.
/// </summary>
public static class Sheets
{
 private const double Strip = 0.2;

 public static object Run(UIApplication ui, JsonObject? p)
 {
  var clock = System.Diagnostics.Stopwatch.StartNew();
  DocumentSession.Bind(ui, p);
  Failures.Begin();
  var context = new ScriptContext { UIApp = ui };
  var doc = context.Doc;

  var rows = p?["sheets"]?.AsArray().Select(r => r!.AsObject()).ToList() ?? [];
  var renumber = p?["renumber"]?.AsArray().Select(r => r!.AsObject())
                  .Select(r => (From: PluginRuntime.GetRequiredString(r, "from"),
                                To: PluginRuntime.GetRequiredString(r, "to"))).ToList() ?? [];
  var pin = PluginRuntime.GetOptionalBool(p, "pin") ?? false;

  var made = new List<string>();
  var couldNot = new List<object>();
  var placed = 0;
  var pinned = 0;

  using var group = new TransactionGroup(doc, "Ixtavex sheets");
  group.Start();

  // Renumbering is a swap, and two sheets cannot carry the same number, so
  // each goes out first: to one no sheet has, to where it is going afterwards.
  if (renumber.Count > 0)
   context.Transact("Ixtavex sheets: renumber", () =>
   {
    // FindSheet is resolved for every move before any number changes, so a "from" refers to the
    // number as it stood before this renumber.
    var moves = renumber.Select(r => (Sheet: context.FindSheet(r.From), To: r.To)).ToList();
    // Each sheet first takes a fresh 32-character GUID number, so a chain or swap such as
    // A101->A102 and A102->A101 never has two sheets holding one number at once; the real numbers
    // go on only after every sheet has let go of its old one.
    foreach (var m in moves) m.Sheet.SheetNumber = Guid.NewGuid().ToString("N");
    foreach (var m in moves) m.Sheet.SheetNumber = m.To;
   });

  var all = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
  // New views go where the views stand on the first of these sheets that
  // already has some, so the set lines up. It changes nothing already there.
  var goBy = rows.Select(row => all.FirstOrDefault(s => Same(s.SheetNumber, PluginRuntime.GetRequiredString(row, "number"))))
   .FirstOrDefault(s => s?.GetAllViewports().Count > 0);
  // Spots are the go-by sheet's viewport centres, read top row first and then left to right. Y is
  // rounded to 0.1 so centres a hair apart count as one row: 0.74 and 0.76 both sort as 0.8.
  var spots = goBy == null ? null
   : goBy.GetAllViewports().Select(id => ((Viewport)doc.GetElement(id)).GetBoxCenter())
    .OrderByDescending(c => Math.Round(c.Y, 1)).ThenBy(c => c.X).ToList();

  context.Transact("Ixtavex sheets", () =>
  {
   foreach (var row in rows)
   {
    var number = PluginRuntime.GetRequiredString(row, "number");
    var title = PluginRuntime.GetOptionalString(row, "title");
    var sheet = all.FirstOrDefault(s => Same(s.SheetNumber, number));
    if (sheet == null)
    {
     sheet = ViewSheet.Create(doc, TitleBlock(doc,
      PluginRuntime.GetOptionalString(row, "title_block") ?? PluginRuntime.GetOptionalString(p, "title_block")));
     sheet.SheetNumber = number;
     if (title != null) sheet.Name = title;
     made.Add(number);
    }
    else if (title != null && !Same(sheet.Name, title))
    {
     couldNot.Add(new { sheet = number, why = $"it already exists as \"{sheet.Name}\" and is not renamed" });
    }

    var onPage = sheet.GetAllPlacedViews();
    var wanted = new List<View>();
    foreach (var id in row["views"]?.AsArray().Select(v => (string)v!) ?? [])
    {
     View view;
     try { view = context.FindView(id); }
     catch (InvalidOperationException ex) { couldNot.Add(new { sheet = number, view = id, why = ex.Message }); continue; }
     // A view already on this sheet is skipped quietly; it is not reported as a problem.
     if (onPage.Contains(view.Id)) continue;

     // Revit decides whether the view can go on this sheet; when it cannot,
     // the answer says where it already is.
     if (Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id)) wanted.Add(view);
     else couldNot.Add(new { sheet = number, view = id, why = Taken(doc, view) });
    }

    // A spot is free where no box already on this sheet covers it. Without
    // enough free spots for what is left, the new views go on a grid.
    var boxes = sheet.GetAllViewports().Select(id => ((Viewport)doc.GetElement(id)).GetBoxOutline()).ToList();
    // A spot counts as covered when it falls inside a box's outline, edges included.
    var free = spots?.Where(c => !boxes.Any(b => b.MinimumPoint.X <= c.X && c.X <= b.MaximumPoint.X
                                              && b.MinimumPoint.Y <= c.Y && c.Y <= b.MaximumPoint.Y)).ToList();
    // Free spots are used only when there are at least as many as wanted views; otherwise every
    // new view goes on the grid, and free spots are never mixed with grid cells.
    var grid = free?.Count >= wanted.Count ? free : Grid(doc, sheet, onPage.Count, wanted.Count);
    for (var i = 0; i < wanted.Count; i++)
     Viewport.Create(doc, sheet.Id, wanted[i].Id, grid[i]);
    placed += wanted.Count;

    // Pinning covers every viewport on the sheet, including those placed before this run; the
    // count only includes ones that were unpinned.
    if (pin)
     foreach (var box in sheet.GetAllViewports().Select(id => doc.GetElement(id)).Where(v => !v.Pinned))
     {
      box.Pinned = true;
      pinned++;
     }
   }
  });

  // Copies of go-by sheets for another level, when asked for.
  var like = p?["like"] as JsonObject;
  // Like runs after the sheets pass, so it sees sheets made above.
  var copied = like == null ? null : context.Transact("Ixtavex sheets: like", () => Like(context, like));

  // Assimilate merges the renumber, sheets and like transactions into one undo step.
  group.Assimilate();
  return new
  {
   made, placed, pinned, renumbered = renumber.Count, couldNot,
   views = copied,
   seconds = Math.Round(clock.Elapsed.TotalSeconds, 1),
   failures = Failures.Seen.ToList(),
  };
 }

 /// <summary>
 /// Copies of go-by sheets for another level: each new sheet takes the go-by's
 /// title block, fields and schedules, and a copy of each of its views made for
 /// that level, placed where the original sits. A number that is already a
 /// sheet only gets the fields given.
 /// </summary>
 private static List<object> Like(ScriptContext context, JsonObject like)
 {
  var doc = context.Doc;
  var levelName = PluginRuntime.GetRequiredString(like, "level");
  var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
              .FirstOrDefault(l => Same(l.Name, levelName))
              ?? throw Input($"No level \"{levelName}\" in this model.");
  var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
               .ToDictionary(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase);
  var problems = new List<object>();
  var work = new List<(ViewSheet Sheet, string Number, string? Title, JsonObject? Fields)>();
  foreach (var row in like["sheets"]?.AsArray().Select(r => r!.AsObject()) ?? [])
  {
   var from = PluginRuntime.GetRequiredString(row, "from");
   var number = PluginRuntime.GetRequiredString(row, "number");
   if (sheets.TryGetValue(number, out var existing))
   {
    var kept = new List<string>();
    var block = TitleBlockOn(doc, existing);
    // For a number that is already a sheet, fields are looked up on the sheet first and its title
    // block second.
    Element[] on = block == null ? [existing] : [existing, block];
    Fill(on, row["fields"] as JsonObject, kept);
    problems.Add(new { sheet = from, copy = number, id = ModelCheck.Id(existing.Id),
     why = "this number is already a sheet: only fields given are set", copied = Left(on, from), kept });
   }
   else work.Add((context.FindSheet(from), number, PluginRuntime.GetOptionalString(row, "title"), row["fields"] as JsonObject));
  }

  // Where each go-by viewport sits, so its copy lands in the same place.
  var centers = work.SelectMany(r => r.Sheet.GetAllViewports()).Distinct()
   .ToDictionary(id => id, id => ((Viewport)doc.GetElement(id)).GetBoxCenter());
  // The level most of the go-by plans are on: the copies rise by its
  // distance to the new level.
  var floor = work.SelectMany(r => r.Sheet.GetAllPlacedViews()).Select(doc.GetElement).OfType<ViewPlan>()
   .Select(v => v.GenLevel).Where(l => l != null)
   .GroupBy(l => l!.Id).OrderByDescending(g => g.Count()).FirstOrDefault()?.First();
  // Null when no go-by sheet shows a plan with a level; CopyView then leaves section and elevation
  // crops where they are.
  var rise = level.Elevation - floor?.Elevation;
  var viewNames = new FilteredElementCollector(doc).OfClass(typeof(View)).Select(v => v.Name)
   .ToHashSet(StringComparer.OrdinalIgnoreCase);
  // Each copy by the name of the view it was made from, so markers can be
  // pointed at it afterwards.
  var copies = new Dictionary<string, View>(StringComparer.OrdinalIgnoreCase);
  // Viewports are not created inside the sheet loop. They are queued with their go-by viewport and
  // the sheet's own problem list, then placed afterwards.
  var queued = new List<(Viewport OldBox, ViewSheet On, View Copy, List<string> Problems)>();
  foreach (var (from, number, title, fields) in work)
  {
   var old = TitleBlockOn(doc, from);
   var sheet = ViewSheet.Create(doc, old?.GetTypeId() ?? ElementId.InvalidElementId);
   var notCarried = new List<string>();
   var replaced = new List<string>();
   // The go-by sheet's fields, then its title block's, with the go-by's
   // number swapped for the new one.
   var on = old == null ? [(Element)sheet] : new Element[] { sheet, TitleBlockOn(doc, sheet)! };
   // Sheet fields are copied before the number and name are set; CopyFields skips sheet number and
   // name, so these lines set them.
   CopyFields(from, sheet, (from.SheetNumber, number), replaced, notCarried);
   if (old != null) CopyFields(old, on[1], (from.SheetNumber, number), replaced, notCarried);
   sheet.SheetNumber = number;
   sheet.Name = title ?? from.Name;
   Fill(on, fields, notCarried);
   var left = Left(on, from.SheetNumber);

   var movedTo = new Dictionary<string, string>();
   var kept = new List<string>();
   foreach (var viewport in from.GetAllViewports().Select(doc.GetElement).Cast<Viewport>())
   {
    var view = (View)doc.GetElement(viewport.ViewId);
    // Legends are placed again as the same view, since a legend may sit on many sheets.
    var copy = view.ViewType == ViewType.Legend ? view : CopyView(doc, view, level, rise, notCarried);
    if (copy == null) continue;
    queued.Add((viewport, sheet, copy, notCarried));
    if (copy == view)
    {
     kept.Add(view.Name);
     continue;
    }
    var floorName = (view.GenLevel ?? floor)?.Name;
    var name = floorName == null ? view.Name : Swap(view.Name, floorName, level.Name);
    // When the level name is not in the view name, the new level name is appended so the copy's
    // name still differs from the original's.
    if (name == view.Name) name = $"{view.Name} - {level.Name}";
    var unique = name;
    // viewNames holds every view name in the model, so the suffix counts up to the first name
    // free: "Plan (2)", then "Plan (3)".
    for (var n = 2; viewNames.Contains(unique); n++) unique = $"{name} ({n})";
    copy.Name = unique;
    viewNames.Add(unique);
    movedTo[view.Name] = unique;
    copies[view.Name] = copy;
   }
   // The go-by's schedules, bar its title block's revision schedule.
   foreach (var schedule in new FilteredElementCollector(doc).OwnedByView(from.Id)
             .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
             .Where(s => !s.IsTitleblockRevisionSchedule))
   {
    // Schedules keep the go-by's insertion point.
    ScheduleSheetInstance.Create(doc, sheet.Id, schedule.ScheduleId, schedule.Point);
    kept.Add(doc.GetElement(schedule.ScheduleId).Name);
   }
   problems.Add(new { sheet = from.SheetNumber, copy = number, id = ModelCheck.Id(sheet.Id),
    moved = movedTo, kept, set = replaced.Distinct(), copied = left, leftOut = notCarried });
  }

  // Each view goes where its go-by sits, with the same viewport type,
  // rotation and detail number.
  var boxes = queued.Select(p => (p.OldBox,
   Viewport.Create(doc, p.On.Id, p.Copy.Id, centers[p.OldBox.Id])))
   .ToList();
  // Revit numbers new viewports in the order they are made and refuses a number another on the
  // sheet holds, so each first lets go of its own: a go-by's numbers out of that order are then free.
  foreach (var (_, box) in boxes) box.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)!.Set(Guid.NewGuid().ToString("N"));
  foreach (var (from, box) in boxes)
  {
   if (box.GetTypeId() != from.GetTypeId()) box.ChangeTypeId(from.GetTypeId());
   if (box.Rotation != from.Rotation) box.Rotation = from.Rotation;
   // The detail number is copied last, after the type and rotation are set.
   box.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)!.Set(from.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)!.AsString());
  }

  // Markers in a copied plan that are named after a copied view are pointed
  // at that copy.
  doc.Regenerate();
  // Only plans made in this run are searched, and only markers whose name matches a copied view's
  // original name are repointed.
  foreach (var (box, on, copy, notCarried) in queued.Where(p => p.Copy is ViewPlan && copies.ContainsValue(p.Copy)))
   foreach (var marker in new FilteredElementCollector(doc, copy.Id)
            .OfCategory(BuiltInCategory.OST_Viewers)
            .Where(m => copies.ContainsKey(m.Name)))
    try { ReferenceableViewUtils.ChangeReferencedView(doc, marker.Id, copies[marker.Name].Id); }
    catch (ApplicationException)
    {
     notCarried.Add($"{copy.Name} shows go-by view {marker.Name}'s own mark, which Revit cannot point at {copies[marker.Name].Name}");
    }
  return problems;
 }

 /// <summary>Field by field, so one that cannot be set does not stop the rest.</summary>
 private static void Fill(Element[] on, JsonObject? fields, List<string> notCarried)
 {
  foreach (var given in fields ?? new JsonObject())
  {
   // The first of the sheet and its title block that has the field writable.
   var field = on.Select(e => e.LookupParameter(given.Key))
               .FirstOrDefault(f => f != null && !f.IsReadOnly);
   if (field == null) { notCarried.Add($"field \"{given.Key}\": not on this sheet or its title block, or read-only"); continue; }
   // Text fields take the value as given. Other types go through SetValueString, so the value is
   // read in the model's display units.
   if (!(field.StorageType == StorageType.String ? field.Set(given.Value?.ToString()) : field.SetValueString(given.Value?.ToString())))
    notCarried.Add($"field \"{given.Key}\": Revit refused \"{given.Value}\"");
  }
 }

 /// <summary>Text fields on the sheet or its title block that still mention the go-by's number.</summary>
 private static List<string> Left(Element[] on, string goBy)
 {
  // The trailing digits of the number also count as a mention, but only when there are more than
  // two, so "A101" also flags "101" while "A1" does not flag every "1".
  var digits = Regex.Match(goBy, @"\d+$").Value;
  return on.SelectMany(e => e.Parameters.Cast<Parameter>())
   .Where(f => f.StorageType == StorageType.String && f.AsString() is { } v
            && (v.IndexOf(goBy, StringComparison.OrdinalIgnoreCase) >= 0
                || (digits.Length > 2 && v.Contains(digits))))
   .Select(f => $"{f.Definition.Name}: {f.AsString()}").Distinct().ToList();
 }

 internal static Element? TitleBlockOn(Document doc, ViewSheet sheet) =>
  new FilteredElementCollector(doc).OwnedByView(sheet.Id)
   .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement();

 /// <summary>
 /// A copy of a view for the given level. A plan is made anew on that level
 /// with the go-by's type, scale, crop, view range and template; other views
 /// are duplicated, and elevations, sections and details have their crop
 /// raised by the rise between the levels. What cannot be carried is named
 /// rather than guessed.
 /// </summary>
 private static View? CopyView(Document doc, View view, Level level, double? rise, List<string> notCarried)
 {
  // Area plans fall through to duplication, because ViewPlan.Create makes a floor-type plan from
  // the type id.
  if (view is ViewPlan plan && plan.ViewType != ViewType.AreaPlan)
  {
   var copy = ViewPlan.Create(doc, plan.GetTypeId(), level.Id);
   copy.Scale = plan.Scale;
   copy.CropBoxActive = plan.CropBoxActive;
   copy.CropBoxVisible = plan.CropBoxVisible;
   // The crop box is copied as a box; a shaped crop region is not, which is why it is reported.
   copy.CropBox = plan.CropBox;
   if (plan.GetCropRegionShapeManager().ShapeSet)
    notCarried.Add($"{plan.Name}: its crop is not a rectangle: the copy's is its bounding box");
   var range = plan.GetViewRange();
   // Only the view range planes bound to the go-by plan's own level move to the new level. Planes
   // tied to other levels stay, and SetViewRange may refuse them.
   foreach (var end in Enum.GetValues(typeof(PlanViewPlane)).Cast<PlanViewPlane>()
                            .Where(pl => range.GetLevelId(pl) == plan.GenLevel!.Id))
    range.SetLevelId(end, level.Id);
   try { copy.SetViewRange(range); }
   catch (ApplicationException) { notCarried.Add($"{plan.Name}: its view range names levels that do not fit {level.Name}: the copy keeps its default"); }
   // The template is set last, after scale and crop have been copied directly.
   copy.ViewTemplateId = plan.ViewTemplateId;
   return copy;
  }

  // Drafting views are duplicated with their detailing, since a drafting view shows nothing but
  // its detailing.
  var option = view.ViewType == ViewType.DraftingView ? ViewDuplicateOption.WithDetailing : ViewDuplicateOption.Duplicate;
  if (!view.CanViewBeDuplicated(option))
  {
   notCarried.Add($"{view.Name}: Revit will not duplicate this kind of view");
   return null;
  }
  var made = (View)doc.GetElement(view.Duplicate(option));
  if (view.ViewType is not (ViewType.Elevation or ViewType.Section or ViewType.Detail))
   return made;
  // Views whose direction is more than half vertical look up or down; raising their crop in Z
  // would shift them along their own depth.
  if (rise == null || Math.Abs(view.ViewDirection.Z) > 0.5)
  {
   // No go-by plan to measure from, or the view looks up or down: the copy
   // cuts where the original does.
   notCarried.Add($"{view.Name}: its copy cuts where it does: " + (rise == null ? "no go-by plan tells its floor" : "it looks down"));
   return made;
  }
  var box = made.CropBox;
  // Raise the crop box by the rise in model Z, expressed in the box's own
  // coordinates.
  var up = box.Transform.Inverse.OfVector(new XYZ(0, 0, rise.GetValueOrDefault()));
  box.Min += up;
  box.Max += up;
  made.CropBox = box;
  return made;
 }

 /// <summary>Every field the sheet being copied was set to, except what Revit will not write by hand.</summary>
 private static void CopyFields(Element from, Element to, (string From, string To) number,
  List<string> replaced, List<string> notCarried)
 {
  // Only set, writable, typed values are copied; element ids are copied as they are, so they still
  // point at the go-by's elements.
  foreach (var f in from.Parameters.Cast<Parameter>().Where(f => f.HasValue && !f.IsReadOnly && f.StorageType != StorageType.None))
  {
   if (f.Definition is InternalDefinition { BuiltInParameter: BuiltInParameter.SHEET_NUMBER or BuiltInParameter.SHEET_NAME }) continue;
   var onto = to.get_Parameter(f.Definition);
   // Every mention of the go-by's number in text is replaced with the new one, ignoring case.
   var words = f.StorageType == StorageType.String ? Swap(f.AsString(), number.From, number.To) : null;
   if (words != null && words != f.AsString()) replaced.Add($"{f.Definition.Name}: {f.AsString()} -> {words}");
   try
   {
    switch (f.StorageType)
    {
     case StorageType.String: onto?.Set(words); break;
     case StorageType.Integer: onto?.Set(f.AsInteger()); break;
     case StorageType.Double: onto?.Set(f.AsDouble()); break;
     default: onto?.Set(f.AsElementId()); break;
    }
   }
   catch (ApplicationException) { notCarried.Add($"field \"{f.Definition.Name}\""); }
  }
 }

 /// <summary>Case-insensitive and literal, so a name with regex characters is matched as written.</summary>
 private static string Swap(string text, string find, string into) =>
  Regex.Replace(text, Regex.Escape(find), _ => into, RegexOptions.IgnoreCase);

 /// <summary>
 /// Where new views go on a sheet without free spots: a square grid, in the
 /// cells after those the views already there would take.
 /// </summary>
 private static List<XYZ> Grid(Document doc, ViewSheet sheet, int skip, int count)
 {
  if (count == 0) return [];
  // Regenerate first so that the Outline of a sheet made in this transaction is up to date.
  doc.Regenerate();
  var o = sheet.Outline;
  // The cells start after the views already on the sheet, so new views do not land where the
  // earlier views sit in the same grid.
  var cells = skip + count;
  // For 7 cells this gives cols = 3 and rows = 3, and the grid fills left to right and top to
  // bottom.
  var cols = (int)Math.Ceiling(Math.Sqrt(cells));
  var rows = (cells + cols - 1) / cols;
  // Columns use 80% of the sheet's width, from its left edge.
  var width = (o.Max.U - o.Min.U) * 0.8 / cols;
  var height = (o.Max.V - o.Min.V) / rows;
  return Enumerable.Range(skip, count).Select(i =>
   new XYZ(o.Min.U + width * (i % cols + 0.5), o.Max.V - height * (i / cols + 0.5), 0)).ToList();
 }

 private static string Taken(Document doc, View view)
 {
  // When the view is on no sheet, refusal is put down to the kind of view.
  var there = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
               .FirstOrDefault(v => v.ViewId == view.Id);
  return there == null
   ? "Revit will not place this kind of view on a sheet"
   : $"it is already on sheet {((ViewSheet)doc.GetElement(there.SheetId)).SheetNumber}: duplicate it first";
 }

 /// <summary>
 /// A title block matches by family name alone, or by "Family: Type", ignoring case; with a family
 /// name alone, the first type found is used.
 /// </summary>
 private static ElementId TitleBlock(Document doc, string? name) =>
  name is { } want
   ? (new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType()
      .Cast<FamilySymbol>().FirstOrDefault(s => Same(s.FamilyName, want)
                                             || Same(s.FamilyName + ": " + s.Name, want))?.Id
      ?? throw Input($"No title block \"{want}\" is loaded in this model."))
   : throw Input("A sheet to be made needs a title block: give title_block.");

 /// <summary>
 /// All sheet, level and name matching ignores case.
 /// </summary>
 private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

 private static JsonRpcDispatchException Input(string message) =>
  new("REVIT.INVALID_INPUT", message);
}
