/*
 * Integration tests that drive the Civil 3D plugin through one shared Host fixture. `Result`
 * returns a reply's result, `Ask` returns the whole reply so its error can be read, and
 * `Send`/`Read` split a request from its answer. Each test opens or creates drawings, runs scripts
 * through `executeCode`, and checks modified state, saving, plotting, command checks and serve
 * mode. Every test closes the drawings it opened, so the shared host starts the next test without
 * them.
 */
using System.IO;
using System.Text.Json.Nodes;
using Ixtavex.Core;

namespace Ixtavex.Civil3d.Tests;

/// <summary>
/// xUnit builds one Host for the whole class and hands it to each test, so state left in the host
/// carries over between tests.
/// </summary>
public class CivilTests(Host host) : IClassFixture<Host>
{
    /// <summary>
    /// Draws a two-vertex polyline from (0,0) to (10,5) in the current space inside the script's
    /// Transaction and returns its handle; its midpoint (5, 2.5) is the view centre checked below.
    /// </summary>
    const string DrawPolyline = """
        var pl = new Polyline();
        pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(10, 5), 0, 0, 0);
        var space = (BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite);
        space.AppendEntity(pl);
        Transaction.AddNewlyCreatedDBObject(pl, true);
        return pl.Handle.ToString();
        """;

    /// <summary>
    /// Creates an unsaved drawing and returns the name the host gave it.
    /// </summary>
    string New() => (string)host.Result("newDrawing")["name"]!;

    /// <summary>
    /// Yields a real file on disk that tests can reopen, writable or read-only.
    /// </summary>
    string Saved()
    {
        var name = New();
        // The "N" format gives 32 hex digits with no hyphens, so each call writes a new file in
        // Host.Folder.
        var path = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N") + ".dwg");
        host.Result("saveDrawing", new() { ["path"] = path });
        // Closing here leaves the file free for the caller's openDrawing.
        host.Result("closeDrawing", new() { ["name"] = name });
        return path;
    }

    [Fact]
    public void HealthListAndTheCheckInNoteFollowTheDrawings()
    {
        // The health reply reports the same port the runtime listens on.
        Assert.Equal(PluginRuntime.Port, (int)host.Result("getCivil3dHealth")["port"]!);
        var name = New();
        var listed = host.Result("listDrawings").AsArray();
        Assert.Contains(listed, d => (string)d!["name"]! == name && (bool)d["active"]!);
        // The check-in note is a JSON file named after the process id; an unsaved drawing is
        // listed under virtualFiles.
        var note = JsonNode.Parse(File.ReadAllText(Path.Combine(CheckIn.Folder, $"{CheckIn.Pid}.json")))!;
        Assert.Contains(name, note["virtualFiles"]!.AsArray().Select(f => (string)f!));
        host.Result("closeDrawing", new() { ["name"] = name });
        // The note is read again after the close, so it must be rewritten when a drawing goes
        // away.
        note = JsonNode.Parse(File.ReadAllText(Path.Combine(CheckIn.Folder, $"{CheckIn.Pid}.json")))!;
        Assert.DoesNotContain(name, note["virtualFiles"]!.AsArray().Select(f => (string)f!));
    }

    [Fact]
    public void AScriptDrawsAndMarksTheDrawingModified()
    {
        var name = New();
        // A fresh drawing starts unmodified, so the later true comes from the script alone.
        Assert.False((bool)host.Result("isModified", new() { ["name"] = name })["modified"]!);
        var handle = (string)host.Result("executeCode", new() { ["code"] = DrawPolyline })!;
        Assert.Matches("^[0-9A-F]+$", handle);
        // the view follows what the script added
        Assert.Equal([5.0, 2.5], host.Result("executeCode", new() { ["code"] = "var c = Document.Editor.GetCurrentView().CenterPoint; return new[] { c.X, c.Y };" }).AsArray().Select(v => (double)v!));
        Assert.True((bool)host.Result("isModified", new() { ["name"] = name })["modified"]!);
        // The misspelt `Databse` fails to compile and the error code carries the CIVIL3D prefix.
        Assert.Equal("CIVIL3D.COMPILATION_ERROR", Host.Code(host.Ask("executeCode", new() { ["code"] = "return Databse;" })));
        host.Result("closeDrawing", new() { ["name"] = name });
    }

