using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static partial class Print
{
  internal static List<(Element, List<Edge>)> On(Autodesk.Revit.DB.HostedSweep s)
  {
    BoundingBoxXYZ range = s.get_BoundingBox(null);
    // Pads the sweep's box by 10 mm on every side, converted to feet, so hosts whose faces just
    // touch the sweep still pass the box filter.
    Outline near = new(
      range.Min - new XYZ(1, 1, 1) * 10 / MmPerFt, range.Max + new XYZ(1, 1, 1) * 10 / MmPerFt);
    FilteredElementCollector a = new FilteredElementCollector(s.Document).WhereElementIsNotElementType();
    List<BuiltInCategory> c = [
      BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
      (BuiltInCategory)(-2001390)
    ];
    // Hosts are sorted by id so the output order is stable; a host is kept only if at least one
    // edge has its midpoint inside the padded box and belongs to this sweep.
    return a.WherePasses(new ElementMulticategoryFilter(c)).WherePasses(new BoundingBoxIntersectsFilter(near))
      .Where(h => h.Id != s.Id).OrderBy(h => Query.Id(h.Id)).Select(h => (h, EdgesOf(h).Where(e => near.Contains(
        e.AsCurve().Evaluate(0.5, true), 0) && Segment(s, e)).ToList())).Where(x => x.Item2.Count > 0).ToList();
  }
  static bool Segment(Autodesk.Revit.DB.HostedSweep s, Edge e)
  {
    // GetEndPointParameter throws for an edge this sweep does not run along, so the exception
    // serves as the membership test.
    try { s.GetEndPointParameter(e.Reference, 0); return true; }
    catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
  }
  static Dictionary<string, object> Swept(Element e) => e switch
  {
    Autodesk.Revit.DB.HostedSweep s when On(s) is { Count: > 0 } all => ((Func<Dictionary<string, object>>)(() =>
    {
      double z = all.Min(h => LevelZ(h.Item1));
      // Only the chord length of each edge is kept, as a line along X from the origin; with
      // MmPerFt at 304.8, a 2 ft edge becomes [[0,0],[609.6,0]].
      return OnHosts(all.Select(h => h.Item1.Id).ToList(), new() { ["edges"] = all.SelectMany(h => h.Item2).Select(k =>
        new double[][] { [0, 0], [(k.AsCurve().GetEndPoint(1) - k.AsCurve().GetEndPoint(0)).GetLength() * MmPerFt,
          0] }).ToList() });
    }))(),
    WallSweep w => ((Func<Dictionary<string, object>>)(() =>
    {
      Autodesk.Revit.DB.WallSweepInfo info = w.GetWallSweepInfo();
      return OnHosts(w.GetHostIds().OrderBy(Query.Id).ToList(), new()
      {
        ["side"] = info.WallSide == WallSide.Interior ? "interior" : "exterior", ["vertical"] = info.IsVertical,
        ["distance"] = Query.Mm(info.Distance), ["from"] = info.DistanceMeasuredFrom ==
          DistanceMeasuredFrom.Top ? "top" : "base", ["wall_offset"] = Query.Mm(info.WallOffset)
      });
    }))(),
    Toposolid t when t.HostTopoId == ElementId.InvalidElementId => ((Func<Dictionary<string, object>>)(() =>
    {
      double level = LevelZ(t);
      return new Dictionary<string, object>
      {
        ["settings"] = new Dictionary<string, object>()
        {
          ["points"] = t.GetSlabShapeEditor().SlabShapeVertices
            .Cast<SlabShapeVertex>().Select(q => new[] { Query.Mm(q.Position.X), Query.Mm(q.Position.Y) }).ToList()
        }
      };
    }))(),
    _ => null
  };
  static Dictionary<string, object> OnHosts(List<ElementId> hosts, Dictionary<string, object> settings)
  {
    // The first id becomes "host" and the rest go to "hosts"; an empty list throws at hosts[0].
    if (hosts.Count > 1) settings["hosts"] = hosts.Skip(1).Select(Query.Id).ToList();
    return new()
    {
      ["level"] = null,
      ["host"] = Query.Id(hosts[0]),
      ["settings"] = settings
    };
  }
  internal static string FamilyAndType(Element x) => Query.Type(x) is { } type ? $"{type.FamilyName}: {type.Name}" : null;
  internal static double[] PlanMm(XYZ q) => [Query.Mm(q.X), Query.Mm(q.Y)];
  internal static double[][] PlanPoints(IEnumerable<Curve> curves) => curves.SelectMany(k =>
  {
    IList<XYZ> a = k.Tessellate();
    // Tessellate returns both end points, so the last one is dropped to avoid repeating the point
    // shared with the next curve of a joined loop.
    return a.Take(a.Count - 1);
  }).Select(PlanMm).ToArray();
  /// <summary>
  /// Throws if the element is missing, is not a family instance or has no electrical connector.
  /// </summary>
  static Connector WireEnd(string key, ref lp a) => (Find(a.c, a.o, key) as FamilyInstance)?.MEPModel?.ConnectorManager?
    .Connectors.Cast<Connector>().FirstOrDefault(k => k.Domain == Domain.DomainElectrical) ??
      throw Bad($"{a.o[key]} has no electrical connector for a wire");
  static string UniqueIdOf(ElementId id, ref lq a) => id == null ? null : a.doc.GetElement(id)?.UniqueId;
  internal static string SystemName(Connector k)
  {
    if (k.GetMEPConnectorInfo() is MEPFamilyConnectorInfo info && info.GetConnectorParameterValue(new ElementId(
        (BuiltInParameter)(k.Domain == Domain.DomainHvac ? -1133408 : -1133410))) is IntegerParameterValue value)
      return ((MEPSystemClassification)value.Value).ToString();
    // Used when the family connector has no classification value; domains other than piping and
    // HVAC give an empty string.
    return k.Domain == Domain.DomainPiping ? k.PipeSystemType.ToString() :
      k.Domain == Domain.DomainHvac ? k.DuctSystemType.ToString() : "";
  }
  static FamilyInstance TeeOn((double Spin, double Turn, bool Bud) of, ref gb a)
  {
    MEPCurve riser = Route.Create(a.doc,
      a.type, a.system, a.main.ReferenceLevel.Id, a.at, a.at + (a.d - a.axis * a.d.DotProduct(a.axis)).Normalize() * 300 / MmPerFt,
      of);
    // Regenerate so the new riser's connectors exist before the tee is joined to them.
    a.doc.Regenerate();
    // The riser is deleted even when the tee cannot be made.
    try
    {
      FamilyInstance fitting = a.doc.Create.NewTeeFitting(
        Route.EndOf(a.up, a.at), Route.EndOf(a.down, a.at), Route.EndOf(riser, a.at));
      if (Partner(Route.EndOf(riser, a.at))?.Owner is FamilyInstance oldFitting && oldFitting.Id != fitting.Id)
        a.doc.Delete(oldFitting.Id);
      return fitting;
    }
    finally { a.doc.Delete(riser.Id); }
  }
  /// <summary>
  /// The tee counts as turned at either the angle or its supplement.
  /// </summary>
  static bool TeeTurned(FamilyInstance t, ref gb a) =>
    Angled(t, a.degrees, a.d) || Angled(t, 180 - a.degrees, a.d);
  internal static Line AxisOf(MEPCurve m) => (Line)((LocationCurve)m.Location).Curve;
  /// <summary>
  /// "Level 3" matches stem "Level", but "Level", "Level3" and "Level 3a" do not.
  /// </summary>
  internal static bool IsNumbered(string name, string stem) => name.Length > stem.Length + 1 && name.StartsWith(stem + " ") &&
    name.Substring(stem.Length + 1).All(char.IsDigit);
  internal static bool SameCurve(Curve a, Curve b) => Same(a, b, 1e-06) && a.Evaluate(0.5, true).IsAlmostEqualTo(b.Evaluate(0.5, true));
  /// <summary>
  /// Rounding to whole millimetres lets float noise tie, so lowest X then lowest Y wins.
  /// </summary>
  internal static XYZ FirstCorner(List<XYZ> pts) => pts.OrderBy(p => Math.Round(p.X * MmPerFt)).ThenBy(p => Math.Round(p.Y * MmPerFt)).First();
  internal static XYZ MidOf(Curve k) => k.Evaluate(0.5, true);
  /// <summary>
  /// Positive when p lies left of the line in plan, negative when right, zero on it.
  /// </summary>
  internal static double SideOf(Line along, XYZ p) => along.Direction.CrossProduct(p - along.GetEndPoint(0)).Z;
  internal static (double, double) RunAndOffset(XYZ run, XYZ d) => (run.DotProduct(d), run.CrossProduct(d).Z);
  static (Autodesk.Revit.DB.Structure.Rebar, bool) BarsByRule(bool mirrored, ref jb a)
  {
    (List<Curve> row, XYZ out_, double stack, Transform basis, bool mirror) = Rule(a.c, a.o, mirrored);
    Autodesk.Revit.DB.Structure.Rebar r = Bars(a.c, Shape(a.c, a.o), mirror ?
      Autodesk.Revit.DB.Structure.RebarStyle.StirrupTie :
      Autodesk.Revit.DB.Structure.RebarStyle.Standard, a.bar, a.host, out_, row,
      Hook(a.c, a.o, 0), Hook(a.c, a.o, 1)) ??
      throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", "Revit made no bars from this rule");
    Layout(a.o, r.GetShapeDrivenAccessor(), stack);
    return (r, !mirror && Away(a.c, a.o, r));
  }
  static List<XYZ> RulePoints(IEnumerable<Curve> k, ref jh a) =>
    k.SelectMany(x => new[] { x.GetEndPoint(0), x.GetEndPoint(1) }).Select(a.rule.Item4.Inverse.OfPoint).ToList();
  /// <summary>
  /// Gives X min and max, plus Y min and max only when the rule's fifth item is true.
  /// </summary>
  static double[] RuleExtent(List<XYZ> x, ref jh a) =>
    [x.Min(p => p.X), x.Max(p => p.X), .. a.rule.Item5 ? new[] { x.Min(p => p.Y), x.Max(p => p.Y) } : []];
  internal static (double, double) PlanKey(XYZ p) => (Math.Round(p.X * MmPerFt), Math.Round(p.Y * MmPerFt));

  sealed record Drawing(
    Func<Ctx, JsonObject, Element> New, Action<Ctx, JsonObject, Element> Fill = null,
    Func<Ctx, JsonObject, Element, bool> Stays = null)
  {
    public Element Make(Ctx c, JsonObject o) { Element e = New(c, o); Fill?.Invoke(c, o, e); return e; }
    public bool Keep(Ctx c, JsonObject o, Element e)
    {
      // A null Stays never keeps the element, and Fill runs only on kept ones.
      if (Stays?.Invoke(c, o, e) != true) return false;
      Fill?.Invoke(c, o, e); return true;
    }
  }
  sealed partial record Parked(Group park, GroupType type)
  {
    public List<(Group place, List<string> copy, double place1)> place { get; init; } = [];
    public IList<ElementId> from { get; init; }
    public bool fromOk { get; init; }
    public JsonObject into { get; init; }
  }
}
