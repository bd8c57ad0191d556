// Cast a niche as it will sit: cut the air where the store meets the wall or
// the floor, mould where it told an exact envelope, fill the pocket where the
// store arrived loose. Built first because a wall's shape is everything it
// cost to get right.

using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Ixtavex.Revit;

public static partial class Print
{
    /// <summary>
    /// The view and annotation builders, each as it is made, brought up to date, and told to stay: the builders
    /// <see cref="Drawings"/> reads back, and group.
    /// </summary>
    static readonly Dictionary<string, Drawing> Drawn = new()
    {
        ["sheet"] = new(NewSheet, FillSheet, Always),
        ["schedule"] = new(NewSchedule, FillSchedule, SameSchedule),
        ["plan"] = new(NewFloorPlan, Dress, OnLevel),
        ["ceiling"] = new(NewCeilingPlan, Dress, OnLevel),
        ["area_plan"] = new(NewAreaPlan, Dress, SameAreaPlan),
        ["section"] = new(MakeSection, MoveAndDress, Always),
        ["elevation"] = new(MakeElevation, Dress, Always),
        ["3d"] = new(New3d, Aim, Same3d),
        ["drafting"] = new(NewDrafting, Dress, Always),
        ["legend"] = new(NewLegend, Dress, Always),
        ["callout"] = new(NewCallout, Dress, SameCallout),
        ["viewport"] = new(PlaceOnSheet, MoveOnSheet, SameOnSheet),
        ["revision"] = new(NewRevision, UpdateRevision, Always),
        ["spot"] = new(MakeSpot, UpdateSpot, SameSpot),
        ["radial"] = new(MakeRadial, Retype, SameDimension),
        ["dimension"] = new(MakeDimension, Retype, SameRefs),
        ["angular"] = new(MakeAngle, Retype, SameRefs),
        ["tag"] = new(MakeTag, FillTag, StaysTag),
        ["keynote"] = new(MakeTag, FillTag, StaysTag),
        ["room_tag"] = SpatialTag,
        ["area_tag"] = SpatialTag,
        ["space_tag"] = SpatialTag,
        ["text"] = new(NewText, UpdateText, SameView),
        ["detail_line"] = new(NewDetailLine, UpdateDetailLine, SameView),
        ["region"] = new(NewFilledRegion, UpdateFilledRegion, Redrawn),
        ["component"] = new(NewDetailItem, UpdateDetailItem, SameView),
        ["cloud"] = new(NewCloud, UpdateCloud, Redrawn),
        ["circuit"] = CircuitDrawing,
        ["wire"] = WireDrawing,
        ["panel_schedule"] = PanelScheduleDrawing,
        ["group"] = new(MakeGroup, MoveGroup, Always),
    };
    const double Near = 0.016404199475065617;
    /// <summary>
    /// There are exactly 304.8 mm to the foot, and Revit holds lengths in feet.
    /// </summary>
    const double MmPerFt = 304.8;
    static readonly BuiltInCategory[] Concrete =
    [
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_Stairs,
        BuiltInCategory.OST_GenericModel,
        BuiltInCategory.OST_StructuralFoundation,
        BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_Ceilings,
    ];
    static readonly string[] Placing = ["layer", "along", "zone", "extend", "legs", "inset", "at", "lap"];
    static readonly Guid PlacingSchemaGuid = Guid.Parse("62d4e7a1-3a2c-4c8b-9c1d-57a8e0a2f103");

