/*
 * Exercises the Revit add-in's jobs through the shared Host. Each test makes its own project, runs
 * C# through executeCode or calls a job such as query, dependents, saveDocument, reloadLinks or
 * print, and closes what it opened, because every test talks to the same running add-in. Scripts
 * use the globals Doc and Transact. Run merges extra executeCode options into the params: trial,
 * made, allowDeletes, answersDir and answersStem. The assertions pin down the error codes and
 * message wording that the jobs answer.
 */
using System.Text.Json.Nodes;
using Ixtavex.Core;

namespace Ixtavex.Revit.Tests;

/// <summary>The model jobs over the socket, and the rules they rest on.</summary>
public class ModelTests(Host host) : IClassFixture<Host>
{
    /// <summary>
    /// Takes the first Level and the first WallType the collectors return. Scripts append their own
    /// code after it.
    /// </summary>
    const string Setup = "var lvl = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().First(); " +
        "var wt = new FilteredElementCollector(Doc).OfClass(typeof(WallType)).First(); ";
    /// <summary>A 20 ft (6096 mm) wall on the first level; answers its unique id.</summary>
    const string Wall = Setup + "return Transact(\"wall\", () => Wall.Create(Doc, Line.CreateBound(new XYZ(0,0,0), new XYZ(20,0,0)), wt.Id, lvl.Id, 10, 0, false, false)).UniqueId;";
    /// <summary>
    /// Counts every Wall in Doc; tests compare this count after each step.
    /// </summary>
    const string Walls = "return new FilteredElementCollector(Doc).OfClass(typeof(Wall)).Count();";

    /// <summary>
    /// Each extra option is deep-cloned, because a JsonNode can belong to only one parent. An
    /// option named path or code overwrites the one given.
    /// </summary>
    JsonObject Run(string path, string code, JsonObject? more = null)
    {
        var p = new JsonObject { ["path"] = path, ["code"] = code };
        foreach (var (k, v) in more ?? []) p[k] = v?.DeepClone();
        return host.Ask("executeCode", p);
    }

    /// <summary>
    /// Throws with the reply text when there is no result, so a failed script shows its error.
    /// </summary>
    JsonNode Value(string path, string code, JsonObject? more = null)
    {
        var r = Run(path, code, more);
        return r["result"] ?? throw new Exception(r.ToJsonString());
    }

    void Close(string path) => host.Result("closeDocument", new() { ["path"] = path });

    bool Modified(string path) => (bool)host.Result("isModified", new() { ["path"] = path })["modified"]!;

    static string Message(JsonObject reply) => (string)reply["error"]!["message"]!;

