using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtavex.Core;

/// <summary>
/// While a scope is open the host's dialogs are Ixtavex's to answer, not the engineer's; scopes are
/// counted, so nested ones keep it on until the last closes.
/// </summary>
public static class Quiet
{
    private static int _open;

    public static bool On => Volatile.Read(ref _open) > 0;

    /// <summary>A task's failure that nobody awaited is logged rather than shown.</summary>
    public static void Install() => TaskScheduler.UnobservedTaskException += (_, e) =>
    {
        PluginLog.Error("unobserved task failure", e.Exception);
        e.SetObserved();
    };

    public static IDisposable Scope(string why)
    {
        Interlocked.Increment(ref _open);
        PluginLog.Info($"quiet: {why}");
        return new Closing();
    }

    private sealed class Closing : IDisposable
    {
        private int _closed;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 0) Interlocked.Decrement(ref _open);
        }
    }
}
