using System.Diagnostics;
using Ixtavex.Core;
using IdeaStatiCa.ConnectionApi;
using IdeaStatiCa.ConnectionApi.Api;

namespace Ixtavex.Idea;

/// <summary>
/// The helper process for IDEA StatiCa's service: it attaches to the service, serves the
/// server's requests over one socket, and lives as long as the service does.
/// </summary>
public static class Program
{
    /// <summary>
    /// IXTAVEX_IDEA_PID must hold an integer pid of a running process, or start-up throws.
    /// </summary>
    public static async Task<int> Main()
    {
        // IDEA's own service, which this helper outlives by nothing.
        var service = Process.GetProcessById(int.Parse(Environment.GetEnvironmentVariable("IXTAVEX_IDEA_PID")!));
        PluginRuntime.App = "IDEA";
        PluginRuntime.Dispatcher = CommandDispatcher.DispatchAsync;

        // The service may not yet accept connections when the helper starts, so attaching is
        // retried once a second; once the service has exited, the exception escapes and ends the
        // helper.
        while (true)
        {
            try
            {
                CommandDispatcher.Client = await new ConnectionApiServiceAttacher(
                    Environment.GetEnvironmentVariable("IXTAVEX_IDEA_URL")).CreateApiClient();
                break;
            }
            catch (Exception) when (!service.HasExited)
            {
                // Try again while the service still runs.
                await Task.Delay(1000);
            }
        }

        // Where IDEA's client assemblies were loaded from.
        PluginLog.Info($"IDEA's client: {typeof(IConnectionApiClient).Assembly.Location}, " +
            $"{typeof(IdeaStatiCa.Api.Connection.Model.ConProject).Assembly.Location}, " +
            $"{typeof(IdeaRS.OpenModel.CountryCode).Assembly.Location}");
        // The server starts only after attaching, so no request ever finds Client null.
        PluginRuntime.StartServer();
        CheckIn.Pid = service.Id;
        CheckIn.Start("IDEA StatiCa", CommandDispatcher.OpenFiles);
        PluginLog.Info($"helper for IDEA's service pid {service.Id} listening on 127.0.0.1:{PluginRuntime.Port}");

        // The helper lives as long as the service: when it exits, check-in stops and the helper
        // returns 0.
        await service.WaitForExitAsync();
        CheckIn.Stop();
        return 0;
    }
}
