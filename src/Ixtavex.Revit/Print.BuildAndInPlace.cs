/*
 * Turns JSON drawing items into Revit elements, or updates an element already printed so it can be
 * kept. Build chooses a maker from the item's builder tag. InPlace tries to move, retype or
 * relevel the old element, and returns false when the caller must build it again. Wall makers
 * share state through Ctx: Free records unjoined ends in c.Freed, and makers record axis lines in
 * c.Lines. WallEnds must run after them, rejoining those ends and restoring those lines in two
 * transactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static partial class Print {
  // One printed element, chosen by the input's own `builder` tag.
  static Element Build(Ctx c, JsonObject o) {
  // A "line" becomes a wall for a WallType, a beam for a structural framing symbol, and MakeJoint
  // otherwise. Tags not listed here go to the Drawn table, and anything else throws.
  return Builder(o) switch {
    "level" => MakeLevel(c, o),
    "grid" => MakeGrid(c, o),
    "point" => MakePoint(c, o),
    "line" => c.Type(o) is WallType ? MakeWall(c, o)
      : c.Type(o) is FamilySymbol { Category.BuiltInCategory: BuiltInCategory.OST_StructuralFraming }
        ? MakeBeam(c, o) : MakeJoint(c, o),
    "outline" => MakeOutline(c, o),
    "opening" => MakeOpening(c, o),
    "hosted" => MakeHosted(c, o),
    "family_line" => c.Doc.Create.NewFamilyInstance(
      c.LineOf(o, c.LevelOf(o["level"]).ProjectElevation), c.Symbol(o), c.LevelOf(o["level"]),
      StructuralType.NonStructural),
    "space" or "room" => MakeRoom(c, o),
    "wall_footing" => WallFoundation.Create(c.Doc, c.Type(o).Id, c.Host(o).Id),
    "area" => MakeArea(c, o),
    "rebar" => MakeRebar(c, o),
    "area_rein" => MakeAreaRein(c, o),
    "path" => MakePath(c, o),
    "fabric" => MakeFabric(c, o),
    "sweep" => MakeSweep(c, o),
    "wall_reveal" or "wall_sweep" => MakeWallSweep(c, o),
    "toposolid" => MakeToposolid(c, o),
    "fixture" => OnSystem(c, o, MakeFixture(c, o)),
    "run" => MakeRun(c, o),
    string b when Drawn.TryGetValue(b, out var d) => d.Make(c, o),
    var b => throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"print does not build {b} yet")
  };
  }

  // Update the existing element where it can be kept; false means build it anew.
  static bool InPlace(Ctx c, JsonObject o, Element old) {
    var b = Builder(o);
    // Drawn kinds decide for themselves through Keep, before any rule below can apply.
    if (Drawn.TryGetValue(b, out var d)) return d.Keep(c, o, old);
    // If Relaid cannot relay the old element, Rebuilt(old) gives the result instead.
    if (b is "rebar" or "area_rein" or "path" or "fabric")
      return Relaid(c, o, old) || Rebuilt(old);
    if (b is "sweep" or "wall_sweep" or "wall_reveal" or "toposolid") return Reswept(c, o, old);
    if (b == "level" && old is Level lv) {
      // Moves by the gap between the wanted and current elevation, so a level at 1 ft asked for at
      // 3 ft moves up 2 ft. A missing elevation throws at .Value.
      ElementTransformUtils.MoveElement(c.Doc, lv.Id, XYZ.BasisZ * (c.Ft(o["elevation"])!.Value - lv.ProjectElevation));
      lv.Name = o["name"]!.GetValue<string>();
      return true;
    }
    if (b == "grid" && old is Grid gr) {
      var have = gr.Curve;
      // The new chain is built at the old grid's Z so both curves are compared in one plane.
      var line = Arcs.Chain(o["line"]!.AsArray(), have.GetEndPoint(0).Z);
      var kept = line[0];
      // Kept only if the input is one piece and both chord length and bow match within 1 /
      // MmPerFt.
      if (line.Count > 1 || Bow(kept).Zip(Bow(have), (x, y) => Math.Abs(x - y)).Max() > 1 / MmPerFt) return false;
      var s = have.GetEndPoint(0);
      var e = kept.GetEndPoint(0);
      // Rotating about a vertical axis through the old start keeps that start fixed, so the move
      // that follows can bring it onto the new start. Reversing the two steps would rotate about
      // the wrong point.
      ElementTransformUtils.RotateElement(c.Doc, gr.Id, Autodesk.Revit.DB.Line.CreateBound(s, s + XYZ.BasisZ),
        (have.GetEndPoint(1) - s).AngleOnPlaneTo(kept.GetEndPoint(1) - e, XYZ.BasisZ));
      ElementTransformUtils.MoveElement(c.Doc, gr.Id, e - s);
      c.Named(gr, o);
      return true;
    }
    // The room keeps its current Z and only moves across the plan.
    if (b is "room" or "space" && old is SpatialElement sp
        && sp.Location is LocationPoint pt && Stays(c, o, sp)) {
      ElementTransformUtils.MoveElement(c.Doc, sp.Id, c.Xy(o["at"], pt.Point.Z) - pt.Point);
      Fill(sp, o);
      return true;
    }
    // Ramps are kept or refused by Reramp, whatever the builder tag.
    if (IsRamp(old)) return Reramp(c, o, old);

    // A ramp-typed outline is never updated in place.
    if (b == "outline" && c.Type(o).Category?.BuiltInCategory == BuiltInCategory.OST_Ramps) return false;

    // For a resketched element, only its level, type, offset and structural flag are updated here.
    // An opening needs none of these.
    if (c.Resketched.Contains(old.Id)) {
      if (b == "opening") return true;
      var up = c.LevelOf(o["level"]);
      var levelParam = old.get_Parameter(BuiltInParameter.LEVEL_PARAM) ?? old.get_Parameter(BuiltInParameter.ROOF_BASE_LEVEL_PARAM);
      // Rebuilds when the level differs and neither level parameter can be set.
      if (old.LevelId != up.Id && (levelParam == null || levelParam.IsReadOnly || !levelParam.Set(up.Id))) return false;
      if (old.GetTypeId() != c.Type(o).Id) old.ChangeTypeId(c.Type(o).Id);
      // A missing offset resets the element to zero.
      old.get_Parameter(Offset(old)).Set(c.Ft(o["offset"]) ?? 0);
      if (old is Floor) old.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).Set(c.Flag(o, "structural") ? 1 : 0);
      return true;
    }
    if (b == "opening" && old is Opening op && op.IsRectBoundary
        && op.Host?.Id == c.Host(o).Id) {
      var (from, to) = WallHole(c, o);
      var (min, max) = (op.BoundaryRect[0], op.BoundaryRect[1]);
      // A redrawn hole moves as a hole; other heights and widths are
      // a new hole, not a tweak of this one.
      if (Math.Abs(Math.Abs(to.Z - from.Z) - Math.Abs(max.Z - min.Z)) > 1 / MmPerFt
          || Math.Abs(new XYZ(to.X - from.X, to.Y - from.Y, 0).GetLength()
                    - new XYZ(max.X - min.X, max.Y - min.Y, 0).GetLength()) > 1 / MmPerFt) return false;
      // Moves by the shift of the midpoint. With old min (0,0,0) and max (2,0,3), and new from
      // (1,0,0) to (3,0,3), the move is (1,0,0).
      ElementTransformUtils.MoveElement(c.Doc, op.Id, (from + to - min - max) / 2);
      return true;
    }
    if (b == "opening" && old is Opening irr && !irr.IsRectBoundary) {
      // Kept only when rebuild is explicitly false; a missing or true value falls through to the
      // checks below.
      if (o["rebuild"]?.GetValue<bool>() == false) {
        // Picks the point with the lowest X, then the lowest Y, after rounding by MmPerFt so tiny
        // drift cannot change the order.
        Autodesk.Revit.DB.XYZ corner(List<Autodesk.Revit.DB.XYZ> pts)
          => pts.OrderBy(p => Math.Round(p.X * MmPerFt)).ThenBy(p => Math.Round(p.Y * MmPerFt)).First();
        var was = irr.BoundaryCurves.Cast<Curve>().Select(k => k.GetEndPoint(0)).ToList();
        var now = c.Loop(o["outline"], 0).Select(k => k.GetEndPoint(0)).ToList();
        var oldCorner = corner(was);
        var newCorner = corner(now);
        // Only X and Y shift; the hole's height is left alone.
        ElementTransformUtils.MoveElement(c.Doc, irr.Id, new XYZ(newCorner.X - oldCorner.X, newCorner.Y - oldCorner.Y, 0));
        return true;
      }
    }
    if (o["in_place"]?.GetValue<bool>() ?? false) return MoveInPlace(c, o, old);
    if (b == "wall_footing" && old is WallFoundation fo && fo.WallId == c.Host(o).Id) {
      if (old.GetTypeId() != c.Type(o).Id) old.ChangeTypeId(c.Type(o).Id);
      return true;
    }
    // Kinds other than these four are always rebuilt from here on.
    if (b is not ("line" or "point" or "hosted" or "family_line")) return false;
    // A non-FamilyInstance gives a null host, which fails this test and so is rebuilt.
    if (b == "hosted" && (old as FamilyInstance)?.Host?.Id != c.Host(o).Id) return false;
    var level = c.LevelOf(o["level"]);
    if (old.GetTypeId() != c.Type(o).Id) old.ChangeTypeId(c.Type(o).Id);
    var wall = old is Wall;
    // A "beam" is any line-built element that is not a wall, so this also covers MakeJoint
    // results.
    var beam = b == "line" && old is not Wall;
    switch (old.Location) {
      case LocationCurve lc when beam:
        // Beam curves are always reset, at level elevation plus offset.
        lc.Curve = OnAxis(c.CurveOf(o, level.ProjectElevation + (c.Ft(o["offset"]) ?? 0)));
        break;
      // Other curves are compared at their current Z and replaced only if they differ. A wall is
      // freed first, and its new line is recorded for WallEnds.
      case LocationCurve lc when !Same(lc.Curve, c.CurveOf(o, lc.Curve.GetEndPoint(0).Z), 1 / MmPerFt):
        if (wall) Free(c, (Wall)old);
        lc.Curve = c.Lines[old.Id] = OnAxis(c.CurveOf(o, level.ProjectElevation));
        break;
      case LocationPoint lp:
        lp.Point = c.Xy(o["at"], level.ProjectElevation);
        var spin = o["settings"]?["rotation_deg"]?.GetValue<double>();
        // Rotates only by the difference from the current rotation, and only when that is larger
        // than 1e-6 radians.
        if (spin is double deg && Math.Abs(deg * Math.PI / 180 - lp.Rotation) > 1e-6)
          ElementTransformUtils.RotateElement(c.Doc, old.Id,
            Autodesk.Revit.DB.Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ), deg * Math.PI / 180 - lp.Rotation);
        break;
    }
    // Each kind has its own base-level parameter. It is skipped when absent or read-only.
    var baseLevelParam = old.get_Parameter(wall ? BuiltInParameter.WALL_BASE_CONSTRAINT
                  : beam ? BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM
                  : BuiltInParameter.FAMILY_LEVEL_PARAM);
    if (baseLevelParam != null && !baseLevelParam.IsReadOnly) baseLevelParam.Set(level.Id);
    // Family lines and beams get no offset parameter here; beams take their offset through Ends
    // instead.
    var offsetParam = wall ? old.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)
             : b == "point" ? Base(old)
             : b == "hosted" ? old.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)
             : null;
    offsetParam?.Set(c.Ft(o["offset"]) ?? 0);
    if (beam) Ends(old, c.Ft(o["offset"]) ?? 0);
    if (b == "hosted") Swing(c, o, (FamilyInstance)old);
    if (wall) { Top(c, o, (Wall)old); Curtain(c, o, (Wall)old); }
    return true;
  }

  static BuiltInParameter Offset(Element e) => e is Ceiling ? BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM
    : e is RoofBase ? BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM : BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM;

  static Element MakeLevel(Ctx c, JsonObject o)
    => c.Named(Level.Create(c.Doc, c.Ft(o["elevation"])!.Value), o);

  static Element MakeGrid(Ctx c, JsonObject o) {
    var line = Arcs.Chain(o["line"]!.AsArray(), 0);
    // A lone non-arc piece is cast to Line, which throws if it is any other curve type.
    if (line.Count == 1) return c.Named(line[0] is Arc arc ? Grid.Create(c.Doc, arc) : Grid.Create(c.Doc, (Autodesk.Revit.DB.Line)line[0]), o);
    // More than one piece is a broken grid line.
    var sketch = SketchPlane.Create(c.Doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
    // Several pieces make a multi-segment grid on a sketch plane at Z 0 with the default grid
    // type. It is named through Text, not Named.
    var made = (MultiSegmentGrid)c.Doc.GetElement(MultiSegmentGrid.Create(c.Doc,
      c.Doc.GetDefaultElementTypeId(ElementTypeGroup.GridType), CurveLoop.Create(line), sketch.Id));
    made.Text = o["name"]!.GetValue<string>();
    return made;
  }

  // The chord's length, then how far the curve bows from it.  A redrawn grid moves as a grid,
  // flipped arc and all; a different bow is a different grid.
  static double[] Bow(Curve k) {
    var s = k.GetEndPoint(0);
    var chord = k.GetEndPoint(1) - s;
    // The bow is the signed distance of the curve's midpoint from the chord. For a chord from
    // (0,0) to (10,0) and a midpoint at (5,2), it is 20 / 10 = 2. An arc bowing the other way
    // gives a negative bow, and a line gives 0.
    return [chord.GetLength(), chord.CrossProduct(k.Evaluate(.5, true) - s).Z / chord.GetLength()];
  }

  static Element MakeWall(Ctx c, JsonObject o) {
    var bottom = c.LevelOf(o["level"]);
    // Height comes from settings, else from top_level minus the base elevation, else the call
    // throws.
    var height = c.Ft(o["settings"]?["height"]) ?? (o["top_level"] is { } top ? c.LevelOf(top).ProjectElevation - bottom.ProjectElevation
      : throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"wall {o["id"]}: give its height or top_level, from the drawing (level to level) or ask the engineer"));
    var line = OnAxis(c.CurveOf(o, bottom.ProjectElevation));
    var wall = Wall.Create(c.Doc, line, c.Type(o).Id, bottom.Id, height, c.Ft(o["offset"]) ?? 0, false, c.Flag(o, "structural"));
    c.Lines[wall.Id] = line;
    // Ends are freed right after creation, so joins are held off until WallEnds.
    Free(c, wall);
    Top(c, o, wall);
    Curtain(c, o, wall);
    return wall;
  }

  // Unjoins the ends of this wall and of the walls joined to it,
  // recording each so it can be joined again afterwards.
  static void Free(Ctx c, Wall w) {
    // A wall without a bounding box frees only its own ends.
    var box = w.get_BoundingBox(null);
    var near = box == null ? new[] { w } : new FilteredElementCollector(c.Doc).OfClass(typeof(Wall))
      .WherePasses(new BoundingBoxIntersectsFilter(new Outline(box.Min, box.Max), 1 / MmPerFt)).Cast<Wall>().ToArray();
    // Only ends whose joins are still allowed get recorded. Ends that were already disallowed stay
    // disallowed after WallEnds.
    foreach (var n in near)
      for (var end = 0; end < 2; end++)
        if (n.Location is LocationCurve && WallUtils.IsWallJoinAllowedAtEnd(n, end)
            && (n.Id == w.Id || ((LocationCurve)n.Location).get_ElementsAtJoin(end).Cast<Element>().Any(e => e.Id == w.Id))) {
          WallUtils.DisallowWallJoinAtEnd(n, end);
          c.Freed.Add((n.Id, end));
        }
  }

  // Join the freed ends again, then put each wall back on the line read from the drawing.
  static void WallEnds(UIApplication ui, Ctx c) {
    // Joins come back first; the second pass then restores any line the joins changed.
    new ScriptContext { UIApp = ui }.Transact("Ixtavex wall joins", () => {
      foreach (var (id, end) in c.Freed)
        if (c.Doc.GetElement(id) is Wall wall) WallUtils.AllowWallJoinAtEnd(wall, end);
    });
    new ScriptContext { UIApp = ui }.Transact("Ixtavex wall lines", () => {
      foreach (var (id, was) in c.Lines) {
        if (c.Doc.GetElement(id) is not Wall wall || wall.Location is not LocationCurve lc) continue;
        // The recorded line is raised to the wall's current Z, so only its plan position is
        // restored.
        var now = was.CreateTransformed(Autodesk.Revit.DB.Transform.CreateTranslation(XYZ.BasisZ * (lc.Curve.GetEndPoint(0).Z - was.GetEndPoint(0).Z)));
        if (Same(lc.Curve, now, 1e-6)) continue;
        // Ends that must move are disallowed so a join cannot pull them back.
        for (var end = 0; end < 2; end++)
          if (!lc.Curve.GetEndPoint(end).IsAlmostEqualTo(now.GetEndPoint(end)))
            WallUtils.DisallowWallJoinAtEnd(wall, end);
        lc.Curve = now;
      }
    });
  }

  // The wall's top level, when the line gave one; else its unconnected height, when given.
  static void Top(Ctx c, JsonObject o, Wall w) {
    if (o["top_level"] is { } top) {
      w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(c.LevelOf(top).Id);
      w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(c.Ft(o["settings"]?["top_offset"]) ?? 0);
      return;
    }
    if (c.Ft(o["settings"]?["height"]) is not double h) return;
    // An invalid top level makes the wall unconnected, so the user height applies.
    w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(ElementId.InvalidElementId);
    w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(h);
  }

  // The wall as the engineer drew it: the level it tops out on, or its height.
  static Dictionary<string, object?> Height(Wall w, Dictionary<string, object?> settings) {
    // Reads back what Top wrote. A missing top level yields "height", and a present one yields
    // "top_offset", in mm.
    var top = w.Document.GetElement(w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId()) as Level;
    settings[top == null ? "height" : "top_offset"]
      = Query.Mm(w.get_Parameter(top == null ? BuiltInParameter.WALL_USER_HEIGHT_PARAM : BuiltInParameter.WALL_TOP_OFFSET).AsDouble());
    return new() { ["top_level"] = top?.Name, ["settings"] = settings };
  }

  /// <summary>A point family's offset from its base level: a column's base offset, else its elevation.</summary>
  static Parameter? Base(Element e) => e.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)
    ?? e.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);

  static Element MakePoint(Ctx c, JsonObject o) {
    var lv = c.LevelOf(o["level"]);
    var symbol = c.Symbol(o);
    var at = c.Xy(o["at"], lv.ProjectElevation);
    // Hosted families are refused here because they need a host.
    if (symbol.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
      throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"{o["type"]} is a hosted family: it needs a host, not a point");
    var made = c.Doc.Create.NewFamilyInstance(at, symbol, lv, Structural(symbol));
    // Families with neither offset parameter simply keep no offset.
    Base(made)?.Set(c.Ft(o["offset"]) ?? 0);
    if (o["top_level"] is { } top) {
      made.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM).Set(c.LevelOf(top).Id);
      made.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM).Set(c.Ft(o["settings"]?["top_offset"]) ?? 0);
    }
    // A missing or zero rotation skips the turn.
    if (o["settings"]?["rotation_deg"]?.GetValue<double>() is { } spin and not 0)
      ElementTransformUtils.RotateElement(c.Doc, made.Id,
        Autodesk.Revit.DB.Line.CreateBound(at, at + XYZ.BasisZ), spin * Math.PI / 180);
    return made;
  }
}
