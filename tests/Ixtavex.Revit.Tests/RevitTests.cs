using System.Text.Json.Nodes;
using Ixtavex.Core;

namespace Ixtavex.Revit.Tests;

public class RevitTests(Host host) : IClassFixture<Host>
{
    [Fact]
    public void HealthAndANewProjectOpened()
    {
        Assert.Equal(PluginRuntime.Port, (int)host.Result("getRevitHealth")["port"]!);
        var path = host.Project();
        Assert.StartsWith(Path.GetFileNameWithoutExtension(path), (string)host.Result("getRevitHealth")["title"]!);
        var note = JsonNode.Parse(File.ReadAllText(Path.Combine(CheckIn.Folder, $"{CheckIn.Pid}.json")))!;
        Assert.Contains(path, note["files"]!.AsArray().Select(f => (string)f!));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void AScriptAnswersItsValueAndATrialLeavesTheModel()
    {
        var path = host.Project();
        var reply = host.Result("executeCode", new() { ["path"] = path, ["code"] = "Console.Write(\"hi\"); return Doc.Title;" });
        Assert.StartsWith(Path.GetFileNameWithoutExtension(path), (string)reply["result"]!);
        Assert.Equal("hi", (string)reply["output"]!);
        Assert.Equal("REVIT.COMPILATION_ERROR", Host.Code(host.Ask("executeCode", new() { ["path"] = path, ["code"] = "return Dok.Title;" })));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void PrintMakesWallsAndAFloorAndQueryReadsThem()
    {
        var path = host.Project();
        var made = host.Result("print", new()
        {
            ["path"] = path,
            ["objects"] = JsonNode.Parse("""
                [{"id":"L1","order":0,"builder":"level","name":"Level 1","elevation":0},
                 {"id":"W1","order":1,"builder":"line","type":"Basic Wall: Generic - 200mm","level":"L1","line":[[0,0],[6000,0]],"settings":{"height":3000}},
                 {"id":"W2","order":2,"builder":"line","type":"Basic Wall: Generic - 200mm","level":"L1","line":[[6000,0],[6000,4000]]},
                 {"id":"F1","order":3,"builder":"outline","type":"Floor: Generic 150mm","level":"L1","outline":[[0,0],[6000,0],[6000,4000],[0,4000]]}]
                """),
        });
        Assert.Contains("W1", made["made"]!.AsObject().Select(p => p.Key));
        Assert.Contains("F1", made["made"]!.AsObject().Select(p => p.Key));
        Assert.Contains("W2", made["failed"]!.AsArray().Select(f => (string)f!["id"]!));
        var walls = host.Result("query", new() { ["path"] = path, ["category"] = "Walls", ["show"] = new JsonArray("type", "length") });
        Assert.Equal(1, (int)walls["count"]!);
        Assert.Contains("Did you mean: Walls?", (string)host.Ask("query", new() { ["path"] = path, ["category"] = "Wals" })["error"]!["message"]!);
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void DescribeTypeAndAnUnknownMethod()
    {
        Assert.Contains("property Double X { get; }", host.Result("describeType", new() { ["type"] = "Autodesk.Revit.DB.XYZ" })["members"]!.AsArray().Select(m => (string)m!));
        Assert.Equal("REVIT.INVALID_INPUT", Host.Code(host.Ask("openModel")));
    }
}
