using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Finch
{
    /// <summary>
    /// A lightweight type identifier that doesn't require the actual element to exist.
    /// Used for portable configuration across projects with different family availability.
    /// </summary>
    public class ElementIdentifier
    {
        /// <summary>
        /// For types WITH parameter variants (Walls, Floors, Ceilings, RoomTags, MepCurves):
        /// This is the Type.Name (element type name in Revit).
        /// </summary>
        [JsonProperty("typeName")]
        public string TypeName { get; set; }

        /// <summary>
        /// For types WITHOUT parameter variants (Families like Doors/Windows/Furniture):
        /// This is the Family name.
        /// </summary>
        [JsonProperty("familyName")]
        public string FamilyName { get; set; }

        /// <summary>
        /// For types WITHOUT parameter variants (Families like Doors/Windows/Furniture):
        /// This is the FamilySymbol name (the specific type name within the family).
        /// </summary>
        [JsonProperty("symbolName")]
        public string SymbolName { get; set; }

        /// <summary>
        /// Used when the stored family/type was unavailable in the source project
        /// and Finch created a fallback type. Resolution should also use Finch fallback.
        /// </summary>
        [JsonProperty("useFinchFallback")]
        public bool UseFinchFallback { get; set; }

        /// <summary>
        /// Parameterless constructor for JSON deserialization.
        /// </summary>
        public ElementIdentifier()
        {
        }

        /// <summary>
        /// Constructor for element types (Walls, Floors, etc.)
        /// </summary>
        public ElementIdentifier(string typeName)
        {
            // FamilyName and SymbolName stay null here. A reader can tell a type-name identifier
            // from a family-based one by which fields are set.
            TypeName = typeName;
        }

        /// <summary>
        /// Constructor for family-based identification.
        /// </summary>
        public ElementIdentifier(string familyName, string symbolName)
        {
            // TypeName stays null on this path. A family name alone is not enough to pick a type,
            // because several symbols in one family can share it.
            FamilyName = familyName;
            // Neither argument is checked, so a null or empty symbol name is stored as given.
            SymbolName = symbolName;
        }

        /// <summary>
        /// Builds a marker with no type, family or symbol name, so resolution has to check
        /// UseFinchFallback before it looks at any name. All three names stay null.
        /// </summary>
        public static ElementIdentifier CreateFinchFallback()
        {
            // The object initializer runs after the parameterless constructor, so only the flag is
            // set.
            return new ElementIdentifier { UseFinchFallback = true };
        }
    }

    /// <summary>
    /// Pure data class for BIM import configuration.
    /// This class contains ONLY data with no Revit API dependencies.
    /// Uses ElementIdentifier (Type.Name + symbol keys) instead of ElementId for portability.
    /// </summary>
    public class BimImportConfigData
    {
        /// <summary>
        /// Kept as a plain string, so no date format is enforced when it is read or written. It is
        /// used only for information.
        /// </summary>
        [JsonProperty("exportedDate")]
        public string ExportedDate { get; set; }

        /// <summary>
        /// On load, Json.NET keeps this default when the file has no "version" property and
        /// overwrites it when one is present. Files written before the property existed therefore
        /// read as "1.0".
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// ProjectId that this config was exported from (for info purposes).
        /// </summary>
        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        /// <summary>
        /// Room tag mapping. Only one tag type is used, so single mapping.
        /// </summary>
        [JsonProperty("roomTag")]
        public ElementIdentifier RoomTag { get; set; }

        /// <summary>
        /// Floor type mapping.
        /// </summary>
        [JsonProperty("floorType")]
        public ElementIdentifier FloorType { get; set; }

        /// <summary>
        /// Outer walls mapping: thickness (mm) -> ElementIdentifier
        /// </summary>
        [JsonProperty("outerWalls")]
        public Dictionary<double, ElementIdentifier> OuterWalls { get; set; } = new Dictionary<double, ElementIdentifier>();

        /// <summary>
        /// Story walls mapping: thickness (mm) -> ElementIdentifier
        /// </summary>
        [JsonProperty("storyWalls")]
        public Dictionary<double, ElementIdentifier> StoryWalls { get; set; } = new Dictionary<double, ElementIdentifier>();

        /// <summary>
        /// Unit walls mapping: thickness (mm) -> ElementIdentifier
        /// </summary>
        [JsonProperty("unitWalls")]
        public Dictionary<double, ElementIdentifier> UnitWalls { get; set; } = new Dictionary<double, ElementIdentifier>();

        /// <summary>
        /// Doors mapping: widthCategory -> (thickness -> ElementIdentifier)
        /// </summary>
        [JsonProperty("doors")]
        public Dictionary<string, Dictionary<double, ElementIdentifier>> Doors { get; set; } = 
            new Dictionary<string, Dictionary<double, ElementIdentifier>>();

        /// <summary>
        /// Door mirror hand preferences mapping: widthCategory -> (thickness -> shouldFlipMirrorHand)
        /// Used to preserve user's door mirror choices across projects.
        /// </summary>
        [JsonProperty("doorMirrorHand")]
        public Dictionary<string, Dictionary<double, bool>> DoorMirrorHand { get; set; } = 
            new Dictionary<string, Dictionary<double, bool>>();

        /// <summary>
        /// Windows mapping: codeNumero -> (thickness -> ElementIdentifier)
        /// </summary>
        [JsonProperty("windows")]
        public Dictionary<string, Dictionary<double, ElementIdentifier>> Windows { get; set; } = 
            new Dictionary<string, Dictionary<double, ElementIdentifier>>();

        /// <summary>
        /// Furniture mapping: codeNumero -> ElementIdentifier
        /// </summary>
        [JsonProperty("furniture")]
        public Dictionary<string, ElementIdentifier> Furniture { get; set; } = new Dictionary<string, ElementIdentifier>();
    }
}
