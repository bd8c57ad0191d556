// Stand-in for the Revit API (Autodesk.Revit.DB built-in categories and parameters): plain behaviour so the add-in's code runs here.
// The members are the names the add-in's code uses (and the few categories the stand-in files its own elements under);
// their numbers are the stand-in's own.
namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    /// <summary>
    /// Values here count up by one from -3000000 in declaration order, so inserting or reordering a
    /// member shifts every number after it. Revit gives each member its own fixed value, so an
    /// integer saved from this code will not match one from Revit.
    /// </summary>
    INVALID = -1, OST_AreaRein = -3000000, OST_AreaSchemeLines, OST_AreaTags, OST_EdgeSlab, OST_Gutter, OST_Fascia, OST_Areas, OST_CLines,
    OST_CableTray, OST_Cameras, OST_Casework, OST_Ceilings, OST_Columns, OST_CommunicationDevices, OST_Conduit, OST_Constraints, OST_Cornices,
    OST_CropBoundary, OST_CurtaSystem, OST_CurtainGridsWall, OST_CurtainWallPanels, OST_Curtainwallmullions, OST_DataDevices,
    OST_DetailComponents, OST_Dimensions, OST_DoorTags, OST_Doors, OST_DuctAccessory, OST_DuctCurves, OST_DuctFitting, OST_DuctInsulations,
    OST_DuctLinings, OST_DuctSystem, OST_DuctTerminal, OST_ElectricalCircuit, OST_ElectricalEquipment, OST_ElectricalFixtures, OST_Elev,
    OST_FabricAreas, OST_FabricReinforcement, OST_FabricationDuctwork, OST_FabricationHangerTags, OST_FabricationHangers,
    OST_FabricationPipework, OST_FireAlarmDevices, OST_FireProtection, OST_FlexDuctCurves, OST_FlexPipeCurves, OST_Floors, OST_Furniture,
    OST_GenericAnnotation, OST_GenericModel, OST_Grids, OST_Hole, OST_IOSModelGroups, OST_IOSSketchGrid, OST_KeynoteTags, OST_Layers, OST_Levels,
    OST_LightingDevices, OST_LightingFixtures, OST_LineStyles, OST_Lines, OST_MEPAncillaryFraming, OST_MEPSpaceSeparationLines, OST_MEPSpaceTags,
    OST_MEPSpaces, OST_MassOpening, OST_MaterialTags, OST_Materials, OST_MechanicalControlDevices, OST_MechanicalEquipment, OST_NurseCallDevices,
    OST_PanelScheduleGraphics, OST_Parts, OST_PathRein, OST_PathReinBoundary, OST_Phases, OST_PipeAccessory, OST_PipeCurves, OST_PipeFitting,
    OST_PipeInsulations, OST_PipeSegments, OST_PipingSystem, OST_PlumbingEquipment, OST_PlumbingFixtures, OST_PreviewLegendComponents,
    OST_ProjectBasePoint, OST_ProjectInformation, OST_RailingHandRail, OST_RailingTopRail, OST_Ramps, OST_Rebar, OST_RebarBendingDetails,
    OST_Reveals, OST_RevisionClouds, OST_Revisions, OST_Roofs, OST_RoomSeparationLines, OST_RoomTags, OST_Rooms, OST_RvtLinks,
    OST_SWallRectOpening, OST_ScheduleGraphics, OST_Schedules, OST_SectionBox, OST_SecurityDevices, OST_SharedBasePoint, OST_Sheets, OST_Sketch,
    OST_SketchLines, OST_SpotElevations, OST_Sprinklers, OST_Stair, OST_Stairs, OST_StairsLandings, OST_StairsRailing, OST_StairsRuns,
    OST_StairsSketchBoundaryLines, OST_StairsSketchRiserLines, OST_StairsSketchRunLines, OST_StairsSupports, OST_StructConnectionHoles,
    OST_StructuralColumns, OST_StructuralFoundation, OST_StructuralFraming, OST_StructuralStiffener, OST_TelephoneDevices, OST_TextNotes,
    OST_TitleBlocks, OST_Toposolid, OST_Viewers, OST_Viewports, OST_Views, OST_WallTags, OST_Walls, OST_WeakDims, OST_Windows, OST_Wire
}

