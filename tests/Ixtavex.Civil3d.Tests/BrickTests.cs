using System.Text.Json.Nodes;

namespace Ixtavex.Civil3d.Tests;

/// <summary>The script globals' jobs and the brick print/read, each on a drawing of its own, in metres.</summary>
public class BrickTests(Host host) : IClassFixture<Host>
{
    const double Ft = 0.3048;

    // A TIN surface over 0..100 by 0..100 at 10 apart, at 100 + gx x + gy y.
    static string Ground(string name, string gx, string gy) => $$"""
        var points{{name}} = new Point3dCollection();
        for (int i = 0; i <= 10; i++) for (int j = 0; j <= 10; j++) points{{name}}.Add(new Point3d(i * 10, j * 10, 100 + i * 10 * {{gx}} + j * 10 * {{gy}}));
        ((TinSurface)Transaction.GetObject(TinSurface.Create(Database, "{{name}}"), OpenMode.ForWrite)).PointsDefinition.AddPoints(points{{name}});

        """;

    // A closed rectangle in model space.
    static string Ring(string v, int x0, int y0, int x1, int y1) => $$"""
        var {{v}} = new Polyline { Closed = true };
        {{v}}.AddVertexAt(0, new Point2d({{x0}}, {{y0}}), 0, 0, 0); {{v}}.AddVertexAt(1, new Point2d({{x1}}, {{y0}}), 0, 0, 0);
        {{v}}.AddVertexAt(2, new Point2d({{x1}}, {{y1}}), 0, 0, 0); {{v}}.AddVertexAt(3, new Point2d({{x0}}, {{y1}}), 0, 0, 0);
        ((BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity({{v}});
        Transaction.AddNewlyCreatedDBObject({{v}}, true);

        """;

    // Build(spec) with the spec written in single quotes.
    static string Build(string spec) => $"Build(@\"{spec.Replace("'", "\"\"")}\")";

    static JsonObject J(string json) => JsonNode.Parse(json.Replace('\'', '"'))!.AsObject();

    string New() => (string)host.Result("newDrawing")["name"]!;
    void Close(string name) => host.Result("closeDrawing", new() { ["name"] = name });
    JsonNode Run(string code) => host.Result("executeCode", new() { ["code"] = code });
    string Error(string code) => (string)host.Ask("executeCode", new() { ["code"] = code })["error"]!["message"]!;

    [Fact]
    public void SurfacesAreListedFoundAndSampled()
    {
        var name = New();
        var r = Run(Ground("EG", "0.05", "0.02") + """
            var eg = FindSurface("eg");
            return new { all = Surfaces(), at = ElevationAt(eg, 15, 25), profile = ProfileAlong(eg, new List<Point2d> { new(0, 0), new(30, 40), new(60, 80) }) };
            """);
        Assert.Equal("EG", (string)r["all"]![0]!["Name"]!);
        Assert.Equal(121, (int)r["all"]![0]!["Points"]!);
        Assert.Equal(101.25, (double)r["at"]!, 6);
        Assert.Equal([0.0, 50, 100], r["profile"]!.AsArray().Select(p => (double)p!["Station"]!));
        Assert.Equal(0.046, (double)r["profile"]![2]!["Slope"]!, 6);
        Assert.Contains("Surface \"Nope\" not found; there are: EG", Error("return FindSurface(\"Nope\");"));
        Assert.Contains("Alignment \"Nope\" not found", Error("return FindAlignment(\"Nope\");"));
        Assert.Contains("Network \"Nope\" not found", Error("return FindNetwork(\"Nope\");"));
        Close(name);
    }

