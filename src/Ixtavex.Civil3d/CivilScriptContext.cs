using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.ApplicationServices;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace Ixtavex.Civil3d {
  public partial class CivilScriptContext : ScriptContext {
    /// <summary>
    /// How close, in metres, an alignment's last point must come to its first for the alignment
    /// to count as a closed loop.
    /// </summary>
    private const double MidOrdinate = 0.1;

    private const string OpsKey = "IXTAVEX_OPS";

    /// <summary>
    /// This returns the number of labels created, one per segment.
    /// </summary>
    protected override int Label(BlockTableRecord space, Curve curve, JsonNode labelSpec, JsonNode input) {
      bool arc = curve is Arc;
      LabelStyleCollection styles = arc ? CivilDoc.Styles.LabelStyles.GeneralCurveLabelStyles
        : CivilDoc.Styles.LabelStyles.GeneralLineLabelStyles;
      // When a style is named, it must exist. A missing name stops the run rather than falling
      // back to a default.
      string named = (string)input[arc ? "curveLabelStyle" : "labelStyle"];
      if (named != null && !styles.Contains(named))
        throw new System.ArgumentException("No general " + (arc ? "curve" : "line")
          + " label style named '" + named + "' in this drawing.");
      // The default: the first style that shows what the engineer reads off a segment, an arc's
      // radius and length, a line's bearing and distance.
      string[] shows = arc ? new[] { "Radius", "Length|Delta" } : new[] { "Direction|Bearing", "Length|Distance" };
      // An ObjectId default is Null, so no matching style falls through to the MText label below.
      ObjectId style = named != null ? styles[named] : styles.Cast<ObjectId>().FirstOrDefault(id => Shows(id, shows));
      if (style.IsNull) {
        Say("No general " + (arc ? "curve label style shows radius and length" : "line label style shows bearing and distance") + " in this drawing: labelled with MText.");
        return base.Label(space, curve, labelSpec, input);
      }
      GeneralSegmentLabel label = (GeneralSegmentLabel)Transaction.GetObject(
        GeneralSegmentLabel.Create(curve.ObjectId, 0.5), OpenMode.ForWrite);
      label.StyleId = style;
      Put(curve, Labels, label.Handle.ToString());
      return 1;
    }

    /// <summary>
    ///   Whether a label style's components show every piece named, a piece that names
    ///   alternatives choosing from between its bars.
    /// </summary>
    private bool Shows(ObjectId styleId, string[] words) {
      LabelStyle style = (LabelStyle)Transaction.GetObject(styleId, OpenMode.ForRead);
      string text = string.Join(" ", style.GetComponents(LabelStyleComponentType.Text)
        .Cast<ObjectId>().Select(id => ((LabelStyleComponent)Transaction.GetObject(id, OpenMode.ForRead)).Name));
      // Each word, or one of its bar-separated alternatives, must appear within the joined
      // component names. This is a substring test.
      return words.All(word => word.Split('|').Any(text.Contains));
    }

    public object Build(string spec) {
      using JsonDocument parsed = JsonDocument.Parse(spec);
      JsonElement s = parsed.RootElement;
      string kind = Str(s, "kind");
      switch (kind) {
        case "alignment": return BuildAlignment(s);
        case "network": return BuildNetwork(s);
        case "corridor": return BuildCorridor(s);
      }
      throw new System.ArgumentException("kind \"" + kind + "\": use network, corridor or alignment");
    }

    private object BuildAlignment(JsonElement s) {
      string name = Str(s, "name");
      string path = Str(s, "path");
      ObjectId pline = path != null ? ByHandle(path) : NewPolyline(Points(s.GetProperty("points")));

      StylesRoot styles = CivilDoc.Styles;
      ObjectId alignmentId = Alignment.Create(CivilDoc, new PolylineOptions {
        PlineId = pline, AddCurvesBetweenTangents = false, EraseExistingEntities = path == null
      }, name, ObjectId.Null, Database.Clayer,
        styles.AlignmentStyles[0], styles.LabelSetStyles.AlignmentLabelSetStyles[0]);

      List<ObjectId> profiles = new List<ObjectId>();
      string surface = Str(s, "surface");
      if (surface != null) // the ground, sampled along the alignment
        profiles.Add(Profile.CreateFromSurface(name + " - " + surface, alignmentId,
          FindSurface(surface).ObjectId, Database.Clayer,
          styles.ProfileStyles[0], styles.LabelSetStyles.ProfileLabelSetStyles[0]));
      if (s.TryGetProperty("pvis", out JsonElement pvis)) {
        ObjectId fg = Profile.CreateByLayout(name + " - FG", alignmentId, Database.Clayer,
          styles.ProfileStyles[0], styles.LabelSetStyles.ProfileLabelSetStyles[0]);
        Profile fgrade = (Profile)Transaction.GetObject(fg, OpenMode.ForWrite);
        foreach (JsonElement pvi in pvis.EnumerateArray()) {
          ThrowIfCancelled();
          // Each PVI is a station, elevation pair.
          fgrade.PVIs.AddPVI(pvi[0].GetDouble(), pvi[1].GetDouble());
        }
        profiles.Add(fg);
      }

      Alignment built = (Alignment)Transaction.GetObject(alignmentId, OpenMode.ForRead);
      return new { kind = "alignment", name = built.Name, handle = built.Handle.ToString(), length = built.Length,
        startStation = built.StartingStation, endStation = built.EndingStation,
        profiles = profiles.Select(p => (Profile)Transaction.GetObject(p, OpenMode.ForRead))
          .Select(p => new { name = p.Name, handle = p.Handle.ToString(), pvis = p.PVIs.Count, minElev = p.ElevationMin, maxElev = p.ElevationMax }).ToList() };
    }

    /// <summary>
    ///   Builds a pipe network from runs given as points, as polylines in the drawing or along an
    ///   alignment, with the parts list's pipe and structure parts. Each structure's rim is read off
    ///   the surface, and pipe inverts follow from cover, drop and slope; pipes that leave a
    ///   structure above one arriving are reported.
    /// </summary>
    private object BuildNetwork(JsonElement s) {
      string name = Str(s, "name");
      List<List<Point2d>> runs = new List<List<Point2d>>();
      if (s.TryGetProperty("runs", out JsonElement raw)) // runs given as points
        runs.AddRange(raw.EnumerateArray().Select(Points));
      if (s.TryGetProperty("paths", out JsonElement axes)) // runs along polylines in the drawing
        runs.AddRange(axes.EnumerateArray().Select(a => (Polyline)Transaction.GetObject(ByHandle(a.GetString()), OpenMode.ForRead))
          .Select(PathVertices));
      // The surface is required before any part is made, because rims and cover come from it.
      Surface ground = FindSurface(Str(s, "surface") ?? throw new System.ArgumentException("a network needs a surface for its rims and cover"));
      if (Str(s, "alignment") is string centre) // runs along this alignment, set on this surface
        runs.AddRange(Along(FindAlignment(centre), Num(s, "max_spacing", double.MaxValue),
          Num(s, "max_stray", 0.5 * UnitsConverter.GetConversionFactor(UnitsValue.Meters, Database.Insunits)),
          Num(s, "offset", 0), ground));
      double cover = Num(s, "cover", 0);
      double drop = Num(s, "drop", 0);
      // There is no default slope, since one that is guessed would set every invert.
      double slope = s.TryGetProperty("slope", out JsonElement grade)
        ? grade.GetDouble()
        : throw new System.ArgumentException("a network needs its slope: take it from the drawing's profile, else ask the engineer or the sewer/storm code they name");

      // Network.Create may change the name to keep it unique, so the name is passed by ref.
      var net = (Network)Transaction.GetObject(Network.Create(CivilDoc, ref name), OpenMode.ForWrite);
      PartsListCollection lists = CivilDoc.Styles.PartsListSet;
      // A parts list name missing from the collection makes the indexer throw.
      net.PartsListId = Str(s, "parts_list") is string chosen ? lists[chosen] : lists[0]; // the named parts list, else the drawing's first

      PartsList kit = (PartsList)Transaction.GetObject(net.PartsListId, OpenMode.ForRead);
      (ObjectId pipeFamily, ObjectId pipeSize) = Part(kit, DomainType.Pipe, Str(s, "pipe"));
      (ObjectId structureFamily, ObjectId structureSize) = Part(kit, DomainType.Structure, Str(s, "structure"));

      // Structures are keyed by plan coordinates, so runs that share a vertex share one structure.
      var nodes = new Dictionary<(double, double), Node>();
      // The structure at a vertex, made on first sight with its rim on the ground there.
      Node Node(Point2d p) {
        if (nodes.TryGetValue((p.X, p.Y), out Node known)) return known;
        double rim = Ground(ground, p);
        ObjectId id = ObjectId.Null;
        net.AddStructure(structureFamily, structureSize, new Point3d(p.X, p.Y, rim), 0, ref id, false);
        return nodes[(p.X, p.Y)] = new Node(id, p, rim);
      }
      List<(Pipe pipe, Node from, Node to)> made = new List<(Pipe, Node, Node)>();
      foreach (List<Point2d> chain in runs)
        for (int i = 0; i + 1 < chain.Count; i++) {
          ThrowIfCancelled();
          Node from = Node(chain[i]);
          Node to = Node(chain[i + 1]);
          ObjectId pipeId = ObjectId.Null;
          net.AddLinePipe(pipeFamily, pipeSize, new LineSegment3d(
            new Point3d(from.At.X, from.At.Y, from.Rim), new Point3d(to.At.X, to.At.Y, to.Rim)), ref pipeId, false);
          Pipe pipe = (Pipe)Transaction.GetObject(pipeId, OpenMode.ForWrite);
          // Connections are made as each pipe is added, so the In and Out lists later follow the
          // order in which pipes were made.
          pipe.ConnectToStructure(ConnectorPositionType.Start, from.Id, false);
          pipe.ConnectToStructure(ConnectorPositionType.End, to.Id, false);
          made.Add((pipe, from, to));
        }
      // Pipes are kept in run order, and the first one supplies the reported part description.
      List<Pipe> rows = made.Select(l => l.pipe).ToList();

      foreach (Node n in nodes.Values) { // the depth each one sits at, read off its rim and the floor the family was born with
        var built = (Structure)Transaction.GetObject(n.Id, OpenMode.ForRead);
        // The structure's floor sits as far below the rim as the family's own rim-to-sump depth
        // when it was created. For example, a rim of 100.0 and a built depth of 2.5 give a floor
        // of 97.5.
        n.Floor = n.Rim - (built.RimElevation - built.SumpElevation);
      }
      foreach ((Pipe pipe, Node from, Node to) in made) {
        double inside = pipe.InnerHeight / 2;
        double outside = pipe.OuterHeight / 2 + cover;
        // The pipe's centre starts at the lowest of three levels: cover plus half the outer height
        // below the rim, half the inner height above the floor, and drop below the lowest pipe
        // already arriving here. With a rim of 100.0, an outer height of 0.6 and cover of 1.2, the
        // first is 98.5.
        double fromInvert = Math.Min(Math.Min(from.Rim - outside, from.Floor + inside),
          from.In.Count > 0 ? from.In.Min(p => p.Item2) - drop + inside : double.MaxValue);
        // The end falls by slope times plan length, and never sits higher than the far end's own
        // cover and floor limits. A slope of 0.01 over 40 m drops the centre 0.4.
        double toInvert = Math.Min(fromInvert - slope * from.At.GetDistanceTo(to.At),
          Math.Min(to.Rim - outside, to.Floor + inside));
        pipe.StartPoint = new Point3d(from.At.X, from.At.Y, fromInvert);
        pipe.EndPoint = new Point3d(to.At.X, to.At.Y, toInvert);
        // Start and end points set the pipe's centre, so the invert recorded here is that centre
        // less half the inner height.
        from.Out.Add((pipe.Name, fromInvert - inside));
        to.In.Add((pipe.Name, toInvert - inside));
      }

      List<string> disorderly = new List<string>();
      foreach (Node n in nodes.Values) {
        var built = (Structure)Transaction.GetObject(n.Id, OpenMode.ForWrite);
        // Every node came from a pipe's end, so In and Out together always hold at least one level
        // and Min cannot meet an empty set.
        built.SumpElevation = n.In.Concat(n.Out).Min(p => p.Item2);
        built.RimElevation = n.Rim;
        foreach ((string carried, double leaving) in n.Out)
          foreach ((string arriving, double reaching) in n.In)
            if (leaving > reaching - drop + 1e-6)
              disorderly.Add(string.Format("{0} leaves {1} at {2:0.###}, above {3} arriving at {4:0.###}", carried, built.Name, leaving, arriving, reaching));
      }

      Pipe leader = rows.FirstOrDefault();
      return new { kind = "network", name = net.Name, handle = net.Handle.ToString(), partsList = kit.Name,
        partDescription = leader?.PartDescription, structures = nodes.Count, pipes = rows.Count,
        totalLength = rows.Sum(p => p.Length2D), steepest = rows.Count > 0 ? rows.Max(p => Math.Abs(p.Slope)) : 0,
        deepest = nodes.Values.Count > 0 ? nodes.Values.Max(n => n.Rim - n.In.Concat(n.Out).Min(p => p.Item2)) : 0,
        disorderly };
    }

    /// <summary>
    ///   Vertices along an alignment at an offset, at most max_spacing apart and closer where
    ///   needed to keep within max_stray, returned as two runs that meet at one vertex.
    /// </summary>
    private List<List<Point2d>> Along(Alignment a, double spacing, double stray, double offset, Surface ground) {
      // These tests are written negated so that NaN fails them too.
      if (!(spacing > 0) || !(stray > 0))
        throw new System.ArgumentException("max_spacing and max_stray must be above 0");
      // The point at a station, offset from the alignment.
      Point2d Axis(double station) {
        double x = 0, y = 0;
        a.PointLocation(station, offset, ref x, ref y);
        return new Point2d(x, y);
      }
      // Whether the offset line between two stations keeps within max_stray of the chord joining its
      // ends, tried at seven points between them.
      bool WithinStray(double lo, double hi) {
        Point2d p = Axis(lo), q = Axis(hi);
        Vector2d chord = q - p;
        double run = chord.X * chord.X + chord.Y * chord.Y;
        return Enumerable.Range(1, 7).Select(k => Axis(lo + k * (hi - lo) / 8)).All(m => {
          double t = run == 0 ? 0 : Math.Max(0, Math.Min(1, ((m.X - p.X) * chord.X + (m.Y - p.Y) * chord.Y) / run));
          return m.GetDistanceTo(p + chord * t) <= stray;
        });
      }
      List<Point2d> points = new List<Point2d> { Axis(a.StartingStation) };
      double from = a.StartingStation;
      // The end station is merged into the incremental stations and sorted, so the last interval
      // always reaches the end of the alignment.
      foreach (double to in a.GetStationSet(StationTypes.Incremental).Select(st => st.RawStation).Append(a.EndingStation).OrderBy(st => st))
        if (!(to < from + 0.001)) { // stations not past the last one taken are skipped
          // This starts with the fewest equal chords no longer than max_spacing. A 100 m interval
          // at 30 m spacing gives 4 chords of 25 m, and more are added while any chord strays too
          // far.
          int n = (int)Math.Ceiling((to - from) / spacing);
          while (!Enumerable.Range(0, n).All(k => WithinStray(from + k * (to - from) / n, from + (k + 1) * (to - from) / n)))
            n++; // short enough that each chord keeps within max_stray
          points.AddRange(Enumerable.Range(1, n).Select(k => Axis(from + k * (to - from) / n)));
          from = to;
        }

      // The index of the point whose ground, times sign, is least: 1 finds the lowest, -1 the highest.
      int Start(int sign) => Enumerable.Range(0, points.Count).OrderBy(i => sign * Ground(ground, points[i])).First();

      // If the last point lands within 0.1 m, converted to drawing units, of the first, the
      // alignment is closed. The loop is then rotated so that it starts at the vertex Start(-1)
      // picks.
      if (points[0].GetDistanceTo(points[points.Count - 1]) < MidOrdinate * UnitsConverter.GetConversionFactor(UnitsValue.Meters, Database.Insunits)) { // a loop
        points[points.Count - 1] = points[0];
        int st = Start(-1);
        points = points.Skip(st).Concat(points.Skip(1).Take(st)).ToList();
      }
      int en = Start(1);
      // Both runs share vertex en. The second is reversed so that it, like the first, runs toward
      // that shared vertex.
      return new List<List<Point2d>> { points.Take(en + 1).ToList(), points.AsEnumerable().Reverse().Take(points.Count - en).ToList() };
    }

    private static double Ground(Surface ground, Point2d p) {
      try {
        return ground.FindElevationAtXY(p.X, p.Y);
      } catch (PointNotOnEntityException) {
        throw new System.ArgumentException(string.Format("the vertex at {0:0.###}, {1:0.###} is off surface {2}", p.X, p.Y, ground.Name));
      }
    }
  }
}
