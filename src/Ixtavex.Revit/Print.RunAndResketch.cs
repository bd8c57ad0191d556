using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// <summary>
/// Writes a scene back into the open model in one transaction group. Elements whose sketch still fits are reshaped
/// in place and the rest are rebuilt. The answer lists what was made, what failed and what was rebuilt.
/// </summary>
public static partial class Print
{
    public static object Run(UIApplication ui, JsonObject p)
    {
        DocumentSession.Bind(ui, p);
        var doc = DocumentSession.Require();
        Failures.Begin();
        var c = new Ctx(doc, p?["known"]?.AsObject()) { Given = p?["pieces"]?.AsObject() };
        var failed = new List<object>();
        var rebuilt = new List<string>();
        var objects = (p?["objects"]?.AsArray() ?? []).Select(n => n!.AsObject()).OrderBy(o => (int)o["order"]!).ToList();
        // Stairs and railings are built after the rest.
        var later = objects.Where(o => Builder(o) is "stair" or "railing").ToList();
        var runs = objects.Where(o => Builder(o) == "run").ToList();
        c.Runs.AddRange(runs);
        // Groups come down before anything else.
        var deletes = (p?["deletes"]?.AsArray() ?? []).Select(n => Old(doc, n!.AsObject())).OfType<Element>()
            .OrderBy(e => e is not Autodesk.Revit.DB.Group).ToList();
        using var g = new TransactionGroup(doc, "Ixtavex print");
        g.Start();
        var held = Held(doc, p, objects);
        var parked = Park(ui, c, objects, deletes);
        // Keep whatever is already exactly right in place so a print that changed nothing changed nothing — but only
        // where the element still sits where the object says it does.
        foreach (var o in objects)
        {
            // Outlines and toposolids are reshaped even when they no longer stay put; other
            // sketched objects only when they do.
            if (Sketched(o) && Old(doc, o) is { } old && (Stays(c, o, old) || Builder(o) is "outline" or "toposolid")
                && Resketch(c, o, old)) c.Resketched.Add(old.Id);
        }
        // Only a rollback is reported as REVIT.ROLLED_BACK; any other exception passes through
        // unchanged.
        try { new ScriptContext { UIApp = ui }.Transact("Ixtavex print", () => Rebuild(doc, c, p, objects, later, deletes, failed, rebuilt)); }
        catch (InvalidOperationException ex) when (ex.Message.Contains("was not committed"))
        {
            // Revit rolled the whole print back; name the objects whose elements it failed on.
            var hurt = Failures.Failing.Where(c.Whose.ContainsKey).Select(b => c.Whose[b]).Distinct().ToList();
            throw new JsonRpcDispatchException("REVIT.ROLLED_BACK", ex.Message + ", nothing printed. Revit said: "
                + string.Join("; ", Failures.Seen.Select(f => f.ToString()))
                + (hurt.Count > 0 ? ". Its elements are the file's " + string.Join(", ", hurt) : ""));
        }
        WallEnds(ui, c);
        var launched = new List<string>();
        var flitted = new List<string>();
        Laps(ui, c, failed, flitted);
        Unpark(ui, c, parked);
        Dragged(held);
        Named(ui, c);
        // Merges every transaction of the print into one undo step.
        g.Assimilate();
        Later(ui, c, later, failed, rebuilt);
        // Elements gone invalid are dropped from `made` and listed as both failed and launched.
        foreach (var key in c.Made.Where(m => !m.Value.IsValidObject).Select(m => m.Key).ToList())
        {
            c.Made.Remove(key);
            launched.Add(key);
            failed.Add(new
            {
                id = key,
                reason = "Revit replaced it during the print; the next print makes it again",
            });
        }
        return new
        {
            made = c.Made.ToDictionary(m => m.Key, m => m.Value.UniqueId),
            failed, rebuilt, launched, flitted,
            pieces = c.Pieces,
            notices = Failures.Seen.ToList(),
        };
    }