    [Fact]
    public void AnAlignmentWithProfilesCarriesACorridorSampledAtItsStations()
    {
        var name = New();
        var r = Run(Ground("EG", "0.05", "0.02") + $$"""
            var road = {{Build("{'kind':'alignment','name':'A1','points':[[5,5],[90,5],[90,100]],'surface':'EG','pvis':[[0,100],[90,104],[180,109]]}")}};
            var asm = (Assembly)Transaction.GetObject(CivilDoc.AssemblyCollection.Add("Road", AssemblyType.UndividedCrownedRoad, new Point3d(0, 0, 0)), OpenMode.ForWrite);
            foreach (var side in new[] { SubassemblySideType.Left, SubassemblySideType.Right })
            {
                var lane = CivilDoc.SubassemblyCollection.ImportStockSubassembly("Lane " + side, "Lane", new Point3d(0, 0, 0));
                ((Subassembly)Transaction.GetObject(lane, OpenMode.ForWrite)).Side = side;
                asm.AddSubassembly(lane);
            }
            return new { road, corridor = {{Build("{'kind':'corridor','name':'C1','alignment':'A1','profile':'A1 - FG','assembly':'Road','surface':'EG'}")}}, all = Alignments() };
            """);
        Assert.Equal(180, (double)r["road"]!["length"]!, 6);
        Assert.Equal(["A1 - EG", "A1 - FG"], r["road"]!["profiles"]!.AsArray().Select(p => (string)p!["name"]!));
        Assert.Equal(3, (int)r["road"]!["profiles"]![1]!["pvis"]!);
        Assert.Equal("A1", (string)r["all"]![0]!["Name"]!);
        // every 10 m from 0 to 180, and the corner at 85
        Assert.Equal(20, (int)r["corridor"]!["sampledStations"]!);
        Assert.Equal(2, (int)r["corridor"]!["linkTargetIds"]!);
        Assert.False((bool)r["corridor"]!["outOfDate"]!);
        Assert.Contains("kind \"bridge\"", Error("return " + Build("{'kind':'bridge'}") + ";"));
        Close(name);
    }

    [Fact]
    public void ANetworksInvertsFallFromTheCoverAndAreReadInFeet()
    {
        var name = New();
        // flat, but falling 0.05 along x beyond y = 50
        var r = Run(Ground("EG", "(j > 5 ? -0.05 : 0)", "0") + Ring("basin", 0, 0, 30, 20) + $$"""
            var made = {{Build("{'kind':'network','name':'Storm','surface':'EG','cover':2,'slope':0.01,'runs':[[[10,10],[50,10]]]}")}};
            var steep = {{Build("{'kind':'network','surface':'EG','slope':0.01,'runs':[[[10,10],[50,10]],[[10,90],[50,90]]]}")}};
            var c = Catchment.Create("C1", CatchmentGroup.Create(CivilDoc, "Basins"), basin.ObjectId);
            ((Catchment)Transaction.GetObject(c, OpenMode.ForWrite)).DischargePoint = new Point3d(30, 0, 0);
            return new { made, steep, all = Networks(), pipes = PipeRuns("Storm"), structures = StructuresOf("Storm"), catchments = Catchments() };
            """);
        Assert.Equal(1, (int)r["all"]![0]!["Pipes"]!);
        Assert.Equal(0.05, (double)r["steep"]!["steepest"]!, 6);
        Assert.Equal(2, (int)r["all"]![0]!["Structures"]!);
        var pipe = r["pipes"]![0]!;
        // the centre starts cover plus half the outer height (0.35) below the rim and falls 0.01 over 40 m
        Assert.Equal(100 - 2 - 0.175 - 0.15, (double)pipe["StartInvertFt"]! * Ft, 6);
        Assert.Equal(100 - 2 - 0.175 - 0.15 - 0.4, (double)pipe["EndInvertFt"]! * Ft, 6);
        Assert.Equal(40, (double)pipe["LengthFt"]! * Ft, 6);
        Assert.Equal(300 / 25.4, (double)pipe["DiameterIn"]!, 6);
        Assert.Equal(["Structure (1)", "Structure (2)"], new[] { (string)pipe["From"]!, (string)pipe["To"]! });
        Assert.Equal(100, (double)r["structures"]![0]!["RimFt"]! * Ft, 6);
        Assert.Equal((double)pipe["EndInvertFt"]!, (double)r["structures"]![1]!["SumpFt"]!, 6);
        var basin = r["catchments"]![0]!;
        Assert.Equal(600 / (Ft * Ft), (double)basin["AreaSqFt"]!, 3);
        Assert.Equal("Basins", (string)basin["Group"]!);
        Assert.Null(basin["TimeOfConcentrationMin"]);
        Assert.Contains("needs its slope", Error("return " + Build("{'kind':'network','surface':'EG','runs':[[[10,10],[50,10]]]}") + ";"));
        Assert.Contains("150, 10 is off surface EG", Error("return " + Build("{'kind':'network','surface':'EG','slope':0.01,'runs':[[[10,10],[150,10]]]}") + ";"));
        Close(name);
    }

