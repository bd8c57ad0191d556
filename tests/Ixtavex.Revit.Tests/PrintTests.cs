/*
 * Tests drive the add-in's print job and its neighbours (drawings, sheets, query) over the host
 * socket, each on a fresh project from host.Project that is closed at the end. A print object
 * carries a diagram id, an order, a builder and coordinates in millimetres. The reply's made maps
 * diagram ids to element UniqueIds, and failed lists the objects rolled back with their errors.
 * Helpers send the requests, and Uid runs C# inside the document to read results back. Reprinting
 * an object with its revit_id changes that element in place, and deletes lists UniqueIds to remove
 * in the same print.
 */
using System.Text.Json.Nodes;

namespace Ixtavex.Revit.Tests;

/// <summary>The print, drawings and sheets jobs, asked over the socket of the add-in started by OnStartup.</summary>
public class PrintTests(Host host) : IClassFixture<Host>
{
    /// <summary>
    /// Wall type used by most prints; it must already be loaded in the template, since a type that
    /// is not loaded fails its object (see the 300mm wall below).
    /// </summary>
    const string Wall = "Basic Wall: Generic - 200mm";

    /// <summary>
    /// Sends executeCode and casts the result to a string, so the C# given must return a string;
    /// used for UniqueIds and for readings such as "True True".
    /// </summary>
    string Uid(string path, string code) => (string)host.Result("executeCode", new() { ["path"] = path, ["code"] = code })!;

    /// <summary>The template's Level 1 as the diagram id L1.</summary>
    JsonObject Known(string path) => new()
    {
        ["L1"] = Uid(path, "return new FilteredElementCollector(Doc).OfClass(typeof(Level)).First(l => l.Name == \"Level 1\").UniqueId;"),
    };

    /// <summary>
    /// A given known is cloned because a JsonNode can belong to only one parent and callers reuse
    /// theirs across prints; left null, a fresh Known is read from the document. deletes defaults
    /// to an empty array.
    /// </summary>
    JsonObject Print(string path, string objects, JsonObject? known = null, JsonArray? deletes = null) => host.Result("print", new()
    {
        ["path"] = path,
        ["known"] = known?.DeepClone() ?? Known(path),
        ["objects"] = JsonNode.Parse(objects),
        ["deletes"] = deletes ?? [],
    }).AsObject();

    /// <summary>
    /// Only the count of a query on one category, e.g. "Walls" after the first print below gives 2
    /// because W3 was not made.
    /// </summary>
    int Count(string path, string category) => (int)host.Result("query", new() { ["path"] = path, ["category"] = category })["count"]!;

    /// <summary>
    /// Ids of the reply's failed entries in reply order, e.g. ["W2","W3","W4"] in the rollback
    /// test; empty when nothing failed.
    /// </summary>
    static string[] Failed(JsonObject reply) => [.. reply["failed"]!.AsArray().Select(f => (string)f!["id"]!)];

