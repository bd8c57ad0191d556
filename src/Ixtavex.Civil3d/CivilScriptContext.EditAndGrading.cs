using AcGe = Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Acad = Autodesk.AutoCAD.DatabaseServices;
using Civil = Autodesk.Civil.DatabaseServices;
using Styles = Autodesk.Civil.DatabaseServices.Styles;

namespace Ixtavex.Civil3d
{
    /// <summary>Script-language bindings for Civil 3D: editing Civil objects in place, feature lines with elevations, grading against a surface and building surfaces from feature lines.</summary>
    public partial class CivilScriptContext : ScriptContext
    {
        /// <summary>Edits a Civil object in place for the builders it knows: a surface's style and its recorded operations, an alignment's style and geometry, a layout profile's style and
        /// PVIs, a COGO point, a structure's position, levels, part and style, a pipe's part, style and inverts, and a label's style and location. Returns false when the change needs the
        /// object rebuilt - a surface without recorded operations, or an alignment whose entities no longer fit the points. Other builders and objects go to the base. A changed name is set
        /// on the object, except for COGO points and labels.</summary>
        protected override bool Edit(Acad.ObjectId id, JsonElement o, string name)
        {
            var builder = Str(o, "builder");
            var target = Transaction.GetObject(id, Acad.OpenMode.ForWrite);
            switch (builder)
            {
                case "surface":
                    if (target is Civil.TinSurface tin)
                    {
                        if (Changed(o, "type")) tin.StyleId = Style(CivilDoc.Styles.SurfaceStyles, o, "type");
                        var defined = SurfaceKeys.Where(k => Changed(o, k)).ToList();
                        // Recorded operations are replayed with the new values. A surface without
                        // them cannot be edited in place, so false asks for a rebuild.
                        if (defined.Count > 0) { if (Get(tin, OpsKey) == null) return false; Defined(tin, o, defined); tin.Rebuild(); }
                        break;
                    }
                    goto default;
                case "alignment":
                    if (target is Civil.Alignment alignment)
                    {
                        if (Changed(o, "type")) alignment.StyleId = Style(CivilDoc.Styles.AlignmentStyles, o, "type");
                        if (Changed(o, "points", "radius") && !Retraced(alignment, o)) return false;
                        break;
                    }
                    goto default;
                case "profile":
                    if (target is Civil.Profile profile && profile.ProfileType == Civil.ProfileType.FG)
                    {
                        if (Changed(o, "type")) profile.StyleId = Style(CivilDoc.Styles.ProfileStyles, o, "type");
                        if (Changed(o, "pvis"))
                        {
                            var want = Arr(o, "pvis").Select(v => (station: v[0].GetDouble() * mm, elevation: v[1].GetDouble() * mm)).ToList();
                            foreach (var (station, elevation) in want)
                            {
                                // PVIs are matched to the wanted ones by station within 1e-6. A
                                // match keeps its PVI and takes the new elevation; an unmatched
                                // station adds a new PVI.
                                var pvi = profile.PVIs.Cast<Civil.ProfilePVI>().FirstOrDefault(v => Math.Abs(v.RawStation - station) < 1e-6);
                                if (pvi != null) pvi.Elevation = elevation; else profile.PVIs.AddPVI(station, elevation);
                            }
                            // Removes PVIs whose station is not in the wanted list. This runs
                            // after the additions, so the profile never drops below the PVIs it
                            // needs in the middle of the edit.
                            foreach (var pvi in profile.PVIs.Cast<Civil.ProfilePVI>().Where(v => !want.Any(w => Math.Abs(w.Item1 - v.RawStation) < 1e-6)).ToList()) profile.PVIs.Remove(pvi);
                        }
                        break;
                    }
                    goto default;
                case "cogo_point":
                    if (target is Civil.CogoPoint point)
                    {
                        var at = At(o);
                        // A COGO point is rewritten in full from the object rather than field by
                        // field. A missing description becomes empty, and its name is handled here
                        // rather than by the shared rename at the end.
                        point.Easting = at.X; point.Northing = at.Y; point.Elevation = Num(o, "elevation") * mm; point.RawDescription = Str(o, "description") ?? "";
                        if (Str(o, "name") is string cogoName) point.PointName = cogoName;
                        point.StyleId = Style(CivilDoc.Styles.PointStyles, o, "type");
                        return true;
                    }
                    goto default;
                case "pipe_structure":
                    if (target is Civil.Structure structure)
                    {
                        var at = At(o);
                        if (Changed(o, "at")) structure.Position = new AcGe.Point3d(at.X, at.Y, structure.Position.Z);
                        if (Changed(o, "elevation", "sump")) Leveled(structure, o);
                        if (Changed(o, "type")) Resized(structure, Civil.DomainType.Structure, o);
                        if (Changed(o, "type", "style")) Restyled(structure, o);
                        break;
                    }
                    goto default;
                case "pipe":
                    if (target is Civil.Pipe pipe)
                    {
                        if (Changed(o, "type")) Resized(pipe, Civil.DomainType.Pipe, o);
                        if (Changed(o, "type", "style")) Restyled(pipe, o);
                        if (Changed(o, "inverts") && o.TryGetProperty("inverts", out var ends))
                        {
                            // Inverts are given at the pipe's inside bottom. The end points carry
                            // the centreline, so half the inner height is added. Resized runs
                            // before this line, so a new size's height is the one used.
                            pipe.StartPoint = new AcGe.Point3d(pipe.StartPoint.X, pipe.StartPoint.Y, ends[0].GetDouble() * mm + pipe.InnerHeight / 2);
                            pipe.EndPoint = new AcGe.Point3d(pipe.EndPoint.X, pipe.EndPoint.Y, ends[1].GetDouble() * mm + pipe.InnerHeight / 2);
                        }
                        break;
                    }
                    goto default;
                case "label":
                    if (target is Civil.Label label)
                    {
                        var styles = CivilDoc.Styles.LabelStyles;
                        if (Str(o, "type") != null) label.StyleId = Style(label switch
                        {
                            Civil.PipeLabel => styles.PipeLabelStyles.PlanProfileLabelStyles,
                            Civil.StructureLabel => styles.StructureLabelStyles.LabelStyles,
                            Civil.ParcelAreaLabel => styles.ParcelLabelStyles.AreaLabelStyles,
                            _ => styles.GeneralLineLabelStyles,
                        }, o, "type");
                        if (o.TryGetProperty("at", out _)) label.LabelLocation = P3(At(o));
                        return true;
                    }
                    goto default;
                default: return base.Edit(id, o, name);
            }
            // The object is opened again by id, so every builder that breaks out of the switch
            // shares one rename.
            if (Changed(o, "name")) ((Civil.Entity)Transaction.GetObject(id, Acad.OpenMode.ForWrite)).Name = name;
            return true;
        }