    [Fact]
    public void AReadOnlyScriptCommitsNothing()
    {
        var path = Saved();
        host.Result("openDrawing", new() { ["path"] = path });
        // With readOnly the script still runs but nothing is committed, so the drawing, named here
        // by its full path, stays unmodified.
        host.Result("executeCode", new() { ["code"] = DrawPolyline, ["readOnly"] = true });
        Assert.False((bool)host.Result("isModified", new() { ["name"] = path })["modified"]!);
        host.Result("closeDrawing", new() { ["name"] = path });
    }

    [Fact]
    public void SavingAsThenInPlaceAndCheckpointsSaveOnlyChanges()
    {
        var name = New();
        // A drawing that has never had a path refuses both a plain save and a close with save.
        Assert.Equal("CIVIL3D.NEVER_SAVED", Host.Code(host.Ask("saveDrawing")));
        Assert.Equal("CIVIL3D.NEVER_SAVED", Host.Code(host.Ask("closeDrawing", new() { ["name"] = name, ["save"] = true })));
        var path = Path.Combine(Host.Folder, "site.dwg");
        Assert.Equal("saveas", (string)host.Result("saveDrawing", new() { ["path"] = path })["savedBy"]!);
        Assert.True(File.Exists(path));
        host.Result("closeDrawing", new() { ["name"] = name });
        host.Result("openDrawing", new() { ["path"] = path });
        host.Result("executeCode", new() { ["code"] = DrawPolyline });
        Assert.Equal("qsave", (string)host.Result("saveDrawing")["savedBy"]!);
        // A drawing can be named by file name alone as well as by full path.
        Assert.False((bool)host.Result("isModified", new() { ["name"] = "site.dwg" })["modified"]!);
        host.Result("executeCode", new() { ["code"] = DrawPolyline });
        // A checkpoint saves only when there are changes: the new polyline makes the first one
        // save, and the second finds nothing left to save.
        Assert.True((bool)host.Result("checkpoint", new() { ["name"] = "site.dwg" })["saved"]!);
        Assert.False((bool)host.Result("checkpoint", new() { ["name"] = "site.dwg" })["saved"]!);
        host.Result("closeDrawing", new() { ["name"] = path });
    }

    [Fact]
    public void AReadOnlyDrawingIsNotSavedOverItsFile()
    {
        var path = Saved();
        // Opened read-only, so the script's change must not reach the file.
        host.Result("openDrawing", new() { ["path"] = path, ["readOnly"] = true });
        host.Result("executeCode", new() { ["code"] = DrawPolyline });
        Assert.Equal("CIVIL3D.READ_ONLY", Host.Code(host.Ask("saveDrawing")));
        // The checkpoint reports readOnly instead of saving.
        Assert.True((bool)host.Result("checkpoint", new() { ["name"] = path })["readOnly"]!);
        host.Result("closeDrawing", new() { ["name"] = path });
    }

    [Fact]
    public void ABackgroundDrawingIsSavedAndTheActiveOneRestored()
    {
        var path = Saved();
        host.Result("openDrawing", new() { ["path"] = path });
        host.Result("executeCode", new() { ["code"] = DrawPolyline });
        // The new drawing becomes active, which leaves the saved one in the background.
        var other = New();
        Assert.True((bool)host.Result("listDrawings").AsArray().Single(d => (string)d!["path"]! == path)!["modified"]!);
        // Saving by file name reaches the background drawing, and the active drawing stays the one
        // it was, as the next check shows.
        host.Result("saveDrawing", new() { ["name"] = Path.GetFileName(path) });
        var listed = host.Result("listDrawings").AsArray();
        Assert.Contains(listed, d => (string)d!["name"]! == other && (bool)d["active"]!);
        host.Result("activateDrawing", new() { ["name"] = Path.GetFileName(path) });
        Assert.False((bool)host.Result("isModified", new() { ["name"] = path })["modified"]!);
        host.Result("closeDrawing", new() { ["name"] = other });
        host.Result("closeDrawing", new() { ["name"] = path, ["save"] = true });
        // Once closed, the drawing can no longer be activated by path.
        Assert.Equal("CIVIL3D.NO_DRAWING", Host.Code(host.Ask("activateDrawing", new() { ["name"] = path })));
    }

