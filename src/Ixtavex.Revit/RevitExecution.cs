using System.Collections.Concurrent;
using System.Diagnostics;
using Autodesk.Revit.UI;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// <summary>Runs work from the server's threads on Revit's main thread, one job at a time.</summary>
public static class RevitExecution
{
    static readonly ConcurrentQueue<Action<UIApplication>> Jobs = new();
    static ExternalEvent? externalEvent;
    static int working;

    /// <summary>True while a job runs on the main thread.</summary>
    public static bool Working => Volatile.Read(ref working) != 0;

    public static void Init(UIControlledApplication app)
    {
        externalEvent = ExternalEvent.Create(new Handler());
        // Idling takes up anything an external event left behind, for example a raise that came
        // while the last one was still pending.
        app.Idling += (sender, _) => Drain((UIApplication)sender!);
    }

    /// <summary>Completes with the job's value, or faults with the very exception it threw.</summary>
    public static Task<T> OnMainThread<T>(Func<UIApplication, T> job)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request's flow (its chat, connection and timing) goes with the job.
        var flow = ExecutionContext.Capture();
        var waited = Stopwatch.StartNew();
        PluginRuntime.Waiting[done] = waited;
        Jobs.Enqueue(ui =>
        {
            PluginRuntime.Waiting.TryRemove(done, out _);
            void Run(object? _)
            {
                // The request's timing is the flow's own here: it waited from queueing until now.
                if (PluginLog.Timing.Value is { } split) split.WaitMs = waited.ElapsedMilliseconds;
                try { done.SetResult(job(ui)); }
                catch (Exception e) { done.SetException(e); }
            }
            if (flow is null) Run(null); else ExecutionContext.Run(flow, Run, null);
        });
        externalEvent?.Raise();
        return done.Task;
    }

    static void Drain(UIApplication ui)
    {
        // A job that pumps the main thread may come back here; it must not start the next one.
        if (Working) return;
        // One job a call: the host rolls back what a job left open when the call returns, before the
        // next job runs in a call of its own.
        if (Jobs.TryDequeue(out var job))
        {
            Volatile.Write(ref working, 1);
            try { job(ui); }
            finally { Volatile.Write(ref working, 0); }
        }
        if (!Jobs.IsEmpty) externalEvent?.Raise();
    }

    sealed class Handler : IExternalEventHandler
    {
        public void Execute(UIApplication app) => Drain(app);
        public string GetName() => "Ixtavex";
    }
}
