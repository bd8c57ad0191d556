using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtavex.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using acAppServ = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ixtavex.Civil3d;

/// <summary>Drawing session methods: list, open, create, activate, save,
/// checkpoint and close drawings, and end the session.
/// In-session only: marshals onto AutoCAD's application context.</summary>
public static class DrawingSession
{
    const uint WM_CLOSE = 0x0010;

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    // Created on AutoCAD's thread in Attach; calls are posted through it onto
    // that thread.
    static System.Windows.Forms.Control? _marshaller;
    static ICivilExtension? _civil;

    /// <summary>Wires drawing creation and activation to ICivilExtension.OnDocument,
    /// and hands it every drawing already open.</summary>
    public static void Attach(ICivilExtension civil)
    {
        _civil = civil;
        // BeginInvoke needs the control created on this thread.
        _marshaller = new System.Windows.Forms.Control();
        // CreateControl forces the window handle onto this thread; without it BeginInvoke has no
        // handle to post to.
        _marshaller.CreateControl();
        acAppServ.DocumentManager.DocumentCreated += OnDocument;
        acAppServ.DocumentManager.DocumentActivated += OnDocument;
        // Drawings open before Attach raise no Created event, so each one is handed over here
        // once.
        foreach (Document d in acAppServ.DocumentManager) civil?.OnDocument(d);
    }

    public static void Detach()
    {
        acAppServ.DocumentManager.DocumentCreated -= OnDocument;
        acAppServ.DocumentManager.DocumentActivated -= OnDocument;
        // Any later InAppContextAsync call throws NOT_READY, unless a serve queue is set.
        _marshaller?.Dispose();
        _marshaller = null;
    }

    // A document activating is the drawing the operator is now in.
    static void OnDocument(object sender, DocumentCollectionEventArgs e)
    {
        if (e.Document != null) _civil?.OnDocument(e.Document);
    }

    /// <summary>Posts an empty call to AutoCAD's thread every half second for as
    /// long as the returned handle lives, keeping it busy during a held command.</summary>
    public static IDisposable KeepAwake()
    {
        // The marshaller is captured once; after Detach the timer keeps firing but does nothing,
        // since the control is disposed.
        var marshaller = _marshaller;
        // The first tick is at 500 ms and repeats every 500 ms until the returned Timer is
        // disposed.
        return new Timer(_ =>
        {
            // BeginInvoke throws InvalidOperationException if the control's handle is gone, which
            // is swallowed so the timer thread survives.
            try { if (marshaller != null && !marshaller.IsDisposed) marshaller.BeginInvoke(new Action(() => { })); }
            catch (InvalidOperationException) { }
        }, null, 500, 500);
    }

