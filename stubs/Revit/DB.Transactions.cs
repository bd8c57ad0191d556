// Stand-in for the Revit API (Autodesk.Revit.DB transactions, sub-transactions, groups, edit scopes, failures and updaters): plain behaviour so the add-in's code runs here.
// Each scope remembers which elements the document held when it started, and their fields: rolling back drops what was
// added since, brings back what was deleted and puts back the fields of what was changed. A transaction's commit runs the registered updaters, settles the failures posted in it
// (its preprocessor, then the application's FailuresProcessing event; errors left unresolved roll it back) and raises
// DocumentChanged. A group or edit scope rolled back raises DocumentChanged for what its transactions had changed.
namespace Autodesk.Revit.DB;

/// <summary>
/// Each transaction, sub-transaction, group and edit scope wraps one Scope. When it opens, the
/// Scope copies the document's element table and each element's reflected field values, then adds
/// itself to the document's shared Doc.Scopes list. Close accepts only the innermost open scope, so
/// nested scopes must end from the inside out. Only one Transaction may be open in a document at a
/// time. A committed transaction adds the ids it changed to the Touched set of every scope still
/// open around it, which lets a group or edit scope rolled back later report modified elements.
/// Commit works out the difference twice, before and after updaters and failure handling, because
/// both can add, change or delete elements.
/// </summary>
public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

/// What transactions, sub-transactions, groups and edit scopes share: a start, an end, and the content at the start.
sealed class Scope
{
    internal readonly Document Doc; internal readonly object Owner; internal string Name;
    internal TransactionStatus Status;
    internal readonly HashSet<ElementId> Touched = new();
    Dictionary<long, Element> at;
    List<(Element, object[])> was;
    internal Scope(Document doc, string name, object owner) { Doc = doc; Name = name; Owner = owner; }
    internal TransactionStatus Open()
    {
        if (Status == TransactionStatus.Started) throw Err.Op($"\"{Name}\" has already started.");
        at = new(Doc.Elements); was = at.Values.Select(e => (e, Fields.Get(e))).ToList(); Doc.Scopes.Add(this);
        return Status = TransactionStatus.Started;
    }
    internal TransactionStatus Close(TransactionStatus how)
    {
        if (Status != TransactionStatus.Started) throw Err.Op($"\"{Name}\" is not open.");
        if (Doc.Scopes[^1] != this) throw Err.Op($"\"{Name}\" still has a scope open inside it.");
        Doc.Scopes.Remove(this);
        return Status = how;
    }
    /// Ids added and deleted since the start.
    internal (List<ElementId> added, List<ElementId> deleted) Diff()
        => (Doc.Elements.Keys.Where(k => !at.ContainsKey(k)).Select(k => new ElementId(k)).ToList(), at.Keys.Where(k => !Doc.Elements.ContainsKey(k)).Select(k => new ElementId(k)).ToList());
    internal TransactionStatus RollBack() { Doc.Elements.Clear(); foreach (var (k, v) in at) Doc.Elements[k] = v; foreach (var (e, v) in was) Fields.Put(e, v); return Close(TransactionStatus.RolledBack); }
    /// Rolls back, telling DocumentChanged what committed transactions inside had changed.
    internal TransactionStatus Undo()
    {
        var (added, deleted) = Diff();
        RollBack();
        if (added.Count + deleted.Count + Touched.Count > 0) Doc.App.Changed(Doc, deleted, Touched.Where(i => Doc.Elements.ContainsKey(i.Value) && !deleted.Contains(i)).ToList(), added, Events.UndoOperation.TransactionGroupRolledBack, Name);
        return Status;
    }
}

/// An element's own fields and its parameters' stored values, read and put back; a collection is kept as a copy, so changes
/// made in it since are undone too.
static class Fields
{
    static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, System.Reflection.FieldInfo[]> of = new();
    static System.Reflection.FieldInfo[] Of(Type type) => of.GetOrAdd(type, t =>
    {
        var all = new List<System.Reflection.FieldInfo>();
        for (; t != typeof(object); t = t.BaseType) all.AddRange(t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly));
        return all.ToArray();
    });
    static object Copy(System.Reflection.FieldInfo f, object v) => v is System.Collections.IEnumerable and not string && v.GetType().IsGenericType && f.FieldType.GetConstructor(new[] { v.GetType() }) is { } copy ? copy.Invoke(new[] { v }) : v;
    static readonly System.Reflection.FieldInfo stored = typeof(Parameter).GetField("value", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    internal static object[] Get(Element e) => Of(e.GetType()).Select(f => Copy(f, f.GetValue(e))).Append(e.Params.Values.Select(p => (p, stored.GetValue(p))).ToList()).ToArray();
    internal static void Put(Element e, object[] values)
    {
        var fields = Of(e.GetType());
        for (int i = 0; i < fields.Length; i++) fields[i].SetValue(e, Copy(fields[i], values[i]));
        foreach (var (p, v) in (List<(Parameter, object)>)values[^1]) stored.SetValue(p, v);
    }
}

