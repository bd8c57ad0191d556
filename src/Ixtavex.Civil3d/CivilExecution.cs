using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Ixtavex.Core;
using System.Collections.Concurrent;

namespace Ixtavex.Civil3d;
/// <summary>
/// Executes on the document's command-line thread with the document locked and
/// a live transaction. All document-backed tool calls go through here, making
/// requests serial per drawing and visible execution helpful to the user.
/// </summary>
public static class CivilExecution
{
    private static Document? Active
 => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
 ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument
 ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
 .Cast<Document>().FirstOrDefault();
    public static Task<T> ExecuteAsync <T>(
        Func<Document , Database , Transaction , T> action , bool write)
        => OnDocumentAsync(doc =>
        {
            Database database = doc.Database;
            using Transaction transaction = database.TransactionManager.StartTransaction();
            T result = action(doc, database, transaction);
            var commit = System.Diagnostics.Stopwatch.StartNew();
            // Without Commit, disposing the transaction aborts it, so reads never change the
            // drawing and a throwing write leaves nothing behind.
            if (write) transaction.Commit();
            if (PluginLog.Timing.Value is { } timing) timing.CommitMs += commit.ElapsedMilliseconds;
            return result;
        });
    /// <summary>
    /// Runs an action on AutoCAD's command-line thread with the document locked,
    /// and answers once that work is done.
    /// </summary>
    public static async Task<T> OnDocumentAsync <T>(Func<Document , T> action)
    {
        // Fail before anything is queued, so a missing drawing answers at once with a clear error.
        if (Active is null)
        {
            throw new JsonRpcDispatchException(
                "CIVIL3D.NO_DRAWING",
                "No drawing is open in Civil 3D (Start tab). Use openDrawing or newDrawing first.");
        }
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The request's timing, taken here since a callback on the host's thread may not carry it.
        PluginLog.Split? timing = PluginLog.Timing.Value;
        // A serve-thread call runs where a command runs: on an existing document's
        // command-line thread, with its lock held. Starting another command while that
        // lock is held is what halts AutoCAD, so there we do the work in place.
        if (Ixtavex.Core.PluginRuntime.ServeQueue != null)
        {
            return await Ixtavex.Core.PluginRuntime.OnServeThreadAsync(delegate
            {
                if (timing != null) timing.WaitMs = stopwatch.ElapsedMilliseconds;
                // Active is read again inside the callback because the active drawing can change
                // between queueing and running.
                Document doc = Active
                    ?? throw new JsonRpcDispatchException("CIVIL3D.NO_DRAWING",
                        "No active drawing is open in Civil 3D.");
                using (doc.LockDocument()) return action(doc);
            });
        }
        // Continuations run asynchronously so the awaiting code does not resume inline on the
        // command-line thread inside the callback.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        using IDisposable? awake = DrawingSession.KeepAwake();
        // Registered so pending waits and their ages can be seen. It is removed when the callback
        // starts or when the wait is abandoned.
        PluginRuntime.Waiting[done] = stopwatch;
        Task host = InCommandContextAsync(async __ =>
        {
            PluginRuntime.Waiting.TryRemove(done, out _);
            if (timing != null) timing.WaitMs = stopwatch.ElapsedMilliseconds;
            PluginLog.Timing.Value = timing!;
            T result = default!;
            // The exception is captured rather than thrown, so Settle always runs and the task
            // always completes.
            Exception? failed = null;
            try
            {
                Document doc = Active ?? throw new JsonRpcDispatchException(
                    "CIVIL3D.NO_DRAWING", "No active drawing is open in Civil 3D.");
                using (doc.LockDocument()) result = action(doc);
            }
            catch (Exception exception) { failed = exception; }
            Settle(); // force releases to the command-line thread, where they are permitted
            if (failed is null) done.SetResult(result);
            else done.SetException(failed);
            await Task.CompletedTask;
        });
        // A callback refused outright never answers; rather than wait forever, abandon
        // the wait so nothing else queues behind it.
        await Task.WhenAny(done.Task, host);
        if (!done.Task.IsCompleted)
        {
            PluginRuntime.Waiting.TryRemove(done, out _);
            // The host ended without answering; awaiting it rethrows its failure to the caller.
            await host;
        }
        // Once an answer has been given, a later host failure can only be logged.
        host.ContinueWith(failed => PluginLog.Error(
            "command context failed after answering", failed.Exception),
            TaskContinuationOptions.OnlyOnFaulted);
        return await done.Task;
    }
    public static async Task InCommandContextAsync(Func<object , Task> callback)
        => await await DrawingSession.InAppContextAsync(
            // Handed over to serve mode, the callback runs in place, on the command line serve mode holds.
            () => PluginRuntime.ServeQueue != null ? callback(null) : Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .ExecuteInCommandContextAsync(callback, null), false);
    public static void Settle ()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }
    public static Task<T> ReadAsync <T>(
        Func<Document , Database , Transaction , T> action)
            => ExecuteAsync(action , write: false);
    public static Task<T> WriteAsync <T>(
        Func<Document , Database , Transaction , T> action)
            => ExecuteAsync(action , write: true);
}
