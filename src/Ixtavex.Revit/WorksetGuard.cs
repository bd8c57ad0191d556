using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// Rolls back a change to an element on a workset this window does not own.
public sealed class WorksetGuard : IUpdater
{
    static readonly FailureDefinitionId Refused
        = new(new Guid("5b0c8e8e-9d1f-4a52-9a43-3f7a6a1d2c11"));

    /// The worksets this window owns, by model.
    static readonly Dictionary<string, List<string>> Owned
        = new(StringComparer.OrdinalIgnoreCase);

    readonly AddInId addInId;
    /// Where each element's workset stood when the model was last marked, by
    /// model: to roll a change back, Revit hands back the workset as it
    /// stands now, and by then the change has already landed in it.
    static readonly Dictionary<string, Dictionary<ElementId, WorksetId>> Theirs
        = new(StringComparer.OrdinalIgnoreCase);

    public WorksetGuard(AddInId addIn) { addInId = addIn; }

    /// Set while a sync, a reload, an open or one of our own tools brings in
    /// changes this window did not make.
    static int Paused;

    public static void Register(UIControlledApplication app)
    {
        FailureDefinition.CreateFailureDefinition(
            Refused, FailureSeverity.Error,
            "An element on a workset this window does not own was changed.");

        var guard = new WorksetGuard(app.ActiveAddInId);
        // The updater is optional, so models stay editable where the add-in is absent.
        UpdaterRegistry.RegisterUpdater(guard, true);
        // Element types and non-types together cover every element.
        var everything = new LogicalOrFilter(
            new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true));
        UpdaterRegistry.AddTrigger(guard.GetUpdaterId(), everything, Element.GetChangeTypeAny());
        UpdaterRegistry.AddTrigger(guard.GetUpdaterId(), everything, Element.GetChangeTypeElementAddition());
        UpdaterRegistry.AddTrigger(guard.GetUpdaterId(), everything, Element.GetChangeTypeElementDeletion());