public enum BuiltInParameter
{
    /// <summary>
    /// As with the categories, the numbers run up by one from -3100000 in declaration order and
    /// will not equal Revit's fixed values, so compare by member, not by a stored integer.
    /// </summary>
    INVALID = -1, ALL_MODEL_INSTANCE_COMMENTS = -3100000, ALL_MODEL_MARK, AUTO_PANEL_WALL, BASEPOINT_ANGLETON_PARAM, BASEPOINT_EASTWEST_PARAM,
    BASEPOINT_ELEVATION_PARAM, BASEPOINT_NORTHSOUTH_PARAM, CASING_WIDTH, CEILING_HEIGHTABOVELEVEL_PARAM, CLEAR_COVER_BOTTOM, CLEAR_COVER_OTHER,
    CLEAR_COVER_TOP, ELEM_PARTITION_PARAM, END_Z_JUSTIFICATION, EQUIPMENT_MODEL_WIDTH_PARAM, EXTRUSION_END_PARAM, FAMILY_BASE_LEVEL_OFFSET_PARAM,
    FAMILY_LEVEL_PARAM, FAMILY_TOP_LEVEL_OFFSET_PARAM, FAMILY_TOP_LEVEL_PARAM, FAMILY_WIDTH_PARAM, FLOOR_HEIGHTABOVELEVEL_PARAM,
    FLOOR_PARAM_IS_STRUCTURAL, INSTANCE_ELEVATION_PARAM, INSTANCE_REFERENCE_LEVEL_PARAM, INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
    INSTANCE_SILL_HEIGHT_PARAM, LEVEL_PARAM, OPTION_NAME, OPTION_SET_ID, PATH_REIN_SPACING, PATH_REIN_TYPE_1, PHASE_CREATED, PHASE_DEMOLISHED,
    RBS_CABLETRAY_HEIGHT_PARAM, RBS_CABLETRAY_WIDTH_PARAM, RBS_CALCULATED_SIZE, RBS_CONDUIT_DIAMETER_PARAM, RBS_CONNECTOR_DIAMETER_PARAM,
    RBS_CURVE_DIAMETER_PARAM, RBS_CURVE_HEIGHT_PARAM, RBS_CURVE_WIDTH_PARAM, RBS_DUCT_SYSTEM_TYPE_PARAM, RBS_PIPE_OUTER_DIAMETER, RBS_PIPE_DIAMETER_PARAM,
    RBS_PIPING_SYSTEM_TYPE_PARAM, RBS_START_LEVEL_PARAM, RBS_SYSTEM_CLASSIFICATION_PARAM, RBS_SYSTEM_NAME_PARAM, REBAR_BAR_DIAMETER,
    REBAR_ELEM_ATTACHMENT_SEGMENT_INDEX, REBAR_ELEM_BAR_SPACING, REBAR_ELEM_BAR_TYPE, REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1,
    REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2, REBAR_SYSTEM_ACTIVE_TOP_DIR_1, REBAR_SYSTEM_ACTIVE_TOP_DIR_2, REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1,
    REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2, REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2, REBAR_SYSTEM_SPACING_BOTTOM_DIR_1,
    REBAR_SYSTEM_SPACING_BOTTOM_DIR_2, REBAR_SYSTEM_SPACING_TOP_DIR_1, REBAR_SYSTEM_SPACING_TOP_DIR_2, ROOF_BASE_LEVEL_PARAM,
    ROOF_LEVEL_OFFSET_PARAM, ROOM_FINISH_BASE, ROOM_FINISH_CEILING, ROOM_FINISH_FLOOR, ROOM_FINISH_WALL, ROOM_NAME, ROOM_NUMBER,
    SCHEDULE_LEVEL_PARAM, SHEET_NAME, SHEET_NUMBER, STAIRS_BASE_LEVEL_PARAM, STAIRS_BASE_OFFSET, STAIRS_RAILING_HEIGHT_OFFSET,
    STAIRS_TOP_LEVEL_PARAM, STAIRS_TOP_OFFSET, START_Z_JUSTIFICATION, STRUCTURAL_BEAM_END0_ELEVATION, STRUCTURAL_BEAM_END1_ELEVATION,
    STRUCTURAL_SECTION_SHAPE_NAME, TOPOSOLID_HEIGHTABOVELEVEL_PARAM, VIEWER_CROP_REGION, VIEWPORT_DETAIL_NUMBER, VIEW_PHASE,
    WALL_BASE_CONSTRAINT, WALL_BASE_OFFSET, WALL_HEIGHT_TYPE, WALL_SWEEP_WALL_OFFSET_PARAM, WALL_TOP_OFFSET, WALL_USER_HEIGHT_PARAM,
    Z_JUSTIFICATION, STRUCTURAL_SECTION_COMMON_WIDTH, STRUCTURAL_SECTION_COMMON_HEIGHT
}
