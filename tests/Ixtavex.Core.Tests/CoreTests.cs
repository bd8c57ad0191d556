/*
 * Unit tests for the shared core: compiling scripts and refusing sandbox violations, rewriting
 * save paths, checking typed commands, masking the log, the check-in note, and near-name
 * suggestions. One static executor is built over the Globals type with System and System.IO
 * imported and "TEST" as its error prefix. Every refusal is a JsonRpcDispatchException whose Code
 * and Message the tests inspect.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixtavex.Core.Tests;

public class CoreTests
{
    /// <summary>
    /// The third argument becomes the error-code prefix, as TEST.COMPILATION_ERROR shows.
    /// </summary>
    static readonly RoslynExecutor Roslyn = new(typeof(Globals), ["System", "System.IO"], "TEST");

    /// <summary>
    /// The `is var` pattern always matches, so the result is always "Code: Message", letting one
    /// string check both.
    /// </summary>
    static string Refused(string code) =>
        Assert.Throws<JsonRpcDispatchException>(() => Roslyn.Prepare(code)) is var e ? $"{e.Code}: {e.Message}" : "";

    [Fact]
    public void ACompileErrorNamesTheNearestName()
    {
        // Both names are misspelt, so the error has two suggestions: Math among several, joined by
        // commas, and Answer alone, ending in "?".
        var error = Refused("Mathh.Abs(Answr);");
        Assert.StartsWith("TEST.COMPILATION_ERROR", error);
        Assert.True(error.Contains("Did you mean: Math,"), error);
        Assert.Contains("Did you mean: Answer?", error);
    }

    [Fact]
    public void TheSandboxRefusesDeniedCallsAndAnswersFileWritesWithReturningTheData()
    {
        Assert.Contains("System.Diagnostics.Process is not available", Refused("System.Diagnostics.Process.Start(\"sh\");"));
        // A file write is refused as a sandbox violation with a hint to return the data.
        var write = Refused("File.WriteAllText(\"a.txt\", \"x\");");
        Assert.StartsWith("TEST.SANDBOX_VIOLATION", write);
        Assert.Contains("Return the data instead", write);
    }

    [Fact]
    public void FullAccessStillRefusesWhatEndsTheHost()
    {
        // Full access lets the file write compile, but Environment.Exit is still refused, and its
        // message does not offer full access as a way out.
        Roslyn.Prepare("File.WriteAllText(\"a.txt\", \"x\");", full: true);
        var e = Assert.Throws<JsonRpcDispatchException>(() => Roslyn.Prepare("Environment.Exit(1);", full: true));
        Assert.DoesNotContain("Full access", e.Message);
    }

    [Fact]
    public void FenceGuardsTheSavePathAndRefusesAnUncheckableCall()
    {
        var fenced = ScriptSandbox.Fence("doc.SaveAs(@\"C:\\elsewhere\\a.rvt\");", new JsonObject { ["allowed"] = new JsonArray("C:\\project") });
        // The SaveAs argument is wrapped in Inside, with the allowed folders embedded as an
        // escaped string literal.
        Assert.Equal("doc.SaveAs(global::Ixtavex.Core.ScriptSandbox.Inside(@\"C:\\elsewhere\\a.rvt\", \"C:\\\\project\"));", fenced);
        // Without allowed folders the code is left unchanged.
        Assert.Equal("doc.SaveAs(p);", ScriptSandbox.Fence("doc.SaveAs(p);", new JsonObject()));
        // A method group has no argument to wrap, so it is refused with the App-prefixed OUTSIDE
        // code.
        var e = Assert.Throws<JsonRpcDispatchException>(() => ScriptSandbox.Fence("var save = doc.Save;", new JsonObject { ["allowed"] = new JsonArray("C:\\p") }));
        Assert.Equal("IXTAVEX.OUTSIDE".Replace("IXTAVEX", PluginRuntime.App), e.Code);
    }

    [Fact]
    public void InsidePassesABareNameButChecksARelativePathWithoutAnExtension()
    {
        // A bare name with no directory part is returned unchanged.
        Assert.Equal("draft", ScriptSandbox.Inside("draft", "/project"));
        // Checked against the folders, not handed back as a name (the check itself is Win32's, so any refusal counts here).
        Assert.ThrowsAny<Exception>(() => ScriptSandbox.Inside("../../elsewhere/a", "/project"));
    }

    [Fact]
    public void CommandRefusesLispCodeLoadingAndClosing()
    {
        // Each entry is "alias, *command", so AP, NP and L resolve to APPLOAD, NOTEPAD and LINE.
        var aliases = ScriptSandbox.Aliases(["AP, *APPLOAD", "NP, NOTEPAD", "L, *LINE"]);
        ScriptSandbox.Command("L 0,0 10,10", aliases);
        // Plain LISP such as handent is allowed, while a `(command ...)` call is refused.
        ScriptSandbox.Command("(handent \"1A\") SELECT", aliases);
        Assert.Throws<JsonRpcDispatchException>(() => ScriptSandbox.Command("(command \"LINE\")", aliases));
        Assert.Throws<JsonRpcDispatchException>(() => ScriptSandbox.Command("AP", aliases));
        Assert.Throws<JsonRpcDispatchException>(() => ScriptSandbox.Command("NP", aliases));
        // NETL is refused, as are APPLOAD and NOTEPAD through their aliases.
        Assert.Throws<JsonRpcDispatchException>(() => ScriptSandbox.Command("NETL", aliases));
        // The leading underscore does not get QSAVE past the check.
        Assert.Contains("civil3d_save", Assert.Throws<JsonRpcDispatchException>(() => ScriptSandbox.Command("_QSAVE", aliases)).Message);
        // Full access lifts the refusal of `(command ...)`.
        ScriptSandbox.Command("(command \"LINE\")", aliases, full: true);
    }

    [Fact]
    public void TheLogMasksEmailsPathsAndFileNames()
    {
        PluginLog.Info("from ann@example.com at C:\\Users\\ann\\x and /home/ann/y, model Tower B.rvt");
        var line = File.ReadAllLines(PluginLog.LogPath).Last();
        Assert.Contains("<email>", line);
        Assert.Contains("<path>", line);
        // The user name inside the email and paths is masked too, and so is the model's file name.
        Assert.DoesNotContain("ann", line);
        Assert.DoesNotContain("Tower", line);
    }

    [Fact]
    public void TheCheckInNoteListsTheOpenFilesAndGoesOnStop()
    {
        // The lister returns two paths, a name without a path, and an empty string.
        CheckIn.Start("Test", () => ["/models/a.rvt", "Project1", "", "/models/b.rvt"]);
        var path = Path.Combine(CheckIn.Folder, $"{CheckIn.Pid}.json");
        // The path is given in a different case, and b.rvt then drops out of the note, so the
        // match there ignores case.
        CheckIn.Update("/MODELS/B.RVT");
        var note = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal("Test", (string)note["program"]!);
        Assert.Equal(PluginRuntime.Port, (int)note["port"]!);
        // Only a.rvt is left as a file, "Project1" counts as a virtual file, and the empty string
        // appears in neither list.
        Assert.Equal(["/models/a.rvt"], note["files"]!.AsArray().Select(f => (string)f!));
        Assert.Equal(["Project1"], note["virtualFiles"]!.AsArray().Select(f => (string)f!));
        CheckIn.Stop();
        // Stop deletes the note.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void NearestFindsCloseNamesOrNone()
    {
        // The duplicate GetElement appears once, the order of the candidates is kept, and Delete
        // is too far off to be suggested.
        Assert.Equal(["GetElement", "GetElements"], Suggestions.Nearest("getelemnt", ["GetElement", "GetElements", "Delete", "GetElement"]));
        Assert.Empty(Suggestions.Nearest("Wall", ["Floor", "Roof"]));
    }
}
