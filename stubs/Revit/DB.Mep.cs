// Stand-in for the Revit API (Autodesk.Revit.DB MEP and its Mechanical, Plumbing and Electrical namespaces): plain behaviour so the add-in's code runs here.
// A run is a line with a connector at each end, sized by its parameters; a fitting is a family instance from the run
// type's routing preferences, with a connector joined to each end it was made from; systems and circuits are records
// of their members.
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit's MEP classes. Runs and fittings hold end connectors that are joined in pairs
    /// by owner id and connector index. A run type's routing preferences pick which fitting family
    /// is used. Systems, circuits and panel schedules are lists of member ids and slot numbers.
    /// </summary>
    [Flags] public enum ConnectorType { End = 1, Curve = 2, Physical = 3 }
    public enum ConnectorProfileType { Round, Rectangular }
    public enum Domain { DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum MEPSystemClassification { UndefinedSystemClassification, SupplyAir, ReturnAir, ExhaustAir, SupplyHydronic, ReturnHydronic, DomesticHotWater, DomesticColdWater, Sanitary, OtherAir, OtherPipe, PowerCircuit, DataCircuit, FireProtectWet }

    /// An end of a run or fitting: where it is, which way it points, its size, and what it is joined to.
    public class Connector
    {
        internal readonly Element Of;
        internal readonly int Index;
        internal XYZ At, Out;
        internal readonly List<(ElementId Owner, int Index)> Joined = new();
        internal ConnectorProfileType Profile;
        internal double R = 0.25, W = 0.5, H = 0.5;
        internal MEPSystemClassification Class;
        internal Connector(Element owner, int index, Domain domain) { Of = owner; Index = index; Domain = domain; }
        internal Connector For(Element owner) => new(owner, Index, Domain) { At = At, Out = Out, Profile = Profile, R = R, W = W, H = H, Class = Class };
        public Element Owner => Of;
        public int Id => Index;
        public Domain Domain { get; }
        /// <summary>
        /// Every connector reports End in this stub, whereas Revit also reports other kinds, such
        /// as Logical for electrical connectors.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.End;
        /// <summary>
        /// Always empty in this stub, whereas Revit returns the description set on the family's
        /// connector.
        /// </summary>
        public string Description => "";
        Curve Run => (Of as MEPCurve)?.Location is LocationCurve lc ? lc.Curve : null;
        /// A run's end sits at its curve's end and points out along it; a fitting's stays where it was made.
        public XYZ Origin => Run?.GetEndPoint(Index) ?? At;
        public Transform CoordinateSystem
        {
            get
            {
                var z = Run is { } c ? c.ComputeDerivatives(Index, true).BasisX.Normalize() * (Index == 0 ? -1 : 1) : Out ?? XYZ.BasisZ;
                var x = (Math.Abs(z.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z)).Normalize();
                var t = Transform.Identity; t.Origin = Origin; t.BasisZ = z; t.BasisX = x; t.BasisY = z.CrossProduct(x);
                return t;
            }
        }
        double Size(double fallback, params BuiltInParameter[] ps) => ps.Select(p => Of.get_Parameter(p)).FirstOrDefault(q => q is { HasValue: true })?.AsDouble() ?? fallback;
        public ConnectorProfileType Shape => Of is MEPCurve ? (Size(0, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM) > 0 ? ConnectorProfileType.Rectangular : ConnectorProfileType.Round) : Profile;
        public double Radius => Of is MEPCurve ? Size(2 * R, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM) / 2 : R;
        public double Width => Of is MEPCurve ? Size(W, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM) : W;
        public double Height => Of is MEPCurve ? Size(H, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM) : H;
        Connector Find((ElementId Owner, int Index) j) => Of.Document.GetElement(j.Owner)?.Connectors()?.FirstOrDefault(c => c.Index == j.Index);
        public bool IsConnected => Joined.Any(j => Find(j) is not null);
        public ConnectorSet AllRefs { get { var s = new ConnectorSet(); s.AddRange(Joined.Select(Find).Where(c => c is not null)); return s; } }
        public void ConnectTo(Connector other)
        {
            if (other.Of == Of) throw Err.Arg("A connector cannot join its own element.");
            if (!Joined.Contains((other.Of.Id, other.Index))) Joined.Add((other.Of.Id, other.Index));
            if (!other.Joined.Contains((Of.Id, Index))) other.Joined.Add((Of.Id, Index));
            Of.Touch(); other.Of.Touch();
        }
        public void DisconnectFrom(Connector other)
        {
            if (!Joined.Remove((other.Of.Id, other.Index))) throw Err.Arg("The connectors are not joined.");
            other.Joined.Remove((Of.Id, Index)); Of.Touch(); other.Of.Touch();
        }
        public MEPSystem MEPSystem => Of.Document?.Elements.Values.OfType<MEPSystem>().FirstOrDefault(s => s.Members.Contains(Of.Id));
        public DuctSystemType DuctSystemType => Domain == Domain.DomainHvac ? Enum.TryParse<DuctSystemType>(Class.ToString(), out var d) ? d : default : throw Err.Op("Not a duct connector.");
        public PipeSystemType PipeSystemType => Domain == Domain.DomainPiping ? Enum.TryParse<PipeSystemType>(Class.ToString(), out var p) ? p : default : throw Err.Op("Not a pipe connector.");
        public MEPConnectorInfo GetMEPConnectorInfo() => new MEPFamilyConnectorInfo { Class = (int)Class };
    }

    public class MEPConnectorInfo { }
    /// A connector's settings: its system classification, for any parameter asked.
    public class MEPFamilyConnectorInfo : MEPConnectorInfo { internal int Class; public ParameterValue GetConnectorParameterValue(ElementId parameterId) => new IntegerParameterValue { Value = Class }; }
    public abstract class ParameterValue { }
    public class IntegerParameterValue : ParameterValue { public int Value { get; set; } }
    public class ConnectorSet : List<Connector> { public void Insert(Connector c) { if (!Contains(c)) Add(c); } }

    public class ConnectorManager
    {
        internal readonly Element Of;
        internal readonly List<Connector> Items = new();
        internal ConnectorManager(Element owner) { Of = owner; }
        internal Element Owner => Of;
        public ConnectorSet Connectors { get { var s = new ConnectorSet(); s.AddRange(Items); return s; } }
    }

    public partial class Element
    {
        /// The connectors of a run, fitting or fabrication part; null for other elements.
        internal IEnumerable<Connector> Connectors() => (this switch { MEPCurve m => m.ConnectorManager, FamilyInstance f => f.MEPModel?.ConnectorManager, FabricationPart p => p.ConnectorManager, _ => null })?.Items;
    }

    /// A pipe, duct, tray, conduit or wire: a line with a connector at each end.
    public class MEPCurve : Element
    {
        ConnectorManager manager;
        internal Domain Kind;
        /// The two end connectors, made for this element (a copy starts with what its original was joined to).
        public ConnectorManager ConnectorManager
        {
            get
            {
                if (manager?.Of == this) return manager;
                var m = new ConnectorManager(this);
                for (int i = 0; i < 2; i++) { m.Items.Add(new Connector(this, i, Kind)); if (manager is not null) m.Items[i].Joined.AddRange(manager.Items[i].Joined); }
                return manager = m;
            }
        }
        public MEPSystem MEPSystem => Document.Elements.Values.OfType<MEPSystem>().FirstOrDefault(s => s.Members.Contains(Id));
        public Level ReferenceLevel => LevelElement;
        internal override (XYZ, XYZ)? Extent()
        {
            if (Location is not LocationCurve lc) return null;
            var c = ConnectorManager.Items[0]; var h = c.Shape == ConnectorProfileType.Round ? c.Radius : Math.Max(c.Width, c.Height) / 2;
            var (a, b) = Box.Of(lc.Curve.Tessellate());
            return (a - new XYZ(h, h, h), b + new XYZ(h, h, h));
        }
        internal void SystemTypeId(ElementId system) { SetBuiltin(this is Pipe or FlexPipe ? BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM : BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, system); Touch(); }
        internal static T Run<T>(Document d, ElementId typeId, ElementId systemTypeId, ElementId levelId, Curve line, Domain domain, BuiltInCategory bic) where T : MEPCurve, new()
        {
            if (d.GetElement(typeId) is not MEPCurveType and not Electrical.WireType) throw Err.Arg("The type is not a run type.");
            var m = d.Add(new T { TypeId = typeId, LevelId = levelId, Location = new LocationCurve(line), Kind = domain }, bic);
            if (d.GetElement(systemTypeId) is MEPSystemType st) { m.SystemTypeId(st.Id); m.ConnectorManager.Items.ForEach(c => c.Class = st.SystemClassification); }
            return m;
        }
    }

    public class MEPCurveType : ElementType { internal RoutingPreferenceManager Rules; public RoutingPreferenceManager RoutingPreferenceManager => Rules ??= new(); }
    public class MEPSystemType : ElementType { public MEPSystemClassification SystemClassification { get; internal set; } }

    /// A system: the elements on it, and the equipment it starts from.
    public class MEPSystem : Element
    {
        internal List<ElementId> Members = new();
        internal ElementId Equipment = ElementId.InvalidElementId;
        public FamilyInstance BaseEquipment => Document.GetElement(Equipment) as FamilyInstance;
        public ElementSet Elements { get { var s = new ElementSet(); s.AddRange(Members.Select(Document.GetElement).Where(e => e is not null)); return s; } }
    }

    public enum PreferredJunctionType { Tee }
    public enum RoutingPreferenceRuleGroupType { Undefined, Elbows, Junctions, Crosses, Transitions, Caps }
    public abstract class RoutingCriterionBase { }
    public class PrimarySizeCriterion : RoutingCriterionBase { public double MinimumSize { get; set; } public double MaximumSize { get; set; } }

    public class RoutingPreferenceRule
    {
        readonly List<RoutingCriterionBase> criteria = new();
        /// <summary>
        /// The description is dropped in this stub, whereas Revit's rule keeps it as its
        /// Description.
        /// </summary>
        public RoutingPreferenceRule(ElementId mepPartId, string description) { MEPPartId = mepPartId; }
        public ElementId MEPPartId { get; }
        public int NumberOfCriteria => criteria.Count;
        public RoutingCriterionBase GetCriterion(int index) => criteria[index];
    }

    /// Which fittings a run type uses, by kind of junction, first rule first.
    public class RoutingPreferenceManager
    {
        readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> rules = new();
        List<RoutingPreferenceRule> Of(RoutingPreferenceRuleGroupType g) => rules.TryGetValue(g, out var l) ? l : rules[g] = new();
        /// <summary>
        /// Fixed at Tee in this stub, whereas in Revit it can also be Tap and can be set.
        /// </summary>
        public PreferredJunctionType PreferredJunctionType => PreferredJunctionType.Tee;
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType group) => Of(group).Count;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType group, int index) => Of(group)[index];
        public void AddRule(RoutingPreferenceRuleGroupType group, RoutingPreferenceRule rule, int index) => Of(group).Insert(Math.Clamp(index, 0, Of(group).Count), rule);
        public void RemoveRule(RoutingPreferenceRuleGroupType group, int index) => Of(group).RemoveAt(index);
        internal ElementId First(RoutingPreferenceRuleGroupType group) => Of(group).FirstOrDefault()?.MEPPartId;
    }

    /// Fittings made where runs meet, and runs broken in two.
    static class Fittings
    {
        /// A fitting at the ends' middle; each end is let go of what it held and joined to a connector of the fitting.
        internal static FamilyInstance Make(Document doc, RoutingPreferenceRuleGroupType group, PartType part, params Connector[] at)
        {
            var run = at.Select(c => c.Owner).OfType<MEPCurve>().FirstOrDefault() ?? throw Err.Arg("A fitting joins runs.");
            var type = doc.GetElement(run.TypeId) as MEPCurveType;
            var symbol = doc.GetElement(type?.RoutingPreferenceManager.First(group)) as FamilySymbol ?? throw Err.Op($"The run type {type?.Name} names no {group} fitting in its routing preferences.");
            var f = doc.Add(new FamilyInstance { TypeId = symbol.Id, LevelId = run.LevelId, Location = new LocationPoint(at.Select(c => c.Origin).Aggregate((a, b) => a + b) / at.Length) }, symbol.Category?.BuiltInCategory ?? BuiltInCategory.OST_PipeFitting);
            f.Model = new MechanicalFitting(f, part);
            for (int i = 0; i < at.Length; i++)
            {
                var k = new Connector(f, i, at[i].Domain) { At = at[i].Origin, Out = at[i].CoordinateSystem.BasisZ.Negate(), Profile = at[i].Shape, R = at[i].Radius, W = at[i].Width, H = at[i].Height, Class = at[i].Class };
                f.Model.ConnectorManager.Items.Add(k);
                foreach (var old in at[i].AllRefs) at[i].DisconnectFrom(old);
                k.ConnectTo(at[i]);
            }
            return f;
        }
        /// Breaks a run at a point: the original keeps the start, a new run of its type takes the rest and its far joins.
        internal static ElementId Break(Document doc, ElementId id, XYZ at)
        {
            var m = doc.GetElement(id) as MEPCurve ?? throw Err.Arg("Not a run.");
            var line = ((LocationCurve)m.Location).Curve; var p = line.Project(at).XYZPoint;
            if (p.DistanceTo(line.GetEndPoint(0)) < 1e-3 || p.DistanceTo(line.GetEndPoint(1)) < 1e-3) throw Err.Arg("The point is at an end of the run.");
            var rest = (MEPCurve)m.CloneInto(doc); rest.Category = m.Category;
            var far = m.ConnectorManager.Items[1].AllRefs;
            foreach (var c in far) m.ConnectorManager.Items[1].DisconnectFrom(c);
            rest.ConnectorManager.Items.ForEach(c => c.Joined.Clear());
            ((LocationCurve)m.Location).Curve = Line.CreateBound(line.GetEndPoint(0), p);
            ((LocationCurve)rest.Location).Curve = Line.CreateBound(p, line.GetEndPoint(1));
            foreach (var c in far) rest.ConnectorManager.Items[1].ConnectTo(c);
            return rest.Id;
        }
    }

    public class FabricationPart : Element { internal ConnectorManager Manager; public ConnectorManager ConnectorManager => Manager ??= new(this); internal override void Cloned() => Manager = null; }

    /// Insulation or lining on a run or fitting: the host's box, thickened.
    public class InsulationLiningBase : Element
    {
        public ElementId HostElementId => HostIdOf;
        public double Thickness { get; internal set; }
        public static ICollection<ElementId> GetInsulationIds(Document doc, ElementId hostId) => doc.Elements.Values.Where(e => e is DuctInsulation or PipeInsulation && e.HostIdOf == hostId).Select(e => e.Id).ToList();
        public static ICollection<ElementId> GetLiningIds(Document doc, ElementId hostId) => doc.Elements.Values.Where(e => e is DuctLining && e.HostIdOf == hostId).Select(e => e.Id).ToList();
        internal override (XYZ, XYZ)? Extent() { var t = new XYZ(Thickness, Thickness, Thickness); return Document.GetElement(HostIdOf)?.Extent() is var (a, b) ? (a - t, b + t) : null; }
        internal static T Make<T>(Document doc, ElementId hostId, ElementId typeId, double thickness, BuiltInCategory bic) where T : InsulationLiningBase, new()
            => doc.GetElement(hostId) is null ? throw Err.Arg("No such host.") : doc.Add(new T { HostIdOf = hostId, TypeId = typeId, Thickness = thickness }, bic);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType, SupplyAir, ReturnAir, ExhaustAir, OtherAir }
    public enum PartType { Undefined, Elbow, Tee, Cross, Transition, Cap, TapAdjustable, BreaksInto }
    public class MechanicalFitting : MEPModel { internal MechanicalFitting(FamilyInstance owner, PartType part) : base(owner) { PartType = part; } public PartType PartType { get; } }
    public class DuctType : MEPCurveType { }
    public class FlexDuctType : MEPCurveType { }
    public class Duct : MEPCurve
    {
        public void SetSystemType(ElementId systemTypeId) => SystemTypeId(systemTypeId);
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
            => Run<Duct>(document, ductTypeId, systemTypeId, levelId, Line.CreateBound(startPoint, endPoint), Domain.DomainHvac, BuiltInCategory.OST_DuctCurves);
    }
    public class FlexDuct : MEPCurve
    {
        /// <summary>
        /// Only the first and last points are used, and the run is a straight line between them,
        /// whereas Revit's flex duct passes through all the given points.
        /// </summary>
        public static FlexDuct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, IList<XYZ> points)
            => Run<FlexDuct>(document, ductTypeId, systemTypeId, levelId, Line.CreateBound(points[0], points[^1]), Domain.DomainHvac, BuiltInCategory.OST_FlexDuctCurves);
    }
    public class DuctInsulationType : ElementType { }
    public class DuctLiningType : ElementType { }
    public class DuctInsulation : InsulationLiningBase
    {
        public static DuctInsulation Create(Document document, ElementId ductOrContentElementId, ElementId ductInsulationTypeId, double thickness) => Make<DuctInsulation>(document, ductOrContentElementId, ductInsulationTypeId, thickness, BuiltInCategory.OST_DuctInsulations);
    }
    public class DuctLining : InsulationLiningBase
    {
        public static DuctLining Create(Document document, ElementId ductOrContentElementId, ElementId ductLiningTypeId, double thickness) => Make<DuctLining>(document, ductOrContentElementId, ductLiningTypeId, thickness, BuiltInCategory.OST_DuctLinings);
    }
    public class MechanicalSystemType : MEPSystemType { }
    public class MechanicalSystem : MEPSystem
    {
        public static MechanicalSystem Create(Document document, ElementId typeId)
            => document.GetElement(typeId) is MechanicalSystemType t ? document.Add(new MechanicalSystem { TypeId = typeId, Name = $"{t.Name} {document.Elements.Values.OfType<MechanicalSystem>().Count() + 1}" }, BuiltInCategory.OST_DuctSystem) : throw Err.Arg("Not a duct system type.");
        public void Add(ConnectorSet connectors) { Members.AddRange(connectors.Select(c => c.Owner.Id).Where(i => !Members.Contains(i)).Distinct()); Touch(); }
        public Connector BaseEquipmentConnector { get => BaseEquipment?.MEPModel?.ConnectorManager.Items.FirstOrDefault(); set { Equipment = value?.Owner.Id ?? ElementId.InvalidElementId; Touch(); } }
    }
    public static class MechanicalUtils { public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak) => Fittings.Break(document, ductId, ptBreak); }
    /// <summary>
    /// Tests the point against the space's bounding box, not its bounded volume as Revit does. For
    /// example, a point in the empty corner beside an L-shaped space counts as inside here.
    /// </summary>
    public class Space : SpatialElement { public bool IsPointInSpace(XYZ point) => Extent() is var (a, b) && Box.Overlap(point, point, a, b, 0); }
    public class SpaceTag : SpatialElementTag { public Space Space => Document.GetElement(Tagged) as Space; }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType { UndefinedSystemType, SupplyHydronic, ReturnHydronic, DomesticHotWater, DomesticColdWater, Sanitary, OtherPipe }
    public class PipeType : MEPCurveType { }
    public class FlexPipeType : MEPCurveType { }
    public class PipeInsulationType : ElementType { }
    public class PipingSystemType : MEPSystemType { }
    public class Pipe : MEPCurve
    {
        public void SetSystemType(ElementId systemTypeId) => SystemTypeId(systemTypeId);
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
            => Run<Pipe>(document, pipeTypeId, systemTypeId, levelId, Line.CreateBound(startPoint, endPoint), Domain.DomainPiping, BuiltInCategory.OST_PipeCurves);
    }
    public class FlexPipe : MEPCurve
    {
        /// <summary>
        /// As with the flex duct, only the first and last points are used, giving a straight line,
        /// whereas Revit's flex pipe follows all the points.
        /// </summary>
        public static FlexPipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, IList<XYZ> points)
            => Run<FlexPipe>(document, pipeTypeId, systemTypeId, levelId, Line.CreateBound(points[0], points[^1]), Domain.DomainPiping, BuiltInCategory.OST_FlexPipeCurves);
    }
    public class PipeInsulation : InsulationLiningBase
    {
        public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double thickness) => Make<PipeInsulation>(document, pipeOrContentElementId, pipeInsulationTypeId, thickness, BuiltInCategory.OST_PipeInsulations);
    }
    public static class PlumbingUtils
    {
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) => Fittings.Break(document, pipeId, ptBreak);
        /// A cap, from the pipe type's routing preferences, on each open end of the pipe.
        public static bool PlaceCapOnOpenEnds(Document document, ElementId pipeId, ElementId typeId)
        {
            var p = document.GetElement(pipeId) as Pipe ?? throw Err.Arg("Not a pipe.");
            var cap = document.GetElement(typeId) as FamilySymbol ?? document.GetElement((document.GetElement(p.TypeId) as MEPCurveType)?.RoutingPreferenceManager.First(RoutingPreferenceRuleGroupType.Caps)) as FamilySymbol ?? throw Err.Op("The pipe's type names no cap.");
            foreach (var end in p.ConnectorManager.Items.Where(c => !c.IsConnected).ToList())
            {
                var f = document.Add(new FamilyInstance { TypeId = cap.Id, LevelId = p.LevelId, Location = new LocationPoint(end.Origin) }, BuiltInCategory.OST_PipeFitting);
                f.Model = new MechanicalFitting(f, PartType.Cap);
                var k = new Connector(f, 0, Domain.DomainPiping) { At = end.Origin, Out = end.CoordinateSystem.BasisZ.Negate(), R = end.Radius };
                f.Model.ConnectorManager.Items.Add(k); k.ConnectTo(end);
            }
            return true;
        }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType { UndefinedSystemType, Data, PowerCircuit, PowerBalanced, PowerUnBalanced, Telephone, Security, FireAlarm, NurseCall, Controls, Communication }
    public enum WiringType { Arc, Chamfer }
    public class CableTrayType : MEPCurveType { }
    public class ConduitType : MEPCurveType { }
    public class WireType : ElementType { }
    public class CableTray : MEPCurve
    {
        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
            => Run<CableTray>(document, cableTrayType, null, levelId, Line.CreateBound(startPoint, endPoint), Domain.DomainCableTrayConduit, BuiltInCategory.OST_CableTray);
    }
    public class Conduit : MEPCurve
    {
        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId)
            => Run<Conduit>(document, conduitType, null, levelId, Line.CreateBound(startPoint, endPoint), Domain.DomainCableTrayConduit, BuiltInCategory.OST_Conduit);
    }
    /// A wire drawn in a view from its first vertex to its last, joined at its ends.
    public class Wire : MEPCurve
    {
        public WiringType WiringType { get; internal set; }
        public static Wire Create(Document document, ElementId wireTypeId, ElementId viewId, WiringType wiringType, IList<XYZ> vertexPoints, Connector startConnectorTo, Connector endConnectorTo)
        {
            var w = Run<Wire>(document, wireTypeId, null, ElementId.InvalidElementId, Line.CreateBound(vertexPoints[0], vertexPoints[^1]), Domain.DomainElectrical, BuiltInCategory.OST_Wire);
            w.OwnerViewId = viewId; w.WiringType = wiringType;
            if (startConnectorTo is not null) w.ConnectorManager.Items[0].ConnectTo(startConnectorTo);
            if (endConnectorTo is not null) w.ConnectorManager.Items[1].ConnectTo(endConnectorTo);
            return w;
        }
    }

    /// A circuit: its members, its panel and its slot on it.
    public class ElectricalSystem : MEPSystem
    {
        public ElectricalSystemType SystemType { get; internal set; }
        public string LoadName { get => get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString() ?? Name; set { SetBuiltin(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, value); Touch(); } }
        public int StartSlot { get; internal set; }
        public string CircuitNumber => BaseEquipment is null ? "<unnamed>" : StartSlot.ToString();
        /// Puts the circuit on a panel, in its first free slot.
        public void SelectPanel(FamilyInstance panel)
        {
            Equipment = panel.Id;
            StartSlot = Enumerable.Range(1, 1000).First(i => !Document.Elements.Values.OfType<ElectricalSystem>().Any(s => s != this && s.Equipment == panel.Id && s.StartSlot == i));
            Touch();
        }
        public bool AddToCircuit(ElementSet components) { Members.AddRange(components.Select(e => e.Id).Where(i => !Members.Contains(i))); Touch(); return true; }
        public void RemoveFromCircuit(ElementSet components) { Members.RemoveAll(i => components.Any(e => e.Id == i)); Touch(); }
        public static ElectricalSystem Create(Document document, IList<ElementId> electricalComponents, ElectricalSystemType electricalSystemType)
            => electricalComponents.Count > 0 && electricalComponents.All(i => document.GetElement(i) is FamilyInstance) ? document.Add(new ElectricalSystem { SystemType = electricalSystemType, Name = "Circuit", Members = electricalComponents.ToList() }, BuiltInCategory.OST_ElectricalCircuit) : throw Err.Arg("A circuit is made of family instances.");
    }

    /// A panel's schedule: a row per slot (42 of them), holding the circuit on that slot.
    public class PanelScheduleView : View
    {
        internal ElementId Panel = ElementId.InvalidElementId;
        public ElementId GetPanel() => Panel;
        public bool IsPanelScheduleTemplate() => false;
        ElectricalSystem At(int slot) => Document.Elements.Values.OfType<ElectricalSystem>().FirstOrDefault(s => s.Equipment == Panel && s.StartSlot == slot);
        public void GetCellsBySlotNumber(int slotNumber, out IList<int> rows, out IList<int> columns)
        { bool has = slotNumber is >= 1 and <= 42; rows = has ? new List<int> { slotNumber } : new List<int>(); columns = has ? new List<int> { 1 } : new List<int>(); }
        public bool CanMoveSlotTo(int moduleRow, int moduleCol, int newRow, int newCol) => At(moduleRow) is not null && At(newRow) is null && newRow is >= 1 and <= 42;
        public void MoveSlotTo(int moduleRow, int moduleCol, int newRow, int newCol) { if (!CanMoveSlotTo(moduleRow, moduleCol, newRow, newCol)) throw Err.Op("The slot cannot move there."); At(moduleRow).StartSlot = newRow; Touch(); }
        public static PanelScheduleView CreateInstanceView(Document document, ElementId panelId)
        {
            var v = Make<PanelScheduleView>(document, ElementId.InvalidElementId, ViewType.PanelSchedule, (document.GetElement(panelId) as FamilyInstance ?? throw Err.Arg("Not a panel.")).Name, BuiltInCategory.OST_PanelScheduleGraphics);
            v.Panel = panelId;
            return v;
        }
    }

    public class PanelScheduleSheetInstance : Element
    {
        XYZ origin = XYZ.Zero;
        public ElementId ScheduleId { get; internal set; }
        public XYZ Origin { get => origin; set { origin = value; Touch(); } }
        internal override IEnumerable<ElementId> HangsOn() => base.HangsOn().Append(ScheduleId);
        public static PanelScheduleSheetInstance Create(Document document, ElementId scheduleId, View sheet)
            => document.GetElement(scheduleId) is PanelScheduleView ? document.Add(new PanelScheduleSheetInstance { ScheduleId = scheduleId, OwnerViewId = sheet.Id }, BuiltInCategory.OST_PanelScheduleGraphics) : throw Err.Arg("Not a panel schedule.");
    }
}