    [Fact]
    public void PlotWritesALayoutToPdf()
    {
        var name = New();
        var pdf = Path.Combine(Host.Folder, "layout1.pdf");
        host.Result("plot", new() { ["layout"] = "Layout1", ["out"] = pdf });
        // A PDF file starts with the "%PDF" header.
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        // An unknown layout comes back as an error reply, not an exception.
        Assert.NotNull(host.Ask("plot", new() { ["layout"] = "Nowhere", ["out"] = pdf })["error"]);
        host.Result("closeDrawing", new() { ["name"] = name });
    }

    [Fact]
    public void TypedCommandsAreCheckedAndUnknownMethodsListed()
    {
        var name = New();
        // An accepted command is echoed back as sent.
        Assert.Equal("REGEN", (string)host.Result("postCommand", new() { ["command"] = "REGEN" })["sent"]!);
        // A LISP expression is refused as invalid input.
        Assert.Equal("CIVIL3D.INVALID_INPUT", Host.Code(host.Ask("postCommand", new() { ["command"] = "(command \"SHELL\")" })));
        // QSAVE is refused, and the message points to civil3d_save instead.
        Assert.Contains("civil3d_save", (string)host.Ask("postCommand", new() { ["command"] = "QSAVE" })["error"]!["message"]!);
        // describeType lists members as C#-like signatures.
        Assert.Contains("property ObjectId CurrentSpaceId { get; }", host.Result("describeType", new() { ["type"] = "Autodesk.AutoCAD.DatabaseServices.Database" })["members"]!.AsArray().Select(m => (string)m!));
        // An unknown method's error lists the known methods, listDrawings among them.
        Assert.Contains("listDrawings", (string)host.Ask("openModel")["error"]!["message"]!);
        host.Result("closeDrawing", new() { ["name"] = name });
    }

    [Fact]
    public void ServeModeRunsTheSameJobsOnTheCommandLine()
    {
        var name = New();
        host.Result("postCommand", new() { ["command"] = "IXTAVEXSERVE" });
        // Polls at most 50 × 100 ms = 5 s for serve mode to set up its queue.
        for (var i = 0; i < 50 && PluginRuntime.ServeQueue == null; i++) Thread.Sleep(100);
        try
        {
            Assert.True((bool)host.Result("getCivil3dHealth")["serving"]!);
            Assert.Matches("^[0-9A-F]+$", (string)host.Result("executeCode", new() { ["code"] = DrawPolyline })!);
        }
        finally { PluginRuntime.ServeQueue?.CompleteAdding(); }
        // Waits for serve mode to clear its queue before the drawing is closed through the normal
        // path.
        for (var i = 0; i < 50 && PluginRuntime.ServeQueue != null; i++) Thread.Sleep(100);
        host.Result("closeDrawing", new() { ["name"] = name });
    }

    [Fact]
    public void AWriteHandedOnAsServeModeTakesTheThreadIsAnsweredAndLogsItsWait()
    {
        var name = New();
        host.Result("executeCode", new() { ["code"] = "return 0;" });
        // the first script holds AutoCAD's thread, then takes it for serve mode, the second waiting for it
        host.Send("executeCode", new() { ["code"] = "var t = DateTime.Now; while ((DateTime.Now - t).TotalMilliseconds < 1500) { } Ixtavex.Civil3d.PluginEntry.Serve(); return 1;" });
        // After 800 ms the first script is still spinning, so the second request has to wait.
        Thread.Sleep(800);
        host.Send("executeCode", new() { ["code"] = "return 2;", ["description"] = "queued behind" });
        // The queued script is answered first, through serve mode, while the first script is still
        // inside Serve.
        try { Assert.Equal(2, (int)host.Read()["result"]!); }
        finally
        {
            for (var i = 0; i < 50 && PluginRuntime.ServeQueue == null; i++) Thread.Sleep(100);
            PluginRuntime.ServeQueue?.CompleteAdding();
        }
        // The first script returns only after its serve mode has been ended.
        Assert.Equal(1, (int)host.Read()["result"]!);
        var line = File.ReadLines(Path.Combine(Host.Folder, "plugin.log")).Last(l => l.Contains("description=\"queued behind\""));
        // The queued request waited for about the remaining 1500 − 800 = 700 ms of spinning, so
        // its logged waitMs must fall between 250 and 5000.
        Assert.InRange(int.Parse(System.Text.RegularExpressions.Regex.Match(line, "waitMs=([0-9]+)").Groups[1].Value), 250, 5000);
        for (var i = 0; i < 50 && PluginRuntime.ServeQueue != null; i++) Thread.Sleep(100);
        host.Result("closeDrawing", new() { ["name"] = name });
    }
}