    /// <summary>
    /// Three walls and a floor on Level 1 where W3 gives no height, so it alone fails; then W1 is
    /// reprinted by its revit_id longer and taller while W2 is deleted in the same print.
    /// </summary>
    [Fact]
    public void WallsAndAFloorPrintedThenOneUpdatedInPlaceAndOneDeleted()
    {
        var path = host.Project();
        var first = Print(path, $$$"""
            [{"id":"W1","order":1,"builder":"line","type":"{{{Wall}}}","level":"L1","line":[[0,0],[6000,0]],"settings":{"height":3000}},
             {"id":"W2","order":2,"builder":"line","type":"{{{Wall}}}","level":"L1","line":[[6000,0],[6000,4000]],"settings":{"height":3000}},
             {"id":"W3","order":3,"builder":"line","type":"{{{Wall}}}","level":"L1","line":[[0,4000],[0,0]]},
             {"id":"F1","order":4,"builder":"outline","type":"Floor: Generic 150mm","level":"L1","outline":[[0,0],[6000,0],[6000,4000],[0,4000]]}]
            """);
        var made = first["made"]!.AsObject();
        // made holds only objects that succeeded, in print order, so W3 is absent and F1 follows
        // W2.
        Assert.Equal(["W1", "W2", "F1"], made.Select(p => p.Key));
        // The first failed entry is W3's, the only failure.
        Assert.Contains("give its height or top_level", (string)first["failed"]![0]!["error"]!);
        Assert.Equal(["W3"], Failed(first));
        Assert.Equal(2, Count(path, "Walls"));
        Assert.Equal(1, Count(path, "Floors"));

        // Passing this UniqueId as revit_id below makes the second print edit this wall instead of
        // making another.
        var w1 = (string)made["W1"]!;
        var second = Print(path, $$$"""
            [{"id":"W1","order":1,"builder":"line","revit_id":"{{{w1}}}","type":"{{{Wall}}}","level":"L1","line":[[0,0],[8000,0]],"settings":{"height":3500}}]
            """, deletes: [new JsonObject { ["revit_id"] = (string)made["W2"]! }]);
        // The same UniqueId back means W1 was changed in place rather than rebuilt.
        Assert.Equal(w1, (string)second["made"]!["W1"]!);
        Assert.Empty(Failed(second));
        // show asks for the length column; the value at index 1 of each row is that length in mm,
        // so 8000 matches the new line [0,0] to [8000,0].
        var walls = host.Result("query", new() { ["path"] = path, ["category"] = "Walls", ["show"] = new JsonArray("length") });
        // One wall left: W2 was deleted and no second W1 was made.
        Assert.Equal(1, (int)walls["count"]!);
        Assert.Equal(8000, (double)walls["rows"]![0]![1]!, 3);
        host.Result("closeDocument", new() { ["path"] = path });
    }

