using System.Threading;

namespace Ixtavex.Core;

/// <summary>Script globals that are handed the run's token; scripts see it only as Cancelled.</summary>
public interface IScriptCancellation
{
    CancellationToken Cancellation { set; }
}

public static class ErrorCodes
{
    public static string SchemaValidationFailed => PluginRuntime.App + ".SCHEMA_VALIDATION_FAILED";
}
