/*
 * Carries the state of one run that turns a JSON diagram into Revit elements. Diagram ids resolve
 * to elements through Made first, then through the UniqueIds in known. Element types are looked up
 * by "FamilyName: Name" in a cache filled at construction and extended by Load, so Load must run
 * before Type or Symbol can find families the model lacked. Coordinates arrive in millimetres and
 * leave as Revit feet through Ft, Xy, At and the curve helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Ixtavex.Revit;

public static partial class Print
{
    private sealed partial record Parked(Group Edited, GroupType Copy,
        List<(Group instance, List<string> uids, double turn)> Others,
        IList<ElementId> Before, bool Unique, JsonObject Entry);

    // What one run needs along the way: ids the diagram knew, elements made
    // so far, and leftovers kept for the report.
    private sealed partial class Ctx
    {
        Dictionary<string, string>? ids;
        HashSet<string>? linked;

        public readonly List<JsonObject> Runs = [];
        public JsonObject? Given;
        public readonly Dictionary<string, List<string>> Pieces = [];

        public Ctx(Document doc, JsonObject? known)
        {
            this.known = known;

            Doc = doc;
            Made = new Dictionary<string, Element>();
            MadeIds = new Dictionary<string, ElementId>();
            Whose = new Dictionary<ElementId, string>();
            Resketched = [];
            Lines = new Dictionary<ElementId, Curve>();
            Freed = [];
            // Every element type in the document at construction is keyed "FamilyName: Name". When
            // two types share a key, GroupBy keeps the first, so lookups only ever return that
            // one.
            types = new FilteredElementCollector(doc).WhereElementIsElementType().Cast<ElementType>()
                .GroupBy(t => t.FamilyName + ": " + t.Name)
                .ToDictionary(g => g.Key, g => g.First());
        }

        public readonly Document Doc;
        /// <summary>
        /// Keyed by diagram id. Get checks this before the document, so an element made or relinked
        /// in this run wins over the one that known's UniqueId names.
        /// </summary>
        public readonly Dictionary<string, Element> Made;
        public readonly Dictionary<string, ElementId> MadeIds;
        public readonly Dictionary<ElementId, string> Whose;
        public readonly HashSet<ElementId> Resketched;
        public readonly Dictionary<ElementId, Curve> Lines;
        public readonly List<(ElementId, int)> Freed;

        // The UniqueId that led to each element already made, so an edit can
        // find the element by the same id the diagram has always used.
        public void Relink(string uid, Element now)
        {
            // Built once, on first call, by inverting known to UniqueId → diagram id. ToDictionary
            // throws if two diagram ids carry the same UniqueId. A uid that known does not list
            // leaves Made unchanged.
            ids ??= known?.Select(n => (node: n.Value!.GetValue<string>(), key: n.Key)).ToDictionary(n => n.node, n => n.key) ?? [];
            if (ids.TryGetValue(uid, out var id)) Made[id] = now;
        }

        public System.Collections.Generic.Dictionary<ElementId, XYZ> Origins { get; } = new();

        private readonly Dictionary<string, ElementType> types;

        public readonly System.Collections.Generic.Dictionary<string, JsonObject> Laps = new();

        public readonly HashSet<ElementId> Stairs = [];

        public List<string> Own(string id)
        {
            // Gets or creates the list for id, so repeated calls for one id share the same list.
            return Pieces.TryGetValue(id, out List<string>? kept) ? kept : Pieces[id] = new List<string>();
        }

        public IEnumerable<XYZ> Joins()
        {
            // Yields one point for each run end that names a neighbour: path[0] when "from" is
            // present, the last path point when "to" is. For example, a run with both and a
            // three-point path gives path[0] and path[2]. z is the level's ProjectElevation plus
            // the end's third coordinate, converted from mm. Runs whose level is not a Level are
            // skipped. An end without a third coordinate makes .Value throw.
            return from o in Runs
                   let path = o["path"]!.AsArray()
                   let level = Get(o["level"]!.GetValue<string>()) as Level
                   from end in new JsonNode?[] { o["from"] != null ? path[0] : null,
                                                 o["to"] != null ? path[path.Count - 1] : null }
                   where end != null && level != null
                   select Xy(end, level.ProjectElevation + Ft(end[2])!.Value);
        }

        public bool Linked(Element e)
        {
            linked ??= known?.Select(n => n.Value!.GetValue<string>()).ToHashSet() ?? [];
            // True when known lists the element's UniqueId, or when it was made or relinked in
            // this run (matched by Id).
            return linked.Contains(e.UniqueId) || Made.Values.Any(m => m.Id == e.Id);
        }

        public List<(string uid, string name, IList<ElementId> members)> Alone { get; } = [];

        // Settings are booleans natively in JSON, so they read as booleans.
        public bool Flag(JsonObject o, string key)
        {
            // A missing settings object or key gives false. A value that is not a JSON boolean
            // throws from GetValue.
            return o["settings"]?[key]?.GetValue<bool>() == true;
        }

        public double? Ft(JsonNode? mm) => mm == null ? null : mm.GetValue<double>() / MmPerFt;

        public XYZ Xy(JsonNode p, double z)
        {
            // x and y are converted from mm, while z is taken as already in feet.
            return new XYZ(p[0]!.GetValue<double>() / MmPerFt, p[1]!.GetValue<double>() / MmPerFt, z);
        }

        /// <summary>A plan point given in mm, at z 0, in feet.</summary>
        public XYZ At(double[] mm) => new XYZ(mm[0] / MmPerFt, mm[1] / MmPerFt, 0);

        public Line LineOf(JsonObject o, double z)
        {
            return Line.CreateBound(Xy(o["line"]![0]!, z), Xy(o["line"]![1]!, z));
        }

        public Curve CurveOf(JsonObject o, double z)
        {
            // Takes only the first curve of an open chain.
            return Arcs.Chain(o["line"]!.AsArray(), z, false)[0];
        }

        public CurveLoop Loop(JsonNode outline, double z)
        {
            // Same chain, but closed into a loop.
            return CurveLoop.Create(Arcs.Chain(outline.AsArray(), z, true));
        }

        public CurveArray Curves(JsonNode outline, double z)
        {
            CurveArray curves = new CurveArray();
            // Copies the loop into a CurveArray for APIs that take that form.
            foreach (Autodesk.Revit.DB.Curve k in Loop(outline, z)) curves.Append(k);
            return curves;
        }

        /// <summary>
        /// Maps diagram id to the element's UniqueId string, and is null when the diagram knew no
        /// ids.
        /// </summary>
        private JsonObject? known;

        public string? Uid(string id) { return known?[id]?.GetValue<string>(); }

        /// <summary>
        /// Doc.GetElement returns null for a UniqueId not in the document, so Get gives null rather
        /// than throwing.
        /// </summary>
        public Element? Get(string id) { return Made.TryGetValue(id, out Element? made) ? made : (Uid(id) is string uid ? Doc.GetElement(uid) : null); }

        // For the ids a known reference is written with, which must be known already.
        public Element Find(string id) { return Get(id) ?? throw new KeyNotFoundException(id + " is not in the model yet"); }

        public Level LevelOf(JsonNode id) { return (Find(id.GetValue<string>()) as Level) ?? throw new KeyNotFoundException(id + " is not a level"); }

        public Element Host(JsonObject o) { return Find(o["host"]!.GetValue<string>()); }

        public ElementType Type(JsonObject o) { return Type(o["type"]!.GetValue<string>()); }

        public ElementType Type(string name) { return types.TryGetValue(name, out ElementType? t) ? t : throw new KeyNotFoundException("type " + name + " is not loaded in this model"); }

        public FamilySymbol Symbol(JsonObject o)
        {
            var symbol = (Type(o) as FamilySymbol) ?? throw new KeyNotFoundException(o["type"] + " is not a loadable family type");
            // Revit needs a FamilySymbol active before instances of it are placed.
            if (!symbol.IsActive) symbol.Activate();
            return symbol;
        }

        public T Named<T>(T e, JsonObject o) where T : Element
        {
            e.Name = o["name"]!.GetValue<string>();
            return e;
        }

        public void Load(JsonNode families, List<object> failed)
        {
            var listed = families?.AsObject() ?? new JsonObject();
            foreach (var kv in listed.Where(k => !types.ContainsKey(k.Key)))
            {
                // Takes the type name after ": ", so "Doors: 900 x 2100" gives "900 x 2100". A key
                // without ": " gives IndexOf −1, so name starts at the second character.
                var name = kv.Key[(kv.Key.IndexOf(": ") + 2)..];
                try
                {
                    var path = kv.Value as JsonObject is {} o ? Box(kv.Key, o) : kv.Value!.GetValue<string>();
                    // A false return is turned into an exception, so it is reported the same way
                    // as other load errors.
                    if (!Doc.LoadFamilySymbol(path, name, out FamilySymbol symbol)) throw new InvalidOperationException("Revit would not load type " + name + " from " + path);
                    // Adding to types lets later Type and Symbol calls find the loaded symbol.
                    // Exceptions that Refused rejects propagate and stop the loop.
                    types[kv.Key] = symbol;
                }
                catch (Exception ex) when (Refused(ex)) { failed.Add(("setup", kv.Key + " is not in this model: " + ex.Message)); }
            }
        }
    }
}
