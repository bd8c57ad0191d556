// Stand-in for the Revit API (Autodesk.Revit.DB.Document: the model, its files, worksets, links and project parameters): plain behaviour so the add-in's code runs here.
// A document holds its elements in memory by id. Saving writes a small file and keeps a copy of the content in this
// process, so opening that file again gives the content back; a file saved elsewhere opens as a new project titled after it.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB;

public class Document
{
    internal readonly Dictionary<long, Element> Elements = new();
    long next = 316000;
    internal readonly Application App;
    /// True while the stand-in itself builds content: no transaction is needed then.
    internal bool Loading;
    internal readonly List<Scope> Scopes = new();
    internal readonly List<FailureMessage> Warnings = new();
    internal readonly List<Workset> Worksets = new();
    internal readonly Dictionary<ElementTypeGroup, ElementId> Defaults = new();
    /// Joined pairs (lower id first), and whether the lower one cuts.
    internal readonly Dictionary<(long, long), bool> Joins = new();
    internal WorksetId ActiveWorkset = WorksetId.InvalidWorksetId;
    internal string CentralPath;
    internal View AskedView;
    static int untitled;

    internal Document(Application app, string title) { App = app; Title = title; Create = new(this); ParameterBindings = new() { Doc = this }; }
    internal static string NextTitle() => "Project" + Interlocked.Increment(ref untitled);

    public Application Application => App;
    public string Title { get; internal set; }
    public string PathName { get; internal set; } = "";
    public bool IsModified { get; internal set; }
    public bool IsWorkshared => CentralPath is not null;
    public bool IsDetached { get; internal set; }
    public bool IsLinked { get; internal set; }
    internal bool IsFamilyDocument => OwnerFamily is not null;
    internal bool IsModifiable => Scopes.Any(s => s.Owner is Transaction);
    public Family OwnerFamily { get; internal set; }
    public FamilyManager FamilyManager { get; internal set; }
    public Creation.Document Create { get; }
    public Creation.FamilyItemFactory FamilyCreate => IsFamilyDocument ? new(this) : null;
    public Settings Settings { get; } = new();
    public PhaseArray Phases { get; } = new();
    public View ActiveView { get; internal set; }
    public ProjectInfo ProjectInformation => Elements.Values.OfType<ProjectInfo>().FirstOrDefault();
    public ProjectLocation ActiveProjectLocation => Elements.Values.OfType<ProjectLocation>().FirstOrDefault();
    public BindingMap ParameterBindings { get; }

    internal void Writable() { if (!Loading && !IsModifiable) throw Err.Op("Modifying the document is forbidden outside a transaction."); }

    /// Registers a new element: gives it an id, a unique id, its category and its built-in parameters.
    internal T Add<T>(T e, BuiltInCategory bic = BuiltInCategory.INVALID, long id = 0, string uid = null) where T : Element
    {
        Writable();
        e.Document = this;
        e.Id = new ElementId(id != 0 ? id : next++);
        if (id >= next) next = id + 1;
        e.UniqueId = uid ?? Guid.NewGuid() + "-" + e.Id.Value.ToString("x8");
        if (bic != BuiltInCategory.INVALID && e is Family f) f.Kind = Settings.Categories.Of(bic);
        else if (bic != BuiltInCategory.INVALID) e.Category = Settings.Categories.Of(bic);
        if (e.Location is { } l) l.Owner = e;
        if (IsWorkshared && e.WorksetId == WorksetId.InvalidWorksetId) e.WorksetId = ActiveWorkset;
        Elements[e.Id.Value] = e;
        e.Wire();
        return e;
    }
    /// Adds e as the stand-in's own doing, inside a transaction or not.
    internal T Own<T>(T e, BuiltInCategory bic = BuiltInCategory.INVALID) where T : Element { bool l = Loading; Loading = true; try { return Add(e, bic); } finally { Loading = l; } }

    internal void Touched(Element e) { if (Scopes.LastOrDefault(s => s.Owner is Transaction) is { } t) t.Touched.Add(e.Id); }

    public Element GetElement(ElementId id) => id is not null && Elements.TryGetValue(id.Value, out var e) ? e : null;
    public Element GetElement(string uniqueId) => uniqueId is null ? null : Elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
    public Element GetElement(Reference r) => r is null ? null : GetElement(r.ElementId);

