using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static partial class Print
{
    sealed partial class jw
    {
        /// <summary>
        /// A failing change rolls back only its own sub-transaction and is logged under "setup".
        /// Exceptions that Refused rejects still propagate.
        /// </summary>
        internal void bua(string what, Action change) { using SubTransaction st = new SubTransaction(doc); st.Start(); try { change(); st.Commit(); } catch (Exception e) when (Refused(e)) { st.RollBack(); failed.Add(new bs<string, string>("setup", what + ": " + e.Message)); } }
        /// <summary>
        /// A missing elevation counts as 0. A zero move is skipped.
        /// </summary>
        internal void bub() { BasePoint sp = BasePoint.GetSurveyPoint(this.doc); XYZ move = c.Xy(this.sp["at"], c.Ft(this.sp["elevation"]) ?? 0) - sp.Position; if (!move.IsZeroLength()) ElementTransformUtils.MoveElement(this.doc, sp.Id, move); }
        /// <summary>
        /// Keys that are absent leave the matching parameter unchanged.
        /// </summary>
        internal void buc() { foreach ((string key, BuiltInParameter p) in new (string, BuiltInParameter)[] { ("east", BuiltInParameter.BASEPOINT_EASTWEST_PARAM), ("north", BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM), ("elevation", BuiltInParameter.BASEPOINT_ELEVATION_PARAM) }) { if (c.Ft(this.bp[key]) is double v) this.pbp.get_Parameter(p).Set(v); } }
        /// <summary>
        /// Degrees become radians, so 90 becomes about 1.5708.
        /// </summary>
        internal void bud() => this.pbp.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM).Set(this.north.GetValue<double>() * Math.PI / 180.0);
        /// <summary>
        /// True when the name is free. The comparison is case-sensitive.
        /// </summary>
        internal bool bue(string n) => !this.doc.Phases.Cast<Phase>().Any(ph => ph.Name == n);
    }
    /// <summary>
    /// An existing workset name is left alone, so repeats are no-ops.
    /// </summary>
    sealed class jx { public string name; public jw buf; internal void bug() { if (!this.buf.doc.IsWorkshared) throw new KeyNotFoundException("the model is not workshared"); if (WorksetTable.IsWorksetNameUnique(this.buf.doc, this.name)) Workset.Create(this.buf.doc, this.name); } }
    /// <summary>
    /// Each colour channel must fit a byte (0–255), or reading it throws.
    /// </summary>
    sealed class jz { public JsonNode m; public string name; public jw bui; internal bool buj(Material x) => x.Name != this.name; internal void buk() { Material material = (Material) this.bui.doc.GetElement(Material.Create(this.bui.doc, this.name)); if (this.m["color"] is JsonNode col) material.Color = new Autodesk.Revit.DB.Color(col[0].GetValue<byte>(), col[1].GetValue<byte>(), col[2].GetValue<byte>()); } }
    sealed class ka { public KeyValuePair<string, JsonNode> kv; public jw bul; internal void bum() => Assign(this.bul.doc.ProjectInformation, this.kv.Key, this.kv.Value); }
    sealed class kd { public string ws, phase; internal bool buq(Autodesk.Revit.DB.Workset w) => w.Name == this.ws; internal bool bur(Autodesk.Revit.DB.Phase p) => p.Name == this.phase; }
    /// <summary>
    /// Corner vertices are never picked for removal. buw picks wanted points whose key is not yet
    /// present.
    /// </summary>
    sealed class kg { public Dictionary<(double, double), XYZ> want; public HashSet<(double, double)> there; public Func<SlabShapeVertex, bool> buu; internal bool buv(SlabShapeVertex v) => v.VertexType != SlabShapeVertexType.Corner && !this.want.ContainsKey(Print.ahe(v.Position)); internal bool buw(KeyValuePair<(double, double), XYZ> p) => !this.there.Contains(p.Key); }
    sealed class kh { public Ctx c; public JsonObject o; internal bool bux((Element, List<Edge>) h) => h.Item1.Id == this.c.Host(this.o).Id; }
    sealed class ki { public List<Edge> now, want; public Func<Edge, bool> buy, buz; internal bool bva(Edge w) => !this.now.Any(n => Same(n.AsCurve(), w.AsCurve())); internal bool bvb(Edge n) => !this.want.Any(w => Same(n.AsCurve(), w.AsCurve())); }
    /// <summary>
    /// The midpoint test uses zero tolerance, so an edge must lie inside the outline exactly.
    /// </summary>
    sealed class kn { public HostedSweep s; public Outline near; public Func<Edge, bool> nearEdge; internal bool bvi(Element h) => h.Id != this.s.Id; internal (Element, List<Edge>) bvj(Element h) => (h, Print.EdgesOf(h).Where(nearEdge ??= IsNearEdge).ToList()); internal bool IsNearEdge(Edge e) => this.near.Contains(e.AsCurve().Evaluate(.5, true), 0) && Print.Segment(this.s, e); }
    /// <summary>
    /// Points are measured in mm from z, and slab vertices from level.
    /// </summary>
    sealed class ko { public double z, level; internal double[] Local(XYZ p) => new[] { Query.Mm(p.X), Query.Mm(p.Y), Query.Mm(p.Z - this.z) }; internal double[][] bvm(Edge k) => new[] { Local(k.AsCurve().GetEndPoint(0)), Local(k.AsCurve().GetEndPoint(1)) }; internal double[] bvn(SlabShapeVertex v) => new[] { Query.Mm(v.Position.X), Query.Mm(v.Position.Y), Query.Mm(v.Position.Z - this.level) }; }
    /// <summary>
    /// For a face this gives a horizontal direction inside it. A wall face with normal (1,0,0)
    /// crossed with Z gives (0,-1,0).
    /// </summary>
    sealed class la { public Ctx c; public JsonObject o; internal Reference bvy(JsonNode n) => Print.DimRef(this.c.Find(n.GetValue<string>())); internal (XYZ, XYZ) bvz(Reference r) { Element el = this.c.Doc.GetElement(r); return el is Grid g && g.Curve is Line a ? (a.Origin, a.Direction) : el.GetGeometryObjectFromReference(r) is PlanarFace f ? (f.Origin, f.FaceNormal.CrossProduct(XYZ.BasisZ)) : throw new InvalidOperationException($"{this.o["id"]}: an angular dimension is between straight grids or walls"); } }
    sealed class lc { public Element e; public Ctx c; internal IEnumerable<XYZ> bwc() => (e is FilledRegion f ? f.GetBoundaries()[0].Cast<Autodesk.Revit.DB.Curve>() : ((RevisionCloud)e).GetSketchCurves()).Select(k => k.GetEndPoint(0)); internal XYZ bwd(JsonNode p) => this.c.Xy(p, 0); }
    /// <summary>
    /// Without a bounding box the panel must be a FamilyInstance, or the cast throws.
    /// </summary>
    sealed class le { public Wall w; public List<(CurtainGridLine, double)> along, up; internal (Element, string) bwf(Element panel) { XYZ at = panel.get_BoundingBox(null) is BoundingBoxXYZ b ? (b.Min + b.Max) / 2 : ((FamilyInstance) panel).GetTransform().Origin; return (panel, Print.Span(this.w, this.along, Print.On(this.w, at, false), Print.On(this.w, at, true), true) + "," + Print.Span(this.w, this.up, Print.On(this.w, at, true), Print.On(this.w, at, false))); } }
    sealed class lg { public Document doc; internal string UniqueIdOf(ElementId id) => this.doc.GetElement(id)?.UniqueId; internal string bwi(Reference r) => UniqueIdOf(r.ElementId); internal string bwj(Reference r) => UniqueIdOf(r.ElementId); }
    /// <summary>
    /// Doubles on length fields are scaled by MmPerFt; other doubles are passed through unchanged.
    /// A filter holding none of the three value kinds reports null.
    /// </summary>
    sealed class lh { public ViewSchedule bwk; internal string bwl(int i) => this.bwk.Definition.GetField(i).GetName(); internal Dictionary<string, object> bwm(ScheduleFilter f) => new() { ["field"] = this.bwk.Definition.GetField(f.FieldId).GetName(), ["is"] = f.FilterType.ToString(), ["value"] = f.IsStringValue ? f.GetStringValue() : f.IsIntegerValue ? f.GetIntegerValue() : f.IsDoubleValue ? f.GetDoubleValue() * (this.bwk.Definition.GetField(f.FieldId).GetSpecTypeId().Equals(SpecTypeId.Length) ? MmPerFt : 1) : null }; internal string bwn(ScheduleSortGroupField f) => this.bwk.Definition.GetField(f.FieldId).GetName(); }
    /// <summary>
    /// Spans is inclusive at both ends. A line whose offset equals mm exactly matches neither bws
    /// nor bwt.
    /// </summary>
    sealed class lj { public Wall w; public bool up; public double across, mm; internal bool Spans(CurtainGridLine l) => l.ExistingSegmentCurves.Cast<Autodesk.Revit.DB.Curve>().Select(k => (Print.On(this.w, k.GetEndPoint(0), this.up), Print.On(this.w, k.GetEndPoint(1), this.up))).Any(e => Math.Min(e.Item1, e.Item2) <= this.across && this.across <= Math.Max(e.Item1, e.Item2)); internal bool bws((CurtainGridLine, double) l) => l.Item2 < this.mm && Spans(l.Item1); internal bool bwt((CurtainGridLine, double) l) => l.Item2 > this.mm && Spans(l.Item1); }
    sealed class lm { public ElectricalSystemType type; internal bool bxa(ElectricalSystem s) => s.SystemType == this.type; }
    sealed class lr { public Wire w; internal bool bxc(Connector r) => r.Owner.Id != this.w.Id; }
    /// <summary>
    /// Only groups whose type has other instances are split. A "unique" group is ungrouped instead.
    /// Otherwise the older instances move to a duplicated type, and members are relinked by
    /// position: the i-th old member maps to the i-th new member, and surplus members on either
    /// side are not relinked.
    /// </summary>
    sealed class lt { public Ctx c; public HashSet<ElementId> touched; public List<JsonObject> groups; public List<Parked> parked; public List<JsonObject> objects; public Func<ElementId, string> uniqueIdOf; internal Element bxh(JsonObject o) => Print.Old(this.c.Doc, o); internal bool bxi(JsonObject o) => Print.Builder(o) == "group" && Print.Old(this.c.Doc, o) is Autodesk.Revit.DB.Group og && this.touched.Contains(og.Id); internal void bxj() { foreach (JsonObject o in this.groups) { Autodesk.Revit.DB.Group g = (Autodesk.Revit.DB.Group) Print.Old(this.c.Doc, o); List<Autodesk.Revit.DB.Group> older = g.GroupType.Groups.Cast<Autodesk.Revit.DB.Group>().Where(x => x.Id != g.Id).ToList(); if (older.Count == 0 || this.parked.Any(p => p.Others.Any(x => x.Item1.Id == g.Id))) continue; if (o["unique"]?.GetValue<bool>() ?? false) { this.c.Alone.Add((g.UniqueId, $"{g.GroupType.Name} ({o["id"]})", g.GetMemberIds())); g.UngroupMembers(); this.objects.Remove(o); continue; } foreach (Autodesk.Revit.DB.Group x in older) Print.Same(g, x); GroupType placed = (GroupType) g.GroupType.Duplicate($"{g.GroupType.Name} ({o["id"]})"); Parked p = new Parked(g, placed, older.Select(x => (x, x.GetMemberIds().Select(uniqueIdOf ??= i => this.c.Doc.GetElement(i).UniqueId).ToList(), Print.Turn(x) - Print.Turn(g))).ToList(), g.GetMemberIds(), o["unique"]?.GetValue<bool>() ?? false, o); this.parked.Add(p); foreach ((Autodesk.Revit.DB.Group x, List<string> was, double _) in p.Others) { x.GroupType = placed; var now = x.GetMemberIds(); for (int i = 0; i < was.Count && i < now.Count; i++) this.c.Relink(was[i], this.c.Doc.GetElement(now[i])); } } } }
    /// <summary>
    /// Touching within 1 mm counts as a hit. The solid is tested in place and shifted 1 mm along
    /// each of the six axis directions; v / MmPerFt turns 1 mm into feet.
    /// </summary>
    sealed class lx { public Element y; internal bool bxv(Solid s) => new[] { XYZ.Zero, XYZ.BasisX, -XYZ.BasisX, XYZ.BasisY, -XYZ.BasisY, XYZ.BasisZ, -XYZ.BasisZ }.Any(v => new ElementIntersectsSolidFilter(SolidUtils.CreateTransformed(s, Transform.CreateTranslation(v / MmPerFt))).PassesFilter(y)); }
    /// <summary>
    /// A column host with the point more than 1 mm (1/304.8 ft) in front of its face is swapped for
    /// a reference plane at the point. PlaneAt reuses any plane with the same normal that passes
    /// within 1 mm of the point. The new plane is flipped if its normal points the other way.
    /// </summary>
    sealed class ma { public XYZ at, reach; public JsonObject o; public Ctx c; public double deg; public Element host; public Func<(Face, double, XYZ, XYZ), bool> inReach; internal IEnumerable<((Face, double, XYZ, XYZ), Element)> byb(Element h) { mb hit = new mb { h = h }; return Place.Hits(hit.h, this.at).Where(inReach ??= InReach).Select(hit.byg); } internal bool InReach((Face, double, XYZ, XYZ) x) => this.o["host"] != null || x.Item2 < this.reach.X; internal Element byd(Reference r, XYZ p, XYZ normal, Element by = null) { if (by?.Category?.BuiltInCategory is BuiltInCategory b && (b == BuiltInCategory.OST_StructuralColumns || b == BuiltInCategory.OST_Columns) && (this.at - p).DotProduct(normal) > 1 / 304.8) { r = this.PlaneAt(normal); p = this.at; } FamilyInstance f = c.Doc.Create.NewFamilyInstance(r, p, Math.Abs(normal.Z) > .9 ? Transform.CreateRotation(XYZ.BasisZ, this.deg).OfVector(XYZ.BasisX) : XYZ.BasisZ.CrossProduct(normal).Normalize(), this.c.Symbol(this.o)); Parameter L = f.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM); if (L != null && !L.IsReadOnly) L.Set(this.c.LevelOf(this.o["level"]).Id); return f; } internal Reference PlaneAt(XYZ normal) { string name = $"Ixtavex plane {normal.X:F6} {normal.Y:F6} {normal.Z:F6} {normal.DotProduct(this.at) * MmPerFt:F1}"; XYZ up = Math.Abs(normal.Z) > .9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(normal); ReferencePlane plane = new FilteredElementCollector(this.c.Doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().FirstOrDefault(x => x.Name.StartsWith("Ixtavex plane ") && x.Normal.IsAlmostEqualTo(normal) && Math.Abs(x.Normal.DotProduct(this.at - x.BubbleEnd)) < 1 / 304.8); if (plane == null) { plane = this.c.Doc.Create.NewReferencePlane(this.at - up, this.at + up, normal.CrossProduct(up), null); if (plane.Normal.DotProduct(normal) < 0) plane.Flip(); plane.Name = name; } return plane.GetReference(); } internal bool byf((Document, Transform, RevitLinkInstance) d) => this.host == null || d.Item3.Id == this.host.Id; }
    sealed partial class mb { public Element h; }
}
