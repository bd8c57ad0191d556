using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;

namespace Ixtavex.Civil3d;

public partial class CivilScriptContext : ScriptContext
{
    // --- kinds: each object reported as its type and the properties that identify it --

    private Dictionary<string, object?> CivilOf(DBObject o)
    {
        switch (o)
        {
            case CogoPoint p:
                return new()
                {
                    ["at"] = Xy(p.Location),
                    ["elevation"] = p.Elevation / mm,
                    ["description"] = p.RawDescription
                };

            case Structure s:
                return new()
                {
                    ["at"] = Xy(s.Position),
                    ["elevation"] = s.RimElevation / mm,
                    ["sump"] = s.SumpElevation / mm,
                    ["network"] = s.NetworkId.Handle.ToString(),
                    ["style"] = s.StyleName
                };

            case Pipe p:
                return new()
                {
                    ["network"] = p.NetworkId.Handle.ToString(),
                    ["from"] = p.StartStructureId.Handle.ToString(),
                    ["to"] = p.EndStructureId.Handle.ToString(),
                    ["style"] = p.StyleName,
                    ["inverts"] = new[] { (p.StartPoint.Z - p.InnerHeight / 2) / mm,
                                          (p.EndPoint.Z - p.InnerHeight / 2) / mm }
                };

            case PressurePipe p:
                return new()
                {
                    // the reported ends are where the pipe meets what it is joined to
                    ["line"] = new[] { Xy(Joined(p.StartPartId, p.StartPoint)), Xy(Joined(p.EndPartId, p.EndPoint)) }
                };

            case FeatureLine f:
                return new()
                {
                    ["points"] = f.GetPoints(FeatureLinePointType.ElevationPoint).Cast<Point3d>()
                                  .Select(Xyz).ToList()
                };

            case Alignment a:
                return Tangents(a);

            case Profile p:
                // Only a profile of type FG reports its PVIs. Any other profile breaks out of the
                // switch and reports an empty dictionary.
                if (p.ProfileType != ProfileType.FG) break;
                return new()
                {
                    ["pvis"] = p.PVIs.Cast<ProfilePVI>().Select(v => new[] { v.RawStation / mm, v.Elevation / mm }).ToList()
                };

            case ProfileView v:
                return new() { ["at"] = Xy(v.Location) };

            case Assembly c:
                return new() { ["at"] = Xy(c.Location) };

            case SampleLineGroup g:
                return new()
                {
                    ["stations"] = g.GetSampleLineIds().Cast<ObjectId>().Select(Station).ToList()
                };

            case TinSurface t:
                return Definition(t);

            case Label l:
                return new() { ["at"] = Xy(l.LabelLocation) };
        }

        // A type not matched above, or a profile that is not FG, reports no properties.
        return new();
    }

    // a road's tangent legs and the corner each is described by, in plan,
    // with the curves' common radius
    private Dictionary<string, object?> Tangents(Alignment a)
    {
        // Entities are read in their order along the road, not in the order they were stored. The
        // leg pairing below depends on that order.
        var entities = Enumerable.Range(0, a.Entities.Count).Select(i => a.Entities.GetEntityByOrder(i)).ToList();
        var legs = entities.OfType<AlignmentLine>().ToList();
        if (legs.Count == 0)
        {
            // an arc alone has no legs for a writer to extend
            return new();
        }

        // each leg's direction extended past its end to meet the next: a corner of a
        // road is where its legs would meet
        var points = new List<Point2d> { legs[0].StartPoint };
        for (var i = 0; i + 1 < legs.Count; i++)
        {
            var meet = new Line2d(legs[i].StartPoint, legs[i].EndPoint)
                            .IntersectWith(new Line2d(legs[i + 1].StartPoint, legs[i + 1].EndPoint));
            // Parallel legs have no meeting point, so the corner falls back to the end of the
            // earlier leg. The point list always holds exactly one more point than there are legs.
            points.Add(meet is { Length: > 0 } ? meet[0] : legs[i].EndPoint);
        }
        points.Add(legs[legs.Count - 1].EndPoint);

        var result = new Dictionary<string, object?>
        {
            ["points"] = points.Select(p => new[] { p.X / mm, p.Y / mm }).ToList()
        };
        // Only the first arc's radius is reported. A road built with one radius gives every curve
        // that same radius, so one value describes them all.
        var arc = entities.OfType<AlignmentArc>().FirstOrDefault();
        if (arc is not null)
        {
            result["radius"] = arc.Radius / mm;
        }
        return result;
    }