public class Transaction : IDisposable
{
    readonly Scope s;
    internal readonly List<FailureMessage> Posted = new();
    FailureHandlingOptions options = new();
    public Transaction(Document document, string name) { s = new Scope(document, name, this); }
    Document Doc => s.Doc;
    public TransactionStatus Start() => Doc.Scopes.Any(x => x.Owner is Transaction) ? throw Err.Op("Another transaction is already open in this document.") : s.Open();
    public FailureHandlingOptions GetFailureHandlingOptions() => options;
    public void SetFailureHandlingOptions(FailureHandlingOptions o) => options = o;
    public TransactionStatus RollBack() => s.RollBack();
    public TransactionStatus Commit()
    {
        if (Doc.Scopes.LastOrDefault() != s) throw Err.Op($"\"{s.Name}\" cannot commit while a scope inside it is open.");
        var (added, deleted) = s.Diff();
        UpdaterRegistry.Run(Doc, added, Modified(added, deleted), deleted);
        if (Posted.Count > 0 && !Settle()) return s.RollBack();
        (added, deleted) = s.Diff();
        var modified = Modified(added, deleted);
        s.Close(TransactionStatus.Committed);
        foreach (var g in Doc.Scopes) g.Touched.UnionWith(added.Concat(modified).Concat(deleted));
        if (added.Count + deleted.Count + modified.Count > 0) Doc.IsModified = true;
        Doc.App.Changed(Doc, added, modified, deleted, Events.UndoOperation.TransactionCommitted, s.Name);
        return s.Status;
    }
    List<ElementId> Modified(List<ElementId> added, List<ElementId> deleted) => s.Touched.Where(i => Doc.Elements.ContainsKey(i.Value) && !added.Contains(i) && !deleted.Contains(i)).ToList();
    /// The preprocessor first, then the application's event; errors left unresolved roll back, warnings stay in the document.
    bool Settle()
    {
        var acc = new FailuresAccessor(Doc, Posted.ToList(), options);
        var r = options.GetFailuresPreprocessor()?.PreprocessFailures(acc) ?? FailureProcessingResult.Continue;
        if (r == FailureProcessingResult.Continue) r = Doc.App.Processing(acc);
        Posted.Clear();
        if (r == FailureProcessingResult.ProceedWithRollBack || r != FailureProcessingResult.ProceedWithCommit && acc.Open.Any(f => f.GetSeverity() >= FailureSeverity.Error)) return false;
        Doc.Warnings.AddRange(acc.Open.Where(f => f.GetSeverity() == FailureSeverity.Warning));
        return true;
    }
    public void Dispose() { if (s.Status == TransactionStatus.Started) s.RollBack(); }
}

public class SubTransaction : IDisposable
{
    readonly Scope s;
    public SubTransaction(Document document) { s = new Scope(document, "sub-transaction", this); }
    public TransactionStatus Start() => s.Doc.IsModifiable ? s.Open() : throw Err.Op("A sub-transaction needs an open transaction.");
    public TransactionStatus Commit() => s.Close(TransactionStatus.Committed);
    public TransactionStatus RollBack() => s.RollBack();
    public void Dispose() { if (s.Status == TransactionStatus.Started) s.RollBack(); }
}

public class TransactionGroup : IDisposable
{
    readonly Scope s;
    public TransactionGroup(Document document, string name) { s = new Scope(document, name, this); }
    public TransactionStatus Start() => s.Doc.IsModifiable ? throw Err.Op("A group cannot start inside a transaction.") : s.Open();
    public bool HasStarted() => s.Status != TransactionStatus.Uninitialized;
    public TransactionStatus Assimilate() => s.Close(TransactionStatus.Committed);
    public TransactionStatus RollBack() => s.Undo();
    public void Dispose() { if (s.Status == TransactionStatus.Started) s.Undo(); }
}