        /// <summary>When the alignment still has the layout the points and radius give - a line for each leg and, with a radius, an arc between each two legs - moves the lines onto the points and
        /// sets every arc to the radius; otherwise returns false and leaves the alignment to be rebuilt.</summary>
        bool Retraced(Civil.Alignment alignment, JsonElement o)
        {
            var entities = Enumerable.Range(0, alignment.Entities.Count).Select(i => alignment.Entities.GetEntityByOrder(i)).ToList();
            var lines = entities.OfType<Civil.AlignmentLine>().ToList(); var arcs = entities.OfType<Civil.AlignmentArc>().ToList();
            var points = Points2(o, "points"); var radius = Num(o, "radius") * mm;
            // The layout must be exactly lines and arcs, with one line per leg between points, and
            // one arc between each two lines when the radius is positive (none otherwise).
            // Anything else needs a rebuild.
            if (lines.Count + arcs.Count != entities.Count || lines.Count != points.Count - 1 || arcs.Count != (radius > 0 ? lines.Count - 1 : 0)) return false;
            for (var i = 0; i < lines.Count; i++) { lines[i].PassThroughPoint1 = points[i]; lines[i].PassThroughPoint2 = points[i + 1]; }
            foreach (var arc in arcs) arc.Radius = radius;
            return true;
        }