    [Fact]
    public void ANetworkAlongAnAlignmentRunsToItsLowestPointAndClosesLoops()
    {
        var name = New();
        var r = Run(Ground("EG", "0.05", "0.02") + $$"""
            {{Build("{'kind':'alignment','name':'Line','points':[[0,50],[45,50]]}")}};
            {{Build("{'kind':'network','name':'Along','surface':'EG','slope':0.005,'alignment':'Line','max_spacing':100}")}};
            {{Build("{'kind':'network','name':'Fine','surface':'EG','slope':0.005,'alignment':'Line','max_spacing':4}")}};
            {{Build("{'kind':'alignment','name':'Loop','points':[[20,20],[80,20],[80,80],[20,80],[20,20]]}")}};
            {{Build("{'kind':'network','name':'Ring','surface':'EG','slope':0.005,'alignment':'Loop','max_spacing':30}")}};
            return new { all = Networks(), along = PipeRuns("Along"), at = StructuresOf("Along"), ring = PipeRuns("Ring"), ringAt = StructuresOf("Ring") };
            """);
        var counts = r["all"]!.AsArray().ToDictionary(n => (string)n!["Name"]!, n => ((int)n!["Structures"]!, (int)n["Pipes"]!));
        // a structure at each 10 m station and the end; at most 4 apart, each 10 m cut in three and the last 5 m in two
        Assert.Equal((6, 5), counts["Along"]);
        Assert.Equal((15, 14), counts["Fine"]);
        Assert.Equal((24, 24), counts["Ring"]);
        var x = r["at"]!.AsArray().ToDictionary(s => (string)s!["Name"]!, s => (double)s!["X"]!);
        Assert.All(r["along"]!.AsArray(), p =>
        {
            Assert.True(x[(string)p!["From"]!] > x[(string)p["To"]!]);
            Assert.True((double)p["EndInvertFt"]! < (double)p["StartInvertFt"]!);
        });
        string At(double sx, double sy) => (string)r["ringAt"]!.AsArray().Single(s => Math.Abs((double)s!["X"]! - sx) < 1e-6 && Math.Abs((double)s["Y"]! - sy) < 1e-6)!["Name"]!;
        Assert.Equal(2, r["ring"]!.AsArray().Count(p => (string)p!["To"]! == At(20, 20)));
        Assert.Equal(2, r["ring"]!.AsArray().Count(p => (string)p!["From"]! == At(80, 80)));
        Close(name);
    }

