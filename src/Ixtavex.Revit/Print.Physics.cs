using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Text.Json.Nodes;
using static Ixtavex.Revit.Query;
using static Ixtavex.Revit.ModelCheck;

namespace Ixtavex.Revit;

public static partial class Print
{
    // Checks the elements built in this run. Reinforcement that leaves the
    // concrete of its host is removed and reported as failed, unless the
    // object names an existing element. Runs and fixtures are checked against
    // the model. Any problem that is left fails the run.
    static void Physics(Ctx c, List<JsonObject> objects, List<object> failed)
    {
        Document doc = c.Doc;
        Dictionary<(string, string), string> found = new();
        // Regenerate so the new elements have current geometry and boxes before they are measured.
        doc.Regenerate();
        foreach (JsonObject o in objects.Where(o => Builder(o) is "rebar" or "area_rein" or "path"))
        {
            string id = o["id"]!.GetValue<string>();
            if (c.Made.TryGetValue(id, out Element? e) && Outside(e) is { } problem)
            {
                // New reinforcement is deleted and reported without stopping the run; one naming
                // an existing element must fail the whole run instead.
                if (o["revit_id"] == null)
                {
                    doc.Delete(Group(e));
                    // Drop the deleted element so later steps do not use it.
                    c.Made.Remove(id);
                    c.Laps.Remove(id);
                    failed.Add(new { id, failure = problem });
                }
                else found[(id, "")] = id + ": " + problem;
            }
        }

        // Every part of a run maps to its object, so each body can find the acceptances of the
        // object it belongs to.
        Dictionary<ElementId, JsonObject> whose = new();
        foreach (JsonObject o in objects.Where(o => Builder(o) is "run" or "fixture"))
            if (c.Made.TryGetValue(o["id"]!.GetValue<string>(), out Element? e))
                foreach (Element m in Builder(o) == "run"
                    ? Parts(c, o["id"]!.GetValue<string>(), e) : [e]) whose[m.Id] = o;
        if (whose.Count > 0) Meets(c, whose, found);
        // Every problem still in found, from existing reinforcement or from Meets, is listed on
        // its own line.
        if (found.Count > 0) throw new Ixtavex.Core.JsonRpcDispatchException("REVIT.ROLLED_BACK",
            "Not printed, nothing changed: the model check found problems:\n" +
            string.Join("\n", found.Values.Select(p => "- " + p)));
    }

    // Whether the object accepts overlapping the element named id, giving a
    // reason.
    static bool Accepts(JsonObject o, string id) =>
        o["accepts"]?[id]?.GetValue<string>() is { Length: > 0 };

    // The element that an acceptance names. This is either an element of
    // this document, or a linked element whose uid is "link:" followed by
    // minus (link id * 10^9 + element id), together with the link's
    // transform. Null when nothing by that name is found.
    static (Element, Transform)? Accepted(Ctx c, string id)
    {
        // An element of this document wins over a linked one of the same name.
        if (c.Get(id) is { } own) return (own, Transform.Identity);
        if (c.Uid(id) is not { } uid || !uid.StartsWith("link:")) return null;
        // "link:-5000000123" gives key 5000000123, so link instance 5 and element 123 in its
        // document.
        long key = -long.Parse(uid[5..]);
        if (c.Doc.GetElement(ToId(key / 1_000_000_000)) is not RevitLinkInstance inst
            || inst.GetLinkDocument()?.GetElement(ToId(key % 1_000_000_000)) is not { } e) return null;
        return (e, inst.GetTotalTransform());
    }

    static string Where(XYZ p) => $"[{p.X * MmPerFt:F0}, {p.Y * MmPerFt:F0}, {p.Z * MmPerFt:F0}]";
    static string Where(Outline o) => Where((o.MinimumPoint + o.MaximumPoint) / 2);