        // A sync or a reload brings in changes this window did not make.
        app.ControlledApplication.DocumentSynchronizingWithCentral
            += (_, _) => Paused++;
        app.ControlledApplication.DocumentSynchronizedWithCentral
            += (_, e) => { Paused--; Mark(e.Document); };
        app.ControlledApplication.DocumentReloadingLatest
            += (_, _) => Paused++;
        app.ControlledApplication.DocumentReloadedLatest
            += (_, e) => { Paused--; Mark(e.Document); };
        // Opening counts too.
        app.ControlledApplication.DocumentOpening
            += (_, _) => Paused++;
        // Opening does not mark. Own marks once the worksets are claimed.
        app.ControlledApplication.DocumentOpened
            += (_, _) => Paused--;
        // Forget a closed file.
        app.ControlledApplication.DocumentClosing
            += (_, e) =>
            {
                // Both tables are keyed by path, so a later file at the same path starts with no
                // claim.
                Owned.Remove(e.Document.PathName);
                Theirs.Remove(e.Document.PathName);
            };
    }

    /// Claims the worksets named for this file; when none are named and the
    /// file holds no claim yet, those in owners.json beside the model. The
    /// first owned workset becomes the active one.
    public static void Own(Document doc, JsonArray worksets)
    {
        var all = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToList();

        var mine = worksets?.Select(n => n!.GetValue<string>()).ToList();
        // Names given always replace the claim. Null reads owners.json only when there is no claim
        // yet. An empty array leaves any existing claim as it is.
        if (mine == null && !Owned.ContainsKey(doc.PathName))
        {
            var claims = Claims(
                Path.Combine(Path.GetDirectoryName(doc.PathName)!, "owners.json"), doc);
            mine = claims?.Select(c => c.Key).ToList();
        }
        if (mine is { Count: > 0 })
        {
            // The first requested name with no matching workset is reported, along with the names
            // the model does have.
            var missing = mine.FirstOrDefault(n => !all.Any(w => Same(w.Name, n)));
            if (missing != null)
                throw new JsonRpcDispatchException("REVIT.NO_WORKSET",
                    $"{doc.Title} has no workset \"{missing}\". It has: {string.Join(", ", all.Select(w => w.Name))}.");
            Owned[doc.PathName] = mine;
        }
        if (!Owned.TryGetValue(doc.PathName, out var owned)) return;

        var table = doc.GetWorksetTable();
        // owned[0] exists because only non-empty lists are stored, and each name in them matched a
        // workset when it was claimed.
        table.SetActiveWorksetId(all.First(w => Same(w.Name, owned[0])).Id);
        Mark(doc);
    }

    /// What stands in the model now, kept as the baseline the guard refuses
    /// anyone else's change toward.
    static void Mark(Document doc)
    {
        // Only elements on worksets this window does not own are recorded. A model with no claim
        // keeps its old baseline, or none.
        if (Owned.TryGetValue(doc.PathName, out var mine))
            Theirs[doc.PathName] = new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .Where(w => !Owns(mine, w.Name))
                .SelectMany(w => new FilteredElementCollector(doc)
                    .WherePasses(new ElementWorksetFilter(w.Id)).ToElementIds()
                    .Select(id => (id, w.Id)))
                .ToDictionary(x => x.id, x => x.Id);
    }

    /// A change one of our own tools makes on behalf of its user, which the
    /// guard lets through.
    public static void Unguarded(Action bringIn)
    {
        // finally keeps the count balanced even when bringIn throws.
        Paused++;
        try { bringIn(); }
        finally { Paused--; }
    }

    public void Execute(UpdaterData data)
    {
        var doc = data.GetDocument();
        // Paused is a count, so overlapping syncs, reloads and tools nest. While any of them is
        // running, every change passes.
        if (Paused > 0 || !Owned.TryGetValue(doc.PathName, out var mine)) return;

        var table = doc.GetWorksetTable();
        var bad = data.GetAddedElementIds()
            .Concat(data.GetModifiedElementIds())
            .Concat(data.GetDeletedElementIds())
            .Select(id =>
            {
                // The workset recorded at the last mark comes first, because by now the element
                // may already have been moved into an owned workset. Elements added since then
                // fall back to their current workset. Own and Mark fill Theirs whenever Owned gets
                // an entry, so the index never misses here.
                WorksetId? wid = Theirs[doc.PathName].TryGetValue(id, out var w)
                    ? w : doc.GetElement(id)?.WorksetId;
                return (id, doc.GetElement(id), wid != null ? table.GetWorkset(wid) : null);
            })
            .Where(x => x.Item3 is { Kind: WorksetKind.UserWorkset } w
                && !Owns(mine, w.Name))
            .ToList();
        if (bad.Count == 0) return;

        foreach (var (id, element, workset) in bad)
            Failures.Seen.Add(new
            {
                action = $"{element?.Category?.Name ?? "Element"} {Query.Id(id)} is on workset {workset!.Name}, which {OwnerOf(doc, workset.Name)} "
                       + "owns: message its owner instead.",
                result = "rolled back",
            });
        // This failure has Error severity, so the whole transaction is rolled back, not just the
        // listed elements.
        doc.PostFailure(new FailureMessage(Refused)
            .SetFailingElements(bad.Select(x => x.id).ToList()));
    }

    static string OwnerOf(Document doc, string workset)
    {
        // The model is expected three folders below a library. Each folder in the library is a
        // chat, read at chat/locals/owners.json. For example, with L/c/d/m.rvt the library is L.
        var library = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(doc.PathName)!)!);
        var files = library == null ? Array.Empty<string>() : Directory.GetDirectories(library)
            .Select(chat => Path.Combine(chat, "locals", "owners.json"));
        foreach (var file in files)
        {
            var claims = Claims(file, doc);
            // When no workset matches, the default pair has a null Value, and the next file is
            // tried.
            var owner = claims?.FirstOrDefault(w => Same(w.Key, workset)).Value?.GetValue<string>();
            if (owner != null) return $"chat {owner}";
        }
        return "no one in this window";
    }

    /// Our claim for the model behind file, labelled worksets beside the model.
    static JsonObject? Claims(string file, Document doc)
    {
        if (!File.Exists(file)) return null;
        var central = ModelPathUtils.ConvertModelPathToUserVisiblePath(
            doc.GetWorksharingCentralModelPath());
        try
        {
            // The keys are central model paths. They are compared in full form, without case,
            // against this model's central path. The matching value maps a workset name to its
            // owner.
            return (JsonNode.Parse(File.ReadAllText(file))?.AsObject())?
                .FirstOrDefault(c => string.Equals(Path.GetFullPath(c.Key),
                    Path.GetFullPath(central), StringComparison.OrdinalIgnoreCase)).Value?.AsObject();
        }
        catch (Exception e)
        {
            // A file this process cannot parse is not our model's answer.
            PluginLog.Error($"reading {file} failed", e);
            return null;
        }
    }

    static bool Owns(List<string> mine, string workset)
        => mine.Any(n => Same(n, workset));

    static bool Same(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public UpdaterId GetUpdaterId() => new(addInId, new Guid("0d4b1b55-7f5e-4f0b-9d7e-2c1a51b0e6a4"));
    public ChangePriority GetChangePriority() => ChangePriority.Annotations;
    public string GetUpdaterName() => "Ixtavex workset guard";
    public string GetAdditionalInformation() => "Rolls back a change to a workset another of Ixtavex's builders owns.";
}