    [Fact]
    public void PressurePartListsTakeOnlyWhatTheCatalogueHolds()
    {
        var name = New();
        var r = Run("""
            return new {
                made = MakePressurePartList("Water", "Stand-in pressure catalog", new[] { "pvc pipe 200 mm", "Tee 200 mm" }),
                added = AddPressureParts(Transaction.GetObject(CivilDoc.Styles.GetPressurePartLists()["Standard"], OpenMode.ForWrite), new[] { "Gate Valve 200 mm" }) };
            """);
        Assert.Equal(["PVC Pipe 200 mm", "Tee 200 mm"], r["made"]!.AsArray().Select(d => (string)d!));
        Assert.Equal(["Gate Valve 200 mm"], r["added"]!.AsArray().Select(d => (string)d!));
        var error = Error("""return MakePressurePartList("Gas", "Stand-in pressure catalog", new[] { "PVC Pipe 200 mm", "Hydrant 9000" });""");
        Assert.Contains("not in the catalog: Hydrant 9000; it holds: PVC Pipe 100 mm", error);
        Assert.Equal(["Standard", "Water"], Run("""
            return CivilDoc.Styles.GetPressurePartLists().Select(i => ((Autodesk.Civil.DatabaseServices.Styles.StyleBase)Transaction.GetObject(i, OpenMode.ForRead)).Name);
            """).AsArray().Select(n => (string)n!));
        Close(name);
    }

    [Fact]
    public void AFittingJoinsOnlyThePipesThatMeetIt()
    {
        var name = New();
        var r = host.Result("print", J("""
            {'objects':[
             {'id':'EG','builder':'surface','points':[[0,0,100000],[50000,0,100000],[0,50000,100000],[50000,50000,100000]]},
             {'id':'W1','builder':'pressure_network','surface':'EG'},
             {'id':'P1','builder':'pressure_pipe','network':'W1','line':[[1000,1000],[10000,1000]],'bare':[false,false]},
             {'id':'P2','builder':'pressure_pipe','network':'W1','line':[[1000,3000],[10000,3000]],'bare':[false,false]},
             {'id':'P3','builder':'pressure_pipe','network':'W1','line':[[20000,20000],[30000,20000]],'bare':[false,false]},
             {'id':'F1','builder':'fitting','network':'W1','type':'Elbow 90','at':[20000,20000]}]}
            """));
        Assert.Empty(r["failed"]!.AsArray());
        var read = host.Result("drawings");
        Assert.Equal([1000.0, 1000, 10000, 1000], read[(string)r["made"]!["P1"]!]!["line"]!.AsArray().SelectMany(p => p!.AsArray()).Select(v => (double)v!));
        Close(name);
    }

    [Fact]
    public void APadIsGradedToTheGroundCheckedForSlopeAndMeasured()
    {
        var name = New();
        var r = Run(Ground("EG", "0.05", "0.02") + Ring("zone", 30, 30, 70, 70) + """
            var pad = FeatureLineWithElevations(new List<Point3d> { new(40, 40, 104), new(60, 40, 104), new(60, 60, 104), new(40, 60, 104), new(40, 40, 104) }, "Pad", layer: "C-GRAD");
            var graded = GradeToSurface(pad, "EG", 2);
            BuildFinishedSurface("FG", new[] { pad }, new[] { graded.Group });
            Ixtavex.Civil3d.SlopeZone Zone(double max) => new("pad", zone.ObjectId, max);
            return new { graded, top = ElevationAt(FindSurface("FG"), 50, 50), layer = ((Entity)Transaction.GetObject(pad, OpenMode.ForRead)).Layer,
                ground = CheckSlopes("EG", new[] { Zone(10) }).Zones[0], strict = CheckSlopes("FG", new[] { Zone(1) }).Zones[0],
                all = CutFill("EG", "FG"), within = CutFill("EG", "FG", zone.ObjectId, 1.25) };
            """);
        Assert.True((bool)r["graded"]!["Clean"]!);
        Assert.True((double)r["graded"]!["MaxReach"]! > 0);
        Assert.Equal(104, (double)r["top"]!, 6);
        Assert.Equal("C-GRAD", (string)r["layer"]!);
        // the ground's one plane: 100 sqrt(0.05² + 0.02²) percent over 40 m by 40 m
        Assert.Equal(100 * Math.Sqrt(0.0029), (double)r["ground"]!["MaxSlope"]!, 6);
        Assert.Equal(1600 / (Ft * Ft), (double)r["ground"]!["UnderSqFt"]!, 0);
        Assert.True((bool)r["ground"]!["Pass"]!);
        Assert.False((bool)r["strict"]!["Pass"]!);
        Assert.NotEmpty(r["strict"]!["Peaks"]!.AsArray());
        var all = r["all"]!;
        Assert.True((double)all["Fill"]! > (double)all["Cut"]!);
        Assert.Equal((double)all["Cut"]! - (double)all["Fill"]!, (double)all["Net"]!, 6);
        Assert.Equal((double)all["Fill"]! * 1.25, (double)r["within"]!["Fill"]!, 6);
        Assert.Equal("EG to FG (2)", (string)r["within"]!["VolumeSurface"]!);
        Assert.Contains("use left or right", Error("""
            return GradeToSurface(FeatureLineWithElevations(new List<Point3d> { new(40, 40, 104), new(60, 40, 104) }, "Edge"), "EG", 2);
            """));
        Close(name);
    }

