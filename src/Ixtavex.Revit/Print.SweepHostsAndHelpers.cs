/*
 * Turns Revit hosted sweeps, wall sweeps and unhosted toposolids into dictionaries that describe
 * their hosts and shape settings, and adds small geometry, naming and rebar helpers for the rest
 * of Print. Swept chooses a shape by element kind. For a hosted sweep it calls On to find the
 * hosts whose edges the sweep runs along, and then OnHosts wraps the host ids around the settings.
 * Drawing pairs a creation function with optional fill and keep steps.
 */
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
  /// <summary>
  /// Returns each floor, roof or third-category element whose bounding box meets the sweep's box
  /// grown by 10 mm on every side. Each host carries only the edges whose midpoint lies inside that
  /// grown box and that Segment accepts, and hosts left with no edges are dropped.
  /// </summary>
  internal static List<(Element, List<Edge>)> On(Autodesk.Revit.DB.HostedSweep s)
  {
    BoundingBoxXYZ box = s.get_BoundingBox(null);
    Outline near = new(
      box.Min - new XYZ(1, 1, 1) * 10 / MmPerFt, box.Max + new XYZ(1, 1, 1) * 10 / MmPerFt);
    FilteredElementCollector elements = new FilteredElementCollector(s.Document).WhereElementIsNotElementType();
    List<BuiltInCategory> categories = [
      BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
      (BuiltInCategory)(-2001390)
    ];
    // Ordering by id keeps the host list stable, so OnHosts always reports the same element as
    // "host".
    return elements.WherePasses(new ElementMulticategoryFilter(categories)).WherePasses(new BoundingBoxIntersectsFilter(near))
      .Where(h => h.Id != s.Id).OrderBy(h => Query.Id(h.Id)).Select(h => (h, EdgesOf(h).Where(e => near.Contains(
        e.AsCurve().Evaluate(0.5, true), 0) && Segment(s, e)).ToList())).Where(x => x.Item2.Count > 0).ToList();
  }
  /// <summary>
  /// Asks the sweep for an end parameter on the edge. Revit throws ApplicationException when the
  /// edge is not one of the sweep's segments, and this reads that as false.
  /// </summary>
  static bool Segment(Autodesk.Revit.DB.HostedSweep s, Edge e)
  {
    try { s.GetEndPointParameter(e.Reference, 0); return true; }
    catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
  }
  /// <summary>
  /// Any other element gives null. That includes a hosted sweep for which On finds no hosts and a
  /// toposolid that has a host topo id.
  /// </summary>
  static Dictionary<string, object> Swept(Element e) => e switch
  {
    Autodesk.Revit.DB.HostedSweep s when On(s) is { Count: > 0 } all => ((Func<Dictionary<string, object>>)(() =>
    {
      // z is the lowest LevelZ among the hosts, so every edge point has a height relative to that
      // level.
      double z = all.Min(h => LevelZ(h.Item1));
      // Points are measured in mm from z, the lowest host's level: each edge is its two ends.
      double[] Local(XYZ p) => [Query.Mm(p.X), Query.Mm(p.Y), Query.Mm(p.Z - z)];
      return OnHosts(all.Select(h => h.Item1.Id).ToList(), new() { ["edges"] = all.SelectMany(h => h.Item2).Select(k =>
        new double[][] { Local(k.AsCurve().GetEndPoint(0)), Local(k.AsCurve().GetEndPoint(1)) }).ToList() });
    }))(),
    WallSweep w => ((Func<Dictionary<string, object>>)(() =>
    {
      Autodesk.Revit.DB.WallSweepInfo info = w.GetWallSweepInfo();
      // Host ids are sorted, so the first one, which becomes "host", does not depend on the order
      // Revit returns them in.
      return OnHosts(w.GetHostIds().OrderBy(Query.Id).ToList(), new()
      {
        ["side"] = info.WallSide == WallSide.Interior ? "interior" : "exterior", ["vertical"] = info.IsVertical,
        ["distance"] = Query.Mm(info.Distance), ["from"] = info.DistanceMeasuredFrom ==
          DistanceMeasuredFrom.Top ? "top" : "base", ["wall_offset"] = Query.Mm(info.WallOffset)
      });
    }))(),
    Toposolid t when t.HostTopoId == ElementId.InvalidElementId => ((Func<Dictionary<string, object>>)(() =>
    {
      // Vertex heights are stored relative to the toposolid's own LevelZ, while X and Y stay
      // absolute.
      double level = LevelZ(t);
      return new Dictionary<string, object>
      {
        ["settings"] = new Dictionary<string, object>()
        {
          ["points"] = t.GetSlabShapeEditor().SlabShapeVertices
            .Cast<SlabShapeVertex>().Select(q => new[] { Query.Mm(q.Position.X), Query.Mm(q.Position.Y), Query.Mm(q.Position.Z - level) }).ToList()
        }
      };
    }))(),
    _ => null
  };
  /// <summary>
  /// hosts must be non-empty, because hosts[0] throws otherwise. The settings dictionary is changed
  /// in place when extra hosts go into "hosts", and "level" is always null.
  /// </summary>
  static Dictionary<string, object> OnHosts(List<ElementId> hosts, Dictionary<string, object> settings)
  {
    if (hosts.Count > 1) settings["hosts"] = hosts.Skip(1).Select(Query.Id).ToList();
    return new()
    {
      ["level"] = null,
      ["host"] = Query.Id(hosts[0]),
      ["settings"] = settings
    };
  }
  internal static string Type(Element x) => Query.Type(x) is { } type ? $"{type.FamilyName}: {type.Name}" : null;
  internal static double[] PlanMm(XYZ q) => [Query.Mm(q.X), Query.Mm(q.Y)];
  /// <summary>
  /// Drops the last tessellated point of each curve. In a chained loop each corner then appears
  /// once, so four rectangle lines give four points.
  /// </summary>
  internal static double[][] PlanPoints(IEnumerable<Curve> curves) => curves.SelectMany(k =>
  {
    IList<XYZ> points = k.Tessellate();
    return points.Take(points.Count - 1);
  }).Select(PlanMm).ToArray();
  /// <summary>
  /// Throws the error from Bad when the found element is not a family instance or has no electrical
  /// connector.
  /// </summary>
  static Connector End(Ctx c, JsonObject o, string key) => (Find(c, o, key) as FamilyInstance)?.MEPModel?.ConnectorManager?
    .Connectors.Cast<Connector>().FirstOrDefault(k => k.Domain == Domain.DomainElectrical) ??
      throw Bad($"{o[key]} has no electrical connector for a wire");
  static string Ref(ElementId id, Document doc) => id == null ? null : doc.GetElement(id)?.UniqueId;
  /// <summary>
  /// Prefers the family connector's classification parameter, which is chosen by domain. Without
  /// it, piping and HVAC use their system type and other domains give an empty string.
  /// </summary>
  internal static string SystemName(Connector k)
  {
    if (k.GetMEPConnectorInfo() is MEPFamilyConnectorInfo info && info.GetConnectorParameterValue(new ElementId(
        (BuiltInParameter)(k.Domain == Domain.DomainHvac ? -1133408 : -1133410))) is IntegerParameterValue value)
      return ((MEPSystemClassification)value.Value).ToString();
    return k.Domain == Domain.DomainPiping ? k.PipeSystemType.ToString() :
      k.Domain == Domain.DomainHvac ? k.DuctSystemType.ToString() : "";
  }
  /// <summary>
  /// The casts throw when the location is not a curve or the curve is not a line.
  /// </summary>
  internal static Line Axis(MEPCurve m) => (Line)((LocationCurve)m.Location).Curve;
  /// <summary>
  /// With stem "Level", "Level 12" is true, while "Level" and "Level 1a" are false.
  /// </summary>
  internal static bool IsNumbered(string name, string stem) => name.Length > stem.Length + 1 && name.StartsWith(stem + " ") &&
    name.Substring(stem.Length + 1).All(char.IsDigit);
  /// <summary>
  /// Checking the midpoints as well separates curves that Same matches but that bend differently,
  /// such as two arcs.
  /// </summary>
  internal static bool SameCurve(Curve a, Curve b) => Same(a, b, 1e-06) && a.Evaluate(0.5, true).IsAlmostEqualTo(b.Evaluate(0.5, true));
  /// <summary>
  /// Rounds to whole millimetres, so near-equal X values tie and then Y decides. An empty list
  /// throws.
  /// </summary>
  internal static XYZ FirstCorner(List<XYZ> pts) => pts.OrderBy(p => Math.Round(p.X * MmPerFt)).ThenBy(p => Math.Round(p.Y * MmPerFt)).First();
  internal static XYZ MidOf(Curve k) => k.Evaluate(0.5, true);
  /// <summary>
  /// The result is positive when p lies to the left of the line seen from above.
  /// </summary>
  internal static double SideOf(Line along, XYZ p) => along.Direction.CrossProduct(p - along.GetEndPoint(0)).Z;
  /// <summary>
  /// With run (1,0,0) and d (2,3,0) this gives (2,3): the distance along the run and the signed
  /// offset.
  /// </summary>
  internal static (double, double) RunAndOffset(XYZ run, XYZ d) => (run.DotProduct(d), run.CrossProduct(d).Z);
  /// <summary>
  /// A sectional rule lays stirrup/tie bars. The flag is true only for a non-sectional rule that
  /// Away accepts.
  /// </summary>
  static (Autodesk.Revit.DB.Structure.Rebar, bool) LayBars(Ctx c, JsonObject o, Element host,
    Autodesk.Revit.DB.Structure.RebarBarType bar, bool mirrored)
  {
    (List<Curve> curves, XYZ normal, double length, Transform basis, bool sectional) = Rule(c, o, mirrored);
    Autodesk.Revit.DB.Structure.Rebar r = Bars(c, Shape(c, o), sectional ?
      Autodesk.Revit.DB.Structure.RebarStyle.StirrupTie :
      Autodesk.Revit.DB.Structure.RebarStyle.Standard, bar, host, normal, curves,
      Hook(c, o, 0), Hook(c, o, 1)) ??
      throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", "Revit made no bars from this rule");
    Layout(o, r.GetShapeDrivenAccessor(), length);
    return (r, !sectional && Away(c, o, r));
  }
  /// <summary>
  /// Maps every curve end into the rule's local frame through the inverse of F.
  /// </summary>
  static List<XYZ> Points(IEnumerable<Curve> k, (List<Curve> Curves, XYZ Normal, double Length, Transform F, bool Sectional) rule) =>
    k.SelectMany(x => new[] { x.GetEndPoint(0), x.GetEndPoint(1) }).Select(rule.F.Inverse.OfPoint).ToList();
  /// <summary>
  /// Gives X min and max, plus Y min and max only when the rule is sectional.
  /// </summary>
  static double[] Extents(List<XYZ> x, (List<Curve> Curves, XYZ Normal, double Length, Transform F, bool Sectional) rule) =>
    [x.Min(p => p.X), x.Max(p => p.X), .. rule.Sectional ? new[] { x.Min(p => p.Y), x.Max(p => p.Y) } : []];
  /// <summary>
  /// Gives plan coordinates rounded to millimetres, so nearby points share one key.
  /// </summary>
  internal static (double, double) Key(XYZ p) => (Math.Round(p.X * MmPerFt), Math.Round(p.Y * MmPerFt));

  /// <summary>
  /// Keep fills only when Stays returns true. A null Stays means no element is kept.
  /// </summary>
  sealed record Drawing(
    Func<Ctx, JsonObject, Element> New, Action<Ctx, JsonObject, Element> Fill = null,
    Func<Ctx, JsonObject, Element, bool> Stays = null)
  {
    public Element Make(Ctx c, JsonObject o) { Element e = New(c, o); Fill?.Invoke(c, o, e); return e; }
    public bool Keep(Ctx c, JsonObject o, Element e)
    {
      if (Stays?.Invoke(c, o, e) != true) return false;
      Fill?.Invoke(c, o, e); return true;
    }
  }
}