    static void Curtain(Ctx c, JsonObject o, Wall w)
    {
        // Only a curtain wall given `settings` as an object; anything else is
        // left as it is.
        if (w.WallType.Kind == WallKind.Curtain && o["settings"] is JsonObject settings)
        {
            // Regenerate first so the grid reads what the wall is now.
            c.Doc.Regenerate();
            CurtainGrid grid = w.CurtainGrid ?? throw new InvalidOperationException(
                "Revit gave it no curtain grid");
            // Each axis only where it is given: its lines are moved, taken off
            // or added so they sit where it says, in mm.
            foreach ((string side, bool horizontal) in new[] { ("verticals", false), ("horizontals", true) })
            {
                if (settings[side] is not JsonArray a)
                {
                    continue;
                }
                List<double> want = [.. a.Select(v => v!.GetValue<double>())];
                List<(CurtainGridLine L, double position)> lines = Lines(w, horizontal);
                List<(CurtainGridLine L, double position)> keep = [.. lines.Where(l => !want.Contains(l.position))];
                List<double> add = [.. want.Where(p => !lines.Any(l => l.position == p))];
                Curve along = ((LocationCurve)w.Location).Curve;
                // A point on the wall, `ft` along it from its start and at
                // height `z`, both in feet.
                XYZ At(double ft, double z)
                {
                    // The position is taken as a fraction of the length. For example, 3.28 ft
                    // along a 13.12 ft wall is 0.25.
                    XYZ q = along.Evaluate(ft / along.Length, true);
                    // The curve's plan point is kept and its height is replaced, so the curve's
                    // own height plays no part.
                    return new XYZ(q.X, q.Y, z);
                }

                // Move as many lines as there are new positions onto them.
                foreach ((CurtainGridLine L, double position, double to) in keep.Zip(add, (l, mm) => (l.L, l.position, mm)))
                {
                    // The pin is not put back after the move.
                    if (L.Pinned)
                    {
                        L.Pinned = false;
                    }
                    // A horizontal line moves only up or down. From 1000 to 1500 mm that is 500 /
                    // 304.8, or about 1.64 ft. A vertical line moves by the chord between its old
                    // and new points on the curve.
                    ElementTransformUtils.MoveElement(c.Doc, L.Id,
                        horizontal ? new XYZ(0, 0, (to - position) / MmPerFt) : At(to / MmPerFt, 0) - At(position / MmPerFt, 0));
                }
                // Lines left over once every new position has one are taken off.
                foreach ((CurtainGridLine L, double position) in keep.Skip(add.Count))
                {
                    // Refuse where taking the line down would take more than
                    // its panels with it.
                    List<string> tied = [.. CommandDispatcher.TakenDown(L)
                        .Where(e => !grid.GetPanelIds().Contains(e.Id))
                        .Select(e => $"{e.Category?.Name} {e.Id}")];
                    if (tied is { Count: > 0 })
                    {
                        throw new InvalidOperationException(
                            $"its grid line at {position} mm would take down {string.Join(", ", tied)} with it; take them off it first");
                    }
                    if (L.Pinned)
                    {
                        L.Pinned = false;
                    }
                    // A line unpinned above stays unpinned if this throws.
                    if (!DocumentValidation.CanDeleteElement(c.Doc, L.Id))
                    {
                        throw new InvalidOperationException(
                            $"its grid line at {position} mm is its type's layout, which Revit will not delete: " +
                            "say it, or give the wall a type with fewer lines");
                    }
                    _ = c.Doc.Delete(L.Id);
                }
                // Positions left over once every moved line has one get a new line.
                BoundingBoxXYZ? bb = w.get_BoundingBox(null);
                // The wall's mid-height, so a new vertical line starts inside it. Without a
                // bounding box, the base is used instead.
                double z = bb is not null ? (bb.Min.Z + bb.Max.Z) / 2 : Base(w);
                foreach (double p in add.Skip(keep.Count))
                {
                    // A horizontal line at its height in the middle of the
                    // wall, a vertical one at its place along it at mid-height.
                    _ = grid.AddGridLine(horizontal, horizontal
                        ? At(along.Length / 2, Base(w) + p / MmPerFt)
                        : At(p / MmPerFt, z), false);
                }
            }

            // Panels by cell, once the lines are settled.
            if (settings["panels"] is not JsonObject cells)
            {
                return;
            }
            // The new lines must be in the grid before its panels and segments are read.
            c.Doc.Regenerate();
            // Cells that name no type get the wall type's own Curtain Panel.
            ElementType own = Own(w) ?? throw new InvalidOperationException(
                $"its type {w.WallType.Name} names no Curtain Panel of its own; panels need one that does " +
                "(duplicate it and set its Curtain Panel)");
            // Each named cell as its column and row, a merged one by its span
            // as `0-1,0-2`.
            List<List<List<int>>> spans = [.. cells
                .Select(p => p.Key.Split(',').Select(n => n.Split('-').Select(int.Parse).ToList()).ToList())];
            // These are in the same order as `d`: 0 is the verticals and 1 is the horizontals.
            List<List<(CurtainGridLine L, double position)>> axis =
            [
                Lines(w, false),
                Lines(w, true),
            ];
            // On both axes, skip each line's segment that lies inside a merged
            // cell and put it back everywhere else.
            for (int d = 0; d < 2; d++)
            {
                foreach ((CurtainGridLine L, int i) in axis[d].Select((l, i) => (l.L, i)))
                {
                    foreach (Curve seg in L.AllSegmentCurves.Cast<Curve>())
                    {
                        // Counting the cross lines below the segment's middle gives the row (or
                        // column) that this segment bounds.
                        int n = axis[1 - d].Count(l => l.position < On(w, seg.Evaluate(0.5, true), d == 0));
                        // A cell named by one column or row has first equal to last, so it never
                        // takes a segment off. "0-2,1" takes off the segments of vertical lines 0
                        // and 1 that lie in row 1.
                        bool removing = spans.Any(m => m[d][0] <= i && i < m[d].Last() && m[1 - d][0] <= n && n <= m[1 - d].Last());
                        // Segments are matched by their midpoints. A segment changes only where it
                        // differs from what is wanted, so a skipped segment that no named cell
                        // covers is added back.
                        if (removing != L.SkippedSegmentCurves.Cast<Curve>().Any(m => m.Evaluate(0.5, true).IsAlmostEqualTo(seg.Evaluate(0.5, true))))
                        {
                            if (removing) { L.RemoveSegment(seg); } else { L.AddSegment(seg); }
                        }
                    }
                }
            }
            // The panels must reflect the merged cells before `Cells` labels them.
            c.Doc.Regenerate();
            // And only after the segments are settled, so a panel is only ever
            // set over the cells they came out of.
            List<(Element P, string Cell)> panels = [.. Cells(w)];
            // `Except` also drops duplicates, so each missing cell is named once.
            List<string> missing = [.. cells.Select(p => p.Key).Except(panels.Select(x => x.Cell))];
            if (missing is { Count: > 0 })
            {
                throw new InvalidOperationException(
                    $"its panels name cells it has not: {string.Join(", ", missing)} (column,row from 0 at its start and base, a merged one by its span)");
            }
            foreach ((Element p, string key) in panels)
            {
                // A panel whose cell is not named, or is named as null, goes back to the wall's
                // own panel type. A value that is not a string throws. A null kind leaves the
                // panel as it is.
                ElementType? kind = cells[key]?.GetValue<string>() is { } want ? c.Type(want) : own;
                if (kind is not null && !p.GetTypeId().Equals(kind.Id))
                {
                    // A family symbol must be active before Revit can place it, so it is activated
                    // here.
                    if (kind is FamilySymbol symbol && !symbol.IsActive)
                    {
                        symbol.Activate();
                    }
                    if (p.Pinned)
                    {
                        p.Pinned = false;
                    }
                    grid.ChangePanelType(p, kind);
                }
            }
        }
    }