    /// What hangs on id, and what hangs on that.
    internal List<ElementId> Hanging(ElementId id)
    {
        var found = new List<ElementId>(); var todo = new Queue<ElementId>(new[] { id });
        while (todo.TryDequeue(out var at))
            foreach (var e in Elements.Values.Where(e => e.HangsOn().Contains(at)).ToList())
                if (e.Id != id && !found.Contains(e.Id)) { found.Add(e.Id); todo.Enqueue(e.Id); }
        return found;
    }

    public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });
    /// Deletes the elements and what hangs on them.
    public ICollection<ElementId> Delete(ICollection<ElementId> ids)
    {
        Writable();
        var gone = new List<ElementId>();
        foreach (var id in ids)
        {
            if (!Elements.ContainsKey(id.Value)) { if (gone.Contains(id)) continue; throw Err.Arg($"The element {id} is not in this document."); }
            foreach (var d in Hanging(id).Prepend(id)) if (Elements.Remove(d.Value)) gone.Add(d);
        }
        return gone;
    }

    public void Regenerate() { foreach (var e in Elements.Values.ToList()) e.Regenerated(); }
    public ElementId GetDefaultElementTypeId(ElementTypeGroup group) => Defaults.GetValueOrDefault(group) ?? ElementId.InvalidElementId;
    public IList<FailureMessage> GetWarnings() => Warnings.ToList();

    /// Posts a failure to the open transaction: it is settled when that transaction commits.
    public FailureMessageKey PostFailure(FailureMessage message)
    {
        if (Scopes.LastOrDefault(s => s.Owner is Transaction)?.Owner is not Transaction t) throw Err.Op("No transaction is open to post a failure in.");
        t.Posted.Add(message);
        return new FailureMessageKey();
    }

    // ---- files -------------------------------------------------------------------------

    public void Save()
    {
        if (PathName == "") throw Err.Op("The document has never been saved: use SaveAs.");
        if (App.Raise(nameof(App.DocumentSaving), new DocumentSavingEventArgs(this))) throw Err.Op("The save was cancelled.");
        Write(PathName);
    }
    public void SaveAs(string path) => SaveAs(path, new SaveAsOptions());
    public void SaveAs(string path, SaveAsOptions options)
    {
        path = Path.GetFullPath(path);
        if (File.Exists(path) && !options.OverwriteExistingFile && !Application.Same(path, PathName)) throw Err.Arg($"The file {path} already exists.");
        if (App.Raise(nameof(App.DocumentSavingAs), new DocumentSavingAsEventArgs(this))) throw Err.Op("The save was cancelled.");
        PathName = path; Title = Path.GetFileNameWithoutExtension(path);
        if (options.Worksharing is { SaveAsCentral: true }) { if (!IsWorkshared) throw Err.Op("The document is not workshared."); CentralPath = path; IsDetached = false; }
        Write(path);
        App.Raise(nameof(App.DocumentSavedAs), new DocumentSavedAsEventArgs(this));
    }
    /// Writes a small file naming the model, and keeps a copy of the content for a later open in this process.
    void Write(string path, string how = "saved")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"Revit stand-in model\n{Title}\n{Elements.Count} elements\n{how} {DateTime.UtcNow:O}\n");
        var copy = Copy(App); copy.PathName = path; copy.Title = Path.GetFileNameWithoutExtension(path);
        Saved[path] = copy;
        if (path == PathName) IsModified = false;
    }
    /// Content saved in this process, by full path.
    internal static readonly Dictionary<string, Document> Saved = new(StringComparer.OrdinalIgnoreCase);
    /// A copy of this document: the same ids and unique ids, its own element objects.
    internal Document Copy(Application app)
    {
        var d = new Document(app, Title) { PathName = PathName, CentralPath = CentralPath, IsDetached = IsDetached, FamilyManager = FamilyManager, Loading = true, ActiveWorkset = ActiveWorkset };
        d.Worksets.AddRange(Worksets.Select(w => new Workset(w.Id, w.Name)));
        foreach (var e in Elements.Values) e.CloneInto(d, e.Id.Value, e.UniqueId);
        d.OwnerFamily = d.GetElement(OwnerFamily?.Id) as Family;
        d.Phases.AddRange(Phases.Select(p => (Phase)d.GetElement(p.Id)));
        foreach (var (k, v) in Defaults) d.Defaults[k] = v;
        foreach (var (k, v) in ParameterBindings.Items) d.ParameterBindings.Items[k] = v;
        d.ActiveView = d.GetElement(ActiveView?.Id) as View;
        d.Loading = false;
        return d;
    }
    public bool Close(bool saveModified)
    {
        if (saveModified && IsModified && PathName != "") Save();
        App.Raise(nameof(App.DocumentClosing), new DocumentClosingEventArgs(this));
        App.Docs.Remove(this);
        App.Raise(nameof(App.DocumentClosed), new DocumentClosedEventArgs());
        return true;
    }

    // ---- worksharing -------------------------------------------------------------------

    public void EnableWorksharing(string worksetForLevelsAndGrids, string worksetForOtherElements)
    {
        if (IsWorkshared) throw Err.Op("The document is already workshared.");
        Worksets.Add(new Workset(new WorksetId(1), worksetForLevelsAndGrids)); Worksets.Add(new Workset(new WorksetId(2), worksetForOtherElements));
        foreach (var e in Elements.Values.Where(e => e is not ElementType && e is not View)) e.WorksetId = new WorksetId(e is Level or Grid ? 1 : 2);
        ActiveWorkset = new WorksetId(2);
        CentralPath = PathName;
    }
    public WorksetTable GetWorksetTable() => new(this);
    public ModelPath GetWorksharingCentralModelPath() => new(CentralPath ?? "");
    void Central() { if (!IsWorkshared) throw Err.Op("The document is not workshared."); if (!File.Exists(CentralPath)) throw new Exceptions.ApplicationException($"The central model {CentralPath} cannot be reached."); }
    /// The central takes this copy's content; the copy is saved after when asked.
    public void SynchronizeWithCentral(TransactWithCentralOptions transact, SynchronizeWithCentralOptions options)
    {
        // A cancelled sync still raises the post-event (cancelled) before it throws, as the host does.
        if (App.Raise(nameof(App.DocumentSynchronizingWithCentral), new DocumentSynchronizingWithCentralEventArgs(this)))
        { App.Raise(nameof(App.DocumentSynchronizedWithCentral), new DocumentSynchronizedWithCentralEventArgs(this)); throw Err.Op("The synchronization was cancelled."); }
        Central();
        Write(CentralPath, "synchronized");
        if (options?.SaveLocalAfter != false && PathName != "") Write(PathName);
        App.Raise(nameof(App.DocumentSynchronizedWithCentral), new DocumentSynchronizedWithCentralEventArgs(this));
    }
    /// Brings in the elements others added to the central since.
    public void ReloadLatest(ReloadLatestOptions options)
    {
        App.Raise(nameof(App.DocumentReloadingLatest), new DocumentReloadingLatestEventArgs(this));
        Central();
        // Only elements missing from this copy are brought in, unlike Revit's reload latest, which
        // also brings over changes to and deletions of existing elements.
        if (Saved.TryGetValue(CentralPath, out var central))
        { Loading = true; foreach (var e in central.Elements.Values.Where(e => !Elements.ContainsKey(e.Id.Value)).ToList()) e.CloneInto(this, e.Id.Value, e.UniqueId); Loading = false; }
        App.Raise(nameof(App.DocumentReloadedLatest), new DocumentReloadedLatestEventArgs(this));
    }

    // ---- families ----------------------------------------------------------------------

    /// Loads the family saved at path (or one of that name with one type, for a file from elsewhere), and finds the type.
    public bool LoadFamilySymbol(string path, string name, out FamilySymbol symbol)
    {
        Writable();
        var fam = Path.GetFileNameWithoutExtension(path);
        var family = Elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == fam);
        if (Saved.TryGetValue(Path.GetFullPath(path), out var source) && source.IsFamilyDocument)
        {
            var bic = source.OwnerFamily.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.OST_GenericModel;
            family ??= Add(new Family { Name = fam, PlacementType = source.OwnerFamily.PlacementType }, bic);
            var pipes = source.Elements.Values.OfType<ConnectorElement>().ToList();
            foreach (var t in source.FamilyManager.Types.Where(t => !Elements.Values.OfType<FamilySymbol>().Any(s => s.FamilyId == family.Id && s.Name == t.Name)))
                Add(new FamilySymbol { Name = t.Name, FamilyId = family.Id, Size = t.Size(), Pipes = pipes.Select((c, i) => new Connector(null, i, c.Domain) { At = c.At, Out = c.Out, R = c.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DIAMETER_PARAM)?.AsDouble() / 2 ?? 0.25 }).ToList() }, bic);
        }
        else if (File.Exists(path) && family is null)
        {
            family = Add(new Family { Name = fam }, BuiltInCategory.OST_GenericModel);
            Add(new FamilySymbol { Name = name, FamilyId = family.Id }, BuiltInCategory.OST_GenericModel);
        }
        symbol = Elements.Values.OfType<FamilySymbol>().FirstOrDefault(s => s.FamilyId == family?.Id && s.Name == name);
        return symbol is not null;
    }

    // ---- export ------------------------------------------------------------------------

    /// A PNG per view, of the asked pixel width, named after the file path and the view.
    public void ExportImage(ImageExportOptions options)
    {
        var views = options.ExportRange == ExportRange.SetOfViews ? options.Views.Select(GetElement).OfType<View>().ToList() : new List<View> { ActiveView };
        foreach (var v in views)
        {
            var (w, h) = Picture.Size(v, options.PixelSize, options.FitDirection);
            Picture.Png($"{options.FilePath}-{Picture.Safe(v.Name)}.png", w, h);
        }
    }
    /// One PDF with a page per view (Combine), else a PDF per view, in folder.
    public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
    {
        var views = viewIds.Select(GetElement).OfType<View>().ToList();
        if (views.Count == 0 || views.Count != viewIds.Count) return false;
        if (options.Combine) Picture.Pdf(Path.Combine(folder, (options.FileName ?? Title) + ".pdf"), views);
        else foreach (var v in views) Picture.Pdf(Path.Combine(folder, Picture.Safe(v is ViewSheet s ? s.SheetNumber + " - " + s.Name : v.Name) + ".pdf"), new() { v });
        return true;
    }
    public bool Equals(Document other) => ReferenceEquals(this, other);
    public override string ToString() => Title;
}