    [Fact]
    public void APrintMakesEditsRebuildsDeletesAndReadsBack()
    {
        var name = New();
        string points = string.Join(",", Enumerable.Range(0, 121).Select(k => $"[{k / 11 * 10000},{k % 11 * 10000},100000]"));
        var first = host.Result("print", J($$"""
            {'objects':[
             {'id':'EG','builder':'surface','points':[{{points}}]},
             {'id':'A1','builder':'alignment','points':[[5000,5000],[95000,5000],[95000,95000]],'radius':20000},
             {'id':'FG','builder':'profile','alignment':'A1','pvis':[[0,100000],[90000,103000],[150000,106000]]},
             {'id':'PV','builder':'profile_view','alignment':'A1','at':[0,-50000]},
             {'id':'SL','builder':'sample_lines','alignment':'A1','stations':[10000,50000]},
             {'id':'N1','builder':'pipe_network','surface':'EG'},
             {'id':'S1','builder':'pipe_structure','network':'N1','at':[10000,10000]},
             {'id':'S2','builder':'pipe_structure','network':'N1','at':[50000,10000],'type':'Gully'},
             {'id':'S3','builder':'pipe_structure','network':'N1','at':[50000,10000],'elevation':100000,'sump':98000},
             {'id':'P1','builder':'pipe','network':'N1','from':'S1','to':'S3','inverts':[99000,98500]},
             {'id':'T1','builder':'text','at':[1000,2000],'text':'Outfall'}]}
            """));
        var made = first["made"]!.AsObject().ToDictionary(m => m.Key, m => (string)m.Value!);
        Assert.Equal(["EG", "A1", "FG", "PV", "SL", "N1", "S1", "S3", "P1", "T1"], made.Keys);
        Assert.Equal("S2", (string)first["failed"]![0]!["id"]!);
        Assert.Contains("no Structure in parts list \"Standard\" matches \"Gully\"", (string)first["failed"]![0]!["error"]!);
        var read = host.Result("drawings");
        Assert.Equal("alignment", (string)read[made["A1"]]!["builder"]!);
        Assert.Equal(20000, (double)read[made["A1"]]!["radius"]!);
        Assert.Equal(3, read[made["FG"]]!["pvis"]!.AsArray().Count);
        Assert.Equal(100000, (double)read[made["S1"]]!["elevation"]!, 6);
        Assert.Equal([99000.0, 98500], read[made["P1"]]!["inverts"]!.AsArray().Select(v => (double)v!));
        Assert.Equal(made["S3"], (string)read[made["P1"]]!["to"]!);

        var second = host.Result("print", J($$"""
            {'known':{'N1':'{{made["N1"]}}','S1':'{{made["S1"]}}','S3':'{{made["S3"]}}'},
             'objects':[
             {'id':'P1','handle':'{{made["P1"]}}','builder':'pipe','network':'N1','from':'S1','to':'S3','inverts':[99100,98400]},
             {'id':'T1','handle':'{{made["T1"]}}','builder':'text','at':[1000,2000],'text':'Outlet'},
             {'id':'A1','handle':'{{made["A1"]}}','builder':'alignment','points':[[5000,5000],[95000,5000],[95000,95000],[5000,95000]],'radius':20000}]}
            """));
        Assert.Equal(made["P1"], (string)second["made"]!["P1"]!);
        Assert.Equal(made["T1"], (string)second["made"]!["T1"]!);
        Assert.NotEqual(made["A1"], (string)second["made"]!["A1"]!);
        // what hung on A1 is made again on the new one, in the order it was made
        Assert.Equal(["A1", "FG", "PV", "SL"], second["rebuilt"]!.AsArray().Select(i => (string)i!));
        Assert.Empty(second["failed"]!.AsArray());
        read = host.Result("drawings");
        Assert.All(new[] { "FG", "PV", "SL" }, k => Assert.Null(read[made[k]]));
        Assert.Equal(3, read[(string)second["made"]!["FG"]!]!["pvis"]!.AsArray().Count);
        Assert.Equal(1, (int)Run("return FindAlignment(\"A1\").GetProfileIds().Count;"));
        Assert.Equal("Outlet", (string)read[made["T1"]]!["text"]!);
        Assert.Equal(4, read[(string)second["made"]!["A1"]!]!["points"]!.AsArray().Count);
        Assert.Null(read[made["A1"]]);
        Assert.Equal([99100.0, 98400], read[made["P1"]]!["inverts"]!.AsArray().Select(v => (double)v!));
        Assert.Empty(host.Result("print", J($"{{'deletes':[{{'handle':'{made["S1"]}'}}]}}"))["failed"]!.AsArray());
        read = host.Result("drawings");
        // the structure went, and the pipe that named it with it
        Assert.Null(read[made["S1"]]);
        Assert.Null(read[made["P1"]]);
        Close(name);
    }