    /// What is left of a curtain wall afterward.
    static Dictionary<string, object?> Curtain(Wall w)
    {
        ElementId? own = Own(w)?.Id;
        // Each cell whose panel is not of the wall's own panel type, or that is
        // merged, by its type as `family: name`.
        Dictionary<string, object?> types = [];
        // Merged cells are always listed. Where the wall type has no own panel type, every cell is
        // listed.
        foreach ((Element e, string key) in Cells(w).Where(x => !x.P.GetTypeId().Equals(own) || x.Cell.Contains('-')))
        {
            // The value is null where the panel's type is not an ElementType.
            types[key] = w.Document.GetElement(e.GetTypeId()) is ElementType et
                ? $"{et.FamilyName}: {et.Name}" : null;
        }
        return new Dictionary<string, object?>
        {
            ["verticals"] = Lines(w, false).Select(l => l.position).ToList(),
            ["horizontals"] = Lines(w, true).Select(l => l.position).ToList(),
            ["panels"] = types,
        };
    }

    /// <summary>
    /// The result is null where the wall type names no Curtain Panel.
    /// </summary>
    static ElementType? Own(Wall w) => w.Document.GetElement(w.WallType.get_Parameter(BuiltInParameter.AUTO_PANEL_WALL)?.AsElementId() ?? ElementId.InvalidElementId) as ElementType;

    /// ...in millimetres, where in the wall each of them sits against its own
    /// axis: one in plan, between the wall's ends, up the other, from its base.
    static List<(CurtainGridLine L, double position)> Lines(Wall w, bool horizontal) => [.. Enumerable.Cast<CurtainGridLine>(w.CurtainGrid.GetUGridLineIds().Concat(w.CurtainGrid.GetVGridLineIds()).Select(w.Document.GetElement))
        .Where(l => Math.Abs(l.FullCurve.GetEndPoint(1).Z - l.FullCurve.GetEndPoint(0).Z) < 1e-6 == horizontal)
        .Select(l => (l, position: Print.On(w, l.FullCurve.GetEndPoint(0), horizontal)))
        .OrderBy(l => l.position)];

