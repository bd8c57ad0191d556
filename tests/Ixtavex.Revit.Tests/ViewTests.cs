/*
 * Tests for tagView, place, modelCheck, captureView, sheets and exportSheetPdf over the socket,
 * each on a fresh project closed at the end. House prints a level, a 6000 mm wall and two doors on
 * it, which the tagging and placing tests build on. Run executes C# in the document to set up or
 * read back state. Replies count what was placed and why the rest was not, and refusals are read
 * through host.Ask and Host.Code.
 */
using System.Text.Json.Nodes;

namespace Ixtavex.Revit.Tests;

/// tagView, place, modelCheck, captureView and exportSheetPdf, asked over the socket.
public class ViewTests(Host host) : IClassFixture<Host>
{
    /// A new project with a 6 m wall on Level 1 and two doors in it.
    string House()
    {
        var path = host.Project();
        // The level is printed as L1 in the same request, so no known map is needed; D1 and D2 are
        // hosted on W1 at 2000 and 4500 mm.
        var made = host.Result("print", new()
        {
            ["path"] = path,
            ["objects"] = JsonNode.Parse("""
                [{"id":"L1","order":0,"builder":"level","name":"Level 1","elevation":0},
                 {"id":"W1","order":1,"builder":"line","type":"Basic Wall: Generic - 200mm","level":"L1","line":[[0,0],[6000,0]],"settings":{"height":3000}},
                 {"id":"D1","order":2,"builder":"hosted","type":"M_Single-Flush: 0915 x 2134mm","host":"W1","level":"L1","at":[2000,0]},
                 {"id":"D2","order":3,"builder":"hosted","type":"M_Single-Flush: 0915 x 2134mm","host":"W1","level":"L1","at":[4500,0]}]
                """),
        });
        // Every object was made, so callers can rely on the wall and both doors.
        Assert.Empty(made["failed"]!.AsArray());
        return path;
    }

    /// <summary>
    /// Runs C# in the document and returns its raw JSON result.
    /// </summary>
    JsonNode Run(string path, string code) => host.Result("executeCode", new() { ["path"] = path, ["code"] = code });