    // Checks the runs and fixtures built in this run against the model and
    // its links. A drain laid above its floor is reported in found, and so is
    // a body that overlaps an element which the object does not accept.
    static void Meets(Ctx c, Dictionary<ElementId, JsonObject> whose,
        Dictionary<(string, string), string> found)
    {
        Document doc = c.Doc;
        IEnumerable<Body> links = from l in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                                  where l.GetLinkDocument() != null
                                  from b in Bodies(l.GetLinkDocument()!, l.GetTotalTransform())
                                  select b;
        List<Body> all = Bodies(doc, Transform.Identity).Concat(links).ToList();
        // Only this document's elements are built here: a linked one may carry the same id number.
        List<Body> built = all.Where(b => b.E.Document.Equals(doc) && whose.ContainsKey(b.E.Id)).ToList();
        var connected = Connected(all.Where(b => !built.Contains(b)).Select(b => b.E));
        foreach (Body m in built)
        {
            JsonObject o = whose[m.E.Id];
            string id = o["id"]!.GetValue<string>();
            // The elements that the object accepts to overlap, each with a
            // reason. They may be in this document or in a linked one.
            List<(Element E, Transform T)> ok = [.. (o["accepts"]?.AsObject() ?? [])
                .Where(kv => Accepts(o, kv.Key)).Select(kv => Accepted(c, kv.Key)).OfType<(Element, Transform)>()];
            Line? line = (m.E.Location as LocationCurve)?.Curve as Line;
            // Steeper than 30 degrees counts as upright; a fixture or a curved run also counts as
            // upright.
            bool upright = line == null || Math.Abs(line.Direction.Z) > 0.5;
            // A drain laid along its level runs under that level's floor,
            // unless the drawing shows it exposed. One that lies more than
            // 1 mm above the floor, outside walls, is reported.
            if (!upright && o["drain"]?.GetValue<bool>() == true && !(o["exposed"]?.GetValue<bool>() == true)
                && m.E is MEPCurve drain && drain.ReferenceLevel is { } level
                && m.Box.MinimumPoint.Z > level.ProjectElevation + 1 / MmPerFt
                && InWalls(all.Where(w => w.E is Wall), line!) is var inWalls
                && inWalls < line!.Length - 1 / MmPerFt)
                found[(id, "floor")] = $"{id}: runs above the finish floor of {level.Name} at {Where(m.Box)} mm: a drain runs under the floor it serves, unless the drawing shows it exposed (exposed: true)";
            List<Solid> own = Solids(m.E.get_Geometry(new Options())).ToList();
            foreach (Body x in all.Where(b => !ReferenceEquals(b, m)))
            {
                (string, string) pair = (id, $"{x.File} {Query.Id(x.E.Id)}");
                // A pair is reported once. An overlap is allowed when either side accepts the
                // other. Ceilings, roofs and walls are never checked.
                if (found.ContainsKey(pair) || ok.Any(a => a.E.Id == x.E.Id && a.E.Document.Equals(x.E.Document))
                    || x.E.Document.Equals(doc) && whose.TryGetValue(x.E.Id, out JsonObject? fixture) && Accepts(fixture, id)
                    || x.E.Category.BuiltInCategory is BuiltInCategory.OST_Ceilings
                        or BuiltInCategory.OST_Roofs or BuiltInCategory.OST_Walls) continue;
                // An upright run that passes through a floor is not checked
                // against it. Only a run that lies within the floor's depth is.
                bool floor = x.E is Floor;
                // Only an upright run that starts above the floor's underside and ends more than 1
                // mm below its top is checked against the floor.
                if (floor && upright && (m.Box.MinimumPoint.Z <= x.Box.MinimumPoint.Z
                    || m.Box.MaximumPoint.Z >= x.Box.MaximumPoint.Z - 1 / MmPerFt)) continue;
                (bool hit, Outline? at) = Overlap(own, Solids(x.E.get_Geometry(new Options())).Select(s => SolidUtils.CreateTransformed(s, x.T)).ToList(), Transform.Identity);
                if (hit) found[pair] = $"{id}: {(floor ? "lies in" : "clashes with")} {x.E.Category.Name} {x.E.Name} ({x.File}, id {Query.Id(x.E.Id)}) at "
                    + $"{Where(at ?? m.Box)} mm";
            }
        }
    }