    // the operations a surface was defined by, folded into the one result that is
    // reported - so the same description reads the same whether it was just built
    // or is read back off a file that already has it
    private Dictionary<string, object?> Definition(TinSurface t)
    {
        var ops = Enumerable.Range(0, t.Operations.Count).Select(i => t.Operations[i]).ToList();
        var result = new Dictionary<string, object?>();

        var breaklines = ops.OfType<SurfaceOperationAddBreakline>().SelectMany(b => b.Cast<SurfaceBreakline>()).ToList();
        if (breaklines.Count > 0)
        {
            result["breaklines"] = breaklines.Select(
                b => b.Vertices.Cast<Point3d>().Select(Xyz).ToList()).ToList();
        }

        // a closed ring repeats its first corner at the end; the repeat is dropped
        var boundary = ops.OfType<SurfaceOperationAddBoundary>().SelectMany(b => b.Cast<SurfaceBoundary>()).FirstOrDefault();
        if (boundary is not null)
        {
            var corners = boundary.Vertices.Cast<Point3d>().Select(Xy).ToList();
            // Two ring corners within 1 mm of each other on both X and Y count as the same point.
            // For example, corners (0,0) and (0,0.4) match, so the last corner is dropped. A ring
            // of one corner is kept as it is.
            result["outline"] = corners.Count > 1 && corners[0].Zip(corners[corners.Count - 1], (first, second) => Math.Abs(first - second))
                                   .Max() < 1
                ? corners.Take(corners.Count - 1).ToList()
                : corners;
        }

        return result;
    }

    // a pipe that joins on to a fitting or an appurtenance runs to that part's position,
    // so it reports where it meets the part; a free end stays where it was drawn
    private Point3d Joined(ObjectId part, Point3d end)
    {
        PressurePart? joined = null;
        if (!part.IsNull)
        {
            var found = Transaction.GetObject(part, OpenMode.ForRead);
            // Only fittings and appurtenances move the reported end. Any other part keeps the end
            // where it was drawn.
            if (found is PressureFitting || found is PressureAppurtenance) joined = (PressurePart)found;
        }
        return joined is null ? end : joined.Position;
    }

    // drawing points report in the unit every other brick's coordinates use
    private double[] Xy(Point3d p) => new[] { p.X / mm, p.Y / mm };

    private double[] Xy(Point2d p) => new[] { p.X / mm, p.Y / mm };

    private double[] Xyz(Point3d p) => new[] { p.X / mm, p.Y / mm, p.Z / mm };

    // --- makers: the object a brick builds, in Civil 3D's own words --------------------

    protected override ObjectId Make(System.Text.Json.JsonElement o, string name) => Str(o, "builder") switch
    {
        "surface" => MakeSurface(o, name),
        "cogo_point" => MakeCogoPoint(o),
        "point_group" => MakePointGroup(o, name),
        "feature_line" => Styled(FeatureLineWithElevations(Points3(o, "points"), name, null, null), CivilDoc.Styles.FeatureLineStyles, o),
        "grading" => GradeToSurface(Ref(o, "target"), NameOf(Ref(o, "surface")),
                                    Num(o, "slope", 0), Str(o, "side") ?? "outside", name).Group,
        "alignment" => MakeAlignment(o, name),
        "profile" => MakeProfile(o, name),
        "profile_view" => ProfileView.Create(Ref(o, "alignment"), new Point3d(At(o).X, At(o).Y, 0), name,
                                             First(CivilDoc.Styles.ProfileViewBandSetStyles),
                                             Style(CivilDoc.Styles.ProfileViewStyles, o, "type")),
        "assembly" => MakeAssembly(o, name),
        "corridor" => MakeCorridor(o, name),
        "sample_lines" => MakeSampleLines(o, name),
        "pipe_network" => MakeNetwork(o, name),
        "pipe_structure" => MakeStructure(o, name),
        "pipe" => MakePipe(o, name),
        "pressure_network" => MakePressureNetwork(o, name),
        "pressure_pipe" => MakePressurePipe(o),
        "fitting" => MakePressurePart(o, PressurePartDomainType.Fitting),
        "appurtenance" => MakePressurePart(o, PressurePartDomainType.Appurtenance),
        "label_style" => MakeLabelStyle(o, name),
        "label" => MakeLabel(o),
        "earthwork" => MakeEarthwork(o, name),
        _ => base.Make(o, name)
    };

    private ObjectId MakeSurface(System.Text.Json.JsonElement o, string name)
    {
        // The surface is created first and then opened for write, because the style and
        // definitions can only be set on the opened object.
        var id = TinSurface.Create(Database, name);
        var surface = (TinSurface)Transaction.GetObject(id, OpenMode.ForWrite)!;
        surface.StyleId = Style(CivilDoc.Styles.SurfaceStyles, o, "type");
        Defined(surface, o, SurfaceKeys);
        return id;
    }

    private ObjectId MakeCogoPoint(System.Text.Json.JsonElement o)
    {
        var points = CivilDoc.Settings.GetSettings<SettingsPoint>().Styles;
        // Both a default point style and a default label style must exist before a point is added.
        // The check happens before any point is created.
        if (!points.PointStyleId.Value.IsValid || !points.PointLabelStyleId.Value.IsValid)
        {
            // a drawing that never learned what a point should look like has no style to
            // give it
            throw new ArgumentException("the drawing has no default point styles: it was not started from a Civil 3D template");
        }

        var at = At(o);
        // A missing elevation puts the point at 0, and a missing description becomes empty text.
        var id = CivilDoc.CogoPoints.Add(new Point3d(at.X, at.Y, Num(o, "elevation", 0) * mm), Str(o, "description") ?? "", true);

        var point = (CogoPoint)Transaction.GetObject(id, OpenMode.ForWrite)!;
        // the drawing names the point unless a brick gives it a name
        if (Str(o, "name") is { } given)
        {
            point.PointName = given; // renames while the point keeps its number
        }
        // The point style is set after the point is created, so it overrides whatever style the
        // drawing defaulted to.
        point.StyleId = Style(CivilDoc.Styles.PointStyles, o, "type");
        return id;
    }

