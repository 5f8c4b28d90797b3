// Stand-in for Revit's API (RevitAPI): the enumerations the add-in names (values chosen here, not Revit's).
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000001,
        OST_Floors = -2000002,
        OST_Doors = -2000005,
        OST_Windows = -2000006,
        OST_Furniture = -2000007,
        OST_PlumbingFixtures = -2000009,
        OST_Planting = -2000010,
        OST_LightingFixtures = -2000011,
        OST_GenericModel = -2000012,
        OST_SpecialityEquipment = -2000013,
        OST_Casework = -2000014,
        OST_ElectricalEquipment = -2000015,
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
        OST_Elevations = -2000041,
        OST_ImportObjectStyles = -2000043,
        OST_FilledRegion = -2000065,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_TYPE_NAME = -1001001,
        ALL_MODEL_INSTANCE_COMMENTS = -1001003,
        ALL_MODEL_MARK = -1001004,
        ALL_MODEL_DESCRIPTION = -1001005,
        ALL_MODEL_MODEL = -1001006,
        ALL_MODEL_MANUFACTURER = -1001007,
        ALL_MODEL_TYPE_COMMENTS = -1001008,
        SYMBOL_FAMILY_NAME_PARAM = -1001010,
        DOOR_WIDTH = -1001020,
        DOOR_HEIGHT = -1001021,
        WINDOW_WIDTH = -1001022,
        WINDOW_HEIGHT = -1001023,
        FAMILY_WIDTH_PARAM = -1001024,
        FAMILY_HEIGHT_PARAM = -1001025,
        INSTANCE_SILL_HEIGHT_PARAM = -1001026,
        INSTANCE_HEAD_HEIGHT_PARAM = -1001027,
        INSTANCE_ELEVATION_PARAM = -1001028,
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
        ROOM_NAME = -1001080,
        ROOM_NUMBER = -1001081,
        ROOM_AREA = -1001082,
        ROOM_LEVEL_ID = -1001083,
        ROOM_UPPER_OFFSET = -1001084,
        ROOM_HEIGHT = -1001085,
        ROOM_PERIMETER = -1001086,
        ROOM_VOLUME = -1001087,
        VIEW_NAME = -1001090,
        VIEWER_BOUND_OFFSET_FAR = -1001094,
        VIEWPORT_ATTR_SHOW_LABEL = -1001096,
        SHEET_NAME = -1001098,
        SHEET_NUMBER = -1001099,
        GROUP_LEVEL = -1001100,
        PHASE_CREATED = -1001110,
        IMPORT_SYMBOL_NAME = -1001114,
        HOST_ID_PARAM = -1001115,
    }

    /// <summary>
    /// Revit's StorageType also has a None member, equal to zero, for parameters that hold no
    /// value, so default(StorageType) here is Integer rather than None.
    /// </summary>
    public enum StorageType { Integer, Double, String, ElementId }

    public enum DisplayUnit { IMPERIAL, METRIC }

    public enum ViewFamily { ThreeDimensional, FloorPlan, CeilingPlan, AreaPlan, Section, Elevation, Drafting, Sheet, StructuralPlan }

    public enum ViewType { FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, ThreeD, DrawingSheet }

    public enum WallFunction { Interior, Exterior }

    public enum WallKind { Basic, Curtain, Stacked }

    /// <summary>
    /// Revit's WallLocationLine also offers the core centerline and the finish and core faces; this
    /// stub has only the wall centerline.
    /// </summary>
    public enum WallLocationLine { WallCenterline }

    public enum MaterialFunctionAssignment { Structure }

    public enum EndCapCondition { NoEndCap }

    public enum CategoryType { Model, Annotation, Internal }

    public enum GraphicsStyleType { Projection }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary }

    public enum FamilyPlacementType { OneLevelBased, OneLevelBasedHosted, ViewBased }

    /// <summary>
    /// Revit's TransactionStatus also has Pending, Error and Proceed, which cannot occur with this
    /// stub.
    /// </summary>
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit }

    public enum FailureSeverity { Warning, Error }
}
