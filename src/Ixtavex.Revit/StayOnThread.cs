using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Ixtavex.Revit;

/// <summary>Runs a task to its end on the calling thread: Revit's API answers only on its main thread.</summary>
public static class StayOnThread
{
    public static T Run<T>(Func<Task<T>> start)
    {
        var saved = SynchronizationContext.Current;
        var here = new Pump();
        SynchronizationContext.SetSynchronizationContext(here);
        try
        {
            var task = start();
            // Continuations come back through the pump; the task's end stops it.
            task.ContinueWith(_ => here.Complete(), TaskScheduler.Default);
            here.Run();
            // The task's own exception, not an AggregateException round it.
            if (task.IsFaulted) ExceptionDispatchInfo.Capture(task.Exception!.InnerException!).Throw();
            return task.GetAwaiter().GetResult();
        }
        finally { SynchronizationContext.SetSynchronizationContext(saved); }
    }

    /// <summary>A one-thread context: what is posted to it runs on the thread that pumps it.</summary>
    sealed class Pump : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object?)> queue = new();
        readonly int thread = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object? state)
        {
            // Work the script left running past its end has no pump to come back to.
            try { queue.Add((d, state)); }
            catch (InvalidOperationException) { ThreadPool.QueueUserWorkItem(_ => d(state)); }
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (Environment.CurrentManagedThreadId == thread) d(state);
            else
            {
                using var done = new ManualResetEventSlim();
                Exception? error = null;
                Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
                done.Wait();
                if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Complete() => queue.CompleteAdding();

        public void Run()
        {
            foreach (var (d, state) in queue.GetConsumingEnumerable()) d(state);
        }
    }
}