    [Fact]
    public void DoorsAreTaggedInAPlanOnceAndAnUnloadedTagIsRefused()
    {
        var path = House();
        // A tagView request for door tags in the Level 1 plan, with or without leaders.
        JsonObject Ask(bool leader) => new() { ["path"] = path, ["view"] = "Level 1", ["category"] = "Doors", ["leader"] = leader };
        // Without a leader a tag must keep its door inside it, and every such spot lies over the wall.
        var bare = host.Result("tagView", Ask(false));
        // Without leaders nothing is placed: both doors are listed in couldNot and the note points
        // to leader true.
        Assert.Equal(0, (int)bare["placed"]!);
        Assert.Equal(2, bare["couldNot"]!.AsArray().Count);
        Assert.Contains("leader true", (string)bare["note"]!);
        // With leaders both are placed and both moved off their doors.
        var tagged = host.Result("tagView", Ask(true));
        Assert.Equal((2, 2), ((int)tagged["placed"]!, (int)tagged["moved"]!));
        // With leaders they step off the wall, one label height (and a gap) up: clear of its 100 mm half.
        string Heads() => (string)Run(path, "return string.Join(\", \", new FilteredElementCollector(Doc).OfClass(typeof(IndependentTag))"
            + ".Cast<IndependentTag>().Select(t => t.TagHeadPosition * 304.8).OrderBy(p => p.X).Select(p => $\"{p.X:F0} {p.Y:F0}\"));")!;
        // Tag heads in mm ordered by X: each at its door's X and 229 mm up.
        Assert.Equal("2000 229, 4500 229", Heads());
        Assert.Equal(2, (int)host.Result("query", new() { ["path"] = path, ["category"] = "Door Tags" })["count"]!);
        // A second run places nothing and counts both doors as already tagged, so tags are never
        // doubled.
        var again = host.Result("tagView", Ask(true));
        Assert.Equal((0, 2), ((int)again["placed"]!, (int)again["already"]!));
        // Level 2's plan of the same layout, tagged like Level 1's: each tag lands on its own door there.
        var known = new JsonObject { ["L2"] = (string)Run(path, "return new FilteredElementCollector(Doc).OfClass(typeof(Level)).First(l => l.Name == \"Level 2\").UniqueId;")! };
        host.Result("print", new() { ["path"] = path, ["known"] = known, ["objects"] = JsonNode.Parse("""
            [{"id":"W2","order":1,"builder":"line","type":"Basic Wall: Generic - 200mm","level":"L2","line":[[0,0],[6000,0]],"settings":{"height":3000}},
             {"id":"D3","order":2,"builder":"hosted","type":"M_Single-Flush: 0915 x 2134mm","host":"W2","level":"L2","at":[2000,0]},
             {"id":"D4","order":3,"builder":"hosted","type":"M_Single-Flush: 0915 x 2134mm","host":"W2","level":"L2","at":[4500,0]}]
            """) });
        // like repeats Level 1's tagging in Level 2, placing two tags; Heads then lists four tags,
        // two at each door position.
        Assert.Equal(2, (int)host.Result("tagView", new() { ["path"] = path, ["view"] = "Level 2", ["category"] = "Doors", ["like"] = "Level 1" })["placed"]!);
        Assert.Equal("2000 229, 2000 229, 4500 229, 4500 229", Heads());

        // A tag type that is not loaded refuses the whole request as invalid input, quoting the
        // type.
        var nope = Ask(true);
        nope["tag"] = "Door Tag: Nope";
        var refused = host.Ask("tagView", nope);
        Assert.Equal("REVIT.INVALID_INPUT", Host.Code(refused));
        Assert.Contains("\"Door Tag: Nope\" is loaded", (string)refused["error"]!["message"]!);
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void OurOverlappingTagsAreSpreadAndAPickSpacesThemInMetres()
    {
        var path = House();
        // Door tags with leaders, keeping at most one label per every_m metres.
        JsonObject Doors(double every) => new() { ["path"] = path, ["view"] = "Level 1", ["category"] = "Doors", ["leader"] = true, ["pick"] = new JsonObject { ["every_m"] = every } };
        // The doors are 2.5 m apart: one label every 3 m tags one of them, every 2 m the other as well.
        var spaced = host.Result("tagView", Doors(3));
        // 2.5 m is closer than 3 m, so one door is tagged and the other counted tooClose.
        Assert.Equal((1, 1), ((int)spaced["placed"]!, (int)spaced["tooClose"]!));
        var closer = host.Result("tagView", Doors(2));
        // At 2 m the second door is far enough; the first counts as already tagged and none is too
        // close.
        Assert.Equal((1, 1, 0), ((int)closer["placed"]!, (int)closer["already"]!, (int)closer["tooClose"]!));
        // A stair with no flights has no point to measure from: it is passed over.
        Run(path, "var l = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.Elevation).ToList(); " +
            "foreach (var k in new[] { 1, 2 }) { var edit = new StairsEditScope(Doc, \"s\"); edit.Start(l[0].Id, l[1].Id); edit.Commit(null); } return 0;");
        // Two stairs made from empty edit scopes between the two lowest levels have no flights;
        // both are counted tooClose and none is placed.
        var stairs = host.Result("tagView", new() { ["path"] = path, ["view"] = "Level 1", ["category"] = "Stairs", ["pick"] = new JsonObject { ["every_m"] = 1 } });
        Assert.Equal((0, 2), ((int)stairs["placed"]!, (int)stairs["tooClose"]!));
        // Two rooms 400 mm apart: their 610 mm wide tags would overlap each other, so one steps aside.
        var known = new JsonObject { ["L1"] = (string)Run(path, "return new FilteredElementCollector(Doc).OfClass(typeof(Level)).First(l => l.Name == \"Level 1\").UniqueId;")! };
        // Two rooms 400 mm apart along X on Level 1.
        host.Result("print", new() { ["path"] = path, ["known"] = known, ["objects"] = JsonNode.Parse("""
            [{"id":"R1","order":1,"builder":"room","level":"L1","at":[2000,3000]},{"id":"R2","order":2,"builder":"room","level":"L1","at":[2400,3000]}]
            """) });
        var rooms = host.Result("tagView", new() { ["path"] = path, ["view"] = "Level 1", ["category"] = "Rooms", ["leader"] = true });
        // Both tagged, one of them moved aside.
        Assert.Equal((2, 1), ((int)rooms["placed"]!, (int)rooms["moved"]!));
        // Whether the two room tags' bounding boxes overlap in both X and Y; false means the moved
        // tag cleared the other.
        Assert.False((bool)Run(path, "var b = new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_RoomTags).WhereElementIsNotElementType().Select(t => t.get_BoundingBox(null)).ToList(); " +
            "return b[0].Min.X < b[1].Max.X && b[1].Min.X < b[0].Max.X && b[0].Min.Y < b[1].Max.Y && b[1].Min.Y < b[0].Max.Y;")!);
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void PlacePutsAnInstanceOnTheNearestFaceWithinReach()
    {
        var path = House();
        // place with a reach of 300 mm at two points: one 50 mm off the wall's face, one 5 m away.
        var placed = host.Result("place", new()
        {
            ["path"] = path, ["type"] = "M_Single-Flush: 0915 x 2134mm", ["reach"] = 300,
            ["at"] = JsonNode.Parse("[[1000,150,1000],[3000,5000,1000]]"),
        });
        // UniqueId of the instance placed for the first point.
        var uid = (string)placed["made"]![0]!;
        // The 200 mm wall's face is 100 mm from its line: the instance sits on it, under the asked point.
        Assert.Equal("1000 100 1000", (string)Run(path,
            $"var p = ((LocationPoint)Doc.GetElement(\"{uid}\").Location).Point * 304.8; return $\"{{p.X:F0}} {{p.Y:F0}} {{p.Z:F0}}\";")!);
        // The second point has no face within reach, so it goes to couldNot with this reason.
        Assert.Equal("no face within 300 mm", (string)placed["couldNot"]![0]!["reason"]!);

        // An unloaded family type refuses the request instead of filling couldNot.
        var unloaded = host.Ask("place", new() { ["path"] = path, ["type"] = "M_Sink: 600", ["at"] = new JsonArray(1000, 150, 1000) });
        Assert.Equal("REVIT.INVALID_INPUT", Host.Code(unloaded));
        Assert.Contains("No family type 'M_Sink: 600' is loaded", (string)unloaded["error"]!["message"]!);
        host.Result("closeDocument", new() { ["path"] = path });
    }

    /// A beam along X at 3 m; one duct crossing it, one beside it 222.5 mm clear.
    const string Mep = """
        using Autodesk.Revit.DB.Mechanical; using Autodesk.Revit.DB.Structure;
        var mm = 1 / 304.8;
        var level = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == "Level 1");
        var beam = new FilteredElementCollector(Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.Name == "W310X60");
        var duct = new FilteredElementCollector(Doc).OfClass(typeof(DuctType)).First().Id;
        var air = new FilteredElementCollector(Doc).OfClass(typeof(MechanicalSystemType)).First().Id;
        var t = new Transaction(Doc, "mep"); t.Start();
        beam.Activate();
        var b = Doc.Create.NewFamilyInstance(Line.CreateBound(new XYZ(0, 2000 * mm, 3000 * mm), new XYZ(6000 * mm, 2000 * mm, 3000 * mm)), beam, level, StructuralType.Beam);
        var through = Duct.Create(Doc, air, duct, level.Id, new XYZ(3000 * mm, 0, 2850 * mm), new XYZ(3000 * mm, 4000 * mm, 2850 * mm));
        var beside = Duct.Create(Doc, air, duct, level.Id, new XYZ(0, 2400 * mm, 2850 * mm), new XYZ(2000 * mm, 2400 * mm, 2850 * mm));
        t.Commit();
        return new[] { b.Id.Value, through.Id.Value, beside.Id.Value };
        """;

    [Fact]
    public void ModelCheckFindsADuctThroughABeamAndMeasuresTheGapOfANearOne()
    {
        var path = host.Project();
        // Runs the Mep setup; the ids are element id numbers in the order beam, crossing duct,
        // side duct.
        var ids = Run(path, Mep).AsArray().Select(n => (long)n!).ToArray();
        // A modelCheck request with category sets a and b, adding clearanceMm only when given;
        // returns its collisions.
        JsonArray Check(string[] a, string[] b, double? clearance = null)
        {
            var p = new JsonObject { ["path"] = path, ["a"] = new JsonObject { ["categories"] = new JsonArray(a.Select(c => (JsonNode?)c).ToArray()) },
                ["b"] = new JsonObject { ["categories"] = new JsonArray(b.Select(c => (JsonNode?)c).ToArray()) } };
            if (clearance is { } c) p["clearanceMm"] = c;
            return host.Result("modelCheck", p)["collisions"]!.AsArray();
        }
        // One collision without clearance: the crossing duct as a and the beam as b; the side duct
        // does not touch the beam.
        var hit = Assert.Single(Check(["OST_DuctCurves"], ["Structural Framing"]));
        Assert.Equal((ids[1], ids[0]), ((long)hit!["a"]!["id"]!, (long)hit["b"]!["id"]!));
        // Three overlap values in mm come with the hit.
        Assert.Equal(new[] { 152.0, 203, 152 }, hit["overlapMm"]!.AsArray().Select(v => (double)v!));

        // Clearance: the near duct is reported with its gap, bisected to within 300/64 mm above the true 222.5.
        var near = Check(["OST_DuctCurves"], ["Structural Framing"], 300).Single(c => (long)c!["a"]!["id"]! == ids[2])!;
        // A near pair reports a gap and no overlap.
        Assert.Null(near["overlapMm"]);
        Assert.InRange((double)near["gapMm"]!, 222.5, 222.5 + 300.0 / 64);
        // At a clearance of 200, below the 222.5 mm gap, the side duct is not reported.
        Assert.DoesNotContain(Check(["OST_DuctCurves"], ["Structural Framing"], 200), c => (long)c!["a"]!["id"]! == ids[2]);

        // Pairing: only across the sets, set a first, a body in both sets never with itself, each pair once.
        var both = Check(["OST_DuctCurves", "Structural Framing"], ["Structural Framing", "OST_DuctCurves"]);
        // Both categories in both sets still give the single duct-beam pair once.
        Assert.Single(both);
        var swapped = Assert.Single(Check(["Structural Framing"], ["OST_DuctCurves"]));
        // With the sets swapped, the beam from set a is reported as a.
        Assert.Equal(ids[0], (long)swapped!["a"]!["id"]!);

        // A path that is not open; naming it in against is refused with REVIT.NOT_OPEN and a
        // message built from the path.
        var elsewhere = Path.Combine(Host.Folder, "not-open.rvt");
        var notOpen = host.Ask("modelCheck", new() { ["path"] = path, ["against"] = new JsonArray(elsewhere) });
        Assert.Equal(("REVIT.NOT_OPEN", elsewhere + " is not open in this Revit."), (Host.Code(notOpen), (string)notOpen["error"]!["message"]!));
        // A set naming a link is refused as invalid input.
        Assert.Equal("REVIT.INVALID_INPUT", Host.Code(host.Ask("modelCheck", new() { ["path"] = path, ["a"] = new JsonObject { ["link"] = "Struct" } })));
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void CaptureViewAnswersAPngOfTheAskedSize()
    {
        var path = host.Project();
        // With no view or size asked, the capture is a PNG 1600 px wide of a view whose name ends
        // in {3D}.
        var shot = host.Result("captureView", new() { ["path"] = path });
        Assert.Equal(("png", 1600), ((string)shot["format"]!, (int)shot["width"]!));
        Assert.EndsWith("{3D}", (string)shot["view"]!);
        var bytes = Convert.FromBase64String((string)shot["data"]!);
        // The first four bytes of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes[..4]);
        // A PNG's width is the big-endian int at byte 16, inside the IHDR chunk, so the image
        // really is 1600 wide.
        Assert.Equal(1600, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)));
        // Naming a view captures that view.
        Assert.EndsWith("Level 1", (string)host.Result("captureView", new() { ["path"] = path, ["view"] = "Level 1" })["view"]!);
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void ALevelsCopyOfASheetKeepsDetailNumbersGivenOutOfOrder()
    {
        var path = host.Project();
        // Sheet A101 with two viewports, Level 1 and {3D}.
        host.Result("sheets", new() { ["path"] = path, ["sheets"] = JsonNode.Parse("""[{"number":"A101","title":"Ground Floor","title_block":"A1 metric","views":["Level 1","{3D}"]}]""") });
        // C# fragment listing viewports in id order, which is the order they were made.
        const string boxes = "new FilteredElementCollector(Doc).OfClass(typeof(Viewport)).Cast<Viewport>().OrderBy(v => v.Id.Value)";
        // The engineer renumbered the go-by's viewports against the order they were placed in.
        Run(path, $"var n = {boxes}.Select(v => v.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)).ToList(); " +
            "Transact(\"n\", () => { n[0].Set(\"x\"); n[1].Set(\"1\"); n[0].Set(\"2\"); }); return 0;");
        // The code above swapped the detail numbers through a temporary "x", which frees "1" for
        // the second viewport, leaving the first at 2 and the second at 1; like then copies A101
        // as A201 for Level 2.
        host.Result("sheets", new() { ["path"] = path, ["like"] = JsonNode.Parse("""{"level":"Level 2","sheets":[{"from":"A101","number":"A201"}]}""") });
        // In id order A201's viewports keep 2 and 1 as on A101, not renumbered by placement order.
        Assert.Equal("A101 2, A101 1, A201 2, A201 1", (string)Run(path, $"return string.Join(\", \", {boxes}.Select(v => " +
            "((ViewSheet)Doc.GetElement(v.SheetId)).SheetNumber + \" \" + v.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).AsString()));")!);
        host.Result("closeDocument", new() { ["path"] = path });
    }

    [Fact]
    public void ExportSheetPdfNamesTheFileFromThePattern()
    {
        var path = host.Project();
        host.Result("sheets", new() { ["path"] = path, ["sheets"] = JsonNode.Parse("""[{"number":"A101","title":"Ground Floor","title_block":"A1 metric","views":["Level 1"]}]""") });
        // A new folder per run, so files from earlier runs cannot clash.
        var folder = Path.Combine(Host.Folder, "pdf-" + Guid.NewGuid().ToString("N"));
        // Exports sheet A101 into folder with the given name pattern, or with none when name is
        // null.
        JsonNode Export(string? name) => host.Result("exportSheetPdf", new() { ["path"] = path, ["sheet"] = "A101", ["out"] = folder, ["name"] = name });
        var named = Export("{number} - {title}");
        // {number} and {title} are filled from the sheet and .pdf is appended; the reply also
        // returns the title.
        Assert.Equal((Path.Combine(folder, "A101 - Ground Floor.pdf"), "Ground Floor"), ((string)named["path"]!, (string)named["title"]!));
        // The file begins with the PDF header.
        Assert.StartsWith("%PDF", File.ReadAllText((string)named["path"]!));
        // No name gives sheet-{number}; a trailing .pdf in the pattern is not doubled.
        Assert.Equal(Path.Combine(folder, "sheet-A101.pdf"), (string)Export(null)["path"]!);
        Assert.Equal(Path.Combine(folder, "Ground Floor.pdf"), (string)Export("{title}.pdf")["path"]!);
        host.Result("closeDocument", new() { ["path"] = path });
    }
}