public enum ElementTypeGroup { TextNoteType, FilledRegionType, AngularDimensionType, LinearDimensionType, RadialDimensionType, DiameterDimensionType, SpotElevationType, WallType, FloorType, RoofType, GridType }

public class ModelPath { internal ModelPath(string path) { Path = path; } internal readonly string Path; }

public static class ModelPathUtils
{
    public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new(path ?? "");
    public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Path ?? "";
}

public class SaveAsOptions
{
    internal WorksharingSaveAsOptions Worksharing;
    public bool OverwriteExistingFile { get; set; }
    public void SetWorksharingOptions(WorksharingSaveAsOptions options) => Worksharing = options;
}
public enum SimpleWorksetConfiguration { AllWorksets }
public class WorksharingSaveAsOptions { public bool SaveAsCentral { get; set; } public SimpleWorksetConfiguration OpenWorksetsDefault { get; set; } }
public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets }
public enum WorksetConfigurationOption { OpenAllWorksets }
public class WorksetConfiguration { public WorksetConfiguration(WorksetConfigurationOption option) { } }
public class OpenOptions
{
    public DetachFromCentralOption DetachFromCentralOption { get; set; }
    /// <summary>
    /// Ignores the configuration, unlike Revit, which opens only the worksets the configuration
    /// names; here every workset counts as open.
    /// </summary>
    public void SetOpenWorksetsConfiguration(WorksetConfiguration config) { }
}
public class RelinquishOptions { public RelinquishOptions(bool relinquishEverything) { } }
public class ReloadLatestOptions { }
public interface ICentralLockedCallback { bool ShouldWaitForLockAvailability(); }
/// <summary>
/// The callback is never called in this stub, unlike Revit, which asks it whether to wait when the
/// central model is locked.
/// </summary>
public class TransactWithCentralOptions { public void SetLockCallback(ICentralLockedCallback callback) { } }
public class SynchronizeWithCentralOptions
{
    public string Comment { get; set; } = "";
    public bool SaveLocalAfter { get; set; } = true;
    /// <summary>
    /// The options are dropped here, unlike Revit, which uses them to give up borrowed elements and
    /// worksets after the synchronization.
    /// </summary>
    public void SetRelinquishOptions(RelinquishOptions options) { }
}