    [Fact]
    public void ADeleteTakesWhatHangsOnItToTheEndButNotWhatAnotherPrintNamedAlike()
    {
        var name = New();
        string points = string.Join(",", Enumerable.Range(0, 121).Select(k => $"[{k / 11 * 10000},{k % 11 * 10000},100000]"));
        var made = host.Result("print", J($$"""
            {'objects':[
             {'id':'EG','builder':'surface','points':[{{points}}]},
             {'id':'N1','builder':'pipe_network','surface':'EG'},
             {'id':'S1','builder':'pipe_structure','network':'N1','at':[10000,10000]},
             {'id':'S2','builder':'pipe_structure','network':'N1','at':[50000,10000]},
             {'id':'P1','builder':'pipe','network':'N1','from':'S1','to':'S2'},
             {'id':'L1','builder':'label','target':'P1'},
             {'id':'W1','builder':'pressure_network','surface':'EG'},
             {'id':'F1','builder':'fitting','network':'W1','at':[20000,1000]}]}
            """))["made"]!;
        var again = host.Result("print", J("{'objects':[{'id':'S1','builder':'pipe_structure','network':'N1','at':[90000,90000]},{'id':'L2','builder':'label','target':'S1'}]," +
            $"'known':{{'N1':'{made["N1"]}'}}}}"))["made"]!;
        host.Result("print", J($"{{'deletes':[{{'handle':'{made["S1"]}'}}]}}"));
        var read = host.Result("drawings").AsObject();
        Assert.Equal([(string)made["S2"]!, (string)again["S1"]!, (string)again["L2"]!], read.Select(kv => kv.Key).Intersect(new[] { made["S2"], made["P1"], made["L1"], again["S1"], again["L2"] }.Select(h => (string)h!)));
        host.Result("print", J($"{{'deletes':[{{'handle':'{made["EG"]}'}}]}}"));
        Assert.Empty(host.Result("drawings").AsObject());
        Close(name);
    }