    /// <summary>
    /// Reads the check-in note named after CheckIn.Pid and answers its files list.
    /// </summary>
    static List<string> Noted() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(CheckIn.Folder, $"{CheckIn.Pid}.json")))!["files"]!.AsArray().Select(f => (string)f!).ToList();

    [Fact]
    public void ANewProjectOpensIsNotedAndCloses()
    {
        // newProject answers the path it wrote. openDocument's title is the file name without
        // .rvt, and look is false for a plain open.
        var path = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N") + ".rvt");
        Assert.Equal(path, (string)host.Result("newProject", new() { ["path"] = path })["path"]!);
        Assert.True(File.Exists(path));
        var opened = host.Result("openDocument", new() { ["path"] = path });
        Assert.Equal(Path.GetFileNameWithoutExtension(path), (string)opened["title"]!);
        Assert.False((bool)opened["look"]!);
        // Health reports the active document's title.
        Assert.Equal(opened["title"]!.ToString(), (string)host.Result("getRevitHealth")["title"]!);
        Assert.Contains(path, Noted());
        // A path with no file behind it is refused with File not found.
        Assert.Contains("File not found", Message(host.Ask("openDocument", new() { ["path"] = path + ".missing.rvt" })));
        Close(path);
        // Closing removes the path from the note, so a second close answers REVIT.NOT_OPEN.
        Assert.DoesNotContain(path, Noted());
        Assert.Equal("REVIT.NOT_OPEN", Host.Code(host.Ask("closeDocument", new() { ["path"] = path })));
    }

    [Fact]
    public void ScriptsAnswerValuesOutputAndTheirErrors()
    {
        var path = host.Project();
        // With nothing printed, the script's value is the whole result. Once the script prints,
        // result becomes an object that holds output.
        Assert.Equal(3, (int)Value(path, "return 1 + 2;"));
        Assert.Equal("hi\n", (string)Value(path, "Console.WriteLine(\"hi\"); return 0;")["output"]!);
        // Dok is not a global; the compile error suggests the near name Doc.
        var wrong = Run(path, "return Dok.Title;");
        Assert.Equal("REVIT.COMPILATION_ERROR", Host.Code(wrong));
        Assert.Contains("Did you mean: Doc?", Message(wrong));
        // A script that throws with its transaction open, sent with the next, while a busy one runs: the
        // error says nothing was written, and the host's roll-back leaves the next script free to write.
        JsonObject Code(string code) => new() { ["path"] = path, ["code"] = code };
        // The first script busy-waits for 500 ms, so the other two queue behind it. AskAll puts
        // replies back in send order: index 1 is the throwing script and index 2 the wall.
        var replies = host.AskAll(("executeCode", Code("var s = DateTime.Now; while ((DateTime.Now - s).TotalMilliseconds < 500) { } return 0;")),
            ("executeCode", Code("var t = new Transaction(Doc, \"open\"); t.Start(); throw new Exception(\"boom\");")), ("executeCode", Code(Wall)));
        var thrown = replies[1];
        Assert.True(replies[2]["result"] is not null, replies[2].ToJsonString());
        Assert.Equal("REVIT.TRANSACTION_FAILED", Host.Code(thrown));
        Assert.Contains("boom", Message(thrown));
        Assert.Contains("Nothing was written.", Message(thrown));
        // Exactly one wall exists, so the throwing script added none.
        Assert.Equal(1, (int)Value(path, Walls));
        Close(path);
    }

    [Fact]
    public void ATrialLeavesTheModelAndMadeNamesTheNewElements()
    {
        var path = host.Project();
        // Under trial the result stays the bare unique-id string, even with made asked for, and
        // the wall count that follows is 0.
        Assert.Equal(System.Text.Json.JsonValueKind.String, Value(path, Wall, new() { ["trial"] = true, ["made"] = true }).GetValueKind());
        Assert.Equal(0, (int)Value(path, Walls));
        // Without trial, made wraps the value: result is the wall's unique id, and ixtavexMade
        // lists that single new element.
        var made = Value(path, Wall, new() { ["made"] = true });
        Assert.Equal((string)made["result"]!, (string)made["ixtavexMade"]!.AsArray().Single()!);
        Assert.Equal(1, (int)Value(path, Walls));
        Close(path);
    }

    [Fact]
    public void FailuresAreSettledAndADeleteIsRolledBackUnlessAllowed()
    {
        var path = host.Project();
        Value(path, Wall);
        // {0} is the severity and {1} an optional resolution appended to the FailureMessage.
        // Doubled braces come out of string.Format as literal braces. The script ends by counting
        // walls.
        const string post = "var fd = new FailureDefinitionId(Guid.NewGuid()); FailureDefinition.CreateFailureDefinition(fd, FailureSeverity.{0}, \"Walls overlap\"); " +
            "var w = new FilteredElementCollector(Doc).OfClass(typeof(Wall)).First(); " +
            "Transact(\"f\", () => Doc.PostFailure(new FailureMessage(fd).SetFailingElements(new[] {{ w.Id }}){1})); " + Walls;
        // The resolution offered deletes the failing wall.
        const string delete = ".AddResolution(FailureResolutionType.DeleteElements, new DeleteElements(Doc, new[] { w.Id }))";
        // Without allowDeletes, an error whose only fix deletes elements is rolled back, and the
        // wall stays.
        var refused = Run(path, string.Format(post, "Error", delete));
        Assert.Equal("REVIT.ROLLED_BACK", Host.Code(refused));
        Assert.Contains("only fix offered deletes elements", Message(refused));
        Assert.Equal(1, (int)Value(path, Walls));
        // With allowDeletes the delete is applied: the count is 0, and problems names the
        // resolution taken.
        var allowed = Value(path, string.Format(post, "Error", delete), new() { ["allowDeletes"] = true });
        Assert.Equal(0, (int)allowed["result"]!);
        Assert.Equal("resolved: DeleteElements", (string)allowed["problems"]![0]!["fix"]!);
        // Deletes are allowed for that one run only; an error with no fix at all is rolled back.
        Value(path, Wall);
        Assert.Equal("REVIT.TRANSACTION_FAILED", Host.Code(Run(path, string.Format(post, "Error", ""), new() { ["allowDeletes"] = true })));
        Assert.Equal("REVIT.ROLLED_BACK", Host.Code(Run(path, string.Format(post, "Error", delete))));
        // A new warning rides along with the result and the change stays.
        var warned = Value(path, string.Format(post, "Warning", ""));
        // The warning does not stop the change, so the wall count stays 1 and problems carries the
        // failure text.
        Assert.Equal(1, (int)warned["result"]!);
        Assert.Equal("Walls overlap", (string)warned["problems"]![0]!["text"]!);
        Close(path);
    }

    [Fact]
    public void QueryReadsWallsAndFiltersThem()
    {
        var path = host.Project();
        // Two identical walls; rows[0] is checked only on values the two share.
        var uid = (string)Value(path, Wall)!;
        Value(path, Wall);
        // show picks the columns after the leading id column. length comes out in millimetres, so
        // the 20 ft wall reads 6096.
        var walls = host.Result("query", new() { ["path"] = path, ["category"] = "Walls", ["show"] = new JsonArray("type", "level", "length") });
        Assert.Equal(2, (int)walls["count"]!);
        Assert.Equal(new[] { "id", "type", "level", "length" }, walls["columns"]!.AsArray().Select(c => (string)c!));
        Assert.Equal(new[] { "Generic - 200mm", "Level 1", "6096" }, walls["rows"]![0]!.AsArray().Skip(1).Select(v => v!.ToString()));
        // Turns the unique id into the numeric element id that the ids filter takes.
        var id = (long)Value(path, $"return Doc.GetElement(\"{uid}\").Id.Value;");
        Assert.Equal(1, (int)host.Result("query", new() { ["path"] = path, ["ids"] = new JsonArray(id) })["count"]!);
        // where matches a property's value and type matches the type name. group_by answers one
        // row of value and count per group.
        Assert.Equal(2, (int)host.Result("query", new() { ["path"] = path, ["category"] = "Walls", ["where"] = new JsonObject { ["level"] = "Level 1" } })["count"]!);
        Assert.Equal(0, (int)host.Result("query", new() { ["path"] = path, ["category"] = "Walls", ["type"] = "Curtain Wall" })["count"]!);
        var grouped = host.Result("query", new() { ["path"] = path, ["category"] = "Walls", ["group_by"] = "level" });
        Assert.Equal("""[["Level 1",2]]""", grouped["rows"]!.ToJsonString());
        // A misspelt category or show name is refused, with the nearest known name suggested.
        var misspelt = host.Ask("query", new() { ["path"] = path, ["category"] = "Wals" });
        Assert.Equal("REVIT.INVALID_INPUT", Host.Code(misspelt));
        Assert.Contains("Did you mean: Walls?", Message(misspelt));
        Assert.Contains("Did you mean: length?", Message(host.Ask("query", new() { ["path"] = path, ["category"] = "Walls", ["show"] = new JsonArray("lenght") })));
        Close(path);
    }

    [Fact]
    public void AWallsDependentsAreTheDoorOnIt()
    {
        var path = host.Project();
        // One transaction activates the first door symbol, makes the wall and places a door hosted
        // on it at x = 5. It answers both unique ids.
        var ids = Value(path, Setup + "var ds = new FilteredElementCollector(Doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_Doors).Cast<FamilySymbol>().First(); " +
            "return Transact(\"door\", () => { ds.Activate(); var w = Wall.Create(Doc, Line.CreateBound(new XYZ(0,0,0), new XYZ(20,0,0)), wt.Id, lvl.Id, 10, 0, false, false); " +
            "var d = Doc.Create.NewFamilyInstance(new XYZ(5,0,0), ds, w, lvl, Autodesk.Revit.DB.Structure.StructuralType.NonStructural); return new[] { w.UniqueId, d.UniqueId }; });").AsArray();
        var (wall, door) = ((string)ids[0]!, (string)ids[1]!);
        // The duplicate wall id and the unknown id do not show up as keys, and the keys keep
        // first-seen order. Each key maps to the unique ids of its dependents: the door for the
        // wall, nothing for the door.
        var taken = host.Result("dependents", new() { ["path"] = path, ["ids"] = new JsonArray(wall, wall, "no-such-id", door) }).AsObject();
        Assert.Equal(new[] { wall, door }, taken.Select(p => p.Key));
        Assert.Equal(new[] { door }, taken[wall]!.AsArray().Select(u => (string)u!));
        Assert.Empty(taken[door]!.AsArray());
        Close(path);
    }

    [Fact]
    public void SavingInPlaceAsCentralAndANeverSavedProject()
    {
        var path = host.Project();
        // Adding a wall marks the document modified. An in-place save clears that and answers look
        // false.
        Value(path, Wall);
        Assert.True(Modified(path));
        Assert.False((bool)host.Result("saveDocument", new() { ["path"] = path })["look"]!);
        Assert.False(Modified(path));
        // Saving as central with worksets Arch and MEP, and Walls sent to MEP, moves the one wall.
        // The central stays at the same path.
        var central = host.Result("saveDocument", new() { ["path"] = path, ["central"] = true, ["worksets"] = new JsonArray("Arch", "MEP"), ["categories"] = new JsonObject { ["Walls"] = "MEP" } });
        Assert.True((bool)central["workset_changes_kept"]!);
        Assert.Equal(1, (int)central["moved"]!);
        Assert.Contains("MEP", central["worksets"]!.AsArray().Select(w => (string)w!));
        Assert.Equal(path, (string)central["location"]!);
        // A project made inside a script has never been saved. Saving it by title answers an error
        // text inside result, not a JSON-RPC error.
        var title = (string)Value(path, "return Doc.Application.NewProjectDocument(Doc.Application.DefaultProjectTemplate).Title;")!;
        Assert.Contains("has never been saved", (string)host.Result("saveDocument", new() { ["path"] = title })["error"]!);
        Close(title);
        Close(path);
    }

    [Fact]
    public void ALookIsNeverSaved()
    {
        var path = host.Project();
        // Closed first and its write time read, so any later write to the file would show.
        Close(path);
        var written = File.GetLastWriteTimeUtc(path);
        // With look set, the reply's look flag is true; the checks below show that no save reaches
        // the file.
        Assert.True((bool)host.Result("openDocument", new() { ["path"] = path, ["look"] = true })["look"]!);
        // The Wall script rewritten to keep the wall and then call Doc.Save.
        var refused = Run(path, Wall.Replace("return Transact", "Transact").Replace(".UniqueId;", "; Doc.Save(); return 0;"));
        Assert.Contains("The save was cancelled", Message(refused));
        Assert.True(Modified(path));
        Assert.True((bool)host.Result("saveDocument", new() { ["path"] = path })["look"]!);
        Assert.True(Modified(path));
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
        Close(path);
    }

    [Fact]
    public void TheWorksetGuardRollsBackChangesOnWorksetsNotOwned()
    {
        var path = host.Project();
        Value(path, Wall);
        // Makes a central with Walls on MEP and closes it, so that a local copy can be opened from
        // it.
        host.Result("saveDocument", new() { ["path"] = path, ["central"] = true, ["worksets"] = new JsonArray("Arch", "MEP"), ["categories"] = new JsonObject { ["Walls"] = "MEP" } });
        Close(path);
        var local = Path.ChangeExtension(path, ".local.rvt");
        // The local copy is opened owning only the Arch workset.
        host.Result("openDocument", new() { ["path"] = local, ["central"] = path, ["worksets"] = new JsonArray("Arch") });
        // A sync a script asks for is refused; the guard stays on after it.
        Assert.Contains("cancelled", Message(Run(local, "Doc.SynchronizeWithCentral(new TransactWithCentralOptions(), new SynchronizeWithCentralOptions()); return 0;")));
        // Editing the wall, which sits on MEP, is rolled back, and the message names the workset.
        var refused = Run(local, "var w = new FilteredElementCollector(Doc).OfClass(typeof(Wall)).First(); Transact(\"c\", () => w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set(\"x\")); return 0;");
        Assert.Contains("is on workset MEP", Message(refused));
        Assert.Contains("rolled back", Message(refused));
        // A new element lands on the owned workset, which is active.
        Assert.Equal("Arch", (string)Value(local, Wall.Replace(").UniqueId;", ") is var w ? Doc.GetWorksetTable().GetWorkset(w.WorksetId).Name : null;"))!);
        // Asking for a workset the central does not have answers REVIT.NO_WORKSET.
        Assert.Equal("REVIT.NO_WORKSET", Host.Code(host.Ask("openDocument", new() { ["path"] = local, ["central"] = path, ["worksets"] = new JsonArray("Structure") })));
        Close(local);
    }

    [Fact]
    public void LinksReloadAndACommandIsPosted()
    {
        // other is made and closed so that it can be linked as a file.
        var other = host.Project();
        Close(other);
        var path = host.Project();
        // Creates the link type and its instance in one transaction.
        Value(path, $"return Transact(\"link\", () => RevitLinkInstance.Create(Doc, RevitLinkType.Create(Doc, ModelPathUtils.ConvertUserVisiblePathToModelPath(@\"{other}\"), new RevitLinkOptions(false)).ElementId)).Name;");
        // Each call answers one entry per link it handled, as the file name followed by the
        // status.
        List<string> Reload() => host.Result("reloadLinks", new() { ["path"] = path }).AsArray().Select(l => (string)l!).ToList();
        Assert.Equal(new[] { Path.GetFileName(other) + " LinkLoaded" }, Reload());
        // A link whose file is gone is reported once, then left unloaded.
        File.Delete(other);
        Assert.Equal(new[] { Path.GetFileName(other) + " LinkNotFound" }, Reload());
        Assert.Empty(Reload());
        // A new wall makes the document modified before Save is posted.
        Value(path, Wall);
        var misspelt = host.Ask("postCommand", new() { ["command"] = "Sav" });
        Assert.Equal("REVIT.INVALID_INPUT", Host.Code(misspelt));
        Assert.Contains("Did you mean: Save?", Message(misspelt));
        // The command is posted; driving its dialogs and waking the window are Win32 only.
        var posted = host.Ask("postCommand", new() { ["command"] = "Save" });
        // The check after this expects the document not to be modified on either platform.
        if (OperatingSystem.IsWindows()) Assert.True((bool)posted["result"]!["done"]!);
        else Assert.Contains("user32", Message(posted));
        Assert.False(Modified(path));
        Close(path);
    }

    [Fact]
    public void DescribeTypeFiltersMembers()
    {
        // filter keeps only members whose text contains the given string.
        var members = host.Result("describeType", new() { ["type"] = "Wall", ["filter"] = "Create" })["members"]!.AsArray().Select(m => (string)m!).ToList();
        Assert.NotEmpty(members);
        Assert.All(members, m => Assert.Contains("Create", m));
        // The unknown-method message lists dependents among the known methods.
        Assert.Contains("dependents", Message(host.Ask("openModel")));
    }

    [Fact]
    public void TheAnswersFilesAreWrittenAndFollowAChange()
    {
        var path = host.Project();
        var dir = Path.Combine(Host.Folder, "answers-" + Guid.NewGuid().ToString("N"));
        // answersDir and answersStem make a run write m.elements.jsonl and m.facts.json into dir.
        var bind = new JsonObject { ["answersDir"] = dir, ["answersStem"] = "m" };
        var uid = (string)Value(path, Wall, bind)!;
        var rows = Path.Combine(dir, "m.elements.jsonl");
        // The first line is a meta line with full true and the last a meta line with full false.
        // Element lines carry uniqueId and category.
        var lines = File.ReadAllLines(rows).Select(l => JsonNode.Parse(l)!).ToList();
        Assert.True((bool)lines[0]["meta"]!["full"]!);
        Assert.Contains(lines, l => (string?)l["uniqueId"] == uid && (string?)l["category"] == "Walls");
        Assert.False((bool)lines[^1]["meta"]!["full"]!);
        Assert.Contains("Level 1", File.ReadAllText(Path.Combine(dir, "m.facts.json")));
        // A second run with the same options deletes the wall. The file then still has one line
        // with the wall's unique id, and also a deleted line with its numeric id.
        Value(path, "var w = new FilteredElementCollector(Doc).OfClass(typeof(Wall)).First(); Transact(\"d\", () => Doc.Delete(w.Id)); return 0;", bind);
        var id = (long)JsonNode.Parse(File.ReadAllLines(rows).Single(l => l.Contains(uid)))!["id"]!;
        Assert.Contains(File.ReadAllLines(rows), l => JsonNode.Parse(l)!["deleted"] is { } && (long)JsonNode.Parse(l)!["id"]! == id);
        Close(path);
    }

    [Fact]
    public void TheAnswersFileFilesARailingUnderTheStairsItIsOn()
    {
        var path = host.Project();
        // Builds stairs between the two lowest levels through StairsEditScope. It then makes a
        // railing in a transaction and sets its HostId to the stairs, and answers both numeric
        // ids.
        var ids = Value(path, "var l = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.Elevation).ToList(); " +
            "var edit = new StairsEditScope(Doc, \"s\"); var stairs = edit.Start(l[0].Id, l[1].Id); edit.Commit(null); " +
            "var rail = Transact(\"rail\", () => { var r = Autodesk.Revit.DB.Architecture.Railing.Create(Doc, CurveLoop.Create(new List<Curve> { Line.CreateBound(new XYZ(0,0,0), new XYZ(10,0,0)) }), ElementId.InvalidElementId, l[0].Id); r.HostId = stairs; return r.Id; }); " +
            "return new[] { stairs.Value, rail.Value };").AsArray().Select(n => (long)n!).ToArray();
        var dir = Path.Combine(Host.Folder, "answers-" + Guid.NewGuid().ToString("N"));
        // A run that changes nothing is enough to write the answers files for the model.
        Value(path, "return 0;", new() { ["answersDir"] = dir, ["answersStem"] = "m" });
        // Meta lines have no id, so they are dropped.
        var rows = File.ReadAllLines(Path.Combine(dir, "m.elements.jsonl")).Select(l => JsonNode.Parse(l)!).Where(r => r["id"] is not null).ToList();
        // The railing's partOf is the stairs' id, and the stairs themselves have no partOf.
        Assert.Equal(ids[0], (long?)rows.Single(r => (long)r["id"]! == ids[1])["partOf"]);
        Assert.DoesNotContain(rows, r => (long)r["id"]! == ids[0] && r["partOf"] is not null);
        Close(path);
    }

    [Fact]
    public void APipeRunIsPrintedAtItsDiameter()
    {
        var path = host.Project();
        // print builds the objects in order: the level first, then a pipe run on L1 of size 100
        // between the two path points.
        var made = host.Result("print", new() { ["path"] = path, ["objects"] = JsonNode.Parse("""
            [{"id":"L1","order":0,"builder":"level","name":"Level 1","elevation":0},
             {"id":"P1","order":1,"builder":"run","type":"Pipe Types: Default","system":"Domestic Cold Water","level":"L1","size":"100","path":[[0,0,3000],[4000,0,3000]]}]
            """) });
        Assert.Empty(made["failed"]!.AsArray());
        // The outer diameter is read in feet, and multiplying by 304.8 gives millimetres. It must
        // equal 100 when rounded to three decimal places.
        Assert.Equal(100, (double)Value(path, "return new FilteredElementCollector(Doc).OfClass(typeof(Autodesk.Revit.DB.Plumbing.Pipe)).Single().get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).AsDouble() * 304.8;"), 3);
        Close(path);
    }
}
