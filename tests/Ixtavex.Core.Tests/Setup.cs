using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtavex.Core.Tests;

static class Setup
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ixtavex-tests-" + Environment.ProcessId);

    // The log and check-in folders are read once, so they are pointed at a scratch folder first.
    [ModuleInitializer]
    internal static void Init()
    {
        PluginRuntime.App = "TEST";
        Environment.SetEnvironmentVariable("IXTAVEX_PLUGIN_LOG", Path.Combine(Folder, "plugin.log"));
        Environment.SetEnvironmentVariable("IXTAVEX_WINDOWS", Path.Combine(Folder, "windows"));
    }
}

public class Globals : IScriptCancellation
{
    public CancellationToken Cancellation { private get; set; }
    public int Answer => 42;
}
