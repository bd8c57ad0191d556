using System.IO;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Ixtavex.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtavex.Civil3d.Tests;

/// <summary>The add-in started through its entry point on the stand-in, on a thread that runs the
/// Windows Forms message loop as AutoCAD's main thread does; asked over the socket.</summary>
public sealed class Host : IDisposable
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ixtavex-civil-" + System.Diagnostics.Process.GetCurrentProcess().Id);
    static readonly Lazy<int> Port = new(() =>
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("IXTAVEX_WINDOWS", Path.Combine(Folder, "windows"));
        Environment.SetEnvironmentVariable("IXTAVEX_PLUGIN_LOG", Path.Combine(Folder, "plugin.log"));
        var started = new ManualResetEventSlim();
        var main = new Thread(() =>
        {
            Application.DocumentManager.Add(null);
            new PluginEntry().Initialize();
            System.Windows.Forms.Application.Idle += (_, _) => started.Set();
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true };
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        started.Wait(TimeSpan.FromSeconds(30));
        return PluginRuntime.Port;
    });

    readonly TcpClient _client = new("127.0.0.1", Port.Value);
    readonly StreamReader _reader;
    readonly StreamWriter _writer;
    int _id;

    public Host()
    {
        // A request never answered fails its test rather than hanging it.
        _client.ReceiveTimeout = 30000;
        _reader = new StreamReader(_client.GetStream());
        _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true, NewLine = "\n" };
    }

    public JsonObject Ask(string method, JsonObject? parameters = null)
    {
        Send(method, parameters);
        return Read();
    }

    /// <summary>Sends a request without waiting for its answer.</summary>
    public void Send(string method, JsonObject? parameters = null) =>
        _writer.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++_id, ["method"] = method, ["params"] = parameters ?? new JsonObject() }.ToJsonString());

    /// <summary>The next answer, whichever request it is for.</summary>
    public JsonObject Read()
    {
        // Progress notifications, which carry no id, are passed over.
        JsonObject reply;
        do reply = JsonNode.Parse(_reader.ReadLine()!)!.AsObject(); while (reply["id"] is null);
        return reply;
    }

    public JsonNode Result(string method, JsonObject? parameters = null) =>
        Ask(method, parameters) is var reply && reply["result"] is { } result ? result : throw new Exception(reply.ToJsonString());

    public static string Code(JsonObject reply) => (string)reply["error"]!["data"]!["code"]!;

    public void Dispose() => _client.Dispose();
}