public enum WorksetKind { UserWorkset }

public class WorksetId : IEquatable<WorksetId>
{
    public WorksetId(int id) { IntegerValue = id; }
    public int IntegerValue { get; }
    internal static readonly WorksetId InvalidWorksetId = new(-1);
    public bool Equals(WorksetId o) => o?.IntegerValue == IntegerValue;
    public override bool Equals(object o) => Equals(o as WorksetId);
    public override int GetHashCode() => IntegerValue;
    public static bool operator ==(WorksetId a, WorksetId b) => a?.IntegerValue == b?.IntegerValue;
    public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
}

public class Workset
{
    internal Workset(WorksetId id, string name) { Id = id; Name = name; }
    public WorksetId Id { get; }
    public string Name { get; }
    public WorksetKind Kind => WorksetKind.UserWorkset;
    /// <summary>
    /// Always true in this stub, unlike Revit, where a workset can be closed and its elements are
    /// then not loaded.
    /// </summary>
    public bool IsOpen => true;
    public static Workset Create(Document doc, string name)
    {
        if (!doc.IsWorkshared) throw Err.Op("The document is not workshared.");
        if (!WorksetTable.IsWorksetNameUnique(doc, name)) throw Err.Arg($"A workset named {name} already exists.");
        var w = new Workset(new WorksetId(doc.Worksets.Count + 1), name);
        doc.Worksets.Add(w);
        return w;
    }
}

