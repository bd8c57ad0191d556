// Stand-in for the Revit API (Autodesk.Revit.DB.Architecture: rooms, stairs and railings, fascias and gutters): plain behaviour so the add-in's code runs here.
// Written from the add-in's calls. A stair is its runs and landings between two levels; a railing is its path.
namespace Autodesk.Revit.DB.Architecture
{
    public enum StairsRunJustification { Left, Center, Right}

    public class Room : SpatialElement
    {
        /// <summary>
        /// This stub tests only the room's bounding box, not its boundary, so a point in the box
        /// but outside an L-shaped room counts as inside, unlike in Revit.
        /// </summary>
        public bool IsPointInRoom(XYZ point) => Extent() is var (a, b) && point.X >= a.X && point.X <= b.X && point.Y >= a.Y && point.Y <= b.Y && point.Z >= a.Z && point.Z <= b.Z;
    }

    public class RoomTag : SpatialElementTag
    {
        public Room Room => Document.GetElement(Tagged) as Room;
        public LinkElementId TaggedRoomId => new(Tagged);
    }

    public class StairsType : ElementType { public double MinTreadDepth { get; set; } = 280 / 304.8; }
    public class StairsRunType : ElementType { public double StructuralDepth { get; set; } = 150 / 304.8; }

    /// A stair between its base and top levels: its runs and landings hang on it.
    public class Stairs : Element
    {
        int risers;
        internal Level Top => Document.GetElement(get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM)?.AsElementId()) as Level;
        internal double BaseElevation => LevelZ + (get_Parameter(BuiltInParameter.STAIRS_BASE_OFFSET)?.AsDouble() ?? 0);
        internal double TopElevation => (Top?.Elevation ?? BaseElevation + 10) + (get_Parameter(BuiltInParameter.STAIRS_TOP_OFFSET)?.AsDouble() ?? 0);
        internal double Height => TopElevation - BaseElevation;
        /// <summary>
        /// By default this stub divides the height by a fixed 180 mm riser, not by the stair type's
        /// maximum riser height as Revit does.
        /// </summary>
        public int DesiredRisersNumber { get => risers > 0 ? risers : Math.Max(1, (int)Math.Round(Height / (180 / 304.8))); set { risers = value; Touch(); } }
        public double ActualRiserHeight => Height / DesiredRisersNumber;
        public double ActualTreadDepth => GetStairsRuns().Select(i => Document.GetElement(i)).OfType<StairsRun>().Select(r => r.Going).DefaultIfEmpty(280 / 304.8).First();
        public ICollection<ElementId> GetStairsRuns() => Document.Elements.Values.OfType<StairsRun>().Where(r => r.HostIdOf == Id).Select(r => r.Id).ToList();
        public ICollection<ElementId> GetStairsLandings() => Document.Elements.Values.OfType<StairsLanding>().Where(r => r.HostIdOf == Id).Select(r => r.Id).ToList();
        public ICollection<ElementId> GetAssociatedRailings() => Document.Elements.Values.OfType<Railing>().Where(r => r.HostId == Id).Select(r => r.Id).ToList();
        internal override (XYZ, XYZ)? Extent()
        {
            var boxes = GetStairsRuns().Concat(GetStairsLandings()).Select(i => Document.GetElement(i)?.Extent()).Where(b => b is not null).Select(b => b.Value).ToList();
            return boxes.Count == 0 ? null : Box.Of(boxes.SelectMany(b => new[] { b.Item1, b.Item2 }));
        }
        internal override void Moved(Transform t, XYZ by) { foreach (var i in GetStairsRuns().Concat(GetStairsLandings())) Document.GetElement(i)?.Moved(t, by); base.Moved(t, by); }
    }

    /// A flight along its walk line, rising from the stair's base by its share of risers.
    public class StairsRun : Element
    {
        internal Line Walk; internal double Width = 1000 / 304.8; internal int First, Risers;
        public Stairs GetStairs() => Document.GetElement(HostIdOf) as Stairs;
        double Rise => GetStairs()?.ActualRiserHeight ?? 0;
        internal double Going => Risers > 1 ? Walk.Length / (Risers - 1) : Walk.Length;
        public double BaseElevation => (GetStairs()?.BaseElevation ?? 0) + First * Rise;
        public double TopElevation => BaseElevation + Risers * Rise;
        public double ActualRunWidth { get => Width; set { Width = value; Touch(); } }
        public CurveLoop GetStairsPath() => CurveLoop.Create(new List<Curve> { Walk });
        internal override (XYZ, XYZ)? Extent()
        {
            var side = Walk.Direction.CrossProduct(XYZ.BasisZ).Normalize() * (Width / 2);
            var pts = new[] { Walk.GetEndPoint(0), Walk.GetEndPoint(1) }.SelectMany(p => new[] { p + side, p - side }).ToList();
            var (a, b) = Box.Of(pts);
            return (new XYZ(a.X, a.Y, BaseElevation), new XYZ(b.X, b.Y, TopElevation));
        }
        internal override void Moved(Transform t, XYZ by) { Walk = (Line)Walk.CreateTransformed(t); base.Moved(t, by); }
        /// A straight flight; it takes the risers its length holds at the stair's going, after those of the flights before it.
        public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification justification)
        {
            var s = document.GetElement(stairsId) as Stairs ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Not a stair.");
            var before = s.GetStairsRuns().Select(i => (StairsRun)document.GetElement(i)).Sum(r => r.Risers);
            var walk = Line.CreateBound(new XYZ(locationPath.GetEndPoint(0).X, locationPath.GetEndPoint(0).Y, 0), new XYZ(locationPath.GetEndPoint(1).X, locationPath.GetEndPoint(1).Y, 0));
            int risers = Math.Max(1, Math.Min(s.DesiredRisersNumber - before, (int)Math.Round(walk.Length / (280 / 304.8)) + 1));
            return document.Add(new StairsRun { HostIdOf = stairsId, Walk = walk, First = before, Risers = risers }, BuiltInCategory.OST_StairsRuns);
        }
    }

    public class StairsLanding : Element
    {
        internal double Z; internal XYZ Lo, Hi;
        public Stairs GetStairs() => Document.GetElement(HostIdOf) as Stairs;
        public double BaseElevation => Z;
        internal override (XYZ, XYZ)? Extent() => (new XYZ(Lo.X, Lo.Y, Z - 0.5), new XYZ(Hi.X, Hi.Y, Z));
        internal override void Moved(Transform t, XYZ by) { (Lo, Hi) = Box.Of(new[] { t.OfPoint(Lo), t.OfPoint(Hi) }); Z += by?.Z ?? 0; base.Moved(t, by); }
        /// A landing between the end of one flight and the start of the next, at the first one's top.
        public static IList<ElementId> CreateAutomaticLanding(Document document, ElementId firstRunId, ElementId secondRunId)
        {
            if (document.GetElement(firstRunId) is not StairsRun a || document.GetElement(secondRunId) is not StairsRun b || a.HostIdOf != b.HostIdOf) throw new Autodesk.Revit.Exceptions.ArgumentException("The runs are not flights of one stair.");
            var ends = new[] { a.Walk.GetEndPoint(1), b.Walk.GetEndPoint(0) };
            var pad = new XYZ(a.Width / 2, a.Width / 2, 0);
            var (lo, hi) = Box.Of(ends.SelectMany(p => new[] { p - pad, p + pad }));
            return new List<ElementId> { document.Add(new StairsLanding { HostIdOf = a.HostIdOf, Z = a.TopElevation, Lo = lo, Hi = hi }, BuiltInCategory.OST_StairsLandings).Id };
        }
    }

    public enum RailingPlacementPosition { }

    /// A railing along its path, on a level or on a host.
    public class Railing : Element
    {
        internal List<Curve> Path = new();
        public ElementId HostId { get => HostIdOf; set { HostIdOf = value ?? ElementId.InvalidElementId; Touch(); } }
        public IList<Curve> GetPath() => Path.ToList();
        /// <summary>
        /// This stub's box always rises a fixed 900 mm above the path, whatever the railing type's
        /// height.
        /// </summary>
        internal override (XYZ, XYZ)? Extent()
        {
            if (Path.Count == 0) return null;
            var (a, b) = Box.Of(Path.SelectMany(c => c.Tessellate()));
            return (a, b + XYZ.BasisZ * (900 / 304.8));
        }
        internal override void Moved(Transform t, XYZ by) { Path = Path.Select(c => c.CreateTransformed(t)).ToList(); base.Moved(t, by); }
        public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
        {
            var r = document.Add(new Railing { TypeId = railingTypeId, LevelId = baseLevelId, Path = curveLoop.ToList() }, BuiltInCategory.OST_StairsRailing);
            r.SetBuiltin(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET, 0.0);
            return r;
        }
    }

    /// A top rail or handrail of a railing.
    public class ContinuousRail : Element { public ElementId HostRailingId => HostIdOf; }

    public class FasciaType : ElementType { }
    public class GutterType : ElementType { }
    public class Fascia : HostedSweep { }
    public class Gutter : HostedSweep { }
}

namespace Autodesk.Revit.DB
{
    public class SlabEdgeType : ElementType { }
    public class SlabEdge : HostedSweep { }
}