    // Clears the mark on every subcomponent nested in a family instance, all the way down.
    private static void Unmark(Element e)
    {
        foreach (var sub in (e is FamilyInstance f ? f.GetSubComponentIds().Select(e.Document.GetElement) : []) ?? [])
        {
            if (sub.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) is { IsReadOnly: false } mark)
                mark.Set("");
            Unmark(sub);
        }
    }

    /// <summary>
    /// Looks up by unique id; with no id, or no matching element, the result is null.
    /// </summary>
    private static Element Old(Document doc, JsonObject o)
        => o["revit_id"]?.GetValue<string>() is { } r ? doc.GetElement(r) : null;

    private static string Builder(JsonObject o) => o["builder"]!.GetValue<string>();

    // An object with an outline has a sketch that can be edited in place; areas aside.
    private static bool Sketched(JsonObject o) => o["outline"] is not null && Builder(o) != "area";

    // Anything drawn in a view stays if it is still in that view; a hosted opening if it is still in its host;
    // anything else if it is still on its level.
    private static bool Stays(Ctx c, JsonObject o, Element old) => Drawn.ContainsKey(Builder(o))
        ? o["view"]?.GetValue<string>() is { } v ? c.Get(v)?.Id == old.OwnerViewId : false
        : Builder(o) == "opening" && o["host"] is { } h
            ? (old as Opening)?.Host?.Id == c.Get(h.GetValue<string>())?.Id
            : old.LevelId == c.Get(o["level"]!.GetValue<string>())?.Id;

    // Edits the element's sketch in place to the object's outline (and, for floors and ceilings, its openings).
    // Returns whether the committed sketch holds them.
    private static bool Resketch(Ctx c, JsonObject o, Element e)
    {
        var doc = c.Doc;
        using var scope = new SketchEditScope(doc, "Ixtavex print outline");
        Sketch keeper;
        // Returning false sends the element to be rebuilt instead.
        if (!scope.IsSketchEditingSupportedForSketchBasedElement(e.Id)
            || OwnSketch(e) is not Sketch sketch) return false;
        // The biggest loop is the outline; the rest are its openings.
        var loops = sketch.Profile.Cast<CurveArray>().Select(l => l.Cast<Curve>().ToList()).OrderByDescending(Answers.BoxArea).ToList();
        var outer = loops[0]; var others = loops.Skip(1).SelectMany(l => l).ToList();   // none for a sketch of one loop
        try
        {
            scope.Start(sketch.Id);
            using var t = new Transaction(doc, "Ixtavex print outline");
            t.Start();
            var have = sketch.GetAllElements().Select(doc.GetElement).OfType<CurveElement>().Where(l => outer.Any(k => Same(k, l.GeometryCurve))).ToList();
            // Outline and opening curves are placed at the elevation of the sketch plane.
            var lvl = sketch.SketchPlane.GetPlane().Origin.Z;
            var wanted = c.Loop(o["outline"], lvl).ToList();
            var gone = sketch.GetAllElements().Select(doc.GetElement).OfType<CurveElement>().Where(l => others.Any(k => Same(k, l.GeometryCurve))).ToList();
            var traced = gone.SelectMany(l => Answers.Traced(l.GeometryCurve)).ToList();
            var mine = (o["holes"]?.AsArray() ?? []).SelectMany(h => c.Loop(h, lvl)).ToList();
            if (e is Floor or Ceiling)
            {
                // Openings that differ from the file's: strike the old ones, then draw the file's.
                if (traced.Count != mine.Count || !mine.All(k => traced.Any(s => Same(s, k))))
                {
                    gone.ForEach(l => doc.Delete(l.Id));
                    mine.ForEach(k => doc.Create.NewModelCurve(k, sketch.SketchPlane));
                }
            }
            // Different counts cannot be paired one to one, so the whole outline is redrawn.
            if (have.Count != wanted.Count) { have.ForEach(l => doc.Delete(l.Id)); foreach (var curve in wanted) make(curve); }
            else
            {
                // Reshaping needs the arc counts to agree. Each wanted curve takes the remaining
                // element of its own kind whose midpoint lies nearest, and that element is removed
                // so none is reused.
                if (have.Count(l => l.GeometryCurve is Arc) == wanted.Count(k => k is Arc))
                    foreach (var k in wanted)
                    {
                        var l = have.Where(l => (l.GeometryCurve is Arc) == (k is Arc))
                            .OrderBy(l => l.GeometryCurve.Evaluate(.5, true).DistanceTo(k.Evaluate(.5, true))).First();
                        have.Remove(l); l.SetGeometryCurve(k, true);
                    }
                else { have.ForEach(l => doc.Delete(l.Id)); foreach (var curve in wanted) make(curve); }
            }
            void make(Curve curve)
            {
                // A view-specific element's sketch takes detail curves in its owner view, not
                // model curves.
                if (e.ViewSpecific) doc.Create.NewDetailCurve((View)doc.GetElement(e.OwnerViewId), curve);
                else doc.Create.NewModelCurve(curve, sketch.SketchPlane);
            }
            t.Commit();
            // The inner transaction must be committed before the edit scope itself is committed.
            var commitWatch = System.Diagnostics.Stopwatch.StartNew();
            scope.Commit(new Failures());
            if (PluginLog.Timing.Value is { } split) split.CommitMs += commitWatch.ElapsedMilliseconds;
            if (scope.IsActive) { scope.Cancel(); return false; }     // the sketch refused the edit; rebuild instead
            // Check that the committed sketch holds every curve asked for.
            keeper = doc.GetElement(sketch.Id) as Sketch;
            var now = keeper switch
            {
                { } => keeper.Profile.Cast<CurveArray>().SelectMany(l => l.Cast<Curve>()).SelectMany(Answers.Traced).ToList(),
                _ => [],
            };
            // Floors and ceilings must also hold their openings; other elements are judged on
            // their outline alone. With no sketch left, `now` is empty and any wanted curve fails
            // the check.
            return wanted.Concat(e is Floor or Ceiling ? mine : []).All(k => now.Any(n => Same(n, k)));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            if (scope.IsActive) scope.Cancel();
            return false;
        }
    }

    // A toposolid names its sketch; anything else has it among its dependents.
    private static Element OwnSketch(Element e) => e is Toposolid t
        ? e.Document.GetElement(t.SketchId)
        : e.GetDependentElements(new ElementClassFilter(typeof(Sketch))).Select(e.Document.GetElement).FirstOrDefault();

    // Snaps a line lying within 0.2° of a multiple of 45° exactly onto that direction.
    private static Curve OnAxis(Curve k)
    {
        var a = k.GetEndPoint(0); var d = k.GetEndPoint(1) - a;
        var angle = Math.Atan2(d.Y, d.X);
        // Example: a line at 45.1° lies 0.1° off 45°, so it is snapped. The rounded cosine and
        // sine give (1,1), which is normalized to an exact 45° while the start point and length
        // are kept. Lines further off, and all non-lines, are returned unchanged.
        var grid = Math.Round(angle / (Math.PI / 4)) * Math.PI / 4;
        return k is Line && Math.Abs(angle - grid) <= .2 * Math.PI / 180
            ? Line.CreateBound(a, a + new XYZ(Math.Round(Math.Cos(grid)), Math.Round(Math.Sin(grid)), 0).Normalize() * k.Length) : k;
    }

    /// <summary>
    /// Both ends must match, in either direction, and so must the midpoint, so two arcs sharing
    /// endpoints but bulging differently are not taken as the same. The tolerance is in Revit's
    /// internal feet.
    /// </summary>
    private static bool Same(Curve a, Curve b, double near = 1e-6)
    {
        bool At(int i, int j) => a.GetEndPoint(i).DistanceTo(b.GetEndPoint(j)) <= near;
        return a.Evaluate(.5, true).DistanceTo(b.Evaluate(.5, true)) <= near
            && ((At(0, 0) && At(1, 1)) || (At(0, 1) && At(1, 0)));
    }
}
