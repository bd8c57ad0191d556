/*
 * Boots the Revit add-in once per test process and gives each test class its own socket client for
 * it. Port is lazy: the first Host built runs OnStartup and the host loop on a background thread
 * and waits for start-up. Later Hosts reuse that running add-in through PluginRuntime.Port. Ask,
 * AskAll and Result send JSON-RPC lines with rising ids and skip notifications that carry no id.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Autodesk.Revit.UI;
using Ixtavex.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtavex.Revit.Tests;

/// <summary>The add-in started through OnStartup on the stand-in, with Revit's main loop on a thread of
/// its own; asked over the socket.</summary>
public sealed class Host : IDisposable
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ixtavex-revit-" + Environment.ProcessId);
    /// <summary>
    /// Lazy&lt;int&gt; runs this body once, whatever number of Host fixtures are made. The
    /// environment variables are set before OnStartup runs.
    /// </summary>
    static readonly Lazy<int> Port = new(() =>
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("IXTAVEX_WINDOWS", Path.Combine(Folder, "windows"));
        Environment.SetEnvironmentVariable("IXTAVEX_PLUGIN_LOG", Path.Combine(Folder, "plugin.log"));
        var started = new ManualResetEventSlim();
        // OnStartup and ApplicationInitialized run on the loop thread before Run takes that thread
        // over, and started is set between them. The thread is a background one, so the endless
        // loop does not keep the test process alive.
        new Thread(() =>
        {
            var app = HostLoop.Create();
            new PluginEntry().OnStartup(app);
            HostLoop.RaiseApplicationInitialized();
            started.Set();
            HostLoop.Run(CancellationToken.None);
        }) { IsBackground = true }.Start();
        // Gives up after 30 seconds without throwing. The port is read even then.
        started.Wait(TimeSpan.FromSeconds(30));
        return PluginRuntime.Port;
    });

    /// <summary>
    /// Reading Port.Value here is what starts the add-in on first use.
    /// </summary>
    readonly TcpClient _client = new("127.0.0.1", Port.Value);
    readonly StreamReader _reader;
    readonly StreamWriter _writer;
    int _id;

    public Host()
    {
        _reader = new StreamReader(_client.GetStream());
        _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true, NewLine = "\n" };
    }

    public JsonObject Ask(string method, JsonObject? parameters = null)
    {
        _writer.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++_id, ["method"] = method, ["params"] = parameters ?? [] }.ToJsonString());
        // Progress notifications, which carry no id, are passed over.
        JsonObject reply;
        do reply = JsonNode.Parse(_reader.ReadLine()!)!.AsObject(); while (reply["id"] is null);
        return reply;
    }

    /// <summary>Requests sent together, without waiting; their replies in the same order.</summary>
    public JsonObject[] AskAll(params (string Method, JsonObject Params)[] asks)
    {
        // first is the id of this batch's first request, and each reply goes to index id - first.
        // Example: with _id at 4, three asks get ids 5, 6 and 7, and the reply with id 6 lands at
        // index 1 whatever order it arrives in.
        var first = _id + 1;
        foreach (var (method, parameters) in asks)
            _writer.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++_id, ["method"] = method, ["params"] = parameters }.ToJsonString());
        var replies = new JsonObject[asks.Length];
        // n counts only replies that have an id. Notifications are read and dropped.
        for (var n = 0; n < asks.Length;)
            if (JsonNode.Parse(_reader.ReadLine()!)!.AsObject() is { } reply && reply["id"] is { } id) { replies[(int)id - first] = reply; n++; }
        return replies;
    }

    /// <summary>
    /// Answers result, or throws with the whole reply so a failing test shows the error text.
    /// </summary>
    public JsonNode Result(string method, JsonObject? parameters = null) =>
        Ask(method, parameters) is var reply && reply["result"] is { } result ? result : throw new Exception(reply.ToJsonString());

    public static string Code(JsonObject reply) => (string)reply["error"]!["data"]!["code"]!;

    /// <summary>A new project saved under a fresh name and opened.</summary>
    public string Project()
    {
        // A fresh GUID name on each call keeps the projects of different tests apart.
        var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".rvt");
        Result("newProject", new() { ["path"] = path });
        Result("openDocument", new() { ["path"] = path });
        return path;
    }

    public void Dispose() => _client.Dispose();
}