    /// <summary>
    /// Level 2 is added to known as L2 so the roof can sit on it; the joins pair lists the wall
    /// first.
    /// </summary>
    [Fact]
    public void ARoofJoinedToAWallCutsIt()
    {
        var path = host.Project();
        var known = Known(path);
        known["L2"] = Uid(path, "return new FilteredElementCollector(Doc).OfClass(typeof(Level)).First(l => l.Name == \"Level 2\").UniqueId;");
        var made = host.Result("print", new()
        {
            ["path"] = path,
            ["known"] = known,
            ["objects"] = JsonNode.Parse($$$"""
                [{"id":"W1","order":1,"builder":"line","type":"{{{Wall}}}","level":"L1","line":[[0,0],[6000,0]],"settings":{"height":3000}},
                 {"id":"R1","order":2,"builder":"outline","type":"Basic Roof: Generic - 400mm","level":"L2","outline":[[0,-1000],[6000,-1000],[6000,4000],[0,4000]]}]
                """),
            // Joined with the wall first, which makes the wall the cutting one; roofs come before walls in the cut order.
            ["joins"] = JsonNode.Parse("""[["W1","R1"]]"""),
        })["made"]!;
        // Returns whether the two are joined and whether the roof cuts the wall; "True True" means
        // the join exists and the roof cuts, though the wall was named first.
        Assert.Equal("True True", Uid(path, $$"""var w = Doc.GetElement("{{made["W1"]}}"); var r = Doc.GetElement("{{made["R1"]}}"); return JoinGeometryUtils.AreElementsJoined(Doc, w, r) + " " + JoinGeometryUtils.IsCuttingElementInJoin(Doc, r, w);"""));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void ARunOfTwoLegsIsMovedInPlace()
    {
        // Builds the run straight through the API: two ducts, 4000 mm along X then 3000 mm along Y
        // at 2800 mm, with an elbow at (4000,0). The routing rule is added first so
        // NewElbowFitting has a family to place. The UniqueIds return as first leg, second leg,
        // bend.
        var path = host.Project();
        // Two ducts along X then Y at 2.8 m, drawn along the run, and a bend between them.
        var ids = host.Result("executeCode", new()
        {
            ["path"] = path,
            ["code"] = """
                using Autodesk.Revit.DB.Mechanical;
                var mm = 1 / 304.8;
                XYZ P(double x, double y) => new XYZ(x * mm, y * mm, 2800 * mm);
                var level = new FilteredElementCollector(Doc).OfClass(typeof(Level)).First(l => l.Name == "Level 1").Id;
                var bend = new FilteredElementCollector(Doc).OfClass(typeof(FamilySymbol)).First(s => s.Name == "W310X60").Id;
                var duct = new FilteredElementCollector(Doc).OfClass(typeof(DuctType)).Cast<DuctType>().First();
                var air = new FilteredElementCollector(Doc).OfClass(typeof(MechanicalSystemType)).First().Id;
                var t = new Transaction(Doc, "run"); t.Start();
                duct.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(bend, "bend"), 0);
                var a = Duct.Create(Doc, air, duct.Id, level, P(0, 0), P(4000, 0));
                var b = Duct.Create(Doc, air, duct.Id, level, P(4000, 0), P(4000, 3000));
                Connector At(Duct d) => d.ConnectorManager.Connectors.Cast<Connector>().First(k => k.Origin.IsAlmostEqualTo(P(4000, 0)));
                var e = Doc.Create.NewElbowFitting(At(a), At(b));
                t.Commit();
                return new[] { a.UniqueId, b.UniqueId, e.UniqueId };
                """,
        }).AsArray().Select(n => (string)n!).ToArray();
        // The three existing elements get diagram ids A, B and E so accepts can name them; pieces
        // tells the print that the run headed by the first leg also owns the second leg and the
        // bend.
        var known = Known(path);
        (known["A"], known["B"], known["E"]) = (ids[0], ids[1], ids[2]);
        // The stand-in's boxes make the legs and the bend overlap at the corner, so the run accepts its own pieces.
        var reply = host.Result("print", new()
        {
            ["path"] = path,
            ["known"] = known,
            ["pieces"] = new JsonObject { [ids[0]] = new JsonArray(ids[1], ids[2]) },
            ["objects"] = JsonNode.Parse($$$"""
                [{"id":"R1","order":1,"builder":"run","revit_id":"{{{ids[0]}}}","in_place":true,"type":"Rectangular Duct: Default","level":"L1","size":"400x200","system":"Supply Air",
                  "path":[[1000,1000,2800],[5000,1000,2800],[5000,4000,2800]],"accepts":{"A":"its leg","B":"its leg","E":"its bend"}}]
                """),
        });
        // The run keeps the first leg's UniqueId, and an empty rebuilt list means none of its
        // elements was replaced.
        Assert.Equal(ids[0], (string)reply["made"]!["R1"]!);
        Assert.Empty(reply["rebuilt"]!.AsArray());
        // Both legs' endpoints in mm, rounded: each moved by (1000,1000), e.g. (0,0)-(4000,0)
        // becomes (1000,1000)-(5000,1000), so the legs were moved, not recreated, and still meet
        // at (5000,1000).
        Assert.Equal("1000,1000 5000,1000 5000,1000 5000,4000", Uid(path, $$"""
            return string.Join(" ", new[] { "{{ids[0]}}", "{{ids[1]}}" }.Select(u => ((LocationCurve)Doc.GetElement(u).Location).Curve)
                .SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).Select(p => $"{Math.Round(p.X * 304.8)},{Math.Round(p.Y * 304.8)}"));
            """));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void CurtainPanelsAreNamedByTheirCells()
    {
        var path = host.Project();
        // Vertical grid lines at 2000 and 4000 mm and horizontal ones at 1000 and 2000 mm give the
        // wall three columns and three rows of cells.
        var wall = JsonNode.Parse("""{"id":"C1","order":1,"builder":"line","type":"Curtain Wall: Curtain Wall","level":"L1","line":[[0,0],[6000,0]],"settings":{"height":3000,"verticals":[2000,4000],"horizontals":[1000,2000]}}""")!;
        // The first print, without revit_id, makes the wall; storing its UniqueId makes every
        // later print of this node update that wall. The node is cloned per print because it is
        // kept and changed between them.
        wall["revit_id"] = (string)Print(path, new JsonArray(wall.DeepClone()).ToJsonString())["made"]!["C1"]!;
        // Cells are column,row from 0; with two lines each way, 1,1 is the middle cell and 2,2 the top one at the end.
        wall["settings"]!["panels"] = new JsonObject { ["1,1"] = null, ["2,2"] = null };
        // Panels map cell keys to null; only the absence of failures is checked.
        Assert.Empty(Failed(Print(path, new JsonArray(wall.DeepClone()).ToJsonString())));
        // Three equal columns merged in the middle row are one cell, named by its span.
        wall["settings"]!["panels"] = new JsonObject { ["0-2,1"] = null };
        Assert.Empty(Failed(Print(path, new JsonArray(wall.DeepClone()).ToJsonString())));
        // The line already at 2000 mm stays; the one at 4000 mm moves to 5000 mm.
        var verticals = $$"""var g = ((Wall)Doc.GetElement("{{wall["revit_id"]}}")).CurtainGrid; return string.Join(" ", g.GetVGridLineIds().Select(i => i.Value + "@" + Math.Round(((CurtainGridLine)Doc.GetElement(i)).FullCurve.GetEndPoint(0).X * 304.8)));""";
        // Keeps just the ids, in the grid's order, to check afterwards that the same lines
        // survive.
        var ids = Uid(path, verticals).Split(' ').Select(v => v.Split('@')[0]).ToArray();
        wall["settings"]!["verticals"] = new JsonArray(2000, 5000);
        // Last print of the node, so it is passed without a clone.
        Assert.Empty(Failed(Print(path, new JsonArray(wall).ToJsonString())));
        // The same two ids, now at 2000 and 5000: the existing line was moved, not deleted and
        // remade.
        Assert.Equal($"{ids[0]}@2000 {ids[1]}@5000", Uid(path, verticals));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void ViewsAndAnnotationsPrintedAreReadBackByDrawingsAndUpdated()
    {
        var path = host.Project();
        var known = Known(path);
        // A plan, a sheet, a viewport of the plan on the sheet at [400,300], and a text note in
        // the plan, each referring to the others by diagram id.
        var made = Print(path, """
            [{"id":"P1","order":1,"builder":"plan","level":"L1","name":"Ground Plan","scale":50},
             {"id":"S1","order":2,"builder":"sheet","type":"A1 metric: A1","number":"A101","name":"Plans"},
             {"id":"V1","order":3,"builder":"viewport","sheet":"S1","view":"P1","at":[400,300]},
             {"id":"T1","order":4,"builder":"text","view":"P1","at":[1000,2000],"text":"Kitchen"}]
            """, known)["made"]!.AsObject();
        // UniqueId printed for a diagram id.
        string Of(string id) => (string)made[id]!;
        // drawings answers an object keyed by UniqueId whose values are print specs, with
        // references written as UniqueIds rather than diagram ids.
        var read = host.Result("drawings", new() { ["path"] = path });
        // Compared as serialized JSON, so both the key order and Level 1's UniqueId in place of L1
        // are fixed.
        Assert.Equal("""{"builder":"plan","name":"Ground Plan","scale":50,"level":"LEVEL"}""".Replace("LEVEL", (string)known["L1"]!), read[Of("P1")]!.ToJsonString());
        Assert.Equal("""{"builder":"sheet","number":"A101","name":"Plans","type":"A1 metric: A1"}""", read[Of("S1")]!.ToJsonString());
        Assert.Equal(Of("S1"), (string)read[Of("V1")]!["sheet"]!);
        Assert.Equal(Of("P1"), (string)read[Of("V1")]!["view"]!);
        var text = read[Of("T1")]!.AsObject();
        Assert.Equal("Kitchen", (string)text["text"]!);
        // The text's position comes back in the same mm it was printed at.
        Assert.Equal("[1000,2000]", text["at"]!.ToJsonString());
        // No type was printed, so this is the type the text was given.
        Assert.Equal("Text: 2.5mm Arial", (string)text["type"]!);

        // What drawings read is printed back, changed, and stays the same element.
        known["P1"] = Of("P1");
        // The read spec becomes a print object: it gains id, order and revit_id, and its view goes
        // back to the diagram id P1, which known now resolves.
        text["id"] = "T1"; text["order"] = 1; text["revit_id"] = Of("T1"); text["view"] = "P1"; text["text"] = "Dining";
        var again = Print(path, new JsonArray(text.DeepClone()).ToJsonString(), known);
        // Made under the same UniqueId, so the text was updated in place.
        Assert.Equal(Of("T1"), (string)again["made"]!["T1"]!);
        Assert.Equal("Dining", (string)host.Result("drawings", new() { ["path"] = path })[Of("T1")]!["text"]!);

        // An empty print that only deletes; afterwards drawings no longer lists the text.
        Print(path, "[]", known, [new JsonObject { ["revit_id"] = Of("T1") }]);
        Assert.Null(host.Result("drawings", new() { ["path"] = path })[Of("T1")]);
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void ASheetIsMadeWithATitleBlockAndAPlanAndRefusedWithout()
    {
        var path = host.Project();
        // The sheets job makes a sheet from a number, title, title block and views by name; made
        // lists sheet numbers and placed counts viewports.
        var made = host.Result("sheets", new()
        {
            ["path"] = path,
            ["sheets"] = JsonNode.Parse("""[{"number":"A101","title":"Ground Floor","title_block":"A1 metric","views":["Level 1"]}]"""),
        });
        Assert.Equal("[\"A101\"]", made["made"]!.ToJsonString());
        Assert.Equal(1, (int)made["placed"]!);
        // Without title_block the whole request is refused, so host.Ask is used to get the error
        // reply instead of a result.
        var refused = host.Ask("sheets", new()
        {
            ["path"] = path,
            ["sheets"] = JsonNode.Parse("""[{"number":"A102","title":"First Floor","views":["Level 2"]}]"""),
        });
        Assert.Equal("REVIT.INVALID_INPUT", Host.Code(refused));
        Assert.Contains("needs a title block", (string)refused["error"]!["message"]!);

        // Every spec drawings reads, in one list, to find the single sheet and the single
        // viewport.
        var specs = host.Result("drawings", new() { ["path"] = path }).AsObject().Select(p => p.Value!).ToList();
        var sheet = Assert.Single(specs, s => (string)s["builder"]! == "sheet");
        // The title comes back as name and the title block as the family-and-type name "A1 metric:
        // A1".
        Assert.Equal(("A101", "Ground Floor", "A1 metric: A1"), ((string)sheet["number"]!, (string)sheet["name"]!, (string)sheet["type"]!));
        var port = Assert.Single(specs, s => (string)s["builder"]! == "viewport");
        // The sheet's UniqueId is its key in the drawings object, found by reference through its
        // parent; the viewport must point to it.
        Assert.Equal(sheet.Parent!.AsObject().Single(p => p.Value == sheet).Key, (string)port["sheet"]!);
        // The viewport's view resolves to the plan named Level 1.
        Assert.Equal("Level 1", (string)host.Result("drawings", new() { ["path"] = path })[(string)port["view"]!]!["name"]!);
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void EachObjectIsRolledBackAloneLengthsAreMmAndIdsMustBeKnown()
    {
        var path = host.Project();
        // Only W1 is valid: W2 sets an unknown parameter, W3 uses an unloaded type and W4 a level
        // named nowhere.
        var reply = Print(path, $$$"""
            [{"id":"W1","order":1,"builder":"line","type":"{{{Wall}}}","level":"L1","line":[[0,0],[3048,0]],"settings":{"height":3000}},
             {"id":"W2","order":2,"builder":"line","type":"{{{Wall}}}","level":"L1","line":[[0,1000],[3000,1000]],"settings":{"height":3000},"params":{"Nope":5}},
             {"id":"W3","order":3,"builder":"line","type":"Basic Wall: Generic - 300mm","level":"L1","line":[[0,2000],[3000,2000]],"settings":{"height":3000}},
             {"id":"W4","order":4,"builder":"line","type":"{{{Wall}}}","level":"L9","line":[[0,3000],[3000,3000]],"settings":{"height":3000}}]
            """);
        // W2 was made and then failed on its parameter: its own sub-transaction took it away, W1 stayed.
        Assert.Equal(["W1"], reply["made"]!.AsObject().Select(p => p.Key));
        // Failures come in print order, and errors below lines up with them by index.
        Assert.Equal(["W2", "W3", "W4"], Failed(reply));
        var errors = reply["failed"]!.AsArray().Select(f => (string)f!["error"]!).ToList();
        Assert.Equal("no settable parameter Nope", errors[0]);
        Assert.Equal("type Basic Wall: Generic - 300mm is not loaded in this model", errors[1]);
        Assert.Equal("L9 is not in the model yet", errors[2]);
        // Only W1 remains in the model.
        Assert.Equal(1, Count(path, "Walls"));

        // 3048 mm is 10 ft inside Revit, 3000 mm of height too.
        var w1 = (string)reply["made"]!["W1"]!;
        // Inside the model lengths are in feet: the curve length 10 is 3048 mm / 304.8, while the
        // height read back times 304.8 gives 3000.
        Assert.Equal("10 3000", Uid(path, $$$"""var w = (Wall)Doc.GetElement("{{{w1}}}"); return Math.Round(((LocationCurve)w.Location).Curve.Length, 6) + " " + Math.Round(w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble() * 304.8, 6);"""));

        // A diagram id made earlier in the same print is found before `known`; one named nowhere is not.
        var level = Print(path, $$$"""
            [{"id":"L5","order":0,"builder":"level","name":"Roof","elevation":6000},
             {"id":"W5","order":1,"builder":"line","type":"{{{Wall}}}","level":"L5","line":[[0,0],[1000,0]],"settings":{"height":1000}}]
            """);
        // Both the level L5 (order 0) and the wall W5 on it were made, so L5 was resolved from
        // this print though known has no L5.
        Assert.Equal(2, level["made"]!.AsObject().Count);
        // Each wall's level name sits at row index 1; sorted so the check does not depend on row
        // order.
        var rows = host.Result("query", new() { ["path"] = path, ["category"] = "Walls", ["show"] = new JsonArray("level") })["rows"]!.AsArray();
        Assert.Equal(["Level 1", "Roof"], rows.Select(r => (string)r![1]!).Order());
        // Printed again by its handle at a new elevation, the level is moved there in place.
        var roof = (string)level["made"]!["L5"]!;
        // Reprinted with revit_id and elevation 3000, the level keeps its UniqueId.
        Assert.Equal(roof, (string)Print(path, $$$"""[{"id":"L5","order":0,"builder":"level","revit_id":"{{{roof}}}","name":"Roof","elevation":3000}]""")["made"]!["L5"]!);
        // Elevation read back from feet into mm.
        Assert.Equal("3000", Uid(path, $$$"""return Math.Round(((Level)Doc.GetElement("{{{roof}}}")).Elevation * 304.8, 6).ToString();"""));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void SetupMovesTheSurveyPointAndLeavesTheProjectBasePoint()
    {
        var path = host.Project();
        // A print with no objects, only setup, placing the survey point at x 1000, y 2000 and
        // elevation 50 mm.
        host.Result("print", new() { ["path"] = path, ["objects"] = new JsonArray(), ["setup"] = JsonNode.Parse("""{"survey_point":{"x":1000,"y":2000,"elevation":50}}""") });
        // East-west, north-south and elevation of each point in mm; the project base point stays
        // at 0 0 0.
        Assert.Equal("1000 2000 50 / 0 0 0", Uid(path, """
            string At(BasePoint p) => string.Join(" ", new[] { BuiltInParameter.BASEPOINT_EASTWEST_PARAM, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM, BuiltInParameter.BASEPOINT_ELEVATION_PARAM }.Select(b => Math.Round(p.get_Parameter(b).AsDouble() * 304.8, 6)));
            return At(BasePoint.GetSurveyPoint(Doc)) + " / " + At(BasePoint.GetProjectBasePoint(Doc));
            """));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void AWallDeletedWithItsDoorTakesTheListedDoorWithoutAFailure()
    {
        var path = host.Project();
        // A wall with a door hosted in it at its midpoint, 3000 mm along.
        var made = Print(path, $$$"""
            [{"id":"W1","order":1,"builder":"line","type":"{{{Wall}}}","level":"L1","line":[[0,0],[6000,0]],"settings":{"height":3000}},
             {"id":"D1","order":2,"builder":"hosted","type":"M_Single-Flush: 0915 x 2134mm","level":"L1","host":"W1","at":[3000,0]}]
            """)["made"]!.AsObject();
        Assert.Equal(1, Count(path, "Doors"));
        // Both the wall and its door are deleted; deleting the wall already takes the hosted door,
        // yet the listed door must not be reported as failed.
        var gone = Print(path, "[]", deletes: [new JsonObject { ["revit_id"] = (string)made["W1"]! }, new JsonObject { ["revit_id"] = (string)made["D1"]! }]);
        Assert.Empty(Failed(gone));
        Assert.Equal(0, Count(path, "Walls"));
        Assert.Equal(0, Count(path, "Doors"));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void AFamilyBoxIsMadeLineBasedFromWidthAndHeightWithItsConnectorsAtTheirSize()
    {
        // The box is drawn from Revit's family template, looked for where Revit installs them.
        var templates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "RVT 2026", "Family Templates");
        // Creates the template folder and writes an empty file under the line-based generic model
        // template's name, so that path exists when the print makes families.
        Directory.CreateDirectory(templates);
        File.WriteAllText(Path.Combine(templates, "Generic Model line based.rft"), "");
        var path = host.Project();
        // families maps "Fan: 300" to a line-based box from size [300,200] with one connector 200
        // mm up, pointing +Z, 100 mm across; no objects are printed.
        var reply = host.Result("print", new()
        {
            ["path"] = path,
            ["objects"] = new JsonArray(),
            ["families"] = JsonNode.Parse("""{"Fan: 300":{"line":true,"size":[300,200],"category":"OST_GenericModel","connectors":[{"at":[0,0,200],"dir":[0,0,1],"size":100}]}}"""),
        });
        // Nothing in the family build failed; the C# then places the Fan family and reads its
        // bounding-box height and its connector's diameter (radius times 2) in mm.
        Assert.Empty(reply["failed"]!.AsArray());
        // Placed, the box stands 200 mm high and its connector is 100 mm across.
        Assert.Equal("200 100", Uid(path, """
            var s = new FilteredElementCollector(Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Single(s => s.Family.Name == "Fan");
            return Transact("place", () =>
            {
                s.Activate();
                var f = Doc.Create.NewFamilyInstance(XYZ.Zero, s, new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().First(), Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                var b = f.get_BoundingBox(null);
                return Math.Round((b.Max.Z - b.Min.Z) * 304.8, 6) + " " + Math.Round(f.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Single().Radius * 2 * 304.8, 6);
            });
            """));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void LinkedWallsAreTakenWhereTheLinkPlacesThemAndNeverForWhatThePrintBuilt()
    {
        // A linked model of four parallel walls, 1 m apart along y.
        var link = host.Project();
        // The link model: four 6000 mm walls W0 to W3 on Level 1 at y 0, 1000, 2000 and 3000 mm.
        Print(link, "[" + string.Join(",", Enumerable.Range(0, 4).Select(i => $$$"""{"id":"W{{{i}}}","order":{{{i}}},"builder":"line","type":"{{{Wall}}}","level":"L1","line":[[0,{{{1000 * i}}}],[6000,{{{1000 * i}}}]],"settings":{"height":3000}}""")) + "]");
        // The link's wall id numbers, kept to compare with an id in the host project later.
        var walls = Uid(link, "return string.Join(\" \", new FilteredElementCollector(Doc).OfClass(typeof(Wall)).Select(w => w.Id.Value));").Split(' ');
        // Saved and closed so it can be linked from disk.
        host.Result("saveDocument", new() { ["path"] = link });
        host.Result("closeDocument", new() { ["path"] = link });
        // Makes a fresh project, links the saved file and moves the link instance y mm along Y
        // (divided by 304.8 into feet); returns the project's path.
        string Linked(double y)
        {
            var path = host.Project();
            Uid(path, $$$"""
                return Transact("link", () => { var i = RevitLinkInstance.Create(Doc, RevitLinkType.Create(Doc, ModelPathUtils.ConvertUserVisiblePathToModelPath(@"{{{link}}}"), new RevitLinkOptions(false)).ElementId);
                    ElementTransformUtils.MoveElement(Doc, i.Id, new XYZ(0, {{{y}}} / 304.8, 0)); return i.UniqueId; });
                """);
            return path;
        }
        // One run of size "100" along the given path in mm; drain true turns on the print's check
        // of where the run sits.
        string Duct(double[][] at, bool drain) => $$$"""[{"id":"R1","order":1,"builder":"run","type":"Rectangular Duct: Default","level":"L1","size":"100","system":"Supply Air","drain":{{{(drain ? "true" : "false")}}},"path":{{{System.Text.Json.JsonSerializer.Serialize(at)}}}}]""";

        // Moved 5 m along y, the link's wall W2 stands at y 7000: a drain inside it is in a wall, one at y 2000 is not.
        var moved = Linked(5000);
        // After the move the link's W2 stands at 2000 + 5000 = 7000, so a drain there at 500 mm up
        // is inside a wall and is made.
        Assert.True(Print(moved, Duct([[1000, 7000, 500], [5000, 7000, 500]], true))["made"]!.AsObject().ContainsKey("R1"));
        // At y 2000 no linked wall stands after the move, so the drain fails; host.Ask is used
        // because the whole print is rolled back and answers an error, with Known passed as Print
        // would.
        var above = host.Ask("print", new() { ["path"] = moved, ["known"] = Known(moved), ["objects"] = JsonNode.Parse(Duct([[1000, 2000, 500], [5000, 2000, 500]], true)) });
        Assert.Equal("REVIT.ROLLED_BACK", Host.Code(above));
        Assert.Contains("runs above the finish floor", (string)above["error"]!["message"]!);
        host.Result("closeDocument", new() { ["path"] = moved });

        // A duct across the linked walls, which are never checked, shares its id number with one of them.
        var across = Linked(0);
        // With the link unmoved, a duct from y -500 to 3500 at x 3000 crosses all four linked
        // walls; drain is off.
        var reply = Print(across, Duct([[3000, -500, 500], [3000, 3500, 500]], false));
        // The duct's id number here equals one of the link's wall ids, since each model numbers
        // its own elements; the print must still not fail by taking that wall for its own.
        Assert.Contains(Uid(across, $$$"""return Doc.GetElement("{{{(string)reply["made"]!["R1"]!}}}").Id.Value.ToString();"""), walls);
        Assert.Empty(Failed(reply));
        host.Result("closeDocument", new() { ["path"] = across });
    }

    [Fact]
    public void ABarBentWithinTheConcreteStaysInItAndOneBentOutLeavesIt()
    {
        var path = host.Project();
        // A 6000 mm wall along X from the origin, 3000 mm high, for the bar to sit in.
        Print(path, $$$"""[{"id":"W1","order":1,"builder":"line","type":"{{{Wall}}}","level":"L1","line":[[0,0],[6000,0]],"settings":{"height":3000}}]""");
        // A bar in the wall's plane: a leg, a quarter bend of 100 mm radius, a leg up; then the same bar bent out past the wall's end.
        string Outside(double x) => Uid(path, $$$"""
            XYZ P(double x, double z) => new XYZ(x / 304.8, 0, z / 304.8);
            var curves = new List<Curve> { Line.CreateBound(P({{{x}}} - 1000, 500), P({{{x}}}, 500)),
                Arc.Create(P({{{x}}}, 500), P({{{x}}} + 100, 600), P({{{x}}} + 100 * Math.Sqrt(0.5), 600 - 100 * Math.Sqrt(0.5))), Line.CreateBound(P({{{x}}} + 100, 600), P({{{x}}} + 100, 1500)) };
            return Transact("bar", () => Ixtavex.Revit.Print.Outside(Autodesk.Revit.DB.Structure.Rebar.CreateFromCurves(Doc, Autodesk.Revit.DB.Structure.RebarStyle.Standard,
                new Autodesk.Revit.DB.Structure.RebarBarType(), new FilteredElementCollector(Doc).OfClass(typeof(Wall)).First(), XYZ.BasisY, curves,
                new Autodesk.Revit.DB.Structure.BarTerminationsData(Doc), true, true)) ?? "inside");
            """);
        // At x 1500 the bar runs from z 500 along X to 1500, turns through an arc centred at
        // (1500,600) of radius 100 to (1600,600), and rises to z 1500, all within the wall, so
        // Outside returns null and the code answers "inside".
        Assert.Equal("inside", Outside(1500));
        // At x 5950 the arc ends at x 6050, past the wall's end at 6000, so the answer names the
        // arc by its end points in mm.
        Assert.Contains("its arc [5950, 0, 500] to [6050, 0, 600]", Outside(5950));
        host.Result("closeDocument", new() { ["path"] = path });
    }
}
