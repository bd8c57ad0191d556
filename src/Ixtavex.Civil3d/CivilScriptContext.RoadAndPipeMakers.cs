/*
 * Builds Civil 3D objects from JSON specs inside the current Transaction: assemblies stacked from
 * stock subassemblies, corridors, gravity networks with structures and pipes, and pressure
 * networks with pipes. Each Make method reads its spec through the shared helpers (At, Str, Num,
 * Ref, Style, Part) and returns the new object's id. Length values in a spec are scaled by mm. A
 * network must exist before parts that name it, and a pipe's "from" and "to" structures must exist
 * before the pipe. MakePipe depends on the rim and sump flags that Leveled sets when a structure
 * is made.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixtavex.Civil3d
{
    /// Civil-side factories building drawing objects from JSON specs.
    public partial class CivilScriptContext : ScriptContext
    {
        /// An assembly with its template subassemblies, stacked from the plan point:
        /// each `params.*` value feeds the subassembly's own parameter, and a
        /// subassembly on a side already taken attaches to the outermost, highest
        /// point of the one before it.
        ObjectId MakeAssembly(JsonElement o, string name)
        {
            // The same plan point, at zero elevation, is the insertion point for the assembly and
            // for every subassembly imported into it.
            Autodesk.AutoCAD.Geometry.Point2d p = At(o);
            ObjectId id = CivilDoc.AssemblyCollection.Add(name,
                Autodesk.Civil.DatabaseServices.AssemblyType.UndividedCrownedRoad, new Point3d(p.X, p.Y, 0));
            Assembly assembly = (Assembly)Transaction.GetObject(id, OpenMode.ForWrite);
            ((Autodesk.Aec.DatabaseServices.Entity)assembly).StyleId = Style(CivilDoc.Styles.AssemblyStyles, o, "type");
            // Holds the last subassembly added on each side, so the next one on that side can be
            // attached to it.
            var topBySide = new Dictionary<string, Subassembly>();
            // The position in the list numbers the subassembly names, so assembly "Road" gets
            // "Road 1", "Road 2" and so on.
            foreach ((JsonElement s, int i) in Arr(o, "subassemblies").Select((s, i) => (s, i)))
            {
                // A missing side counts as right; at the next step any value other than "left"
                // also becomes a right-side subassembly.
                string side = Str(s, "side") ?? "right";
                var sub = (Subassembly)Transaction.GetObject(
                    CivilDoc.SubassemblyCollection.ImportStockSubassembly(
                        $"{name} {i + 1}", Str(s, "class")!, new Point3d(p.X, p.Y, 0)),
                    OpenMode.ForWrite);
                sub.Side = side == "left"
                    ? Autodesk.Civil.DatabaseServices.SubassemblySideType.Left
                    : Autodesk.Civil.DatabaseServices.SubassemblySideType.Right;
                if (s.TryGetProperty("params", out JsonElement ps))
                    foreach (JsonProperty parameter in ps.EnumerateObject())
                        SetParam(sub, parameter.Name, parameter.Value);
                // The attach point is the point of the previous subassembly with the largest
                // absolute offset, with the highest elevation breaking ties. For example, from
                // points at offsets 0, 3.5 and 3.5 with elevations 0, -0.02 and 0.1, the one at
                // 3.5 and 0.1 is chosen.
                if (topBySide.TryGetValue(side, out Subassembly? below))
                    assembly.AddSubassembly(sub.ObjectId,
                        below.Points.Cast<Autodesk.Civil.DatabaseServices.Point>()
                            .OrderByDescending(pt => Math.Abs(pt.Offset)).ThenByDescending(pt => pt.Elevation).First());
                else
                    assembly.AddSubassembly(sub.ObjectId);
                // Recorded after attaching, so a third subassembly on the same side stacks on this
                // one rather than on the first.
                topBySide[side] = sub;
            }
            return id;
        }

        /// A subassembly parameter, set in whichever typed list holds its key; lengths
        /// come in millimetres, slopes, grades, ratios and angles as they are.
        void SetParam(Subassembly sub, string key, JsonElement v)
        {
            // The typed lists are searched in the order double, long, bool, string, and the first
            // list holding the key takes the value.
            var d = sub.ParamsDouble.Cast<Autodesk.Civil.Runtime.ParamDouble>().FirstOrDefault(p => p.Key == key);
            // A key containing slope, grade, ratio or angle in any case is stored as given; any
            // other double is scaled by mm. For example, "CrossSlope" -0.02 stays -0.02, while
            // "Width" 3500 becomes 3500 * mm.
            if (d != null) { d.Value = v.GetDouble() * (Regex.IsMatch(key, "slope|grade|ratio|angle", RegexOptions.IgnoreCase) ? 1 : mm); return; }
            var l = sub.ParamsLong.Cast<Autodesk.Civil.Runtime.ParamLong>().FirstOrDefault(p => p.Key == key);
            if (l != null) { l.Value = v.GetInt32(); return; }
            var b = sub.ParamsBool.Cast<Autodesk.Civil.Runtime.ParamBool>().FirstOrDefault(p => p.Key == key);
            if (b != null) { b.Value = v.GetBoolean(); return; }
            var str = sub.ParamsString.Cast<Autodesk.Civil.Runtime.ParamString>().FirstOrDefault(p => p.Key == key);
            if (str != null) { str.Value = v.GetString()!; return; }
            // A key that appears in none of the lists stops the build of this assembly with an
            // exception.
            throw new ArgumentException($"subassembly {((Autodesk.Civil.DatabaseServices.Entity)sub).Name} has no parameter {key}");
        }

        /// A corridor along an alignment and profile reading an assembly, built by name.
        ObjectId MakeCorridor(JsonElement o, string name)
        {
            // The referenced objects are turned back into names and passed to BuildCorridor as a
            // fresh spec; "surface" is null when the spec has none.
            BuildCorridor(JsonSerializer.SerializeToElement(new
            {
                name,
                alignment = NameOf(Ref(o, "alignment")),
                profile = NameOf(Ref(o, "profile")),
                assembly = NameOf(Ref(o, "assembly")),
                surface = o.TryGetProperty("surface", out _) ? NameOf(Ref(o, "surface")) : null,
            }));
            // The corridor is found by the name handed in, so BuildCorridor must create it under
            // exactly that name.
            return CivilDoc.CorridorCollection[name];
        }

        ObjectId MakeNetwork(JsonElement o, string name)
        {
            // The name is passed by reference, and the id returned here, not a later lookup by
            // name, identifies the network.
            ObjectId id = Network.Create(CivilDoc, ref name);
            var n = (Network)Transaction.GetObject(id, OpenMode.ForWrite);
            n.PartsListId = Style(CivilDoc.Styles.PartsListSet, o, "type");
            // The reference surface is optional here, but MakeStructure reads it whenever a
            // structure spec has no "elevation".
            if (o.TryGetProperty("surface", out _)) n.ReferenceSurfaceId = Ref(o, "surface");
            return id;
        }

        ObjectId MakeStructure(JsonElement o, string name)
        {
            var network = (Network)Transaction.GetObject(Ref(o, "network"), OpenMode.ForWrite);
            var (part, size) = Part((PartsList)Transaction.GetObject(network.PartsListId, OpenMode.ForRead),
                DomainType.Structure, Str(o, "type"));
            Point2d p = At(o);
            // An explicit elevation is taken in millimetres; otherwise the rim is placed on the
            // network's reference surface at the plan point.
            double elevation = o.TryGetProperty("elevation", out _)
                ? Num(o, "elevation") * mm
                : Ground((Autodesk.Civil.DatabaseServices.Surface)Transaction.GetObject(network.ReferenceSurfaceId, OpenMode.ForRead), p);
            ObjectId id = ObjectId.Null;
            // The structure is inserted with zero rotation, and the new id comes back through the
            // ref argument.
            network.AddStructure(part, size, new Point3d(p.X, p.Y, elevation), 0, ref id, false);
            var structure = (Structure)Transaction.GetObject(id, OpenMode.ForWrite);
            structure.RimElevation = elevation;
            ((Autodesk.Civil.DatabaseServices.Entity)structure).Name = name;
            // Leveled runs after the rim is first set, so a spec with an explicit elevation pins
            // that rim against surface adjustment.
            Leveled(structure, o);
            Restyled(structure, o);
            return id;
        }

        /// Overrides the part's style with an explicitly named one.
        void Restyled(Part part, JsonElement o)
        {
            // Without a "style" key the part keeps the style its parts list gave it.
            if (!o.TryGetProperty("style", out _)) return;
            ((Autodesk.Aec.DatabaseServices.Entity)part).StyleId = Style(part is Structure ? (StyleCollectionBase)CivilDoc.Styles.StructureStyles
                : CivilDoc.Styles.PipeStyles, o, "style");
        }

        void Leveled(Structure structure, JsonElement o)
        {
            // These two flags are what MakePipe later reads to decide which structure levels to
            // put back after connecting.
            bool rim = o.TryGetProperty("elevation", out _);
            bool sump = o.TryGetProperty("sump", out _);
            // Only a structure without an explicit elevation has its rim follow the surface
            // automatically.
            structure.AutomaticRimSurfaceAdjustment = !rim;
            if (rim) structure.RimElevation = Num(o, "elevation") * mm;
            // With a "sump" value the sump is held at that elevation; without one it is controlled
            // by depth.
            structure.ControlSumpBy = sump
                ? Autodesk.Civil.DatabaseServices.StructureControlSumpType.ByElevation
                : Autodesk.Civil.DatabaseServices.StructureControlSumpType.ByDepth;
            if (sump) structure.SumpElevation = Num(o, "sump") * mm;
        }

        ObjectId MakePipe(JsonElement o, string name)
        {
            var network = (Network)Transaction.GetObject(Ref(o, "network"), OpenMode.ForWrite);
            var (pipe, size) = Part((PartsList)Transaction.GetObject(network.PartsListId, OpenMode.ForRead),
                DomainType.Pipe, Str(o, "type"));
            var from = (Structure)Transaction.GetObject(Ref(o, "from"), OpenMode.ForRead);
            var to = (Structure)Transaction.GetObject(Ref(o, "to"), OpenMode.ForRead);
            // When present, "inverts" holds the start and end invert elevations in millimetres,
            // indexed 0 and 1.
            bool inverts = o.TryGetProperty("inverts", out JsonElement iv);
            // Connecting a pipe may move the structures' rims and sumps: note them now
            // and restore the pinned ones afterwards.
            var ends = new[] { from, to }.Select(s => (s, s.RimElevation, s.SumpElevation)).ToList();
            ObjectId id = ObjectId.Null;
            // The pipe is drawn between the two structures' insertion positions; the last argument
            // is true only when no inverts are given.
            network.AddLinePipe(pipe, size, new LineSegment3d(((Autodesk.Civil.DatabaseServices.Part)from).Position,
                ((Autodesk.Civil.DatabaseServices.Part)to).Position), ref id, !inverts);
            var conduit = (Pipe)Transaction.GetObject(id, OpenMode.ForWrite);
            ((Autodesk.Civil.DatabaseServices.Entity)conduit).Name = name;
            conduit.ConnectToStructure(Autodesk.Civil.DatabaseServices.ConnectorPositionType.Start, from.ObjectId, false);
            conduit.ConnectToStructure(Autodesk.Civil.DatabaseServices.ConnectorPositionType.End, to.ObjectId, false);
            // For example, an invert of 1200 and an inner height of 0.6 put the centre line at
            // 1200 * mm + 0.3.
            if (inverts)
            {
                // The pipe's centre line sits half its inner height above the invert.
                double rise = conduit.InnerHeight / 2;
                conduit.StartPoint = new Point3d(from.Position.X, from.Position.Y,
                    iv[0].GetDouble() * mm + rise);
                conduit.EndPoint = new Point3d(to.Position.X, to.Position.Y,
                    iv[1].GetDouble() * mm + rise);
            }
            Restyled(conduit, o);
            foreach ((Structure s, double rim, double sump) in ends)
            {
                // The structures were opened for read above, and must be upgraded before their
                // levels can be written.
                s.UpgradeOpen(); // s is still open for read
                // Only pinned values are restored: rims without automatic adjustment and sumps
                // controlled by elevation. All other levels keep whatever connecting the pipe
                // produced.
                if (!s.AutomaticRimSurfaceAdjustment) s.RimElevation = rim;
                if (s.ControlSumpBy == Autodesk.Civil.DatabaseServices.StructureControlSumpType.ByElevation) s.SumpElevation = sump;
            }
            return id;
        }

        /// A pressure pipe network, built empty on the named parts list or the first one.
        ObjectId MakePressureNetwork(JsonElement o, string name)
        {
            ObjectId id = Autodesk.Civil.DatabaseServices.PressurePipeNetwork.Create(Database, name);
            var n = (Autodesk.Civil.DatabaseServices.PressurePipeNetwork)Transaction.GetObject(id, OpenMode.ForWrite);
            var partsLists = Autodesk.Civil.DatabaseServices.Styles.PressurePartList.GetAvailablePartLists(Database)
                .Cast<ObjectId>().ToList();
            string want = Str(o, "type");
            // A named list must exist, or an exception is thrown. With no "type" the first
            // available list is used, and indexing throws if there are none.
            n.PartsListId = want != null
                ? partsLists.FirstOrDefault(l => ((Autodesk.Civil.DatabaseServices.Styles.PressurePartList)
                      Transaction.GetObject(l, OpenMode.ForRead)).Name == want)
                  is ObjectId match && !match.IsNull ? match
                : throw new ArgumentException($"no pressure parts list \"{want}\"")
                : partsLists[0];
            if (o.TryGetProperty("surface", out _)) n.ReferenceSurfaceId = Ref(o, "surface");
            return id;
        }

        /// A pressure pipe along a line, its ends at the elevations PressureZ gives,
        /// joined to the free parts and pipe ends it meets.
        ObjectId MakePressurePipe(JsonElement o)
        {
            var net = (Autodesk.Civil.DatabaseServices.PressurePipeNetwork)
                Transaction.GetObject(Ref(o, "network"), OpenMode.ForWrite);
            // Only the first two points of "line" are used, each given the elevation PressureZ
            // returns for that point.
            var ends = Points2(o, "line").Select(p => new Point3d(p.X, p.Y, PressureZ(net, o, p))).ToList();
            ObjectId id = net.AddLinePipe(new LineSegment3d(ends[0], ends[1]),
                PressureSize(net, Autodesk.Civil.DatabaseServices.PressurePartDomainType.Pipe, Str(o, "type")));
            // Fittings and appurtenances with a free connector at either end are joined
            // to the new pipe.
            foreach (var part in net.GetFittingIds().Cast<ObjectId>()
                       .Concat(net.GetAppurtenanceIds().Cast<ObjectId>())
                       .Select(p => (Autodesk.Civil.DatabaseServices.PressurePart)Transaction.GetObject(p, OpenMode.ForRead))
                       .Where(p => ends.Any(e => On(e, p.Position)) && Free(p).Count > 0))
                Join(part, id);
            var pipe = (Autodesk.Civil.DatabaseServices.PressurePipe)Transaction.GetObject(id, OpenMode.ForWrite);
            // A "bare" end left without a part connects straight to another pipe's free
            // end at the same point, with no fitting between them.
            for (int i = 0; i < 2; i++)
                if (o.GetProperty("bare")[i].GetBoolean()
                    && (i == 0 ? pipe.StartPartId : pipe.EndPartId).IsNull
                    && net.GetPipeIds().Cast<ObjectId>().Where(p => p != id)
                           .Select(p => (Autodesk.Civil.DatabaseServices.PressurePipe)Transaction.GetObject(p, OpenMode.ForRead))
                           .FirstOrDefault(p => On(p.StartPoint, ends[i]) && p.StartPartId.IsNull
                                             || On(p.EndPoint, ends[i]) && p.EndPartId.IsNull) is { } other)
                    pipe.ConnectToPipe(i, other.ObjectId, On(other.StartPoint, ends[i]) && other.StartPartId.IsNull ? 0 : 1);
            return id;
        }
    }
}
