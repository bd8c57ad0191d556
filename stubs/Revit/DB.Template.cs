// Stand-in for the Revit API (the content of a new project or family document): plain behaviour so the add-in's code runs here.
// A new project holds two levels with a plan each, a 3D view, the view types, a wall, curtain wall, floor, roof and
// ceiling type, a duct type and a supply air system type, a pipe type and a domestic cold water system type, a beam family and a door family with a type each, a title block, tag types for doors, walls and rooms, the annotation types
// the defaults name, line styles, two phases, the base points and an area scheme.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    static class Template
    {
        const double Mm = 1 / 304.8;

        /// <summary>
        /// Builds the same fixed set of elements for every new project, whereas Revit fills a new
        /// project from a template file.
        /// </summary>
        internal static Document Project(Application app, string title)
        {
            var d = new Document(app, title) { Loading = true };
            foreach (var name in new[] { "Existing", "New Construction" }) d.Phases.Add(d.Add(new Phase { Name = name }, BuiltInCategory.OST_Phases));
            var l1 = d.Add(new Level { Name = "Level 1", Elevation = 0 }, BuiltInCategory.OST_Levels);
            var l2 = d.Add(new Level { Name = "Level 2", Elevation = 3000 * Mm }, BuiltInCategory.OST_Levels);
            var types = new Dictionary<ViewFamily, ViewFamilyType>();
            foreach (var (family, name) in new[] { (ViewFamily.FloorPlan, "Floor Plan"), (ViewFamily.CeilingPlan, "Ceiling Plan"), (ViewFamily.AreaPlan, "Area Plan"), (ViewFamily.ThreeDimensional, "3D View"),
                         (ViewFamily.Section, "Building Section"), (ViewFamily.Elevation, "Building Elevation"), (ViewFamily.Drafting, "Drafting View"), (ViewFamily.Detail, "Detail View") })
                types[family] = d.Add(new ViewFamilyType { Name = name, ViewFamily = family, FamilyText = name });
            foreach (var l in new[] { l1, l2 }) ViewPlan.Plan(d, types[ViewFamily.FloorPlan].Id, l, ViewType.FloorPlan);
            View3D.Make3D(d, types[ViewFamily.ThreeDimensional].Id, false);

            var panelFamily = d.Add(new Family { Name = "System Panel" }, BuiltInCategory.OST_CurtainWallPanels);
            var panel = d.Add(new FamilySymbol { Name = "Glazed", FamilyId = panelFamily.Id, Size = new XYZ(1, 0.1, 1) }, BuiltInCategory.OST_CurtainWallPanels);
            var wall = d.Add(new WallType { Name = "Generic - 200mm", FamilyText = "Basic Wall", Width = 200 * Mm }, BuiltInCategory.OST_Walls);
            var curtain = d.Add(new WallType { Name = "Curtain Wall", FamilyText = "Curtain Wall", Kind = WallKind.Curtain, Width = 60 * Mm }, BuiltInCategory.OST_Walls);
            curtain.SetBuiltin(BuiltInParameter.AUTO_PANEL_WALL, panel.Id);
            var floor = d.Add(new FloorType { Name = "Generic 150mm", FamilyText = "Floor", Thickness = 150 * Mm }, BuiltInCategory.OST_Floors);
            var roof = d.Add(new RoofType { Name = "Generic - 400mm", FamilyText = "Basic Roof", Thickness = 400 * Mm }, BuiltInCategory.OST_Roofs);
            d.Add(new CeilingType { Name = "Generic", FamilyText = "Compound Ceiling", Thickness = 50 * Mm }, BuiltInCategory.OST_Ceilings);
            d.Add(new Mechanical.DuctType { Name = "Default", FamilyText = "Rectangular Duct" }, BuiltInCategory.OST_DuctCurves);
            d.Add(new Mechanical.MechanicalSystemType { Name = "Supply Air", SystemClassification = MEPSystemClassification.SupplyAir }, BuiltInCategory.OST_DuctSystem);
            d.Add(new Plumbing.PipeType { Name = "Default", FamilyText = "Pipe Types" }, BuiltInCategory.OST_PipeCurves);
            d.Add(new Plumbing.PipingSystemType { Name = "Domestic Cold Water", SystemClassification = MEPSystemClassification.DomesticColdWater }, BuiltInCategory.OST_PipingSystem);
            var beams = d.Add(new Family { Name = "M_W Shapes", PlacementType = FamilyPlacementType.CurveBased }, BuiltInCategory.OST_StructuralFraming);
            d.Add(new FamilySymbol { Name = "W310X60", FamilyId = beams.Id, Size = new XYZ(1, 203 * Mm, 303 * Mm) }, BuiltInCategory.OST_StructuralFraming);

            var door = d.Add(new Family { Name = "M_Single-Flush", PlacementType = FamilyPlacementType.OneLevelBasedHosted }, BuiltInCategory.OST_Doors);
            d.Add(new FamilySymbol { Name = "0915 x 2134mm", FamilyId = door.Id, Size = new XYZ(915 * Mm, 200 * Mm, 2134 * Mm) }, BuiltInCategory.OST_Doors);
            var titles = d.Add(new Family { Name = "A1 metric", PlacementType = FamilyPlacementType.ViewBased }, BuiltInCategory.OST_TitleBlocks);
            d.Add(new FamilySymbol { Name = "A1", FamilyId = titles.Id, Size = new XYZ(841 * Mm, 594 * Mm, 0) }, BuiltInCategory.OST_TitleBlocks);
            foreach (var (name, category, tags) in new[] { ("M_Door Tag", BuiltInCategory.OST_DoorTags, BuiltInCategory.OST_Doors), ("M_Wall Tag", BuiltInCategory.OST_WallTags, BuiltInCategory.OST_Walls), ("M_Room Tag", BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_Rooms) })
            {
                var f = d.Add(new Family { Name = name, PlacementType = FamilyPlacementType.ViewBased }, category);
                d.Add(new FamilySymbol { Name = name.Replace("M_", ""), FamilyId = f.Id, Tags = tags, Size = new XYZ(1, 0.3, 0) }, category);
            }

            void Default(ElementTypeGroup g, Element e) => d.Defaults[g] = e.Id;
            Default(ElementTypeGroup.WallType, wall); Default(ElementTypeGroup.FloorType, floor); Default(ElementTypeGroup.RoofType, roof);
            Default(ElementTypeGroup.LinearDimensionType, d.Add(new DimensionType { Name = "Linear - 2.5mm Arial" }, BuiltInCategory.OST_Dimensions));
            Default(ElementTypeGroup.AngularDimensionType, d.Add(new DimensionType { Name = "Angular - 2.5mm Arial" }, BuiltInCategory.OST_Dimensions));
            Default(ElementTypeGroup.RadialDimensionType, d.Add(new DimensionType { Name = "Radial - 2.5mm Arial" }, BuiltInCategory.OST_Dimensions));
            Default(ElementTypeGroup.DiameterDimensionType, d.Add(new DimensionType { Name = "Diameter - 2.5mm Arial" }, BuiltInCategory.OST_Dimensions));
            Default(ElementTypeGroup.SpotElevationType, d.Add(new SpotDimensionType { Name = "Target (Project)" }, BuiltInCategory.OST_SpotElevations));
            Default(ElementTypeGroup.TextNoteType, d.Add(new TextNoteType { Name = "2.5mm Arial", FamilyText = "Text" }, BuiltInCategory.OST_TextNotes));
            Default(ElementTypeGroup.FilledRegionType, d.Add(new FilledRegionType { Name = "Solid Black" }, BuiltInCategory.OST_DetailComponents));
            Default(ElementTypeGroup.GridType, d.Add(new ElementType { Name = "6.5mm Bubble", FamilyText = "Grid" }, BuiltInCategory.OST_Grids));
            foreach (var name in new[] { "Thin Lines", "Medium Lines", "Wide Lines" }) d.Add(new GraphicsStyle { Name = name }, BuiltInCategory.OST_LineStyles);

            d.Add(new BasePoint { Name = "Project Base Point" }, BuiltInCategory.OST_ProjectBasePoint);
            d.Add(new BasePoint { Name = "Survey Point", Survey = true }, BuiltInCategory.OST_SharedBasePoint);
            foreach (var b in d.Elements.Values.OfType<BasePoint>()) foreach (var p in new[] { BuiltInParameter.BASEPOINT_EASTWEST_PARAM, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM, BuiltInParameter.BASEPOINT_ELEVATION_PARAM, BuiltInParameter.BASEPOINT_ANGLETON_PARAM }) b.SetBuiltin(p, 0.0);
            d.Add(new ProjectLocation { Name = "Internal" });
            d.Add(new ProjectInfo { Name = "Project Information" }, BuiltInCategory.OST_ProjectInformation);
            d.Add(new AreaScheme { Name = "Gross Building" }, BuiltInCategory.OST_Areas);
            d.Add(new Material { Name = "Default" }, BuiltInCategory.OST_Materials);
            d.ActiveView = d.Elements.Values.OfType<ViewPlan>().First();
            d.Loading = false;
            return d;
        }

        /// A family document: a reference level with its plan and the centre reference planes; a line-based template has end planes too.
        internal static Document Family(Application app, string title, string template)
        {
            // Only the template's existence and, below, its file name are checked; none of its
            // content is read, unlike Revit, which builds the family document from the template.
            if (template.Length > 0 && !File.Exists(template)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The template {template} does not exist.");
            var d = new Document(app, title) { Loading = true, FamilyManager = new FamilyManager() };
            d.OwnerFamily = d.Add(new Family { Name = title }, BuiltInCategory.OST_GenericModel);
            var level = d.Add(new Level { Name = "Ref. Level", Elevation = 0 }, BuiltInCategory.OST_Levels);
            var plan = d.Add(new ViewFamilyType { Name = "Floor Plan", ViewFamily = ViewFamily.FloorPlan });
            d.ActiveView = ViewPlan.Plan(d, plan.Id, level, ViewType.FloorPlan);
            d.Add(new ReferencePlane { Name = "Center (Left/Right)", Bubble = new XYZ(0, 10, 0), Free = new XYZ(0, -10, 0), Cut = XYZ.BasisZ }, BuiltInCategory.OST_CLines);
            d.Add(new ReferencePlane { Name = "Center (Front/Back)", Bubble = new XYZ(-10, 0, 0), Free = new XYZ(10, 0, 0), Cut = XYZ.BasisZ }, BuiltInCategory.OST_CLines);
            if (Path.GetFileName(template).Contains("line based", StringComparison.OrdinalIgnoreCase))
            {
                d.OwnerFamily.PlacementType = FamilyPlacementType.CurveBased;
                d.Add(new ReferencePlane { Name = "Left", Bubble = new XYZ(0, 10, 0), Free = new XYZ(0, -10, 0), Cut = XYZ.BasisZ }, BuiltInCategory.OST_CLines);
                d.Add(new ReferencePlane { Name = "Right", Bubble = new XYZ(3, 10, 0), Free = new XYZ(3, -10, 0), Cut = XYZ.BasisZ }, BuiltInCategory.OST_CLines);
            }
            d.Loading = false;
            return d;
        }
    }
}