    // Returns the problem with a reinforcement element, or null if there is
    // none. Every bar, shifted by the cover in each direction of its host's
    // frame, must stay in the concrete of the host or of the elements joined
    // to it.
    public static string? Outside(Element e)
    {
        Document doc = e.Document;
        Element? host = (e is Rebar b ? doc.GetElement(b.GetHostId())
            : e is AreaReinforcement a ? doc.GetElement(a.GetHostId())
            : e is PathReinforcement p ? doc.GetElement(p.GetHostId())
            : null);
        // Reinforcement without a host of these kinds is never reported.
        if (host == null) return null;
        List<Solid> own = Solids(host.get_Geometry(new Options())).ToList();
        double cover = RebarHostData.GetRebarHostData(host)?.GetCommonCoverType()?.CoverDistance ?? 0;
        BoundingBoxXYZ box = host.get_BoundingBox(null);
        // Joined elements are only looked up once a bar curve is actually tested.
        Lazy<List<Solid>> joined = new Lazy<List<Solid>>(() => [.. JoinGeometryUtils.GetJoinedElements(doc, host)
            .Select(doc.GetElement)
            .SelectMany(j => Solids(j.get_Geometry(new Options())))]);
        (Transform f, XYZ lo, XYZ hi) = Frame(host, false);
        XYZ[] faces = [XYZ.Zero, f.BasisX, f.BasisX.Negate(), f.BasisY,
            f.BasisY.Negate(), f.BasisZ, f.BasisZ.Negate()];
        // The unshifted bar plus one copy moved by the cover toward each face of the host's frame;
        // with no cover type all seven are the same.
        List<Transform> shifts = [.. faces.Select(v => Transform.CreateTranslation(v * cover))];
        // Whether the host's solids fill its box.
        bool full = Math.Abs(own.Sum(s => s.Volume) - (hi - lo).X * (hi - lo).Y * (hi - lo).Z)
            < 1e-3 * (hi - lo).X * (hi - lo).Y * (hi - lo).Z;
        XYZ cut = new XYZ(1, 1, 1) * (cover - 1 / MmPerFt);
        XYZ IN = lo + cut, OUT = hi - cut;
        foreach (Element bar in Own(e).Select(doc.GetElement))
        {
            Rebar? rebar = bar as Rebar;
            // Elements that are neither Rebar nor RebarInSystem have no positions and are not
            // checked.
            int count = rebar?.NumberOfBarPositions
                ?? (bar as RebarInSystem)?.NumberOfBarPositions ?? 0;
            double d = bar.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER)?.AsDouble() ?? 0;
            foreach (Curve line in Enumerable.Range(0, count).SelectMany(i => rebar != null
                    ? rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, i)
                    : ((RebarInSystem)bar).GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, i)))
            {
                if (IsInHardware(line)) continue;
                // A bar fails when, under any shift including none, more than one bar diameter of
                // it lies outside the concrete. A 1000 mm bar of 12 mm needs 988 mm inside in all
                // seven positions.
                if (!shifts.Any(t => Inside(own.Concat(joined.Value), line.CreateTransformed(t)) < line.Length - d)) continue;
                return $"a bar leaves the concrete of {host.Category.Name} {host.Name} (id {Query.Id(host.Id)}), less its {cover * MmPerFt:F0} mm "
                    + $"cover, at {Where(line.Evaluate(0.5, true))} mm (its {line.GetType().Name.ToLowerInvariant()} {Where(line.GetEndPoint(0))} to {Where(line.GetEndPoint(1))}): "
                    + "no bar, hook or lap may stick out of the concrete";
            }
        }
        return null;
    }

    static double InWalls(IEnumerable<Body> walls, Line line) => Inside(walls.SelectMany(w => Solids(w.E.get_Geometry(new Options()))
        .Select(s => SolidUtils.CreateTransformed(s, w.T))), line);

    // The length of the curve, in feet, that lies inside any of the solids.
    // A gap shorter than bridge between two pieces counts as inside.
    static double Inside(IEnumerable<Solid> solids, Curve k, double bridge = 0)
    {
        double inside = 0, reached = double.MinValue;
        foreach ((double lo, double hi) in solids.Select(s => s.IntersectWithCurve(k,
                new SolidCurveIntersectionOptions()))
            .SelectMany(a => Enumerable.Range(0, a.SegmentCount).Select(a.GetCurveSegment))
            .Select(s => (k.ComputeNormalizedParameter(k.Project(s.GetEndPoint(0)).Parameter),
                k.ComputeNormalizedParameter(k.Project(s.GetEndPoint(1)).Parameter)))
            .Select(t => (Math.Min(t.Item1, t.Item2), Math.Max(t.Item1, t.Item2))).OrderBy(t => t.Item1))
        {
            // Intervals are fractions of the curve from its start, sorted by start; reached is the
            // furthest end so far, so overlaps count once, and a gap under bridge is counted from
            // reached as if filled. Length 10 with (0, 0.4) and (0.3, 0.6) gives 0.4 + 0.2 = 6;
            // with (0, 0.4), (0.45, 0.6) and bridge 1 the 0.05 gap is bridged, also 6.
            inside += Math.Max(0, hi - Math.Max(lo - reached < bridge / k.Length ? reached : lo, reached));
            reached = Math.Max(reached, hi);
        }
        return inside * k.Length;
    }
}