    private ObjectId MakePointGroup(System.Text.Json.JsonElement o, string name)
    {
        var id = CivilDoc.PointGroups.Add(name);
        var group = (PointGroup)Transaction.GetObject(id, OpenMode.ForWrite)!;
        // the group holds the points whose raw description the "include" pattern matches
        group.SetQuery(new StandardPointGroupQuery { IncludeRawDescriptions = Str(o, "include") ?? "" });

        // a group given "type" takes that style as an override, the same way a brick
        // restyles a finished point
        if (Str(o, "type") is not null)
        {
            group.IsPointStyleOverridden = true;
            group.PointStyleId = Style(CivilDoc.Styles.PointStyles, o, "type");
        }
        // Without this update the group's point list does not reflect the query until the group is
        // next refreshed.
        group.Update(); // push the query into the group's point list

        // a surface named by the group records the group as built on it, and takes the
        // outline its own description gives when it has none yet
        if (o.TryGetProperty("surface", out _))
        {
            var surface = (TinSurface)Transaction.GetObject(Ref(o, "surface"), OpenMode.ForWrite)!;
            Built(surface, id);
            // Only a surface carrying its own stored description is completed here. A surface
            // without one is only recorded as built on.
            if (Get(surface, BrickKey) is not null)
            {
                var ops = Get(surface, OpsKey);
                // The outline is applied only when the recorded operations hold no outline, or an
                // empty one. This stops a boundary being added a second time.
                if (ops is null || !System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<string>>>(ops)!
                                             .TryGetValue("outline", out var boundary) || boundary.Count == 0)
                {
                    // Only the "outline" key from the surface's stored description is applied. Its
                    // other definitions are left as they stand.
                    Defined(surface, System.Text.Json.JsonDocument.Parse(Get(surface, BrickKey)!).RootElement, new[] { "outline" });
                }
            }
        }

        return id;
    }

    private ObjectId MakeAlignment(System.Text.Json.JsonElement o, string name)
    {
        var styles = CivilDoc.Styles;
        var id = Alignment.Create(CivilDoc, new PolylineOptions
        {
            PlineId = NewPolyline(Points2(o, "points")), AddCurvesBetweenTangents = false, EraseExistingEntities = true
        }, name, ObjectId.Null, Database.Clayer, Style(styles.AlignmentStyles, o, "type"),
                                  First(styles.LabelSetStyles.AlignmentLabelSetStyles));

        // a road with no radius keeps its straights and draws no arcs
        Curved((Alignment)Transaction.GetObject(id, OpenMode.ForWrite)!, o);
        return id;
    }

    // a radius puts a curve of that radius between each pair of neighbouring entities
    private void Curved(Alignment alignment, System.Text.Json.JsonElement o)
    {
        var radius = Num(o, "radius", 0);
        // A missing, zero or negative radius leaves the road as straights.
        if (radius <= 0) return;

        var entities = alignment.Entities;
        // the ids are read once, before any curve is added
        var ids = Enumerable.Range(0, entities.Count).Select(i => entities.GetEntityByOrder(i).EntityId).ToList();
        for (var i = 0; i + 1 < ids.Count; i++)
        {
            // The radius arrives in millimetres and is scaled into drawing units. Each curve is a
            // free arc joined between two existing entities.
            entities.AddFreeCurve(ids[i], ids[i + 1], radius * mm, CurveParamType.Radius, false, CurveType.Arc);
        }
    }

    private ObjectId MakeProfile(System.Text.Json.JsonElement o, string name)
    {
        var styles = CivilDoc.Styles;
        var alignment = Ref(o, "alignment");
        var style = Style(styles.ProfileStyles, o, "type");
        var labels = First(styles.LabelSetStyles.ProfileLabelSetStyles);

        // A "surface" key takes precedence, and any "pvis" given alongside it are ignored.
        if (o.TryGetProperty("surface", out _))
        {
            // a profile taken off a surface has no layout to draw - the surface is the profile
            return Profile.CreateFromSurface(name, alignment, Ref(o, "surface"), Database.Clayer, style, labels);
        }

        var id = Profile.CreateByLayout(name, alignment, Database.Clayer, style, labels);
        var profile = (Profile)Transaction.GetObject(id, OpenMode.ForWrite)!;
        foreach (var pvi in Arr(o, "pvis"))
        {
            // Each PVI is a pair of numbers, station then elevation, both in millimetres and
            // scaled into drawing units.
            profile.PVIs.AddPVI(pvi[0].GetDouble() * mm, pvi[1].GetDouble() * mm);
        }
        return id;
    }
}
