/*
 * Runs the IDEA helper's Program.Main in-process against a sleep process whose id is passed in
 * IXTAVEX_IDEA_PID, then talks JSON-RPC to it over the loopback port. Helper is a class fixture,
 * so every HelperTests test shares one running helper and closes the projects it opens.
 * ServiceEndTests builds its own helper and kills the process, to check that Main ends with 0 and
 * removes its check-in note. Parallel runs are turned off for the assembly, because the
 * environment variables and PluginRuntime.Port are process-wide.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Ixtavex.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtavex.Idea.Tests;

/// <summary>The helper started through its Main against a live process standing for IDEA's service.</summary>
public sealed class Helper : IDisposable
{
    /// <summary>
    /// One folder per test process id, so separate runs of the suite do not share windows, logs or
    /// project copies.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ixtavex-idea-" + Environment.ProcessId);
    /// <summary>
    /// A process that sleeps for 600 seconds. Its id is handed to the helper, and killing it makes
    /// Main end.
    /// </summary>
    public readonly Process Service = Process.Start("sleep", "600");
    public readonly Task<int> Main;
    readonly StreamReader _reader;
    readonly StreamWriter _writer;
    /// <summary>
    /// Request ids count up per helper, starting at 1.
    /// </summary>
    int _id;

    public Helper()
    {
        // The windows folder and the plugin log point into Folder, and all three variables are set
        // before Main is called.
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("IXTAVEX_WINDOWS", Path.Combine(Folder, "windows"));
        Environment.SetEnvironmentVariable("IXTAVEX_PLUGIN_LOG", Path.Combine(Folder, "plugin.log"));
        Environment.SetEnvironmentVariable("IXTAVEX_IDEA_PID", Service.Id.ToString());
        // Main is not awaited, because it keeps running as the helper's server. Its Task<int> is
        // kept so a test can wait for the exit code.
        Main = Program.Main();
        // Polls up to 100 times, 100 ms apart, which is about ten seconds in all, for the check-in
        // note. If the note never appears, the constructor goes on to connect anyway.
        for (var i = 0; i < 100 && !File.Exists(Note); i++) Thread.Sleep(100);
        var client = new TcpClient("127.0.0.1", PluginRuntime.Port);
        _reader = new StreamReader(client.GetStream());
        _writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
    }

    /// <summary>
    /// The note is named after the service's process id, inside CheckIn.Folder.
    /// </summary>
    public string Note => Path.Combine(CheckIn.Folder, $"{Service.Id}.json");

    public JsonObject Ask(string method, JsonObject? parameters = null)
    {
        // Missing parameters are sent as an empty object. The next line read is taken as this
        // request's reply.
        _writer.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++_id, ["method"] = method, ["params"] = parameters ?? [] }.ToJsonString());
        return JsonNode.Parse(_reader.ReadLine()!)!.AsObject();
    }

    public void Dispose()
    {
        // Kills the sleep process unless a test already did.
        if (!Service.HasExited) Service.Kill();
    }
}

public class HelperTests(Helper helper) : IClassFixture<Helper>
{
    /// <summary>
    /// Reads error.data.code, and throws if the reply carries no error.
    /// </summary>
    static string Code(JsonObject reply) => (string)reply["error"]!["data"]!["code"]!;

    static string Sample()
    {
        // Each call copies the sample into Folder under a fresh name, so no test opens or changes
        // a file that another test uses.
        var copy = Path.Combine(Helper.Folder, $"sample-{Guid.NewGuid():N}.ideaCon");
        // The relative path climbs from the test output folder to the stubs folder.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/IdeaStatiCa/sample.ideaCon"), copy);
        return copy;
    }

    [Fact]
    public void HealthNamesThePortAndTheCheckInNoteListsOpenFiles()
    {
        // The health reply's Port is the one this client connected to.
        Assert.Equal(PluginRuntime.Port, (int)helper.Ask("getIdeaHealth")["result"]!["Port"]!);
        var sample = Sample();
        helper.Ask("openProject", new() { ["path"] = sample });
        // Opening a project rewrites the note with the port and the list of open files.
        var note = JsonNode.Parse(File.ReadAllText(helper.Note))!;
        Assert.Equal(PluginRuntime.Port, (int)note["port"]!);
        Assert.Contains(sample, note["files"]!.AsArray().Select(f => (string)f!));
        // Open names the active file and is gone once that file is closed.
        Assert.Equal(sample, (string)helper.Ask("getIdeaHealth")["result"]!["Open"]!);
        helper.Ask("closeProject", new() { ["path"] = sample });
        Assert.Null(helper.Ask("getIdeaHealth")["result"]!["Open"]);
    }

    [Fact]
    public void ANewProjectIsSavedOnceThenReopens()
    {
        var path = Path.Combine(Helper.Folder, "new.ideaCon");
        // None is refused. Per the assertions, the message lists accepted codes such as ECEN but
        // not None.
        var wrong = helper.Ask("newProject", new() { ["path"] = path, ["code"] = "None" });
        Assert.Equal("IDEA.INVALID_INPUT", Code(wrong));
        Assert.Contains("ECEN", (string)wrong["error"]!["message"]!);
        Assert.DoesNotContain("None,", (string)wrong["error"]!["message"]!);

        // Lower-case ecen is accepted, and newProject writes the file at once.
        helper.Ask("newProject", new() { ["path"] = path, ["code"] = "ecen" });
        Assert.True(File.Exists(path));
        // Per the assertions, a save right after creation answers Saved false, and the same save
        // after an executeCode run answers true.
        Assert.False((bool)helper.Ask("saveProject", new() { ["path"] = path })["result"]!["Saved"]!);
        helper.Ask("executeCode", new() { ["code"] = "return 1;" });
        Assert.True((bool)helper.Ask("saveProject", new() { ["path"] = path })["result"]!["Saved"]!);
        Assert.True((bool)helper.Ask("closeProject", new() { ["path"] = path })["result"]!["Closed"]!);
        // Once the project is closed, its path has no document left to save.
        Assert.Equal("IDEA.NO_DOCUMENT", Code(helper.Ask("saveProject", new() { ["path"] = path })));
        Assert.Equal(path, (string)helper.Ask("openProject", new() { ["path"] = path })["result"]!["File"]!);
        helper.Ask("closeProject", new() { ["path"] = path });
    }

    [Fact]
    public void AScriptUsesTheClientAndTheOpenProject()
    {
        var sample = Sample();
        helper.Ask("openProject", new() { ["path"] = sample });
        // The same file under another spelling is only made active again.
        helper.Ask("openProject", new() { ["path"] = Path.Combine(Helper.Folder, ".", Path.GetFileName(sample)) });
        // Exactly one key equals the original path, so the second spelling added no new entry.
        Assert.Single(CommandDispatcher.Projects.Keys, k => k == sample);
        // The script uses the globals Client, ProjectId and Say. Say's text comes back in output
        // with a trailing newline.
        var reply = helper.Ask("executeCode", new() { ["code"] = "var c = await Client.Connection.GetConnectionsAsync(ProjectId); Say(\"n=\" + c.Count); return c.Select(x => x.Name);" })["result"]!;
        Assert.Equal(["Beam to column", "Base plate"], reply["result"]!.AsArray().Select(n => (string)n!));
        Assert.Equal("n=2\n", (string)reply["output"]!);
        // ProjectID, with a capital D, is not a global, so the script does not compile.
        Assert.Equal("IDEA.COMPILATION_ERROR", Code(helper.Ask("executeCode", new() { ["code"] = "return ProjectID;" })));
        helper.Ask("closeProject", new() { ["path"] = sample });
        // With its only project closed, a script answers IDEA.NO_DOCUMENT.
        Assert.Equal("IDEA.NO_DOCUMENT", Code(helper.Ask("executeCode", new() { ["code"] = "return 1;" })));
    }

    [Fact]
    public void CaptureAnswersAConnectionsPicture()
    {
        var sample = Sample();
        helper.Ask("openProject", new() { ["path"] = sample });
        // Without a connection parameter, the first connection is captured. Png is base64, and its
        // first four bytes are the PNG signature.
        var first = helper.Ask("capture")["result"]!;
        Assert.Equal("Beam to column", (string)first["Name"]!);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], Convert.FromBase64String((string)first["Png"]!)[..4]);
        // Connections are picked by number, starting at 1, so 2 is Base plate.
        Assert.Equal("Base plate", (string)helper.Ask("capture", new() { ["connection"] = 2 })["result"]!["Name"]!);
        // Number 9 is past the two connections. The error lists the connections by number and
        // name.
        var missing = helper.Ask("capture", new() { ["connection"] = 9 });
        Assert.Equal("IDEA.NOT_FOUND", Code(missing));
        Assert.Contains("1 Beam to column, 2 Base plate", (string)missing["error"]!["message"]!);
        helper.Ask("closeProject", new() { ["path"] = sample });
    }

    [Fact]
    public void DescribeTypeAndAnUnknownMethod()
    {
        // describeType answers member signatures as C#-like text.
        Assert.Contains("property Guid ProjectId { get; set; }", helper.Ask("describeType", new() { ["type"] = "ConProject" })["result"]!["members"]!.AsArray().Select(m => (string)m!));
        // The error for an unknown method lists the known method names.
        var unknown = helper.Ask("openModel");
        Assert.Equal("IDEA.INVALID_INPUT", Code(unknown));
        Assert.Contains("capture, describeType", (string)unknown["error"]!["message"]!);
    }
}

public class ServiceEndTests
{
    [Fact]
    public void WhenTheServiceEndsTheHelperRemovesItsNoteAndReturnsZero()
    {
        // This test builds its own helper rather than using the fixture, because killing the
        // service ends that helper's Main.
        using var helper = new Helper();
        Assert.True(File.Exists(helper.Note));
        helper.Service.Kill();
        // Main ends by itself within 30 seconds of the process ending, returns 0 and deletes the
        // note.
        Assert.True(helper.Main.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(0, helper.Main.Result);
        Assert.False(File.Exists(helper.Note));
    }
}
