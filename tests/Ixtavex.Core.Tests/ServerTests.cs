/*
 * Drives the plugin's line-based JSON-RPC server over a loopback TCP socket. Each test instance
 * installs a dispatcher with an add method and a Roslyn-backed run method, starts the server and
 * connects to it. It then writes one JSON request per line and reads one JSON reply per line. The
 * tests cover results and error codes, cancellation and time limits, captured console output, and
 * get_status and cancel being answered on a second connection while a script still runs. Dispose
 * closes the socket before it stops the server.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Ixtavex.Core.Tests;

public sealed class ServerTests : IDisposable
{
    /// <summary>
    /// Static, so every test in the class shares this one executor. The loop scripts are passed to
    /// its Prepare with exactly the code that is sent afterwards.
    /// </summary>
    static readonly RoslynExecutor Roslyn = new(typeof(Globals), ["System"], "TEST");
    readonly TcpClient _client = new();
    readonly StreamReader _reader;
    readonly StreamWriter _writer;

    public ServerTests()
    {
        PluginRuntime.App = "TEST";
        // The dispatcher gets each request's method name, its params and a cancellation token. add
        // sums a and b, so a=2, b=3 answers 5. run hands the token to the script and turns an
        // optional timeoutS into a TimeSpan, or null when it is absent. Any other name throws
        // JsonRpcDispatchException, whose code comes back under error.data.code.
        PluginRuntime.Dispatcher = async (method, p, cancel) => method switch
        {
            "add" => PluginRuntime.GetOptionalInt(p, "a") + PluginRuntime.GetOptionalInt(p, "b"),
            "run" => await Roslyn.ExecuteAsync(PluginRuntime.GetRequiredString(p, "code"), new Globals(), cancel,
                PluginRuntime.GetOptionalDouble(p, "timeoutS") is { } s ? TimeSpan.FromSeconds(s) : null),
            _ => throw new JsonRpcDispatchException("TEST.INVALID_INPUT", $"Unknown method '{method}'."),
        };
        // App and Dispatcher are static and are set before StartServer. The client then connects
        // on the port that PluginRuntime reports after the start.
        PluginRuntime.StartServer();
        _client.Connect("127.0.0.1", PluginRuntime.Port);
        _reader = new StreamReader(_client.GetStream());
        // With NewLine set to \n and AutoFlush on, each WriteLine sends exactly one complete
        // request line at once.
        _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true, NewLine = "\n" };
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts a server and stops it here,
    /// after its client is closed.
    /// </summary>
    public void Dispose()
    {
        _client.Dispose();
        PluginRuntime.StopServer();
    }

    /// <summary>
    /// Blocks until one reply line arrives. A closed stream yields null, and parsing that throws.
    /// </summary>
    JsonObject Read() => JsonNode.Parse(_reader.ReadLine()!)!.AsObject();

    /// <summary>
    /// Pairs a write with the next line read, so it only suits requests whose reply is the next one
    /// due.
    /// </summary>
    JsonObject Ask(string line)
    {
        _writer.WriteLine(line);
        return Read();
    }

    [Fact]
    public void ARequestGetsItsResultAndAFailureItsCode()
    {
        // 2 + 3 through add; the reply echoes the numeric id.
        var reply = Ask("""{"jsonrpc":"2.0","id":1,"method":"add","params":{"a":2,"b":3}}""");
        Assert.Equal(1, (int)reply["id"]!);
        Assert.Equal(5, (int)reply["result"]!);

        // A string id is echoed as a string. An unknown method gives code -32000, with the
        // dispatcher's own code under error.data.
        reply = Ask("""{"jsonrpc":"2.0","id":"x","method":"nope"}""");
        Assert.Equal("x", (string)reply["id"]!);
        Assert.Equal(-32000, (int)reply["error"]!["code"]!);
        Assert.Equal("TEST.INVALID_INPUT", (string)reply["error"]!["data"]!["code"]!);

        // Per the assertion, a non-numeric a is reported as TEST.INVALID_INPUT.
        reply = Ask("""{"jsonrpc":"2.0","id":2,"method":"add","params":{"a":"two"}}""");
        Assert.Equal("TEST.INVALID_INPUT", (string)reply["error"]!["data"]!["code"]!);

        // -32700 is the JSON-RPC parse error, answered even though no id could be read.
        Assert.Equal(-32700, (int)Ask("this is not json")["error"]!["code"]!);
        // The log at PluginLog.LogPath records handled requests together with their method.
        Assert.Contains("method=add", File.ReadAllText(PluginLog.LogPath));
    }

    [Fact]
    public void StatusAndCancelAreAnsweredBesideARunningScript()
    {
        // The run request is written without waiting for a reply. The one-second sleep gives the
        // endless loop time to start before status is asked.
        Roslyn.Prepare("for (;;) { }");
        _writer.WriteLine("""{"jsonrpc":"2.0","id":1,"method":"run","params":{"chat":"c1","code":"for (;;) { }"}}""");
        Thread.Sleep(1000);
        // Status and cancel go over a second connection while the first one still waits on the
        // running script.
        using var other = new TcpClient("127.0.0.1", PluginRuntime.Port);
        var reader = new StreamReader(other.GetStream());
        var writer = new StreamWriter(other.GetStream()) { AutoFlush = true };
        writer.Write("""{"jsonrpc":"2.0","id":7,"method":"get_status"}""" + "\n");
        var status = JsonNode.Parse(reader.ReadLine()!)!["result"]!;
        Assert.True((bool)status["IsRunning"]!);
        Assert.True((bool)status["OperationInProgress"]!);
        Assert.Equal("run", (string)status["CurrentOperation"]!);

        // cancel names the chat c1 given in run's params and answers cancelled = 1. After that,
        // the first connection receives run's TEST.CANCELLED error.
        writer.Write("""{"jsonrpc":"2.0","id":8,"method":"cancel","params":{"chat":"c1"}}""" + "\n");
        Assert.Equal(1, (int)JsonNode.Parse(reader.ReadLine()!)!["result"]!["cancelled"]!);
        Assert.Equal("TEST.CANCELLED", (string)Read()["error"]!["data"]!["code"]!);
    }

    [Fact]
    public void ACancelSentRightAfterItsRequestStopsIt()
    {
        // One write, so the cancel's line is read at once after the request's.
        _writer.Write("""{"jsonrpc":"2.0","id":1,"method":"run","params":{"chat":"c2","code":"for (;;) { }"}}""" + "\n" +
            """{"jsonrpc":"2.0","id":2,"method":"cancel","params":{"chat":"c2"}}""" + "\n");
        // Replies may come in either order, so the run's reply is picked out by id 1.
        var replies = new[] { Read(), Read() };
        Assert.Equal("TEST.CANCELLED", (string)replies.Single(r => (int)r["id"]! == 1)["error"]!["data"]!["code"]!);
    }

    [Fact]
    public void AScriptPastItsLimitTimesOut()
    {
        // timeoutS of 0.5 bounds the endless loop to half a second, and the reply reports
        // TEST.TIMEOUT.
        var reply = Ask("""{"jsonrpc":"2.0","id":1,"method":"run","params":{"code":"while (true);","timeoutS":0.5}}""");
        Assert.Equal("TEST.TIMEOUT", (string)reply["error"]!["data"]!["code"]!);
    }

    [Fact]
    public void AScriptAnswersItsValueWithWhatItPrinted()
    {
        // Answer + 1 comes back as 43. Text written to Console comes back as output, beside
        // result.
        var reply = Ask("""{"jsonrpc":"2.0","id":1,"method":"run","params":{"code":"Console.Write(\"hi\"); return Answer + 1;"}}""");
        Assert.Equal(43, (int)reply["result"]!["result"]!);
        Assert.Equal("hi", (string)reply["result"]!["output"]!);
    }

    [Fact]
    public void OverlappingScriptsEachAnswerWhatTheyPrintedAndTheConsoleIsTheHostsAfter()
    {
        // The test's own writer replaces Console.Out, so it can show afterwards that the script
        // runs left it in place.
        var (host, saved) = (new StringWriter(), Console.Out);
        Console.SetOut(host);
        try
        {
            // Each prints again only once the other has started, and ends only once the other has printed twice, so
            // the two runs overlap whichever starts first.
            var key = "overlap-" + Guid.NewGuid();
            // Each script prints me1, sets its flag to 1 in AppDomain data, and waits for the
            // other's flag. It then prints me2, sets its flag to 2 and waits for the other's 2.
            // The Guid in the key keeps these flags apart from any left by earlier runs in the
            // process.
            string Printing(string me, string other) => $"var d = AppDomain.CurrentDomain; Console.Write(\"{me}1\"); d.SetData(\"{key}{me}\", 1); " +
                $"while (d.GetData(\"{key}{other}\") == null) await System.Threading.Tasks.Task.Delay(10); Console.Write(\"{me}2\"); d.SetData(\"{key}{me}\", 2); " +
                $"while ((int)d.GetData(\"{key}{other}\") != 2) await System.Threading.Tasks.Task.Delay(10); return 0;";
            var (a, b) = (Printing("A", "B"), Printing("B", "A"));
            Roslyn.Prepare(a);
            Roslyn.Prepare(b);
            // Both requests go out in one write. JsonObject builds each line, so the quotes inside
            // the code are escaped.
            _writer.Write(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "run", ["params"] = new JsonObject { ["code"] = a } }.ToJsonString() + "\n" +
                new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 2, ["method"] = "run", ["params"] = new JsonObject { ["code"] = b } }.ToJsonString() + "\n");
            var replies = new[] { Read(), Read() };
            // Each output holds only its own prints, although the two runs interleaved in time.
            Assert.Equal("A1A2", (string)replies.Single(r => (int)r["id"]! == 1)["result"]!["output"]!);
            Assert.Equal("B1B2", (string)replies.Single(r => (int)r["id"]! == 2)["result"]!["output"]!);
            // Once both runs are over, Console writes reach the host's writer again.
            Console.Write("after");
            Assert.Equal("after", host.ToString());
        }
        finally { Console.SetOut(saved); }
    }
}