public class WorksetTable
{
    readonly Document doc;
    internal WorksetTable(Document d) { doc = d; }
    public Workset GetWorkset(WorksetId id) => doc.Worksets.FirstOrDefault(w => w.Id == id);
    public void SetActiveWorksetId(WorksetId id) => doc.ActiveWorkset = id;
    public static bool IsWorksetNameUnique(Document doc, string name) => !doc.Worksets.Any(w => Application.Same(w.Name, name));
}

public class FilteredWorksetCollector : List<Workset>
{
    public FilteredWorksetCollector(Document document) : base(document.Worksets) { }
    /// <summary>
    /// The kind is ignored: the list here holds only user worksets, while Revit's collector also
    /// holds family, view and standards worksets, which OfKind filters out.
    /// </summary>
    public FilteredWorksetCollector OfKind(WorksetKind kind) => this;
}

public enum CheckoutStatus { OwnedByOtherUser, NotOwned }

/// One user works here: nothing is borrowed from others.
public static class WorksharingUtils
{
    /// A local copy: the central's file and content under another path.
    public static void CreateNewLocal(ModelPath central, ModelPath local)
    {
        if (!File.Exists(central.Path)) throw new Exceptions.ApplicationException($"The central model {central.Path} does not exist.");
        File.Copy(central.Path, local.Path, true);
        if (Document.Saved.TryGetValue(central.Path, out var c)) { var d = c.Copy(c.App); d.PathName = local.Path; d.Title = Path.GetFileNameWithoutExtension(local.Path); Document.Saved[local.Path] = d; }
    }
    public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id) => GetCheckoutStatus(doc, id, out _);
    /// <summary>
    /// This stub always reports no owner and NotOwned, unlike Revit, which reports the element's
    /// actual checkout state and owner.
    /// </summary>
    public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id, out string owner) { owner = ""; return CheckoutStatus.NotOwned; }
    public static ISet<ElementId> RelinquishOwnership(Document doc, RelinquishOptions options, TransactWithCentralOptions transact) => new HashSet<ElementId>();
}

public class ExternalFileReference { readonly string path; internal ExternalFileReference(string p) { path = p; } public ModelPath GetAbsolutePath() => new(path); }
public enum LinkLoadResultType { LinkLoaded, LinkNotFound }
public class LinkLoadResult { public LinkLoadResultType LoadResult { get; internal set; } public ElementId ElementId { get; internal set; } }
/// <summary>
/// The flag is ignored here, unlike Revit, which stores the link path relative to the host model
/// when it is true.
/// </summary>
public class RevitLinkOptions { public RevitLinkOptions(bool relative) { } }

/// A linked model's type: its file, loaded or not.
public class RevitLinkType : ElementType
{
    internal string File = "";
    internal bool Loaded = true;
    public bool IsNestedLink { get; internal set; }
    public ExternalFileReference GetExternalFileReference() => new(File);
    public static bool IsLoaded(Document doc, ElementId id) => doc.GetElement(id) is RevitLinkType { Loaded: true };
    /// A link type for the file, loaded when the file is there.
    public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
    {
        var t = document.Add(new RevitLinkType { Name = System.IO.Path.GetFileName(path.Path), File = path.Path, Loaded = System.IO.File.Exists(path.Path) }, BuiltInCategory.OST_RvtLinks);
        return new() { ElementId = t.Id, LoadResult = t.Loaded ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound };
    }
    public LinkLoadResult Reload() => new() { LoadResult = (Loaded = System.IO.File.Exists(File)) ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound };
}