/// An edit mode: transactions inside it land, and cancelling it brings back what was there at its start.
public abstract class EditScope : IDisposable
{
    readonly Scope s;
    internal Document Doc => s.Doc;
    private protected EditScope(Document document, string name) { s = new Scope(document, name, this); }
    public bool IsActive => s.Status == TransactionStatus.Started;
    /// <summary>
    /// This is always true in this stub, even after the scope is disposed. In Revit, it turns false
    /// once the object is no longer valid.
    /// </summary>
    public bool IsValidObject => true;
    internal void Begin() => s.Open();
    /// <summary>
    /// The preprocessor is ignored in this stub and the scope simply closes. In Revit, the
    /// preprocessor handles the failures raised when the edit mode finishes.
    /// </summary>
    public TransactionStatus Commit(IFailuresPreprocessor preprocessor) => s.Close(TransactionStatus.Committed);
    public void Cancel() { if (IsActive) s.Undo(); }
    public void Dispose() => Cancel();
}

public class SketchEditScope : EditScope
{
    public SketchEditScope(Document document, string name) : base(document, name) { }
    /// <summary>
    /// The sketch id is ignored and never checked in this stub. In Revit, this starts editing that
    /// sketch and rejects an id that does not name one.
    /// </summary>
    public void Start(ElementId sketchId) => Begin();
    /// Floors, ceilings, roofs and toposolids are drawn from a sketch that can be edited.
    public bool IsSketchEditingSupportedForSketchBasedElement(ElementId elementId) => Doc.GetElement(elementId) is Floor or Ceiling or RoofBase or Toposolid;
}

public class StairsEditScope : EditScope
{
    public StairsEditScope(Document document, string name) : base(document, name) { }
    /// Opens a new stairs between two levels for editing.
    public ElementId Start(ElementId baseLevelId, ElementId topLevelId)
    {
        Begin();
        var st = Doc.Own(new Architecture.Stairs { LevelId = baseLevelId }, BuiltInCategory.OST_Stairs);
        st.SetBuiltin(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM, topLevelId); st.SetBuiltin(BuiltInParameter.STAIRS_BASE_OFFSET, 0.0); st.SetBuiltin(BuiltInParameter.STAIRS_TOP_OFFSET, 0.0);
        return st.Id;
    }
}

public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor); }
public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack }
public enum FailureSeverity { None, Warning, Error }
public enum FailureResolutionType { Invalid, FixElements, DeleteElements }

public class FailureHandlingOptions
{
    IFailuresPreprocessor pre; bool modal = true;
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { pre = p; return this; }
    public IFailuresPreprocessor GetFailuresPreprocessor() => pre;
    /// <summary>
    /// The flag is ignored in this stub. In Revit, it sets whether posted failures are cleared
    /// after a rollback.
    /// </summary>
    public FailureHandlingOptions SetClearAfterRollback(bool b) => this;
    public FailureHandlingOptions SetForcedModalHandling(bool b) { modal = b; return this; }
    public bool GetForcedModalHandling() => modal;
}

public class FailureDefinitionId { readonly Guid guid; public FailureDefinitionId(Guid guid) { this.guid = guid; } public override bool Equals(object o) => o is FailureDefinitionId f && f.guid == guid; public override int GetHashCode() => guid.GetHashCode(); }

/// A kind of failure: how grave it is and what it says; resolutions come with the message (AddResolution).
public class FailureDefinition
{
    internal static readonly Dictionary<FailureDefinitionId, FailureDefinition> All = new();
    internal FailureSeverity Severity; internal string Text;
    public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString) => All[id] = new FailureDefinition { Severity = severity, Text = messageString };
}
public class FailureMessageKey { }

public class FailureMessage
{
    readonly FailureDefinition def;
    List<ElementId> failing = new();
    public FailureMessage(FailureDefinitionId id) { def = FailureDefinition.All.GetValueOrDefault(id) ?? new FailureDefinition { Severity = FailureSeverity.Warning, Text = "" }; }
    public FailureMessage SetFailingElements(ICollection<ElementId> ids) { failing = ids.ToList(); return this; }
    public string GetDescriptionText() => def.Text;
    public FailureSeverity GetSeverity() => def.Severity;
    public ICollection<ElementId> GetFailingElements() => failing.ToList();
    public ICollection<ElementId> GetFailingElementIds() => failing.ToList();
    readonly Dictionary<FailureResolutionType, FailureResolution> fixes = new();
    FailureResolutionType current;
    /// The first resolution added is the current one.
    public FailureMessage AddResolution(FailureResolutionType type, FailureResolution resolution) { fixes[type] = resolution; if (current == FailureResolutionType.Invalid) current = type; return this; }
    public bool HasResolutions() => fixes.Count > 0;
    public bool HasResolutionOfType(FailureResolutionType t) => fixes.ContainsKey(t);
    public FailureResolutionType GetCurrentResolutionType() => current;
    public void SetCurrentResolutionType(FailureResolutionType t) => current = fixes.ContainsKey(t) ? t : throw Err.Arg($"The failure has no resolution {t}.");
    internal void Resolve() => fixes[current].Apply();
}