    /// Every panel of it as (panel, cell) where `cell` is `column,row` counted
    /// from 0 at its start and base, a merged panel labelled by its span as
    /// `0-1,0-2`, each cell once.
    static IEnumerable<(Element P, string Cell)> Cells(Wall w)
    {
        List<(CurtainGridLine L, double position)> along = Lines(w, false), up = Lines(w, true);
        return [.. w.CurtainGrid.GetPanelIds().Select(w.Document.GetElement)
            .Select(p =>
            {
                // The panel's middle: its box's centre, else its transform's origin.
                XYZ at = p.get_BoundingBox(null) is BoundingBoxXYZ b ? (b.Min + b.Max) / 2 : ((FamilyInstance)p).GetTransform().Origin;
                double x = On(w, at, false), z = On(w, at, true);
                // The column is read from the verticals at x, and the row from the horizontals at
                // z.
                return (P: p, Cell: $"{Span(w, along, x, z, false)},{Span(w, up, z, x, true)}");
            })
            .GroupBy(x => x.Cell)
            .Select(g => g.OrderBy(x => x.P is not Panel).First())];
    }

    /// Which lines bound this panel by its middle, and the panel's span written
    /// where it is more than one as `0-1` from its first line through the one
    /// past its last, or `0` where it is one.
    static string Span(Wall w, List<(CurtainGridLine L, double position)> lines, double mm, double across, bool up)
    {
        // Only a line with a segment spanning the middle, at `across` on the other axis, bounds it.
        bool Spans(CurtainGridLine l) => l.ExistingSegmentCurves.Cast<Curve>().Select(k => (On(w, k.GetEndPoint(0), !up), On(w, k.GetEndPoint(1), !up)))
            .Any(e => Math.Min(e.Item1, e.Item2) <= across && across <= Math.Max(e.Item1, e.Item2));
        // The last line below it and the first above it.
        int lo = lines.FindLastIndex(l => l.position <= mm - 1e-3 && Spans(l.L)) + 1;
        // A line within 0.001 mm of the middle counts as neither below nor above it. With lines at
        // 1000 and 2000, a middle at 1500 gives "1", and a middle at 1000, where columns 0 and 1
        // are merged, gives "0-1".
        int hi = lines.FindIndex(l => l.position >= mm + 1e-3 && Spans(l.L));
        // With no line above, the span runs to the last column or row.
        hi = hi >= 0 ? hi : lines.Count;
        return lo != hi ? $"{lo}-{hi}" : $"{lo}";
    }

    /// Along a position's own axis: in plan or up the wall, in millimetres,
    /// measured from its start or its base — the axis `Lines` and `Cells` read
    /// a wall by.
    static double On(Wall w, XYZ p, bool up) => up ? Query.Mm(p.Z - Base(w)) : Along(w, p);

    /// ...along its location curve from its start.
    static double Along(Wall w, XYZ p)
    {
        Curve c = ((LocationCurve)w.Location).Curve;
        // The projection is turned into a distance along the curve. For example, a normalized 0.25
        // on a 13.12 ft wall is 3.28 ft.
        return Query.Mm(c.ComputeNormalizedParameter(c.Project(p).Parameter) * c.Length);
    }

    /// A wall's base, in feet above document zero: its level's own elevation
    /// and its own offset from it, which is what reads where a curtain's grid
    /// lines and panels sit up it.
    static double Base(Wall w) => ((Level)w.Document.GetElement(w.LevelId)).ProjectElevation
        + w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();

    /// Every element joined, directly or through others, to the given objects
    /// and their pieces, with where it sits.
    static List<(Element E, XYZ[]? Env)> Held(Document doc, JsonObject? p, List<JsonObject> objects)
    {
        JsonObject? pieces = p?["pieces"]?.AsObject();
        // Objects and pieces that do not resolve to an element are dropped.
        List<Element> own = [.. objects.Select(o => Old(doc, o)).OfType<Element>()
            .SelectMany(e => (pieces?[e.UniqueId]?.AsArray() is JsonArray k
                ? k.Select(n => doc.GetElement(n.GetValue<string>())).OfType<Element>() : [])
                .Append(e))];
        // Walk what they join, and what that joins, leaving out their own.
        HashSet<string> file = [.. own.Select(e => e.UniqueId)];
        Stack<Element> stack = new(own);
        HashSet<ElementId> seen = [];
        List<(Element E, XYZ[]? Env)> found = [];
        while (stack.Count > 0)
        {
            Element e = stack.Pop();
            // An element pushed twice before it is popped is walked only once.
            if (!seen.Add(e.Id))
            {
                continue;
            }
            // The given objects and their pieces are never walked into or reported.
            foreach (Element n in Joined(e).Where(n => !file.Contains(n.UniqueId) && !seen.Contains(n.Id)))
            {
                // An element joined to more than one walked element is reported once.
                if (!PartOf(n, e) && found.All(f => f.E.Id != n.Id))
                {
                    found.Add((n, At(n)));
                }
                // An element is pushed even when it is not reported, so the walk goes on through
                // it.
                stack.Push(n);
            }
        }
        // The elements come back in walk order.
        return found;
    }
}
