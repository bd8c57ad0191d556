/*
 * Keeps, for each open Revit document, a JSON-lines file of element rows and a facts JSON file
 * beside one or more stem paths, and keeps them current as the model changes. Use registers a stem
 * and parameter names, then either builds everything or appends only a meta line. Changed rewrites
 * the rows of changed elements, of the rows that read them and of their connected neighbours, then
 * appends those rows and a meta line. The per-document Model holds the stems, a two-way read
 * index, the owner of each stairs or railing part, and the link state. Safely wraps each build or
 * update; if one throws, it deletes the rows files and forgets the Model, so the next Use rebuilds
 * from scratch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static partial class Answers
{
    /// <summary>
    /// One Model per document, keyed by Key(doc) without regard to case. An entry is dropped when
    /// its document closes or when a write fails inside Safely.
    /// </summary>
    static readonly Dictionary<string, Model> Models = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each pair is the output key and the field name passed to Query.Field. Row and Linked both
    /// start their dictionaries from this table, so a new pair adds a key to every host and linked
    /// row.
    /// </summary>
    static readonly (string Out, string From)[] Columns =
    [
        ("id", "id"), ("category", "category"), ("family", "family"), ("type", "type"),
        ("workset", "workset"), ("level", "level"), ("levelOffsetMm", "level offset"),
        ("host", "host id"), ("serves", "serves"), ("partOf", "part of"), ("joined", "joined"),
        ("system", "system"), ("connectedTo", "connected to"), ("openEnds", "open ends"),
        ("sizeMm", "size"), ("diameterMm", "outer diameter"), ("lengthMm", "length"),
        ("location", "location"), ("bbox", "bbox"),
    ];
    /// <summary>
    /// Suffix that turns a stem into the rows file's path. Facts goes to the stem plus
    /// ".facts.json" instead.
    /// </summary>
    const string Rows = ".elements.jsonl";

    /// <summary>
    /// Each Stamp and each first Meta for a document pre-increments this value. Every value issued
    /// in the process is therefore larger than any issued before it.
    /// </summary>
    static long stamp = DateTime.UtcNow.Ticks;

    /// One row per instance.
    static readonly ElementFilter Instances = new LogicalAndFilter(
        new ElementIsElementTypeFilter(true),
        new ElementCategoryFilter((BuiltInCategory)(-2001104), true));

    /// Building categories; the MEP ones are resolved by name so the set
    /// does not break with Revit releases that drop a builtin.
    static readonly HashSet<BuiltInCategory> Building = new[]
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StairsRailing, BuiltInCategory.OST_Ramps, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Casework, BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_GenericModel,
            (BuiltInCategory)(-2001392), (BuiltInCategory)(-2001390), (BuiltInCategory)(-2001391),
            (BuiltInCategory)(-2000181), (BuiltInCategory)(-2000182), (BuiltInCategory)(-2001079),
            (BuiltInCategory)(-2006131), (BuiltInCategory)(-2006130), (BuiltInCategory)(-2006138),
            (BuiltInCategory)(-2006271),
        }
        .Concat(new[]
        {
            "OST_MechanicalEquipment", "OST_PlumbingEquipment", "OST_ElectricalEquipment",
            "OST_PlumbingFixtures", "OST_PipeAccessory", "OST_DuctAccessory",
            "OST_DuctTerminal", "OST_Sprinklers", "OST_FireProtection",
            "OST_LightingFixtures", "OST_ElectricalFixtures", "OST_LightingDevices",
            "OST_FireAlarmDevices", "OST_DataDevices", "OST_CommunicationDevices",
            "OST_SecurityDevices", "OST_NurseCallDevices", "OST_TelephoneDevices",
            "OST_MechanicalControlDevices", "OST_MEPAncillaryFraming",
            "OST_PipeCurves", "OST_FlexPipeCurves", "OST_DuctCurves",
            "OST_FlexDuctCurves", "OST_CableTray", "OST_Conduit",
            "OST_DuctInsulations", "OST_PipeInsulations", "OST_DuctLinings",
        }.Select(n => Enum.TryParse(n, out BuiltInCategory b) ? b : (BuiltInCategory)(-1)))
        .ToHashSet();

    /// <summary>
    /// Uses the saved path, or the title while the document has no path. Every dictionary here is
    /// keyed by this value.
    /// </summary>
    public static string Key(Document doc) => doc.PathName != "" ? doc.PathName : doc.Title;

    /// <summary>
    /// Meta echoes this value in every meta line, so a reader can tell whether the model changed
    /// between two lines.
    /// </summary>
    static void Stamp(Document doc)
    {
        PluginRuntime.Changes[Key(doc)] = ++stamp;
    }

    /// <summary>
    /// On closing, both the counter and the Model are forgotten, so reopening the document makes
    /// the next Use start with a new Model and a full build.
    /// </summary>
    public static void Watch(Autodesk.Revit.ApplicationServices.ControlledApplication app)
    {
        app.DocumentClosing += (s, e) =>
        {
            PluginRuntime.Changes.TryRemove(Key(e.Document), out _);
            Models.Remove(Key(e.Document));
        };
        // Save-as drops only the counter. Meta's GetOrAdd then issues a fresh value under whatever
        // key the document has next.
        app.DocumentSavingAs += (s, e) => PluginRuntime.Changes.TryRemove(Key(e.Document), out _);
    }

    /// Maintains the JSONL file beside the given path. The first call with a
    /// stem builds the file; later calls append only what changed since.
    public static void Use(Document doc, string stem, IEnumerable<string> said)
    {
        Safely(doc, () =>
        {
            // The directory must exist before Build or Append writes any stem-prefixed file.
            Directory.CreateDirectory(Path.GetDirectoryName(stem)!);
            if (!Models.TryGetValue(Key(doc), out var m)) Models[Key(doc)] = m = new();
            // A parameter name not yet collected is missing from every row already written, so it
            // forces a full build.
            var extended = !m.Params.IsSupersetOf(said);
            m.Params.UnionWith(said);
            // The single | evaluates Stems.Add even when extended is already true, so the stem is
            // always registered. A new stem, new names or a missing file forces Build. A change in
            // which link instances are loaded also forces Build. Otherwise Append with an empty
            // list writes just one meta line.
            if (m.Stems.Add(stem) | extended || !File.Exists(stem + Rows)) Build(doc, m);
            else if (!m.Loaded.SetEquals(Of<RevitLinkInstance>(doc).Where(l => l.GetLinkDocument() != null).Select(l => Query.Id(l.Id))))
                Build(doc, m);
            else Append(doc, m, []);
        });
    }

    public static void Rebuild(Document doc)
    {
        // The counter advances even when the document has no Model yet.
        Stamp(doc);
        if (Models.TryGetValue(Key(doc), out var m)) Safely(doc, () => Build(doc, m));
    }

    public static void Changed(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
    {
        // Stamped before the Model check, so documents without a file still get a new change
        // value.
        Stamp(doc);
        if (!Models.TryGetValue(Key(doc), out var m)) return;
        Safely(doc, () =>
        {
            // Starts with every reported id. Duplicates are harmless, because Write skips ids
            // already in done.
            var ids = added.Concat(modified).Concat(deleted).Select(Query.Id).ToList();
            // Link rows are built from the whole linked model, so touching a known link instance
            // or adding a new one rebuilds everything.
            if (ids.Any(m.Links.Contains) || added.Any(i => doc.GetElement(i) is RevitLinkInstance)) { Build(doc, m); return; }
            // A stairs flight or a railing handrail is filed under its own
            // stairs or railing, but the add or delete event only names the part.
            Own(m, added.Concat(modified).Select(doc.GetElement).OfType<Element>());
            // Rows that recorded reading a modified or deleted id are queued too. For example,
            // editing a wall type modifies the type's id, and every wall whose Reads listed that
            // id is rewritten.
            ids.AddRange(modified.Concat(deleted).Select(Query.Id).SelectMany(id => m.ReadBy.TryGetValue(id, out var by) ? by : []));
            // lines gathers output, done keeps each id to one line, and gone tells Write which
            // missing elements were deleted.
            var lines = new List<string>();
            var done = new HashSet<long>();
            var gone = deleted.Select(Query.Id).ToHashSet();
            // Direct and reader rows are written first; the neighbour pass below only adds ids not
            // yet done.
            foreach (var id in ids) Write(doc, m, id, lines, done, gone);
            // A changed element's connected neighbours are rewritten too,
            // since Revit does not report them as changed.
            foreach (var id in added.Concat(modified).Select(Query.Id).ToList())
            {
                // Deleted elements and elements that are not rows have no neighbours to refresh.
                if (doc.GetElement(Query.ToId(id)) is not { } e || !IsRow(e)) continue;
                foreach (var p in Query.Field(e, "connected to", null) as List<long> ?? [])
                    Write(doc, m, p, lines, done, gone);
            }
            // Facts is rewritten after every change that has a Model.
            Append(doc, m, lines);
            Facts(doc, m);
        });
    }

    /// <summary>
    /// Turns one id into at most one line. A current row element gets a fresh row. A deleted id
    /// gets a tombstone only if Unindex had recorded it. An existing element that no longer
    /// qualifies as a row gets no line.
    /// </summary>
    static void Write(Document doc, Model m, long id, List<string> lines, HashSet<long> done, HashSet<long> gone)
    {
        if (!done.Add(id)) return;
        var e = doc.GetElement(Query.ToId(id));
        if (e is not null && IsRow(e)) lines.Add(Row(m, e));
        // A row that never made it into the file needs no line.
        else if (gone.Contains(id) && Unindex(m, id))
            lines.Add($"{{\"id\":{id},\"deleted\":true}}");
    }

    /// <summary>
    /// The same test Build applies, so incremental updates cover the same set of elements as a full
    /// build.
    /// </summary>
    static bool IsRow(Element e) => e.Category != null && Instances.PassesFilter(e);

    static void Build(Document doc, Model m)
    {
        // Row refills these for every element it writes, so stale entries from removed elements do
        // not survive.
        m.Reads.Clear();
        m.ReadBy.Clear();
        m.Listed.Clear();
        m.Owned.Clear();
        // Ownership must be known before any row is made, because Row reads m.Owned to set partOf.
        Own(m, Of<Stairs>(doc).Concat<Element>(Of<Railing>(doc)));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var lines = new List<string>(new FilteredElementCollector(doc)
            .WherePasses(Instances)
            .Where(e => e.Category != null)
            .Select(e => Row(m, e)));
        // ToList runs the Linked iterator, which also refills Links and Loaded, before the count
        // is stored for Meta.
        var tail = Linked(doc, m).ToList();
        m.Linked = tail.Count;
        lines.AddRange(tail);
        // Each stem gets identical content, with a meta line marked full at the top.
        foreach (var stem in m.Stems)
            File.WriteAllLines(stem + Rows, lines.Prepend(Meta(doc, m, true)));
        Facts(doc, m);
        PluginLog.Info($"answers file: {lines.Count} rows in {sw.ElapsedMilliseconds} ms");
    }

    /// Appends raw lines, followed by a fresh meta line.
    static void Append(Document doc, Model m, List<string> lines)
    {
        // Each stem gets the lines followed by a meta line with full set to false. The file
        // therefore always ends in a meta line.
        foreach (var stem in m.Stems)
            File.AppendAllLines(stem + Rows, lines.Append(Meta(doc, m, false)));
    }

    /// Rows of the loaded links' instances, in host coordinates: id -(link instance id * 10^9 + element id),
    /// uniqueId "link:" and that id. Notes which link instances there are and which are loaded.
    static IEnumerable<string> Linked(Document doc, Model m)
    {
        // Links keeps every link instance id, and Changed uses it. Loaded keeps only those whose
        // link document is open, and Use compares it.
        m.Links.Clear();
        m.Loaded.Clear();
        foreach (var l in Of<RevitLinkInstance>(doc))
        {
            m.Links.Add(Query.Id(l.Id));
            if (l.GetLinkDocument() is not { } linked) continue;
            m.Loaded.Add(Query.Id(l.Id));
            // Maps the linked model's coordinates into the host's frame.
            var t = l.GetTotalTransform();
            foreach (var e in new FilteredElementCollector(linked).WherePasses(Instances).Where(e => e.Category != null))
            {
                // For link instance 12 and element 345 this gives -12000000345. Ids stay distinct
                // across links while linked element ids stay below 10^9.
                var id = -(Query.Id(l.Id) * 1_000_000_000 + Query.Id(e.Id));
                // Every column is first read in the link's own frame. Location and bbox are
                // replaced below.
                var value = Columns.ToDictionary(c => c.Out, c => Query.Field(e, c.From, null));
                value["id"] = id;
                // Where it is, moved into the host's frame.
                value["location"] = e.Location switch
                {
                    LocationPoint p => Query.Point(t.OfPoint(p.Point)),
                    LocationCurve { Curve.IsBound: true } c => Arcs.Points([c.Curve.CreateTransformed(t)], false),
                    _ => null,
                };
                // The box is recomputed from the element's box and from the link transform
                // composed with the box's own transform.
                value["bbox"] = e.get_BoundingBox(null) is { } b && ModelCheck.Box(b, t.Multiply(b.Transform)) is var o
                    ? new[] { Query.Point(o.MinimumPoint), Query.Point(o.MaximumPoint) } : null;
                // Linked rows get no params and no reads index. Write looks ids up in the host
                // document only, so these rows change only on a full build.
                value["uniqueId"] = "link:" + id;
                value["bic"] = e.Category.BuiltInCategory.ToString();
                value["link"] = l.Name;
                yield return JsonSerializer.Serialize(value);
            }
        }
    }

    /// <summary>
    /// rows counts recorded host rows plus linked rows from the last build. GetOrAdd issues a new
    /// counter value when none is stored for the key, for example after a save-as.
    /// </summary>
    static string Meta(Document doc, Model m, bool full) =>
        JsonSerializer.Serialize(new { meta = new { document = Key(doc), version = doc.Application.VersionNumber,
            generated = DateTime.UtcNow.ToString("O"), rows = m.Reads.Count + m.Linked, full,
            change = PluginRuntime.Changes.GetOrAdd(Key(doc), _ => ++stamp) } });

    /// <summary>
    /// Builds one host element's JSON row. As a side effect it replaces that element's entries in
    /// the read index.
    /// </summary>
    static string Row(Model m, Element e)
    {
        var value = Columns.ToDictionary(c => c.Out, c => Query.Field(e, c.From, null));
        var type = Query.Type(e);
        // Instance parameters come before type parameters.
        var parameters = e.Parameters.Cast<Parameter>().Concat(type?.Parameters.Cast<Parameter>() ?? []).ToList();
        // Only names in m.Params are exported. When a name matches more than once, on the instance
        // and its type or twice on one element, Query.Param(e, name) supplies the value instead of
        // either match.
        value["params"] = parameters.Where(p => m.Params.Contains(p.Definition.Name))
            .GroupBy(p => p.Definition.Name)
            .ToDictionary(g => g.Key, g => Query.Value(g.Skip(1).Any() ? Query.Param(e, g.Key) : g.First()));
        value["uniqueId"] = e.UniqueId;
        value["bic"] = e.Category.BuiltInCategory.ToString();

        // loadable marks model-category family instances that are neither in-place nor
        // view-specific, which is the reverse of the family-instance test in Flags. The angle is
        // normalised into 0 to 360: -90 becomes (-90 + 360) % 360 = 270, and 45 becomes 405 % 360
        // = 45.
        if (e is FamilyInstance { Symbol.Family.IsInPlace: false } f && !e.ViewSpecific && e.Category is { } cat && cat.CategoryType == CategoryType.Model)
        {
            value["loadable"] = true;
            // A face-hosted instance takes its angle from the transform
            // basis; any other one from its location point's rotation.
            if (f.Location is LocationPoint at
                && (f.HostFace != null ? Math.Atan2(f.GetTransform().BasisX.Y, f.GetTransform().BasisX.X) : Rotation(at)) is double angle)
                value["rotationDeg"] = (Math.Round(angle * 180 / Math.PI, 6) + 360) % 360;
        }

        // Either value may be absent; holes is kept only when at least one inner loop exists.
        if (Outline(e) is { } o) value["outline"] = o;
        if (Holes(e) is { Length: > 0 } h) value["holes"] = h;

        // A wall names its inserts and every void instance cut into it.
        if (e is Wall w && w.FindInserts(true, true, true, true).Concat(InstanceVoidCutUtils.GetCuttingVoidInstances(w))
            .Select(Query.Id).ToList() is { Count: > 0 } cuts)
            value["cutBy"] = cuts;

        // A host entry inside Print.Said's answer is moved out and overwrites the host column
        // taken from Columns.
        if (Print.Said(e) is { } said)
        {
            value["entry"] = said;
            if (said.TryGetValue("host", out var host) && said.Remove("host")) value["host"] = host;
        }

        var cid = Query.Id(e.Category.Id);
        // Name resolution is nearly the file's longest single cost, and a
        // category has one answer for every element it holds.
        if (!m.Listed.TryGetValue(cid, out var listed))
            m.Listed[cid] = listed = Query.Named(e.Document.Settings.Categories.Cast<Autodesk.Revit.DB.Category>().ToList(), e.Category.Name) is { } resolved
                && resolved.Id.Equals(e.Category.Id);
        // Set when looking up the category's name among the document's categories finds nothing,
        // or finds a different category.
        if (!listed) value["unlisted"] = true;
        Flags(e, value);
        // Ownership overrides the partOf column. Elements already marked other are never tested as
        // internal.
        if (m.Owned.TryGetValue(Query.Id(e.Id), out var under)) value["partOf"] = under;
        else if (!value.ContainsKey("other") && Internal(e)) value["internal"] = true;

        // A changed row's old reads are what makes the next pass find its
        // readers, so the two are stored together and overwritten together.
        var id = Query.Id(e.Id);
        // Old reads are removed from ReadBy before the new ones are recorded. A reference dropped
        // by this edit then stops triggering rewrites.
        Unindex(m, id);
        // Collects the ids this row depends on. These are ElementId parameters of the instance and
        // its type, the type, the level and the family, each system and its type, and connected
        // and joined ids. Only positive ids other than the element's own survive, once each; an
        // invalid id such as -1 drops out.
        var reads = (parameters.Where(p => p.StorageType == StorageType.ElementId).Select(p => p.AsElementId())
            .Concat(new[] { e.GetTypeId(), Query.LevelOf(e), (type as FamilySymbol)?.Family.Id ?? ElementId.InvalidElementId })
            .Concat(Query.Systems(e).SelectMany(s => new[] { s.Id, s.GetTypeId() })))
            .Select(Query.Id).Concat(value["connectedTo"] as List<long> ?? []).Concat(value["joined"] as List<long> ?? [])
            .Where(r => r > 0 && r != id).Distinct().ToArray();
        m.Reads[id] = reads;
        // Builds the inverse index that Changed uses to find the readers of a changed id.
        foreach (var c in reads)
        {
            if (!m.ReadBy.TryGetValue(c, out var readers)) m.ReadBy[c] = readers = [];
            readers.Add(id);
        }

        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// Adds optional keys to a row: the other marker, group, members, pinned, owner, phase and
    /// design option.
    /// </summary>
    static void Flags(Element e, Dictionary<string, object?> row)
    {
        var d = e.Document;
        // Links, imports, reference planes and in-place, view-specific or
        // non-model family instances are listed apart from the building.
        if (e is RevitLinkInstance or ImportInstance or ReferencePlane
            || e is FamilyInstance fi && (fi is { Symbol.Family.IsInPlace: true } || e.ViewSpecific || e.Category is { CategoryType: not CategoryType.Model })
            || (long)e.Category.BuiltInCategory == -2006000)
        {
            row["other"] = true;
            row["name"] = e.Name;
            // A reference plane has no box to speak of and a small one at
            // that, but the line between its ends is the whole element.
            row["box"] = e is ReferencePlane rp ? new[] { Query.Point(rp.BubbleEnd), Query.Point(rp.FreeEnd) } : row["bbox"];
        }
        // Stores the group's UniqueId, or null if the group element cannot be found.
        if (e.GroupId != ElementId.InvalidElementId)
            row["group"] = d.GetElement(e.GroupId)?.UniqueId;
        if (e is Group g) row["members"] = g.GetMemberIds().Select(Query.Id).ToList();
        if (e.Pinned) row["pinned"] = true;
        // owner is written only when another user holds the element.
        if (d.IsWorkshared && WorksharingUtils.GetCheckoutStatus(d, e.Id, out var owner) == CheckoutStatus.OwnedByOtherUser)
            row["owner"] = owner;
        // The last phase in the document's list counts as the current one. With phases Existing
        // and New, an element created in New and never demolished gets no phase key. One created
        // in Existing gets from Existing and to null.
        var lastPhase = d.Phases.Size > 0 ? d.Phases[d.Phases.Size - 1].Id : ElementId.InvalidElementId;
        var born = e.CreatedPhaseId;
        var died = e.DemolishedPhaseId;
        if (born != ElementId.InvalidElementId && born != lastPhase || died != ElementId.InvalidElementId)
            row["phase"] = new { from = d.GetElement(born)?.Name, to = d.GetElement(died)?.Name };
        if (Print.Option(e.DesignOption) is { } option) row["designOption"] = option;
    }

    /// Sketches, styles, materials, sun settings and browser views exist in
    /// every project and never in a building.
    static bool Internal(Element e)
    {
        // Returns true for elements of these classes, for browser, internal or undefined views,
        // for view-specific elements of the plain Element class, and for categories that are
        // neither model nor annotation, except one builtin category.
        if (e is Sketch or SketchPlane or GraphicsStyle or Material or SunAndShadowSettings
            || (e is View view && view.ViewType is ViewType.Undefined or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal)
            || (e.ViewSpecific && e.GetType() == typeof(Element))
            || e.Category.CategoryType is not (CategoryType.Model or CategoryType.Annotation) && (long)e.Category.BuiltInCategory != -2000095)
            return true;
        // Also counts centre-line categories and a fixed list of sketch, constraint, viewer and
        // preview categories as internal.
        var name = e.Category.BuiltInCategory.ToString();
        return name.EndsWith("CenterLine") || name is "OST_SketchLines" or "OST_Constraints" or "OST_WeakDims" or "OST_CropBoundary"
            or "OST_Viewers" or "OST_Cameras" or "OST_SectionBox" or "OST_PreviewLegendComponents";
    }

    /// A landing, a railing baluster, a stairs support and the handrail
    /// are placed as children of their stairs or railing; one model
    /// element, only the wrapper is drawn in the view or counted on a sheet.
    static void Own(Model m, IEnumerable<Element> wholes)
    {
        // Only stairs and railings are walked. Their dependent elements, excluding reference
        // planes and the whole itself, are filed under them.
        foreach (var w in wholes.Where(w => w is Stairs or Railing))
            foreach (var part in w.GetDependentElements(new ElementClassFilter(typeof(ReferencePlane), true)).Where(part => part != w.Id))
                m.Owned[Query.Id(part)] = Query.Id(w.Id);
    }

    /// The area of a loop's bounding rectangle in plan.
    internal static double BoxArea(IEnumerable<Curve> loop)
    {
        // Loops uses this to sort loops, largest first. A 4 by 3 rectangle gives 12, in the
        // model's squared length units.
        var pts = loop.SelectMany(c => c.Tessellate()).ToList();
        return (pts.Max(p => p.X) - pts.Min(p => p.X)) * (pts.Max(p => p.Y) - pts.Min(p => p.Y));
    }

    /// Lines and arcs pass as they are; any other curve is replaced by the
    /// chords between its tessellation points.
    internal static IEnumerable<Curve> Traced(Curve c)
    {
        if (c is Line or Arc) return [c];
        var p = c.Tessellate();
        // Pairs each tessellation point with the next, so n points become n - 1 line segments.
        return p.Zip(p.Skip(1), Line.CreateBound);
    }

    /// <summary>
    /// Returns whether the id had recorded reads, meaning a row for it was written. Write relies on
    /// this to decide whether to emit a tombstone.
    /// </summary>
    static bool Unindex(Model m, long id)
    {
        if (!m.Reads.TryGetValue(id, out var reads)) return false;
        foreach (var r in reads) m.ReadBy[r].Remove(id);
        m.Reads.Remove(id);
        return true;
    }

    /// The angle a point's rotation answers, or null where Revit raises
    /// instead of answering.
    static double? Rotation(LocationPoint at)
    {
        // The two caught exception types become null; any other exception still propagates.
        try { return at.Rotation; }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InternalException or Autodesk.Revit.Exceptions.InvalidOperationException) { return null; }
    }

    static Transform? Turned(Element x)
    {
        // The angle comes from the direction of a bound location curve, or from a location point's
        // rotation.
        var angle = x.Location is LocationCurve { Curve: { IsBound: true } c }
            ? Math.Atan2((c.GetEndPoint(1) - c.GetEndPoint(0)).Y, (c.GetEndPoint(1) - c.GetEndPoint(0)).X)
            : x.Location is LocationPoint lp ? Rotation(lp) : null;
        // Returns a rotation only when the angle is not a multiple of 90 degrees. At 45 degrees
        // sin(90 degrees) is 1, so a rotation is returned. At 90 degrees sin(180 degrees) is about
        // 1.2e-16, below 1e-9, so null is returned.
        return angle is double a && Math.Abs(Math.Sin(2 * a)) > 1e-9
            ? Transform.CreateRotation(XYZ.BasisZ, a) : null;
    }

    /// An opening's boundary, an area's first boundary loop, a ramp's
    /// outline, or the outer sketch loop of a floor, ceiling, toposolid or roof.
    static object? Outline(Element e)
    {
        // A rectangular opening gives its boundary rectangle's points. A wall-hosted opening gives
        // the start point of each boundary curve. Any other opening gives a closed point list from
        // its curves, with non-line, non-arc curves traced into chords.
        if (e is Opening o)
            return o.IsRectBoundary
                ? o.BoundaryRect.Select(Query.Point).ToArray()
                : o.Host is Wall ? o.BoundaryCurves.Cast<Curve>().Select(c => Query.Point(c.GetEndPoint(0))).ToArray()
                : Arcs.Points(o.BoundaryCurves.Cast<Curve>().SelectMany(Traced), true);
        if (e is Area a)
            return a.GetBoundarySegments(new()).FirstOrDefault() is { } loop
                ? Arcs.Points(loop.Select(s => s.GetCurve()).SelectMany(Traced), true) : null;
        // Elements of this one builtin category take their outline from Print.RampOutline.
        if (e.Category is { } cat && (long)cat.BuiltInCategory == -2000180)
            return Print.RampOutline(e);
        // Falls back to the largest sketch loop, or null when the element has no sketch.
        return Loops(e)?.First();
    }

    /// A floor or ceiling's inner sketch loops, after its outer one.
    static JsonArray[]? Holes(Element e) => e is Floor or Ceiling ? Loops(e)?.Skip(1).ToArray() : null;

    /// The sketch loops of a floor, ceiling, toposolid or footprint roof,
    /// largest first.
    static JsonArray[]? Loops(Element e)
    {
        // A footprint roof has no SketchId here, so its first dependent Sketch is used. The ??
        // covers FirstOrDefault finding none.
        var sketch = (e switch { Floor f => f.SketchId, Ceiling c => c.SketchId, Toposolid t => t.SketchId,
            FootPrintRoof f => e.GetDependentElements(new ElementClassFilter(typeof(Sketch))).FirstOrDefault(),
            _ => ElementId.InvalidElementId }) ?? ElementId.InvalidElementId;
        // Loops are sorted by the area of their bounding rectangle, so the loop with the largest
        // box counts as the outer one and Holes skips it.
        return e.Document.GetElement(sketch) is not Sketch s ? null
            : s.Profile.Cast<CurveArray>().Select(l => l.Cast<Curve>().ToList()).OrderByDescending(BoxArea)
                .Select(l => Arcs.Points(l.SelectMany(Traced), true)).ToArray();
    }

    static void Facts(Document doc, Model m)
    {
        // Inverting the active project location's transform gives the origin point and angle
        // written at the end of the facts.
        var inverse = doc.ActiveProjectLocation.GetTotalTransform().Inverse;
        var file = JsonSerializer.Serialize(new
        {
            levels = Of<Level>(doc).Select(l => new { name = l.Name, elevation = Query.Mm(l.Elevation), uid = l.UniqueId, project = Query.Mm(l.ProjectElevation) }),
            grids = Of<Grid>(doc).Where(g => MultiSegmentGrid.GetMultiSegementGridId(g) == ElementId.InvalidElementId)
                .Select(g => new { name = g.Name, uid = g.UniqueId, line = Arcs.Points(new[] { g.Curve }, false) })
                .Concat(Of<MultiSegmentGrid>(doc).Select(a => new { name = a.Text, uid = a.UniqueId, line = Arcs.Points(Chained(a), false) })),
            families = Of<FamilySymbol>(doc).GroupBy(s => s.FamilyName).ToDictionary(g => g.Key, g => g.Select(s => s.Name)),
            types = Types(doc),
            options = Of<DesignOption>(doc).Select(o => new { name = Print.Option(o), primary = o.IsPrimary }),
            links = Of<RevitLinkType>(doc).Select(t => new { name = t.Name, path = ModelPathUtils.ConvertModelPathToUserVisiblePath(t.GetExternalFileReference().GetAbsolutePath()), loaded = RevitLinkType.IsLoaded(doc, t.Id) }),
            worksets = doc.IsWorkshared ? new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).Select(w => w.Name).ToList() : new List<string>(),
            warnings = doc.GetWarnings().Select(w => new { title = w.GetDescriptionText(), ids = w.GetFailingElements().Select(Query.Id) }),
            views = Of<View>(doc).Where(v => !v.IsTemplate)
                .Select(v => new { id = Query.Id(v.Id), name = v.Name, type = v.ViewType.ToString(),
                    crop = v.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION)?.AsString() }),
            sheets = Of<ViewSheet>(doc).Select(s => new { number = s.SheetNumber, name = s.Name }),
            origin = new { point = Query.Point(inverse.Origin), angleDeg = Math.Round(Math.Atan2(inverse.BasisX.Y, inverse.BasisX.X) * 180 / Math.PI, 6), elevation = Query.Mm(inverse.Origin.Z) },
        });
        // Facts is always rewritten in full, never appended.
        foreach (var stem in m.Stems) File.WriteAllText(stem + ".facts.json", file);
    }

    /// A chain's curves in order, each starting where the last one ended.
    static IEnumerable<Curve> Chained(MultiSegmentGrid m)
    {
        // Takes each segment grid's curve from the chain, in the order GetGridIds returns them.
        var left = m.GetGridIds().Select(i => ((Grid)m.Document.GetElement(i)).Curve).ToList();
        // The chain starts at the curve whose start point is not the end point of any other curve.
        var c = left.First(a => !left.Any(b => b.GetEndPoint(1).IsAlmostEqualTo(a.GetEndPoint(0))));
        while (c is not null)
        {
            left.Remove(c);
            yield return c;
            // The next curve is one whose start meets the current curve's end. The walk stops when
            // no remaining curve matches.
            c = left.FirstOrDefault(b => b.GetEndPoint(0).IsAlmostEqualTo(c.GetEndPoint(1)));
        }
    }

    /// <summary>
    /// Includes rebar and fabric sheet types, types in Building categories, and model-category
    /// family symbols. Model text types are excluded, as are types in one builtin category unless
    /// they are stairs types.
    /// </summary>
    static IEnumerable<object> Types(Document doc) =>
        from t in new FilteredElementCollector(doc).WhereElementIsElementType().Cast<ElementType>()
        where t.Category != null
            && (t is RebarBarType or FabricSheetType || Building.Contains(t.Category.BuiltInCategory) || t is FamilySymbol { Category.CategoryType: CategoryType.Model })
            && t is not ModelTextType && !((long)t.Category.BuiltInCategory == -2000120 && t is not StairsType)
        select new
        {
            // Each dimension takes the first listed parameter that holds a double value, converted
            // by Query.Mm. The pipe outer diameter is used when no diameter name matches.
            name = t.Name,
            family = t.FamilyName,
            category = t.Category.Name,
            width = Length(t, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, BuiltInParameter.CASING_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.EQUIPMENT_MODEL_WIDTH_PARAM),
            depth = Length(t, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT),
            height = Named(t, "Height", "h", "High", "Half Depth", "d"),
            diameter = Named(t, "Diameter", "d") ?? (t is PipeType pt && pt.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) is { } d ? Query.Mm(d.AsDouble()) : (double?)null),
            size = Size(t),
            sizes = t.LookupParameter("Lookup Table Name")?.AsString(),
            routing = t is MEPCurveType { RoutingPreferenceManager: { } r } ? Routing(r) : null,
        };

    /// The preferred junction type, then each rule of every routing group
    /// with the part it places and its primary size ranges.
    static string Routing(RoutingPreferenceManager r)
    {
        // The output is the preferred junction type, then one token per rule, such as
        // "Elbows:4567:0.0833-0.5". Size ranges are raw values printed with up to four decimals.
        return string.Join(" ", Enum.GetValues(typeof(RoutingPreferenceRuleGroupType)).Cast<RoutingPreferenceRuleGroupType>()
            .Where(g => g is not RoutingPreferenceRuleGroupType.Undefined)
            .SelectMany(g => Enumerable.Range(0, r.GetNumberOfRules(g)).Select(i => r.GetRule(g, i))
                .Select(rule => $"{g}:{rule.MEPPartId}:" + string.Join(",",
                    Enumerable.Range(0, rule.NumberOfCriteria).Select(rule.GetCriterion).OfType<PrimarySizeCriterion>()
                        .Select(c => $"{c.MinimumSize:0.####}-{c.MaximumSize:0.####}"))))
            .Prepend(r.PreferredJunctionType.ToString()));
    }

    /// <summary>
    /// Takes the first builtin parameter that exists, has a value and stores a double.
    /// </summary>
    static double? Length(Element t, params BuiltInParameter[] ps) =>
        ps.Select(t.get_Parameter).FirstOrDefault(p => p?.HasValue == true && p.StorageType == StorageType.Double) is { } p ? Query.Mm(p.AsDouble()) : null;

    /// <summary>
    /// Does the same lookup as Length, but by parameter name.
    /// </summary>
    static double? Named(Element t, params string[] names) =>
        names.Select(t.LookupParameter).FirstOrDefault(p => p?.HasValue == true && p.StorageType == StorageType.Double) is { } p ? Query.Mm(p.AsDouble()) : null;

    /// Width, depth and height of the type's geometry box.
    static double[]? Size(ElementType t)
    {
        // Non-family types get no size. Revit API exceptions while reading geometry also give
        // null.
        if (t is not FamilySymbol s) return null;
        try
        {
            if (s.get_Geometry(new())?.GetBoundingBox() is not { } b) return null;
            return [Query.Mm(b.Max.X - b.Min.X), Query.Mm(b.Max.Y - b.Min.Y), Query.Mm(b.Max.Z - b.Min.Z)];
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
    }

    /// <summary>
    /// Shared collector helper that returns every element of exactly class T.
    /// </summary>
    internal static IEnumerable<T> Of<T>(Document doc) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>();

    /// <summary>
    /// Any exception is logged, then every stem's rows file is deleted, with IO errors ignored, and
    /// the Model is forgotten. The next Use then starts from scratch; the facts files are left in
    /// place.
    /// </summary>
    static void Safely(Document doc, Action write)
    {
        try { write(); }
        catch (Exception ex)
        {
            PluginLog.Error("answers file", ex);
            if (Models.TryGetValue(Key(doc), out var m)) foreach (var stem in m.Stems)
                try { File.Delete(stem + Rows); } catch (IOException) { }
            Models.Remove(Key(doc));
        }
    }

    /// <summary>
    /// Per-document state shared by Build, Append, Row and Changed.
    /// </summary>
    sealed class Model
    {
        public readonly HashSet<string> Stems = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a row's id to the ids it read. An entry exists exactly when that row has been
        /// written, and Meta counts these entries.
        /// </summary>
        public readonly Dictionary<long, long[]> Reads = new();
        /// <summary>
        /// Inverse of Reads: maps a read id to the rows that read it.
        /// </summary>
        public readonly Dictionary<long, HashSet<long>> ReadBy = new();
        /// name resolution per category, reset by a full build like the rest.
        public readonly Dictionary<long, bool> Listed = new();
        public readonly HashSet<long> Links = new();
        public readonly HashSet<long> Loaded = new();
        /// <summary>
        /// Maps a stairs or railing part's id to the id of its whole.
        /// </summary>
        public readonly Dictionary<long, long> Owned = new();
        /// <summary>
        /// Number of linked rows written by the last full build.
        /// </summary>
        public int Linked;
        /// <summary>
        /// These names are always exported. Use only ever adds more.
        /// </summary>
        public readonly HashSet<string> Params = ["Name", "Number", "Phase Created", "Number of Poles", "Max #1 Pole Breakers", "Apparent Current", "Rating"];
    }
}
