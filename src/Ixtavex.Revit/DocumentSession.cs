using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static class DocumentSession
{
    /// The model the plugin works on.
    public static Document? Current;

    /// Set when a sync is refused while a script runs.
    public static bool SyncRefused;

    /// True while Open opens a model only to look at it.
    static bool looking;

    /// True while the plugin starts, until Started unregisters its handler.
    public static bool Starting;
    #region Guarded start
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint GetProp(nint hwnd, string name);
    static bool IxtavexClosing() => GetProp(Process.GetCurrentProcess().MainWindowHandle, "IxtavexClosing") != nint.Zero;

    /// A dialog is ours to answer while Ixtavex's work runs, Quiet is on, or the plugin is starting.
    static bool Ours => RevitExecution.Working || Quiet.On || Starting;
    #endregion
    /// Elements added or modified in Current.
    public static readonly HashSet<ElementId> Changed = new();

    /// Elements added to Current and not deleted since.
    public static readonly HashSet<ElementId> Added = new();

    /// The dialogs answered on Ixtavex's behalf, with their answers.
    public static readonly List<object> Dialogs = new();
    /// The models Ixtavex opened to look: never saved or synced.
    public static readonly HashSet<string> Looks = new(StringComparer.OrdinalIgnoreCase);
    static readonly string[] Destructive = ["delete", "remove", "discard", "lose", "lost", "unjoin", "detach", "overwrite"];

    public static void Init(UIControlledApplication app)
    {
        WorksetGuard.Register(app);
        //  A start that names a model ends when it opens; a bare one ends at the first Idling.
        Starting = PluginRuntime.Launched;
        var naming = Environment.GetCommandLineArgs().Skip(1).Any(File.Exists);
        // With a model named on the command line or a detach requested, starting lasts until that
        // model opens; otherwise the first Idling ends it.
        if (Starting) { if (naming || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IXTAVEX_DETACH"))) app.ControlledApplication.DocumentOpened += Started; else app.Idling += Started; }
        //  Answer every dialog while Ixtavex's work runs: saving locally, leaving temporary views on,
        //  No to a stop, Cancel to anything destructive, Close to other task dialogs, else OK.
        app.DialogBoxShowing += (_, e) =>
        {
            // While our own dialog driver is answering, or the work is not ours, the dialog is
            // left to its normal course.
            if (Ixtavex.Core.Dialogs.Driving || !Ours) return;
            var message = (e as TaskDialogShowingEventArgs)?.Message ?? (e as MessageBoxShowingEventArgs)?.Message ?? "";
            var lower = message.ToLowerInvariant();
            // Any listed word starting a word in the message marks it destructive, so a dialog that
            // mentions losing data gets Cancel even if OK would be harmless ("close" is not "lose").
            var discards = Destructive.Any(w => System.Text.RegularExpressions.Regex.IsMatch(lower, @"\b" + w));
            var stopped = e.DialogId == "TaskDialog_Stop_Operation";
            var tempViewDialog = e.DialogId == "TaskDialog_Really_Print_Or_Export_Temp_View_Modes";
            var task = e is TaskDialogShowingEventArgs;
            var saving = e.DialogId is "TaskDialog_Local_Changes_Not_Synchronized_With_Central" or "TaskDialog_Changes_Not_Saved";
            var answer = saving ? "Save locally"
                       : tempViewDialog ? "Leave the temporary hide/isolate on and export"
                       : stopped ? "No"
                       : discards ? "Cancel"
                       : task ? "Close"
                       : "OK";
            PluginLog.Info($"dialog {e.DialogId} \"{message}\" -> {answer}");
            Dialogs.Add(new { e.DialogId, message, answer });
            // The save dialogs and the temporary-view dialog both take the second command link,
            // which the answer text names.
            if (saving) { e.OverrideResult((int)TaskDialogResult.CommandLink2); return; }
            if (tempViewDialog) { e.OverrideResult((int)TaskDialogResult.CommandLink2); return; }
            e.OverrideResult(stopped ? (int)TaskDialogResult.No : discards ? (int)TaskDialogResult.Cancel : task ? (int)TaskDialogResult.Close : (int)TaskDialogResult.Ok);
        };
        //  A sync started while a script runs, or while the window is being closed, is refused.
        app.ControlledApplication.DocumentSynchronizingWithCentral += (_, e) =>
        {
            // Syncs outside a script and outside closing pass, so the engineer can still sync by
            // hand.
            if (!ScriptContext.Running && !IxtavexClosing()) return;
            PluginLog.Info($"sync of {e.Document.PathName} refused: only revit_save sync=true or the engineer syncs");
            // A refusal caused only by the window closing does not mark the script's sync as
            // refused.
            SyncRefused |= ScriptContext.Running;
            e.Cancel();
        };
        //  A modal failure dialog would hang: warnings are deleted while ours; a looked-at model
        //  resolves its errors and commits; errors a script left unresolved are rolled back.
        app.ControlledApplication.FailuresProcessing += (_, e) =>
        {
            var failures = e.GetFailuresAccessor();
            var options = failures.GetFailureHandlingOptions();
            // A forced-modal failure would otherwise open a dialog no one answers; a looked-at
            // model drops its warnings even outside our work.
            if ((options.GetForcedModalHandling() && Ours) || looking) failures.DeleteAllWarnings();
            if (looking)
            {
                var open = failures.GetFailureMessages(FailureSeverity.Error).Where(f => f.HasResolutions()).ToList();
                foreach (var failure in open) { PluginLog.Info($"look: {failure.GetDescriptionText()} -> {failure.GetCurrentResolutionType()}"); failures.ResolveFailure(failure); }
                // Only when something was resolved is the commit forced; with nothing resolved the
                // default processing stands.
                if (open.Count > 0) e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
                return;
            }
            // A transaction that carries our Failures preprocessor has already been settled by it,
            // and warnings alone need no rollback here.
            if (!ScriptContext.Running || options.GetFailuresPreprocessor() is Failures || failures.GetSeverity() < FailureSeverity.Error) return;
            foreach (var failure in failures.GetFailureMessages(FailureSeverity.Error)) Failures.Seen.Add(new { message = failure.GetDescriptionText(), fix = "rolled back: the script left it unresolved" });
            // Clearing after rollback keeps the rolled-back errors from being shown to the
            // engineer afterwards.
            failures.SetFailureHandlingOptions(options.SetClearAfterRollback(true));
            e.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
        };
        //  Models opened only to look are never saved or synced.
        app.ControlledApplication.DocumentSaving += RefuseLook;
        app.ControlledApplication.DocumentSavingAs += RefuseLook;
        app.ControlledApplication.DocumentSynchronizingWithCentral += RefuseLook;
        //  A committed transaction updates the answers with its changes; undo and the like rebuild them.
        app.ControlledApplication.DocumentChanged += (_, e) =>
        {
            // Undo, redo and similar operations do not report a usable delta, so the answers are
            // rebuilt whole.
            if (e.Operation != UndoOperation.TransactionCommitted) Answers.Rebuild(e.GetDocument());
            else Answers.Changed(e.GetDocument(), e.GetAddedElementIds(), e.GetModifiedElementIds(), e.GetDeletedElementIds());
            // Other open documents still update the answers, but only Current feeds Changed and
            // Added.
            if (!e.GetDocument().Equals(Current)) return;
            Changed.UnionWith(e.GetAddedElementIds());
            Changed.UnionWith(e.GetModifiedElementIds());
            Added.UnionWith(e.GetAddedElementIds());
            // An element added and then deleted leaves Added but stays in Changed.
            Added.ExceptWith(e.GetDeletedElementIds());
        };
        //  After a sync or a reload others' changes may be in: the answers are rebuilt.
        app.ControlledApplication.DocumentSynchronizedWithCentral += (_, e) => Answers.Rebuild(e.Document);
        app.ControlledApplication.DocumentReloadedLatest += (_, e) => Answers.Rebuild(e.Document);
        Answers.Watch(app.ControlledApplication);
    }

    /// Ends the start: on the first opened model that is not a link, or on the first Idling.
    static void Started(object? sender, EventArgs e)
    {
        // A link opening alongside the model does not end the start.
        if (e is DocumentOpenedEventArgs { Document: { IsLinked: true } }) return;
        Starting = false;
        // The sender tells which event fired, so the handler unregisters only from that one.
        if (sender is UIApplication ui) { ui.Idling -= Started; return; }
        ((Autodesk.Revit.ApplicationServices.Application)sender!).DocumentOpened -= Started;
    }

    static void RefuseLook(object? sender, RevitAPIPreDocEventArgs e)
    { if (Looks.Contains(e.Document.PathName)) e.Cancel(); }

    public static Document Require()
        => Current ?? throw new JsonRpcDispatchException(
            "REVIT.NO_DOCUMENT", "No document is open in Revit. Use openDocument first.");

    /// The open document at path that is not a link, or an unsaved one titled as its file name.
    public static Document Find(UIApplication ui, string path)
        => ui.Application.Documents.Cast<Document>().FirstOrDefault(d =>
            !d.IsLinked && (string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase) ||
                            (d.PathName == "" && string.Equals(d.Title, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase))));

    /// A document already open is taken as is; a local model opens against its central.
    public static Document Open(UIApplication ui, string path, bool look = false, string? central = null, JsonArray? worksets = null)
    {
        // Behind describes only the latest open, so it is cleared before each one.
        Behind = null;
        var open = Find(ui, path);
        var reopened = open is not null;
        // Only a model Open brings in fresh is recorded as a look; reopening one already open
        // keeps its save and sync allowed, and opening it for work clears an earlier look.
        if (!reopened && look) Looks.Add(path);
        else if (!reopened) Looks.Remove(path);
        // The flag covers only the open itself, so failures during the open are resolved and
        // committed; finally clears it even when the open throws.
        looking = look && !reopened;
        UIDocument uidoc;
        try
        {
            // An unsaved document has no path to open by, so it is wrapped as is.
            uidoc = open is { PathName: "" } ? new UIDocument(open)
                  : ui.ActiveUIDocument is { } current && string.Equals(current.Document.PathName, path, StringComparison.OrdinalIgnoreCase) ? current //  the one already open and focused
                  : reopened ? ui.OpenAndActivateDocument(path)
                  : central is null ? ui.OpenAndActivateDocument(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), EveryWorkset(), false)
                  : OpenLocal(ui, path, central);
        }
        finally { looking = false; }
        Current = uidoc.Document;
        // Worksets are guarded for any local copy, whether opened against a named central or found
        // already open.
        if (central is not null || IsLocal(Current)) WorksetGuard.Own(Current, worksets);
        //  The throwaway blank project is closed once another document is current.
        var blank = Find(ui, Blank);
        // Closing the blank only after Current is set avoids closing the active document.
        if (blank is not null && !blank.Equals(Current)) blank.Close(false);
        // A reopened model keeps the view the engineer left it on.
        if (reopened) return Current;
        //  A fresh open lands on a 3D view, else a floor plan.
        var views = new FilteredElementCollector(Current).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
        var view = views.FirstOrDefault(v => v is View3D)
                   ?? views.FirstOrDefault(v => v.ViewType == ViewType.FloorPlan);
        // Setting the view can be refused at this point, so the change is requested for later
        // instead.
        if (view is not null) try { uidoc.ActiveView = view; } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { uidoc.RequestViewChange(view); }
        return Current;
    }

    /// Why the last opened model is behind its central, or null.
    public static string? Behind;

    /// A local copy of the central, made when missing, opened with every workset and, when it
    /// existed before, brought up to date with the central.
    static UIDocument OpenLocal(UIApplication ui, string path, string central)
    {
        var fresh = !File.Exists(path);
        if (fresh) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); WorksharingUtils.CreateNewLocal(ModelPathUtils.ConvertUserVisiblePathToModelPath(central), ModelPathUtils.ConvertUserVisiblePathToModelPath(path)); }
        var uidoc = ui.OpenAndActivateDocument(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), EveryWorkset(), false);
        // A copy just made from the central is already current and needs no reload.
        if (!fresh && IsLocal(uidoc.Document))
        {
            //  An unreachable central still leaves the copy open, as of its last sync.
            try { WorksetGuard.Unguarded(() => uidoc.Document.ReloadLatest(new ReloadLatestOptions())); }
            catch (Autodesk.Revit.Exceptions.ApplicationException e) { Behind = "Opened as of its last sync: could not reach the central to bring in others' changes (" + e.Message.Trim() + ")."; }
        }
        return uidoc;
    }

    //  Open options with every workset open.
    public static OpenOptions EveryWorkset(DetachFromCentralOption detach = DetachFromCentralOption.DoNotDetach)
    {
        var options = new OpenOptions { DetachFromCentralOption = detach };
        options.SetOpenWorksetsConfiguration(new(WorksetConfigurationOption.OpenAllWorksets));
        return options;
    }

    /// A workshared, attached, unlinked model whose path is not its central's.
    public static bool IsLocal(Document doc) => doc.IsWorkshared && !doc.IsDetached && !doc.IsLinked
                                                && !string.Equals(Central(doc), doc.PathName, StringComparison.OrdinalIgnoreCase);
    static string? Central(Document doc) => ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());

    /// Saves, then synchronizes with central, waiting for its lock and relinquishing everything
    /// borrowed. A failed sync is reported when ours, else rethrown.
    public static object Sync(Document doc, bool ours)
    {
        var file = doc.PathName;
        var watch = Stopwatch.StartNew();
        // Unsaved changes are saved first so the sync starts from what is on disk.
        if (doc.IsModified) doc.Save();
        try
        {
            var lock_ = new TransactWithCentralOptions();
            lock_.SetLockCallback(new LockWait());
            var options = new SynchronizeWithCentralOptions { Comment = "Ixtavex batch", SaveLocalAfter = true };
            options.SetRelinquishOptions(new RelinquishOptions(true)); //  relinquish everything borrowed
            // The guard is lifted for the sync so it can touch worksets it would otherwise block.
            WorksetGuard.Unguarded(() => doc.SynchronizeWithCentral(lock_, options));
            return new { file = Path.GetFileName(file), path = file, saved = true, sync = new { ms = watch.ElapsedMilliseconds, ok = true, at = DateTime.Now.ToString("HH:mm") } };
        }
        catch (Exception e)
        {
            PluginLog.Error($"sync of {file} failed", e);
            // A sync the engineer asked for propagates its error; a batch sync reports it so the
            // run can go on.
            if (!ours) throw;
            // An archived central version is flagged as orphaned so the caller can tell it apart
            // from a passing failure.
            return new { file = Path.GetFileName(file), path = file, saved = true, sync = new { ms = watch.ElapsedMilliseconds, ok = false }, error = new { message = e.Message, orphaned = e is Autodesk.Revit.Exceptions.CentralModelVersionArchivedException } };
        }
    }

    /// Opens the named model, and binds the answers store when asked.
    public static void Bind(UIApplication ui, JsonObject parameters)
    {
        var path = PluginRuntime.GetOptionalString(parameters, "path");
        if (path is not null) Open(ui, Path.GetFullPath(path));
        else if (PluginRuntime.Owned) throw new JsonRpcDispatchException(ErrorCodes.SchemaValidationFailed, "Name the model (drawing=…): this call named none.");
        var dir = PluginRuntime.GetOptionalString(parameters, "answersDir");
        if (dir is not null)
        {
            var document = Require();
            var stem = Path.Combine(dir, PluginRuntime.GetRequiredString(parameters, "answersStem"));
            Answers.Use(document, stem, parameters?["answersParams"]?.AsArray().Select(n => n!.GetValue<string>()) ?? []);
        }
    }

    /// Reloads every loaded, non-nested link of Current and rebuilds the answers: a line per link
    /// with its load result.
    public static List<string> ReloadLinks()
    {
        // Nested links reload with their parent and unloaded ones are left unloaded; ToList fixes
        // the set before reloads change the document.
        List<string> reloaded = [.. new FilteredElementCollector(Require()).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().Where(
            t => !t.IsNestedLink && RevitLinkType.IsLoaded(t.Document, t.Id)).ToList().Select(t => $"{t.Name} {t.Reload().LoadResult}")];
        Answers.Rebuild(Require());
        return reloaded;
    }

    public static void SaveAs(string path)
        => Require().SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });

    public static void Close(UIApplication ui, string path)
    {
        //  The active document cannot be closed: another one, or a blank project, is activated first.
        var doc = Find(ui, path) ?? throw new JsonRpcDispatchException("REVIT.NOT_OPEN", $"{path} is not open in this Revit.");
        if (doc.Equals(ui.ActiveUIDocument?.Document))
        {
            // Only a saved document can be reopened by path, so unsaved ones are never chosen as
            // the next active one.
            var next = ui.Application.Documents.Cast<Document>().FirstOrDefault(d => !d.IsLinked && !d.Equals(doc) && d.PathName != "");
            ui.OpenAndActivateDocument(next?.PathName ?? MakeBlank(ui));
        }
        // Current is cleared before closing so Require never returns a closed document.
        if (doc.Equals(Current)) Current = null;
        doc.Close(false);
    }

    //  A throwaway project, one per process, to activate when no other document is left.
    static readonly string Blank = Path.Combine(Path.GetTempPath(), $"Ixtavex-blank-{Environment.ProcessId}.rvt");
    static string MakeBlank(UIApplication ui)
    {
        // The blank is made once per process and reused while its file exists.
        if (!File.Exists(Blank)) { var doc = ui.Application.NewProjectDocument(UnitSystem.Metric); doc.SaveAs(Blank); doc.Close(false); }
        return Blank;
    }

    /// A locked central makes the sync wait for up to 60 seconds.
    sealed class LockWait : ICentralLockedCallback
    {
        /// <summary>
        /// The deadline is fixed when the callback is made, so all waits within one sync share a
        /// single 60 second limit.
        /// </summary>
        readonly DateTime Until = DateTime.UtcNow.AddSeconds(60);
        public bool ShouldWaitForLockAvailability() => DateTime.UtcNow < Until;
    }
}