/// A placed link: the linked model under a transform.
public class RevitLinkInstance : Element
{
    internal Transform Placement = Transform.Identity;
    public Document GetLinkDocument()
        => Document.GetElement(TypeId) is RevitLinkType { Loaded: true } t ? Document.App.Docs.FirstOrDefault(d => d.IsLinked && Application.Same(d.PathName, t.File)) ?? Document.App.Link(t.File) : null;
    public Transform GetTotalTransform() => new(Placement);
    /// Moving or turning a placed link moves the linked model with it.
    internal override void Moved(Transform t, XYZ by) { Placement = t.Multiply(Placement); base.Moved(t, by); }
    public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId)
        => document.Add(new RevitLinkInstance { TypeId = revitLinkTypeId, Name = document.GetElement(revitLinkTypeId)?.Name ?? "" }, BuiltInCategory.OST_RvtLinks);
}

/// The project's own record: its parameters are the project parameters bound to its category.
public class ProjectInfo : Element { }
/// <summary>
/// Always the identity in this stub, unlike Revit, which gives the location's transform into shared
/// coordinates.
/// </summary>
public class ProjectLocation : Element { public Transform GetTotalTransform() => Transform.Identity; }

/// The project base point or the survey point: where it is, by its parameters.
public class BasePoint : Element
{
    internal bool Survey;
    double P(BuiltInParameter p) => get_Parameter(p)?.AsDouble() ?? 0;
    public XYZ Position => new(P(BuiltInParameter.BASEPOINT_EASTWEST_PARAM), P(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM), P(BuiltInParameter.BASEPOINT_ELEVATION_PARAM));
    public static BasePoint GetProjectBasePoint(Document doc) => doc.Elements.Values.OfType<BasePoint>().FirstOrDefault(b => !b.Survey);
    public static BasePoint GetSurveyPoint(Document doc) => doc.Elements.Values.OfType<BasePoint>().FirstOrDefault(b => b.Survey);
    internal override void Moved(Transform t, XYZ by)
    {
        var p = Position + (by ?? XYZ.Zero);
        SetBuiltin(BuiltInParameter.BASEPOINT_EASTWEST_PARAM, p.X); SetBuiltin(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM, p.Y); SetBuiltin(BuiltInParameter.BASEPOINT_ELEVATION_PARAM, p.Z);
        base.Moved(t, by);
    }
}

/// Project parameters: each definition bound to categories, on instances or on types.
public class BindingMap
{
    internal readonly Dictionary<Definition, ElementBinding> Items = new();
    internal Document Doc;
    /// <summary>
    /// The group argument is ignored here, unlike Revit, which shows the parameter under that
    /// group.
    /// </summary>
    public bool Insert(Definition definition, Binding binding, ForgeTypeId group)
    {
        if (definition is null || binding is not ElementBinding b || Items.Keys.Any(d => d.Name == definition.Name)) return false;
        Items[definition] = b;
        Doc.Add(new ParameterElement { Def = definition, Name = definition.Name });
        return true;
    }
}
public class ParameterElement : Element { internal Definition Def; public Definition GetDefinition() => Def; }
public abstract class Binding { }
public abstract class ElementBinding : Binding { internal CategorySet Categories = new(); }
public class InstanceBinding : ElementBinding { }
public class TypeBinding : ElementBinding { }

public class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId type) { Name = name; Type = type; }
    internal readonly string Name; internal readonly ForgeTypeId Type;
}
/// A shared parameter file's groups and their definitions.
public class DefinitionFile { public DefinitionGroups Groups { get; } = new(); }
/// <summary>
/// The name is dropped, so groups here have no name, unlike Revit, which stores the group under
/// that name in the shared parameter file.
/// </summary>
public class DefinitionGroups : List<DefinitionGroup> { public DefinitionGroup Create(string name) { var g = new DefinitionGroup(); Add(g); return g; } }
public class DefinitionGroup { public Definitions Definitions { get; } = new(); }
public class Definitions : List<Definition> { public Definition Create(ExternalDefinitionCreationOptions o) { var d = new ExternalDefinition { Name = o.Name, Spec = o.Type }; Add(d); return d; } }