        /// <summary>Swaps the part's family and size for the ones the type names in its network's parts list, unless the part's description and size name already contain the type.</summary>
        private void Resized(Civil.Part part, Civil.DomainType domain, JsonElement o)
        {
            var type = Str(o, "type");
            // A part whose description or size name already contains the type, ignoring case,
            // keeps its family, so an unchanged type does not swap the part.
            if (type == null || (part.PartDescription + " " + part.PartSizeName).IndexOf(type, StringComparison.OrdinalIgnoreCase) >= 0) return;
            var network = (Civil.Network)Transaction.GetObject(part.NetworkId, Acad.OpenMode.ForRead);
            var (family, size) = Part((Civil.Styles.PartsList)Transaction.GetObject(network.PartsListId, Acad.OpenMode.ForRead), domain, type);
            part.SwapPartFamilyAndSize(family, size);
        }

        /// <summary>Creates a feature line through the points, each at its own elevation, from a helper 3D polyline that is erased afterwards. The site is found by name or created; the layer
        /// is created when the drawing lacks it.</summary>
        public Acad.ObjectId FeatureLineWithElevations(IList<AcGe.Point3d> points, string name, string? site = null, string? layer = null)
        {
            // A closed input repeats its first point at the end. The polyline is built without the
            // repeat and is closed instead.
            var closed = points.Count > 3 && points[0].DistanceTo(points[points.Count - 1]) < 1e-9;
            var carrier = new Acad.Polyline3d(Acad.Poly3dType.SimplePoly, new AcGe.Point3dCollection((closed ? points.Take(points.Count - 1) : points).ToArray()), closed);
            ((Acad.BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, Acad.OpenMode.ForWrite)).AppendEntity(carrier);
            Transaction.AddNewlyCreatedDBObject(carrier, true);
            site ??= "Ixtavex";
            var siteId = CivilDoc.GetSiteIds().Cast<Acad.ObjectId>().FirstOrDefault(id => String.Equals(((Civil.Site)Transaction.GetObject(id, Acad.OpenMode.ForRead)).Name, site, StringComparison.OrdinalIgnoreCase));
            // The feature line takes its geometry from the helper polyline, so the polyline is
            // erased only after the feature line exists.
            var featureLine = Civil.FeatureLine.Create(name, carrier.ObjectId, siteId.IsNull ? Civil.Site.Create(CivilDoc, site) : siteId);
            carrier.Erase();
            if (layer != null)
            {
                var table = (Acad.LayerTable)Transaction.GetObject(Database.LayerTableId, Acad.OpenMode.ForRead);
                if (!table.Has(layer))
                {
                    table.UpgradeOpen();
                    var record = new Acad.LayerTableRecord { Name = layer };
                    table.Add(record); Transaction.AddNewlyCreatedDBObject(record, true);
                }
                ((Civil.FeatureLine)Transaction.GetObject(featureLine, Acad.OpenMode.ForWrite)).Layer = layer;
            }
            return featureLine;
        }