public class FailuresAccessor
{
    readonly Document doc;
    internal readonly List<FailureMessage> Open;
    FailureHandlingOptions options;
    internal FailuresAccessor(Document d, List<FailureMessage> failures, FailureHandlingOptions o) { doc = d; Open = failures; options = o; }
    public IList<FailureMessage> GetFailureMessages() => Open.ToList();
    public IList<FailureMessage> GetFailureMessages(FailureSeverity severity) => Open.Where(f => f.GetSeverity() == severity).ToList();
    public FailureSeverity GetSeverity() => Open.Select(f => f.GetSeverity()).DefaultIfEmpty().Max();
    public void DeleteWarning(FailureMessage f) { if (f.GetSeverity() == FailureSeverity.Warning) Open.Remove(f); }
    public void DeleteAllWarnings() => Open.RemoveAll(f => f.GetSeverity() == FailureSeverity.Warning);
    public void ResolveFailure(FailureMessage f) { if (!f.HasResolutions()) throw Err.Op("The failure has no resolution."); f.Resolve(); Open.Remove(f); }
    public FailureHandlingOptions GetFailureHandlingOptions() => options;
    public void SetFailureHandlingOptions(FailureHandlingOptions o) => options = o;
}

/// How a failure is settled when resolved.
public abstract class FailureResolution { internal abstract void Apply(); }
/// Resolves by deleting the given elements.
public class DeleteElements : FailureResolution
{
    readonly Document doc; readonly List<ElementId> ids;
    public DeleteElements(Document document, ICollection<ElementId> elementIds) { doc = document; ids = elementIds.ToList(); }
    internal override void Apply() => doc.Delete(ids.Where(i => doc.GetElement(i) != null).ToList());
}

public class AddInId { public AddInId(Guid id) { } }
/// <summary>
/// The add-in id is dropped, so only the GUID decides equality in this stub. In Revit, an updater
/// id is identified by both the add-in id and the GUID.
/// </summary>
public class UpdaterId { readonly Guid guid; public UpdaterId(AddInId addInId, Guid guid) { this.guid = guid; } public override bool Equals(object o) => o is UpdaterId u && u.guid == guid; public override int GetHashCode() => guid.GetHashCode(); }
public enum ChangePriority { Annotations }

public interface IUpdater
{
    void Execute(UpdaterData data);
    UpdaterId GetUpdaterId();
    ChangePriority GetChangePriority();
    string GetUpdaterName();
    string GetAdditionalInformation();
}

public class UpdaterData
{
    readonly Document doc; readonly List<ElementId> added, modified, deleted;
    internal UpdaterData(Document d, List<ElementId> a, List<ElementId> m, List<ElementId> x) { doc = d; added = a; modified = m; deleted = x; }
    public Document GetDocument() => doc;
    public ICollection<ElementId> GetAddedElementIds() => added.ToList();
    public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();
    public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();
}

/// Updaters and their triggers; a transaction's commit runs those whose triggers match what it changed.
public static class UpdaterRegistry
{
    static readonly List<(IUpdater Updater, List<(ElementFilter Filter, ChangeType Change)> Triggers)> all = new();
    /// <summary>
    /// The isOptional flag is ignored in this stub. In Revit, it decides whether a document can be
    /// edited later without this updater present.
    /// </summary>
    public static void RegisterUpdater(IUpdater updater, bool isOptional)
    {
        if (all.Any(u => u.Updater.GetUpdaterId().Equals(updater.GetUpdaterId()))) throw Err.Arg("The updater is already registered.");
        all.Add((updater, new()));
    }
    public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) => (all.FirstOrDefault(u => u.Updater.GetUpdaterId().Equals(id)).Triggers ?? throw Err.Arg("No updater has that id.")).Add((filter, change));
    internal static void Run(Document doc, List<ElementId> added, List<ElementId> modified, List<ElementId> deleted)
    {
        foreach (var (u, triggers) in all.ToList())
        {
            List<ElementId> Hit(List<ElementId> ids, params int[] kinds) => ids.Where(i => triggers.Any(t => kinds.Contains(t.Change.Kind) && (t.Change.Kind == 2 || t.Filter.PassesFilter(doc.GetElement(i))))).ToList();
            var (a, m, d) = (Hit(added, 0, 1), Hit(modified, 0), Hit(deleted, 2));
            if (a.Count + m.Count + d.Count > 0) u.Execute(new UpdaterData(doc, a, m, d));
        }
    }
}
