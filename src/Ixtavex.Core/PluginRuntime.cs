/*
 * Runs a loopback TCP server that reads JSON-RPC requests one per line and writes replies and
 * notifications one per line. StartServer binds the listener and hands accepting to a pool task.
 * Each client gets a read loop that stamps every non-blank line with its arrival time and runs it
 * on its own task, so requests on one connection can finish and answer out of order. HandleAsync
 * parses a request and sets the async-local state for it (connection, arrival time, chat, timing).
 * It answers the built-in methods itself, forwards every other method to Dispatcher, and
 * serializes the result with options that write host objects as text. A cancel records a stop time
 * per chat that Stale compares with arrival times, and a per-connection semaphore keeps replies
 * and progress notifications from interleaving.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtavex.Core;

/// <summary>
/// The JSON-RPC server each host runs: TCP on 127.0.0.1, one message per line, replies by id.
/// get_status, cancel and the dialog calls are answered here, never queued behind the host.
/// </summary>
public static class PluginRuntime
{
    /// <summary>The host's error-code prefix: REVIT, CIVIL3D or IDEA.</summary>
    public static string App { get; set; } = "IXTAVEX";
    /// <summary>
    /// Receives every method not handled here, with its params object and a token that is cancelled
    /// when the connection closes or the server stops; whatever it returns becomes the reply's
    /// result. While it is null, those methods fail with App + ".NOT_READY".
    /// </summary>
    public static Func<string, JsonObject, CancellationToken, Task<object?>>? Dispatcher { get; set; }
    /// <summary>
    /// The port actually bound. When IXTAVEX_PORT is missing or not an integer, the listener asks
    /// for port 0 and this holds the port the OS picked.
    /// </summary>
    public static int Port { get; private set; }
    /// <summary>The gateway started this host.</summary>
    public static bool Launched => Environment.GetEnvironmentVariable("IXTAVEX_PORT") != null;
    /// <summary>A chat owns this host.</summary>
    public static bool Owned => Environment.GetEnvironmentVariable("IXTAVEX_CHAT") != null;
    /// <summary>
    /// The current request's "chat" parameter, flowing with that request's async calls; null when
    /// the request gave none.
    /// </summary>
    public static readonly AsyncLocal<string?> Chat = new();
    /// <summary>When the current request arrived.</summary>
    public static readonly AsyncLocal<DateTime> At = new();
    /// <summary>Per-document change stamps.</summary>
    public static readonly ConcurrentDictionary<string, long> Changes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Pending waits for the host's thread, and how long each has waited.</summary>
    public static readonly ConcurrentDictionary<object, Stopwatch> Waiting = new();
    /// <summary>Set only in headless serve mode, where the serve thread runs what is queued here.</summary>
    public static BlockingCollection<Action>? ServeQueue { get; set; }

    /// <summary>
    /// Used for every reply result. IgnoreCycles writes null for a back-reference instead of
    /// throwing, named literals let NaN and Infinity through as strings, and IncludeFields also
    /// writes public fields such as value-tuple items.
    /// </summary>
    public static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        IncludeFields = true,
        Converters = { new HostTypes() },
    };

    /// <summary>Host objects, delegates and reflection types are written as their text, not walked.</summary>
    private sealed class HostTypes : JsonConverterFactory
    {
        /// <summary>
        /// Matches any type whose namespace starts with "Autodesk", any delegate, any MemberInfo
        /// (Type included) and IntPtr, so the serializer writes their ToString text instead of
        /// walking their properties.
        /// </summary>
        public override bool CanConvert(Type t) => t.Namespace?.StartsWith("Autodesk", StringComparison.Ordinal) == true
            || typeof(Delegate).IsAssignableFrom(t) || typeof(System.Reflection.MemberInfo).IsAssignableFrom(t) || t == typeof(IntPtr);
        /// <summary>
        /// A factory must return a converter for the exact type asked about, so AsText is closed
        /// over that type at run time.
        /// </summary>
        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) =>
            (JsonConverter)Activator.CreateInstance(typeof(AsText<>).MakeGenericType(t))!;
    }

    /// <summary>
    /// Writes the value's ToString text, or null for a null value; reading always throws, since
    /// these types only go out in replies.
    /// </summary>
    private sealed class AsText<T> : JsonConverter<T>
    {
        public override T Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) => throw new NotSupportedException();
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions o) => writer.WriteStringValue(value?.ToString());
    }

    // The last stop or cancel per chat; "" stands for a cancel of every chat.
    private static readonly ConcurrentDictionary<string, DateTime> Stops = new();
    /// <summary>
    /// Requests being handled, keyed by their sequence number. get_status reports the one with the
    /// lowest key, the earliest still running.
    /// </summary>
    private static readonly ConcurrentDictionary<long, string> InFlight = new();
    /// <summary>
    /// The connection of the request whose flow is running, so Progress can write to it without
    /// being handed it.
    /// </summary>
    private static readonly AsyncLocal<Connection?> Current = new();
    private static TcpListener? _listener;
    private static CancellationTokenSource? _stop;
    /// <summary>
    /// Incremented atomically in each handler, so keys follow the order in which handlers start.
    /// </summary>
    private static long _sequence;

    /// <summary>Whether a stop or cancel for the chat, or for every chat, came after the request arrived.</summary>
    public static bool Stale(string? chat, DateTime at) =>
        (Stops.TryGetValue("", out var all) && all > at) || (chat != null && Stops.TryGetValue(chat, out var one) && one > at);

    /// <summary>The innermost exception's type and message.</summary>
    public static string Describe(Exception e)
    {
        // Unwraps only an AggregateException with exactly one inner exception, or any
        // TargetInvocationException; an aggregate of several stays whole. Example:
        // TargetInvocationException around AggregateException around one InvalidOperationException
        // gives "InvalidOperationException: " plus that message.
        while ((e is AggregateException { InnerExceptions.Count: 1 } || e is System.Reflection.TargetInvocationException) && e.InnerException != null)
            e = e.InnerException;
        return $"{e.GetType().Name}: {e.Message}";
    }

    /// <summary>
    /// Dispatcher and App are read per request, so they may be set after this call. Until
    /// Dispatcher is set, non-built-in methods answer NOT_READY.
    /// </summary>
    public static void StartServer()
    {
        // A missing or unparsable IXTAVEX_PORT gives 0, which lets the OS choose a free port.
        var wanted = int.TryParse(Environment.GetEnvironmentVariable("IXTAVEX_PORT"), out var p) ? p : 0;
        _stop = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, wanted);
        _listener.Start();
        // Read back after Start, because with port 0 only the bound endpoint shows the real port.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Console.WriteLine($"{App} JSON-RPC server listening on 127.0.0.1:{Port}");
        PluginLog.Info($"{App} JSON-RPC server listening on 127.0.0.1:{Port}");
        // Off the host thread, so no await in the server waits for the host's message loop.
        var listener = _listener;
        // The accept loop gets the local copy rather than the field, so StopServer setting
        // _listener to null does not reach a loop that is already running.
        _ = Task.Run(() => AcceptAsync(listener, _stop.Token));
    }

    /// <summary>
    /// Cancelling before stopping lets the accept loop treat the exception from Stop as a normal
    /// exit. Each connection's registration on the token then closes its client, which ends its
    /// read loop.
    /// </summary>
    public static void StopServer()
    {
        _stop?.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    private static async Task AcceptAsync(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            // An accept failure while not stopping is logged and the loop accepts again; once
            // stopping, any exception ends the loop quietly.
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            catch (Exception e) { PluginLog.Error("accept failed", e); continue; }
            // Not awaited, so the next client can be accepted while this one is being served.
            _ = ServeAsync(new Connection(client), stop);
        }
    }

    /// <summary>
    /// Owns one client and serializes writes to its stream, which is shared by concurrent handlers'
    /// replies and by progress notifications.
    /// </summary>
    private sealed class Connection(TcpClient client)
    {
        public readonly TcpClient Client = client;
        private readonly SemaphoreSlim _writing = new(1, 1);

        public async Task SendAsync(JsonNode message)
        {
            // ToJsonString writes compact JSON with newlines inside strings escaped, so the
            // appended newline is the only line break and marks the end of the message.
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
            // A semaphore of one means two sends never interleave bytes. A failed write is logged,
            // not thrown, so the calling handler still finishes normally.
            await _writing.WaitAsync();
            try { await Client.GetStream().WriteAsync(bytes, 0, bytes.Length); }
            catch (Exception e) { PluginLog.Error("reply not sent", e); }
            finally { _writing.Release(); }
        }
    }

    private static async Task ServeAsync(Connection connection, CancellationToken stop)
    {
        // Cancelled when this connection's read loop ends or the server stops; handlers pass it to
        // the dispatcher as their cancellation token.
        using var closed = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // Closing the client on server stop makes a pending ReadLineAsync fail, which is how this
        // loop notices the stop.
        using var register = stop.Register(connection.Client.Close);
        try
        {
            using var reader = new StreamReader(connection.Client.GetStream(), new UTF8Encoding(false));
            // ReadLineAsync gives null at end of stream, which ends the loop.
            while (await reader.ReadLineAsync() is { } line)
            {
                // Stamped as read, so a cancel that comes after the request stops it however late its handler starts.
                var at = DateTime.UtcNow;
                // Blank lines are skipped. Each request runs on its own task, so a slow method
                // does not hold up a get_status or cancel that arrives after it.
                if (line.Trim().Length > 0) _ = Task.Run(() => HandleAsync(connection, line, at, closed.Token));
            }
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
        catch (IOException) { }
        finally
        {
            // Tells handlers that are still running that their client is gone, before the client
            // is closed.
            closed.Cancel();
            connection.Client.Close();
        }
    }

    /// <summary>
    /// A parse failure is always answered with code -32700 and a null id. Otherwise a reply is sent
    /// only when the request has an id, so a request without one is still run and logged but gets
    /// no answer.
    /// </summary>
    private static async Task HandleAsync(Connection connection, string line, DateTime at, CancellationToken closed)
    {
        JsonObject request;
        // Valid JSON that is not an object makes AsObject throw, and the text "null" raises a
        // JsonException, so both get a parse-error reply.
        try { request = JsonNode.Parse(line)?.AsObject() ?? throw new JsonException("null"); }
        catch (Exception e)
        {
            await connection.SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = null, ["error"] = new JsonObject { ["code"] = -32700, ["message"] = "Parse error: " + e.Message } });
            return;
        }
        // Cloned because a JsonNode can have only one parent, and the id node still belongs to
        // request.
        var id = request["id"]?.DeepClone();
        // A missing or non-string method becomes "", which falls through to the dispatcher.
        var method = request["method"] is JsonValue named && named.TryGetValue<string>(out var m) ? m : "";
        // A missing or non-object params becomes empty, so every getter sees absent keys as null.
        var parameters = request["params"] as JsonObject ?? new JsonObject();
        // These async-locals are set inside this request's own task, so they belong to this
        // request alone and flow into everything it awaits.
        Current.Value = connection;
        At.Value = at;
        PluginLog.Timing.Value = new PluginLog.Split();
        var clock = Stopwatch.StartNew();
        var key = Interlocked.Increment(ref _sequence);
        JsonObject reply = new() { ["jsonrpc"] = "2.0", ["id"] = id };
        string? error = null;
        try
        {
            // Inside the try, so a non-string "chat" becomes an INVALID_INPUT error reply.
            Chat.Value = GetOptionalString(parameters, "chat");
            // get_status and cancel stay out of InFlight, so a status check never reports itself
            // or a cancel as running work.
            if (method is not ("get_status" or "cancel")) InFlight[key] = method;
            // get_status returns whether the server is listening, whether anything is in flight,
            // the earliest in-flight method name or "", and the number of waits. waitDialog runs
            // on a pool thread with a 30-second default timeout.
            var result = method switch
            {
                "get_status" => new PluginStatus(_listener != null, !InFlight.IsEmpty, InFlight.OrderBy(r => r.Key).Select(r => r.Value).FirstOrDefault() ?? "", Waiting.Count),
                "cancel" => Cancel(GetOptionalString(parameters, "chat")),
                "getDialogs" => Dialogs.Open(GetOptionalString(parameters, "title")),
                "actDialog" => Dialogs.Act(Optional<long>(parameters, "dialog") ?? throw Required("dialog"), parameters["actions"] as JsonArray ?? throw Required("actions")),
                "waitDialog" => await Task.Run(() => Dialogs.Wait(Optional<long>(parameters, "closing"), GetOptionalString(parameters, "title"), TimeSpan.FromSeconds(GetOptionalDouble(parameters, "timeoutS") ?? 30))),
                "doneDialogs" => Done(),
                _ => await (Dispatcher ?? throw new JsonRpcDispatchException(App + ".NOT_READY", "No dispatcher is set."))(method, parameters, closed),
            };
            // Serialized inside the try, so a serialization failure also becomes an error reply.
            reply["result"] = JsonSerializer.SerializeToNode(result, JsonSerializerOptions);
        }
        catch (Exception e)
        {
            // A JsonRpcDispatchException keeps its own code and message. Any other exception gets
            // App + ".INTERNAL_ERROR" and its innermost type and message; for example, App "REVIT"
            // and a NullReferenceException give data.code "REVIT.INTERNAL_ERROR". The JSON-RPC
            // code is always -32000.
            var code = e is JsonRpcDispatchException dispatch ? dispatch.Code : App + ".INTERNAL_ERROR";
            error = e is JsonRpcDispatchException ? e.Message : Describe(e);
            reply["error"] = new JsonObject { ["code"] = -32000, ["message"] = error, ["data"] = new JsonObject { ["code"] = code } };
        }
        finally { InFlight.TryRemove(key, out _); }
        // readOnly and description are logged only when they have the expected JSON type;
        // otherwise they are logged as null.
        PluginLog.Request(method, parameters["readOnly"] is JsonValue r && r.TryGetValue<bool>(out var readOnly) ? readOnly : null,
            parameters["description"] is JsonValue d && d.TryGetValue<string>(out var description) ? description : null, clock.ElapsedMilliseconds, error == null, error);
        if (id != null) await connection.SendAsync(reply);
    }

    /// <summary>
    /// A null chat is stored under "", which Stale reads as a cancel of every chat. The stamp is
    /// taken now, so any request stamped earlier counts as stale. The reply carries what
    /// RoslynExecutor.CancelAll returns for that chat.
    /// </summary>
    private static object Cancel(string? chat)
    {
        Stops[chat ?? ""] = DateTime.UtcNow;
        return new { cancelled = RoslynExecutor.CancelAll(chat) };
    }

    private static object Done()
    {
        Dialogs.Done();
        return new { done = true };
    }

    /// <summary>A progress notification on the connection of the request being served.</summary>
    public static void Progress(string text)
    {
        // Sends only inside a request's flow; anywhere else nothing is sent. It is not awaited and
        // carries no id, so it is a notification.
        if (Current.Value is { } connection)
            _ = connection.SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "progress", ["params"] = new JsonObject { ["text"] = text } });
    }

    /// <summary>Queues work onto the serve thread and completes when it has run there.</summary>
    public static Task<T> OnServeThreadAsync<T>(Func<T> action)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming on the serve
        // thread inside the queued action.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request's flow (its chat, connection and timing) goes with the work.
        var flow = ExecutionContext.Capture();
        // Requires ServeQueue to be set. ExecutionContext.Run restores the captured Chat, At,
        // Current and timing on the serve thread, and an exception from action faults the returned
        // task instead of escaping to the serve loop.
        ServeQueue!.Add(() => ExecutionContext.Run(flow!, _ =>
        {
            try { done.SetResult(action()); }
            catch (Exception e) { done.SetException(e); }
        }, null));
        return done.Task;
    }

    private static JsonRpcDispatchException Required(string name) =>
        new(App + ".INVALID_INPUT", $"'{name}' is required.");

    /// <summary>
    /// A missing key, a JSON null, or an object or array gives null. A value of the wrong kind
    /// raises INVALID_INPUT named after the lowered type; for example, a string sent as timeoutS
    /// gives "'timeoutS' must be a double."
    /// </summary>
    private static T? Optional<T>(JsonObject? p, string name) where T : struct
    {
        if (p?[name] is not JsonValue value) return null;
        try { return value.GetValue<T>(); }
        catch (Exception e) when (e is FormatException or InvalidOperationException)
        {
            throw new JsonRpcDispatchException(App + ".INVALID_INPUT", $"'{name}' must be a {typeof(T).Name.ToLowerInvariant()}.");
        }
    }

    /// <summary>
    /// An empty string counts as missing, just like an absent key.
    /// </summary>
    public static string GetRequiredString(JsonObject? p, string name) =>
        GetOptionalString(p, name) is { Length: > 0 } s ? s : throw Required(name);

    /// <summary>
    /// An absent key or a JSON null gives null, but a number, bool, object or array is rejected,
    /// not converted.
    /// </summary>
    public static string? GetOptionalString(JsonObject? p, string name) => p?[name] switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        _ => throw new JsonRpcDispatchException(App + ".INVALID_INPUT", $"'{name}' must be a string."),
    };

    public static bool? GetOptionalBool(JsonObject? p, string name) => Optional<bool>(p, name);
    public static double? GetOptionalDouble(JsonObject? p, string name) => Optional<double>(p, name);
    public static int? GetOptionalInt(JsonObject? p, string name) => Optional<int>(p, name);
}