    /// <summary>Runs a job in AutoCAD's application context. With now, or with no
    /// drawing open, it runs directly on AutoCAD's thread. A headless serve thread
    /// runs the action on the serve queue.</summary>
    internal static Task<T> InAppContextAsync<T>(Func<T> action, bool now = false)
    {
        // Continuations run asynchronously so awaiting callers never resume inline on AutoCAD's
        // thread inside the BeginInvoke callback.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A serve queue takes precedence: the action runs there and the marshaller is never
        // touched, so serve mode needs no Attach.
        if (PluginRuntime.ServeQueue != null) return PluginRuntime.OnServeThreadAsync(action);
        var marshaller = _marshaller;
        // Thrown synchronously to the caller, not through the task, when Attach has not run or
        // Detach has.
        if (marshaller == null) throw new JsonRpcDispatchException("CIVIL3D.NOT_READY", "Drawing session marshaller not attached.");
        // The job is handed on until it runs, once: should serve mode take AutoCAD's thread first,
        // HandOver queues it there.
        Action job = null!;
        job = () =>
        {
            if (!Handed.TryRemove(job, out _)) return;
            try
            {
                // Runs the action inline when now is set or no drawing is open, because there is
                // no document context to enter, and when serve mode holds the thread, where work is
                // done in place; otherwise it goes through
                // ExecuteInApplicationContext. SetResult is not TrySetResult, so an action
                // exception after completion cannot happen here.
                if (now || acAppServ.DocumentManager.Count == 0 || PluginRuntime.ServeQueue != null) tcs.SetResult(action());
                else acAppServ.DocumentManager.ExecuteInApplicationContext(
                    (_) => { try { tcs.SetResult(action()); } catch (Exception ex) { tcs.SetException(ex); } }, null);
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
        };
        Handed[job] = true;
        marshaller.BeginInvoke(job);
        HandOver();
        return tcs.Task;
    }

    // Jobs handed to AutoCAD's thread that have not run yet.
    static readonly System.Collections.Concurrent.ConcurrentDictionary<Action, bool> Handed = new();

    /// <summary>Once serve mode holds AutoCAD's thread, queues there each job handed to that thread
    /// that has not run.</summary>
    internal static void HandOver()
    {
        try { if (PluginRuntime.ServeQueue is { } queue) foreach (Action job in Handed.Keys) queue.Add(job); }
        // Serve mode has ended: the thread's own loop runs the job.
        catch (InvalidOperationException) { }
    }

    static object Describe(Document doc) =>
        new
        {
            name = Path.GetFileName(doc.Name),
            path = doc.Name,
            active = doc == acAppServ.DocumentManager.MdiActiveDocument,
            readOnly = doc.IsReadOnly,
            // A drawing whose DBMOD can't be read is reported as modified, the cautious answer.
            modified = Dbmod.Read(doc) is not int dbmod || dbmod != 0,
        };

    // Paths compare ignoring case; names match by file name or full path.
    static Document Find(string nameOrPath)
    {
        foreach (Document doc in acAppServ.DocumentManager)
            if (string.Equals(doc.Name, nameOrPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(doc.Name), nameOrPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(doc.Name, Path.GetFileName(nameOrPath), StringComparison.OrdinalIgnoreCase))
                return doc;
        // Raised inside the app-context job, so it reaches the caller as a faulted task.
        throw new JsonRpcDispatchException("CIVIL3D.NO_DRAWING", "No open drawing named '" + nameOrPath + "'.");
    }

    public static Task<object> ListAsync() => InAppContextAsync<object>(() =>
    {
        var list = new System.Collections.Generic.List<object>();
        foreach (Document doc in acAppServ.DocumentManager) list.Add(Describe(doc));
        return list;
    });

    /// <summary>Open an existing drawing; readOnly opens it read-only. A path that
    /// is not a file is taken as the name of an open drawing to activate.</summary>
    public static Task<object> OpenAsync(JsonObject? p)
    {
        string path = PluginRuntime.GetRequiredString(p, "path");
        bool readOnly = PluginRuntime.GetOptionalBool(p, "readOnly") ?? false;
        // When the file does not exist the path is treated as a drawing name, and a wrong path
        // then fails as NO_DRAWING.
        if (!File.Exists(path)) return ActivateAsync(new JsonObject { ["name"] = path });
        string full = Path.GetFullPath(path);
        return InAppContextAsync(() =>
        {
            Document? doc = null;
            foreach (Document d in acAppServ.DocumentManager)
                if (string.Equals(d.Name, full, StringComparison.OrdinalIgnoreCase)) { doc = d; break; }
            if (doc == null) doc = acAppServ.DocumentManager.Open(full, readOnly);
            acAppServ.DocumentManager.MdiActiveDocument = doc;
            return Describe(doc);
        });
    }

    /// <summary>Create a drawing from a template and make it the active one.</summary>
    public static Task<object> NewAsync(JsonObject? p)
    {
        string? template = PluginRuntime.GetOptionalString(p, "template");
        return InAppContextAsync(() =>
        {
            // A null template leaves the choice of template to Add.
            Document doc = acAppServ.DocumentManager.Add(template);
            acAppServ.DocumentManager.MdiActiveDocument = doc;
            return Describe(doc);
        });
    }

    /// <summary>Make an open drawing the active one; nothing reopens.</summary>
    public static Task<object> ActivateAsync(JsonObject? p)
    {
        string name = PluginRuntime.GetRequiredString(p, "name");
        return InAppContextAsync(() =>
        {
            Document doc = Find(name);
            acAppServ.DocumentManager.MdiActiveDocument = doc;
            return Describe(doc);
        });
    }

    /// <summary>Save a drawing to its own path, or save as to path.</summary>
    public static async Task<object> SaveAsync(JsonObject? p)
    {
        string? name = PluginRuntime.GetOptionalString(p, "name");
        string? path = PluginRuntime.GetOptionalString(p, "path");
        // A save on a background drawing switches to it and restores the caller's
        // after (QSAVE acts on the active drawing).
        Document? previous = name == null ? null : await SwitchToAsync(name);
        try
        {
        return await CivilExecution.OnDocumentAsync(doc =>
        {
            string target = path ?? doc.Name;
            string how = Save(doc, target);
            return new { name = Path.GetFileName(target), path = target, savedBy = how };
        });
        }
        finally
        {
            // The previous drawing is restored even if the save throws.
            if (previous != null) await InAppContextAsync(() =>
                acAppServ.DocumentManager.MdiActiveDocument = previous);
        }
    }

    /// <summary>Drawings with a checkpoint save under way, by path, with how long
    /// it has run. A second caller for the same drawing answers at once instead of
    /// starting another save.</summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Diagnostics.Stopwatch> Checkpointing =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Save the drawing if and only if it has unsaved changes (DBMOD bits
    /// 1|4). A read-only drawing is not saved. A drawing that has never been saved
    /// has no path -- that asks the engineer.</summary>
    public static async Task<object> CheckpointAsync(JsonObject? p)
    {
        string name = PluginRuntime.GetRequiredString(p, "name");
        var (path, dbmod, readOnly) = await InAppContextAsync(() =>
        {
            Document doc = Find(name);
            return (doc.Name, Dbmod.Read(doc), doc.IsReadOnly);
        });
        // A read-only drawing returns before any check for changes, so it is never saved.
        if (readOnly) return new { name = Path.GetFileName(path), path = path, saved = false, alreadySaved = false, readOnly = true };
        // A drawing with no unsaved changes needs no save.
        if (dbmod is int bits && (bits & 5) == 0) return new { name = Path.GetFileName(path), path = path, saved = false, alreadySaved = false };
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The dictionary is keyed by path ignoring case, so two callers naming the same drawing
        // differently still collide.
        if (!Checkpointing.TryAdd(path, clock))
        {
            // Another caller is saving this drawing; this one answers at once
            // rather than starting a second save.
            double ageSeconds = Checkpointing.TryGetValue(path, out var running)
                ? Math.Round(running.Elapsed.TotalSeconds) : 0;
            return new { name = Path.GetFileName(path), path = path, saved = true, alreadySaved = false, alreadyInProgress = true, ageSeconds = ageSeconds };
        }
        try
        {
        // Both save primitives act on the active drawing, so the drawing is brought
        // forward for the save and the caller's active drawing restored after.
        Document? previous = await SwitchToAsync(path);
        try
        {
        return await CivilExecution.OnDocumentAsync<object>(doc =>
        {
            // Checked again on the active drawing, since another save could have cleaned it while
            // this call was switching.
            if ((Dbmod.Current() & 5) == 0) return new { name = Path.GetFileName(path), path = path, saved = false, alreadySaved = false };
            // Saved in place, to the drawing's own path.
            string how = Save(doc, doc.Name);
            PluginLog.Info($"checkpoint: {Path.GetFileName(path)} saved by {how} in {clock.ElapsedMilliseconds} ms");
            return new { name = Path.GetFileName(path), path = path, saved = true, alreadySaved = true, savedBy = how };
        });
        }
        finally
        {
            if (previous != null) await InAppContextAsync(() =>
                acAppServ.DocumentManager.MdiActiveDocument = previous);
        }
        }
        finally { Checkpointing.TryRemove(path, out _); }
    }

    /// <summary>Whether a drawing has unsaved changes -- the DBMOD bits 1|4.</summary>
    public static Task<object> IsModifiedAsync(JsonObject? p) => InAppContextAsync<object>(() =>
    {
        int? dbmod = Dbmod.Read(Find(PluginRuntime.GetRequiredString(p, "name")));
        // An unreadable DBMOD is reported as modified, the cautious answer.
        return new { modified = dbmod is null || (dbmod & 5) != 0 };
    });

    /// <summary>Make a drawing the active one for its save; returns what was
    /// active before (null if it already was). The switch runs in AutoCAD's
    /// application context.</summary>
    static Task<Document?> SwitchToAsync(string name) => InAppContextAsync(() =>
    {
        Document? before = acAppServ.DocumentManager.MdiActiveDocument;
        Document target = Find(name);
        // Null means nothing to restore; callers skip the switch-back.
        if (before == target) return null;
        acAppServ.DocumentManager.MdiActiveDocument = target;
        return before;
    });

    /// <summary>QSAVE when the drawing is saved to its own existing file and the
    /// quick save clears DBMOD; otherwise the drawing's database is saved to the
    /// target with SaveAs. A target that is not rooted means the drawing was never
    /// saved.</summary>
    static string Save(Document doc, string target)
    {
        // A never-saved drawing's name is a bare file name, not rooted; it must be rejected before
        // SaveAs writes to the current directory.
        if (!Path.IsPathRooted(target))
            throw new JsonRpcDispatchException("CIVIL3D.NEVER_SAVED", target + " has never been saved; ask the engineer where to save it.");
        // A drawing opened read-only is not saved over its own file.
        bool samePath = string.Equals(Path.GetFullPath(target), doc.Name, StringComparison.OrdinalIgnoreCase);
        if (samePath && doc.IsReadOnly)
            throw new JsonRpcDispatchException("CIVIL3D.READ_ONLY", Path.GetFileName(doc.Name) + " was opened read-only (a received file); save it under another path.");
        // Runs before either save path, so the hook sees every save.
        _civil?.BeforeSave(doc.Database);
        if (samePath && File.Exists(target) && QuickSave(doc)) return "qsave";
        Database db = doc.Database;
        db.SaveAs(target, true, DwgVersion.Current, db.SecurityParameters);
        // SaveAs to the drawing's own path leaves the modified flag set, so it is cleared
        // explicitly; a save to another path leaves it alone.
        if (samePath) Dbmod.Clear(db);
        return "saveas";
    }

    /// <summary>Saves through the COM document's Save. False when that throws or
    /// leaves DBMOD set, so the caller falls back to SaveAs.</summary>
    static bool QuickSave(Document doc)
    {
        try
        {
            object acad = doc.GetAcadDocument();
            acad.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, acad, null);
        }
        catch (System.Exception ex) { PluginLog.Error("QSAVE of " + Path.GetFileName(doc.Name) + " failed; saving with SaveAs", ex); return false; }
        // Only a cleared mask 5 counts as success; otherwise the caller writes again with SaveAs.
        if ((Dbmod.Current() & 5) == 0) return true;
        PluginLog.Info("QSAVE of " + Path.GetFileName(doc.Name) + " left DBMOD set; saving with SaveAs");
        return false;
    }

    /// <summary>Close an open drawing: saved to its own path first when save is
    /// set, otherwise its changes are discarded.</summary>
    public static Task<object> CloseAsync(JsonObject? p)
    {
        string name = PluginRuntime.GetRequiredString(p, "name");
        bool save = PluginRuntime.GetOptionalBool(p, "save") ?? false;
        return InAppContextAsync<object>(() =>
        {
            Document doc = Find(name);
            string full = doc.Name;
            // A never-saved drawing is rejected as Save rejects it, before CloseAndSave writes it
            // to the current directory.
            if (save && !Path.IsPathRooted(full))
                throw new JsonRpcDispatchException("CIVIL3D.NEVER_SAVED", full + " has never been saved; ask the engineer where to save it.");
            // Pending work is settled before closing, so the document is not torn down
            // mid-command.
            CivilExecution.Settle();
            if (save) doc.CloseAndSave(full); else doc.CloseAndDiscard();
            return new { name = Path.GetFileName(full), path = full, savedChanges = save };
        });
    }

    /// <summary>Close every drawing without saving and end the AutoCAD session by
    /// posting WM_CLOSE to its main window.</summary>
    public static Task<object> QuitAsync()
    {
        return InAppContextAsync<object>(() =>
        {
            CivilExecution.Settle();
            // A snapshot list is taken because closing drawings changes the collection during
            // enumeration.
            foreach (Document doc in System.Linq.Enumerable.ToList(
                         System.Linq.Enumerable.Cast<Document>(acAppServ.DocumentManager)))
                doc.CloseAndDiscard();
            // Posted, not sent, so this job returns before the window starts closing.
            PostMessage(acAppServ.MainWindow.Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            return "ok";
        });
    }

}