        /// <summary>Grades from a feature line to a surface at the given run per unit of rise. From every vertex, and at points a 400th of the line's 2D length apart along each leg, it walks out
        /// along the normal toward the graded side until the slope meets the ground, and builds a TIN surface of the given name from the line and the daylight line as breaklines, bounded by the
        /// outer of the two when the line is closed. Points whose slope does not reach the ground or runs off it are reported, as is a daylight line that crosses itself. The side is left or right
        /// for an open feature line, outside or inside for a closed one.</summary>
        public GradingResult GradeToSurface(Acad.ObjectId featureLine, string surface, double slopeHV, string side = "outside", string? group = null)
        {
            var feature = (Civil.FeatureLine)Transaction.GetObject(featureLine, Acad.OpenMode.ForRead);
            group ??= feature.Name + " grading";
            var ground = FindSurface(surface);
            var pts = feature.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints).Cast<AcGe.Point3d>().ToList();
            // Closed means more than three points with the last one on the first. The repeated
            // point is dropped so that each vertex is counted once in the area sum and in the
            // modulo indexing.
            bool closed = pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-6;
            if (closed) pts.RemoveAt(pts.Count - 1);
            var n = pts.Count;
            var last = closed ? n : n - 1;
            // for a closed line the outside is the right of a counter-clockwise loop and the left of a clockwise one
            var area = 0.0;
            // Twice the shoelace sum over the vertices, so its sign tells the winding: positive
            // for a counter-clockwise loop, negative for a clockwise one. It is taken for open
            // lines too, but only the outside and inside cases read it.
            for (var i = 0; i < n; i++) area += pts[i].X * pts[(i + 1) % n].Y - pts[(i + 1) % n].X * pts[i].Y;
            var s = side switch
            {
                "left" => 1,
                "right" => -1,
                "outside" when closed => area > 0 ? -1 : 1,
                "inside" when closed => area > 0 ? 1 : -1,
                _ => throw new ArgumentException($"side \"{side}\": use left or right for an open feature line, outside or inside for a closed one"),
            };
            // Left-hand unit normal of leg i, flipped by s so that it always points toward the
            // graded side.
            AcGe.Vector2d Normal(int i) { var d = pts[(i + 1) % n] - pts[i]; return new AcGe.Vector2d(-d.Y, d.X).GetNormal() * s; }
            // Sample spacing is a 400th of the whole line's plan length, so longer lines get
            // proportionally coarser sampling.
            var spacing = feature.Length2D / 400;
            var samples = new List<(AcGe.Point3d point, AcGe.Vector2d normal)>();
            for (var i = 0; i < n; i++)
            {
                var prior = closed || i > 0;
                var onward = closed || i < n - 1;
                if (!prior) samples.Add((pts[i], Normal(i)));
                else if (!onward) samples.Add((pts[i], Normal(i - 1)));
                else
                {
                    var into = Normal((i - 1 + n) % n);
                    var outward = Normal(i);
                    var turn = into.GetAngleTo(outward);
                    // a corner convex toward the graded side is swept with normals at most ten degrees apart; any other corner takes the average of its legs' normals
                    var convex = (into.X * outward.Y - into.Y * outward.X) * s < 0;
                    // At a convex corner the slopes fan out around the vertex. With a 45 degree
                    // turn, span is ceil(45 / 10) = 5, so six normals are added, from the incoming
                    // leg's normal to the outgoing one's. A straight corner still gets span 1.
                    if (convex)
                        for (int span = Math.Max(1, (int)Math.Ceiling(turn / (Math.PI / 18))), m = 0; m <= span; m++)
                            samples.Add((pts[i], into.RotateBy(-s * turn * m / span)));
                    else samples.Add((pts[i], (into + outward).GetNormal()));
                }
                // For an open line the last vertex starts no leg. A closed line also samples the
                // closing leg back to the first vertex.
                if (i >= last) continue;
                var lo = pts[i]; var hi = pts[(i + 1) % n];
                // Number of pieces this leg is cut into. The inner points j = 1 .. pieces - 1 are
                // added here; the two ends come from the vertex samples.
                var pieces = (int)Math.Ceiling(Math.Sqrt(Math.Pow(hi.X - lo.X, 2) + Math.Pow(hi.Y - lo.Y, 2)) / spacing);
                for (var j = 1; j < pieces; j++) samples.Add((lo + (hi - lo) * j / pieces, Normal(i)));
            }
            var traced = new AcGe.Point3dCollection();
            var daylight = new AcGe.Point3dCollection();
            var magnitudes = new List<double>();
            var problems = new List<string>();
            foreach (var (p, u) in samples)
            {
                ThrowIfCancelled();
                traced.Add(p);
                var aboveGround = p.Z - ground.FindElevationAtXY(p.X, p.Y);
                // below the ground the slope rises toward it, above the ground it falls
                var sign = aboveGround < 0 ? 1 : -1;
                // Height of the slope above the ground at the given run along the normal. Its sign
                // matches aboveGround until the slope meets the ground.
                double Gap(double run) => p.Z + sign * run / slopeHV - ground.FindElevationAtXY(p.X + run * u.X, p.Y + run * u.Y);
                // The search reaches ten times the run the slope would need over flat ground, plus
                // one sample spacing. With slopeHV 2 and the point 1.5 above the ground, that is
                // 10 * 2 * 1.5 + spacing = 30 + spacing, walked in 200 steps.
                var limit = 10 * slopeHV * Math.Abs(aboveGround) + spacing;
                var step = limit / 200;
                var from = 0.0;
                var to = 0.0;
                try
                {
                    // Steps out from the line until the gap between slope and ground changes sign,
                    // which brackets the daylight point between from and to. A point already on
                    // the ground skips the walk and daylights at a run of zero.
                    while (Math.Abs(aboveGround) > 1e-9 && Math.Sign(Gap(to)) == Math.Sign(aboveGround) && to <= limit) { from = to; to += step; }
                    if (to > limit) { problems.Add($"did not reach {surface} within {limit:F1} from ({p.X:F2}, {p.Y:F2})"); continue; }
                    // Forty halvings of the bracket narrow it to about a trillionth of one step.
                    // When the first step already crosses, from stays 0 and the bisection runs
                    // between 0 and that step.
                    for (int k = 0; k < 40 && to > 0; k++) { var mid = (from + to) / 2; if (Math.Sign(Gap(mid)) == Math.Sign(aboveGround)) from = mid; else to = mid; }
                }
                catch (Autodesk.Civil.PointNotOnEntityException) { problems.Add($"ran off {surface} from ({p.X:F2}, {p.Y:F2})"); continue; }
                daylight.Add(new AcGe.Point3d(p.X + to * u.X, p.Y + to * u.Y, p.Z + sign * to / slopeHV));
                magnitudes.Add(to);
            }
            // At least two daylight points are needed for a breakline. Only the first five
            // problems are quoted in the message.
            if (daylight.Count < 2) throw new InvalidOperationException($"no daylight on {surface}: " + string.Join("; ", problems.Take(5)));
            // Repeats the first point to close both loops. This comes after the sample loop, so
            // the walk does not run twice from the start point.
            if (closed) { traced.Add(traced[0]); daylight.Add(daylight[0]); }
            if (Crossing(daylight) is AcGe.Point2d crossing) problems.Add($"the daylight line crosses itself near ({crossing.X:F2}, {crossing.Y:F2}): the slopes overlap");
            var gradingGroup = Civil.TinSurface.Create(Database, Unused(group));
            var grading = (Civil.TinSurface)Transaction.GetObject(gradingGroup, Acad.OpenMode.ForWrite);
            grading.BreaklinesDefinition.AddStandardBreaklines(traced, MidOrdinate, 0, 0, 0);
            grading.BreaklinesDefinition.AddStandardBreaklines(daylight, MidOrdinate, 0, 0, 0);
            // For a closed line the boundary is the outer of the two loops: the traced line when
            // grading toward the loop's inside (inside, or left or right when that side faces it),
            // the daylight line when grading away from it.
            if (closed) grading.BoundariesDefinition.AddBoundaries(s == (area > 0 ? 1 : -1) ? traced : daylight, MidOrdinate, Autodesk.Civil.SurfaceBoundaryType.Outer, true);
            // Keeps the report to twenty problems plus a count of the remainder. Success is judged
            // before truncation, and the count is still over zero after it.
            if (problems.Count > 20) problems = problems.Take(20).Append($"and {problems.Count - 20} more").ToList();
            return new GradingResult(gradingGroup, problems.Count == 0, magnitudes.Min(), magnitudes.Max(), problems);
        }

        /// <summary>Builds a TIN surface of the given name: pastes the listed grading surfaces, adds the feature lines as standard breaklines and, when a boundary is given, adds it as the
        /// surface's outer boundary.</summary>
        public Acad.ObjectId BuildFinishedSurface(string name, IEnumerable<Acad.ObjectId> featureLines, IEnumerable<Acad.ObjectId>? gradingGroups = null, Acad.ObjectId? boundary = null)
        {
            var finished = Civil.TinSurface.Create(Database, Unused(name));
            var surface = (Civil.TinSurface)Transaction.GetObject(finished, Acad.OpenMode.ForWrite);
            foreach (var grading in gradingGroups ?? Array.Empty<Acad.ObjectId>()) surface.PasteSurface(grading);
            var breaklines = new Acad.ObjectIdCollection(featureLines.ToArray());
            if (breaklines.Count > 0) surface.BreaklinesDefinition.AddStandardBreaklines(breaklines, MidOrdinate, 0, 0, 0);
            if (boundary is Acad.ObjectId id) surface.BoundariesDefinition.AddBoundaries(new Acad.ObjectIdCollection { id }, MidOrdinate, Autodesk.Civil.SurfaceBoundaryType.Outer, true);
            return finished;
        }
    }
}