    [Fact]
    public void BricksAreMillimetresInAnyDrawingUnits()
    {
        foreach (var (units, scale) in new[] { ("Meters", 0.001), ("Millimeters", 1.0) })
        {
            var name = New();
            Run($"Database.Insunits = UnitsValue.{units}; return 0;");
            var handle = (string)host.Result("print", J("{'objects':[{'id':'L1','builder':'line','line':[[0,0],[3000,4000]]}]}"))["made"]!["L1"]!;
            var end = Run($"var l = (Line)Transaction.GetObject(Database.GetObjectId(false, new Handle(0x{handle}), 0), OpenMode.ForRead); return new[] {{ l.EndPoint.X, l.EndPoint.Y }};");
            Assert.Equal([3000 * scale, 4000 * scale], end.AsArray().Select(v => (double)v!));
            // the view follows what the print made
            Assert.Equal([1500 * scale, 2000 * scale], Run("var c = Document.Editor.GetCurrentView().CenterPoint; return new[] { c.X, c.Y };").AsArray().Select(v => (double)v!));
            Assert.Equal([3000.0, 4000], host.Result("drawings")[handle]!["line"]![1]!.AsArray().Select(v => (double)v!));
            Close(name);
        }
    }

    [Fact]
    public void WhatEditCannotChangeInPlaceIsMadeAgain()
    {
        var name = New();
        const string Same = "{'id':'W','builder':'polyline','points':[[0,0],[1000,0],[1000,1000]]}";
        var handle = (string)host.Result("print", J($"{{'objects':[{Same}]}}"))["made"]!["W"]!;
        var kept = host.Result("print", J($"{{'objects':[{Same.Replace("'id'", $"'handle':'{handle}','id'")}]}}"));
        Assert.Equal(handle, (string)kept["made"]!["W"]!);
        Assert.Empty(kept["rebuilt"]!.AsArray());
        var moved = host.Result("print", J($"{{'objects':[{Same.Replace("'id'", $"'handle':'{handle}','id'").Replace("[1000,1000]", "[2000,1000]")}]}}"));
        Assert.Equal(["W"], moved["rebuilt"]!.AsArray().Select(i => (string)i!));
        var read = host.Result("drawings").AsObject();
        Assert.False(read.ContainsKey(handle));
        Assert.Equal(2000, (double)read[(string)moved["made"]!["W"]!]!["points"]![2]![0]!);
        Close(name);
    }

    [Fact]
    public void APlainCurveAskedForLabelsGetsOnePerSegment()
    {
        var name = New();
        host.Result("print", J("{'objects':[{'id':'B1','builder':'polyline','points':[[0,0],[10000,0],[10000,5000]],'label':true}]}"));
        var kinds = Run("var kinds = new List<string>(); foreach (ObjectId id in (BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForRead)) kinds.Add(Transaction.GetObject(id, OpenMode.ForRead).GetType().Name); return kinds;");
        Assert.Equal(["Polyline", "MText", "MText"], kinds.AsArray().Select(k => (string)k!));
        // made again with a longer segment, it gets fresh labels; deleted, it takes them with it
        var handle = (string)host.Result("drawings").AsObject().First().Key;
        handle = (string)host.Result("print", J("{'objects':[{'id':'B1','handle':'" + handle + "','builder':'polyline','points':[[0,0],[12000,0]],'label':true}]}"))["made"]!["B1"]!;
        Assert.Equal(["N 90°00'00\" E\\P12.000"], host.Result("drawings").AsObject().Select(kv => (string?)kv.Value!["text"]).OfType<string>());
        host.Result("print", J($"{{'deletes':[{{'handle':'{handle}'}}]}}"));
        Assert.Empty(host.Result("drawings").AsObject());
        Close(name);
    }
}
