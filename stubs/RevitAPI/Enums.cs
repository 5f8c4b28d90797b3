// Stand-in for Revit's API (RevitAPI): the enumerations the add-in names (values chosen here, not Revit's).
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000001,
        OST_Floors = -2000002,
        OST_Ceilings = -2000003,
        OST_Roofs = -2000004,
        OST_Doors = -2000005,
        OST_Windows = -2000006,
        OST_Furniture = -2000007,
        OST_FurnitureSystems = -2000008,
        OST_PlumbingFixtures = -2000009,
        OST_Planting = -2000010,
        OST_LightingFixtures = -2000011,
        OST_GenericModel = -2000012,
        OST_SpecialityEquipment = -2000013,
        OST_Casework = -2000014,
        OST_ElectricalEquipment = -2000015,
        OST_ElectricalFixtures = -2000016,
        OST_MechanicalEquipment = -2000017,
        OST_Levels = -2000018,
        OST_Grids = -2000019,
        OST_Rooms = -2000020,
        OST_RoomTags = -2000021,
        OST_RoomSeparationLines = -2000022,
        OST_Areas = -2000023,
        OST_AreaSchemeLines = -2000024,
        OST_AreaSchemes = -2000025,
        OST_MEPSpaces = -2000026,
        OST_MEPSpaceSeparationLines = -2000027,
        OST_MEPSpaceTags = -2000028,
        OST_Lines = -2000029,
        OST_DetailComponents = -2000030,
        OST_IOSModelGroups = -2000031,
        OST_IOSDetailGroups = -2000032,
        OST_Mass = -2000033,
        OST_MassFloor = -2000034,
        OST_Materials = -2000035,
        OST_TitleBlocks = -2000036,
        OST_Sheets = -2000037,
        OST_Views = -2000038,
        OST_Viewports = -2000039,
        OST_Sections = -2000040,
        OST_Elevations = -2000041,
        OST_SketchLines = -2000042,
        OST_ImportObjectStyles = -2000043,
        OST_PipeCurves = -2000044,
        OST_Columns = -2000045,
        OST_StructuralColumns = -2000046,
        OST_StructuralFraming = -2000047,
        OST_Stairs = -2000048,
        OST_Railings = -2000049,
        OST_CurtainWallPanels = -2000050,
        OST_CurtainWallMullions = -2000051,
        OST_Topography = -2000052,
        OST_Site = -2000053,
        OST_Parking = -2000054,
        OST_Entourage = -2000055,
        OST_SWallRectOpening = -2000056,
        OST_ShaftOpening = -2000057,
        OST_DetailItems = -2000058,
        OST_TextNotes = -2000059,
        OST_Dimensions = -2000060,
        OST_ProjectInformation = -2000061,
        OST_Cameras = -2000062,
        OST_RvtLinks = -2000063,
        OST_Toposolid = -2000064,
        OST_FilledRegion = -2000065,
        OST_GenericAnnotation = -2000066,
        OST_PointClouds = -2000067,
        OST_Ramps = -2000068,
        OST_ElevationMarks = -2000069,
        OST_Assemblies = -2000070,
        OST_DuctCurves = -2000071,
        OST_CableTray = -2000072,
        OST_Conduit = -2000073,
        OST_SharedBasePoint = -2000074,
        OST_ProjectBasePoint = -2000075,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_TYPE_NAME = -1001001,
        ALL_MODEL_FAMILY_NAME = -1001002,
        ALL_MODEL_INSTANCE_COMMENTS = -1001003,
        ALL_MODEL_MARK = -1001004,
        ALL_MODEL_DESCRIPTION = -1001005,
        ALL_MODEL_MODEL = -1001006,
        ALL_MODEL_MANUFACTURER = -1001007,
        ALL_MODEL_TYPE_COMMENTS = -1001008,
        SYMBOL_NAME_PARAM = -1001009,
        SYMBOL_FAMILY_NAME_PARAM = -1001010,
        ELEM_FAMILY_PARAM = -1001011,
        ELEM_TYPE_PARAM = -1001012,
        ELEM_CATEGORY_PARAM = -1001013,
        DOOR_WIDTH = -1001020,
        DOOR_HEIGHT = -1001021,
        WINDOW_WIDTH = -1001022,
        WINDOW_HEIGHT = -1001023,
        FAMILY_WIDTH_PARAM = -1001024,
        FAMILY_HEIGHT_PARAM = -1001025,
        INSTANCE_SILL_HEIGHT_PARAM = -1001026,
        INSTANCE_HEAD_HEIGHT_PARAM = -1001027,
        INSTANCE_ELEVATION_PARAM = -1001028,
        INSTANCE_FREE_HOST_OFFSET_PARAM = -1001029,
        FAMILY_LEVEL_PARAM = -1001030,
        WALL_USER_HEIGHT_PARAM = -1001040,
        WALL_HEIGHT_TYPE = -1001041,
        WALL_BASE_CONSTRAINT = -1001042,
        WALL_BASE_OFFSET = -1001043,
        WALL_TOP_OFFSET = -1001044,
        WALL_STRUCTURAL_USAGE_PARAM = -1001045,
        WALL_KEY_REF_PARAM = -1001046,
        WALL_ATTR_WIDTH_PARAM = -1001047,
        FUNCTION_PARAM = -1001048,
        CURVE_ELEM_LENGTH = -1001049,
        HOST_AREA_COMPUTED = -1001050,
        HOST_VOLUME_COMPUTED = -1001051,
        FLOOR_ATTR_DEFAULT_THICKNESS_PARAM = -1001060,
        FLOOR_ATTR_THICKNESS_PARAM = -1001061,
        ROOF_ATTR_DEFAULT_THICKNESS_PARAM = -1001062,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001063,
        LEVEL_ELEV = -1001070,
        LEVEL_PARAM = -1001071,
        DATUM_TEXT = -1001072,
        ROOM_NAME = -1001080,
        ROOM_NUMBER = -1001081,
        ROOM_AREA = -1001082,
        ROOM_LEVEL_ID = -1001083,
        ROOM_UPPER_OFFSET = -1001084,
        ROOM_HEIGHT = -1001085,
        ROOM_PERIMETER = -1001086,
        ROOM_VOLUME = -1001087,
        VIEW_NAME = -1001090,
        VIEW_SCALE = -1001091,
        VIEW_DETAIL_LEVEL = -1001092,
        VIEW_PHASE = -1001093,
        VIEWER_BOUND_OFFSET_FAR = -1001094,
        VIEWER_CROP_REGION = -1001095,
        VIEWPORT_ATTR_SHOW_LABEL = -1001096,
        PLAN_VIEW_LEVEL = -1001097,
        SHEET_NAME = -1001098,
        SHEET_NUMBER = -1001099,
        GROUP_LEVEL = -1001100,
        GROUP_OFFSET_FROM_LEVEL = -1001101,
        PHASE_CREATED = -1001110,
        PHASE_DEMOLISHED = -1001111,
        MATERIAL_ID_PARAM = -1001112,
        STRUCTURAL_MATERIAL_PARAM = -1001113,
        IMPORT_SYMBOL_NAME = -1001114,
        HOST_ID_PARAM = -1001115,
        PROJECT_NAME = -1001120,
        PROJECT_NUMBER = -1001121,
        PROJECT_ADDRESS = -1001122,
        CLIENT_NAME = -1001123,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum DisplayUnit { IMPERIAL, METRIC }

    public enum ViewFamily
    {
        Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, Legend, FloorPlan,
        CeilingPlan, AreaPlan, Section, Detail, Elevation, Drafting, Sheet, GraphicalColumnSchedule,
        PanelSchedule, StructuralPlan, SystemsAnalysisReport,
    }

    public enum ViewType
    {
        Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail,
        ThreeD, Schedule, DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser,
        CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough,
        Rendering, SystemsAnalysisReport, Internal,
    }

    public enum WallFunction { Interior, Exterior, Foundation, Retaining, Soffit, CoreShaft }

    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

    public enum WallLocationLine { WallCenterline, CoreCenterline, FinishFaceExterior, FinishFaceInterior, CoreExterior, CoreInterior }

    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public enum EndCapCondition { Exterior, Interior, NoEndCap }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public enum GraphicsStyleType { Projection, Cut }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public enum FamilyPlacementType
    {
        OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, WorkPlaneBased, ViewBased, CurveBased,
        CurveBasedDetail, CurveDrivenStructural, Adaptive, Invalid,
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
}
