/*
 * Saves the BIM import mappings to JSON files and loads them back, checking them against the open
 * Revit document. Export writes the JSON that BimImportConfigPersistence produces. Import reads a
 * file of limited size, parses it with restricted Newtonsoft settings and rejects files that hold
 * no mappings. It then matches each stored type name to an element in the document through the
 * Restore helpers, each of which scans the document once and looks entries up by name. All of that
 * matching runs before BimImportOptionsConfig.SettingsLock is taken, and only the assignment of
 * the shared settings fields runs under the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// Handles file I/O operations for BIM import configurations.
    /// </summary>
    public static class BimImportConfigFileIO
    {
        /// <summary>
        /// Exports the current BIM import configuration to a .finchbim file.
        /// </summary>
        public static bool ExportConfigToFile(Document doc, string filePath)
        {
            try
            {
                // A null result from the serializer means there is nothing to write, so the method
                // returns false and leaves any existing file at filePath untouched.
                var json = BimImportConfigPersistence.SerializeConfigToJson();
                if (json == null)
                    return false;

                // Overwrites any existing file at filePath; an I/O failure here falls to the catch
                // and returns false.
                File.WriteAllText(filePath, json);

                LogHelper.Debug($"Exported BIM import config to: {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                LogHelper.Debug($"Failed to export BIM import config: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Imports BIM import configuration from a .finchbim file.
        /// </summary>
        public static bool ImportConfigFromFile(Document doc, string filePath,
            out int importedCount, out int notFoundCount)
        {
            // Both counts are zeroed first so that every early return, including the catch path,
            // hands back 0 and 0.
            importedCount = 0;
            notFoundCount = 0;

            try
            {
                // Security: Check file size before reading (max 10MB)
                var fileInfo = new FileInfo(filePath);
                // 10 * 1024 * 1024 is 10,485,760 bytes. FileInfo.Length throws for a missing file,
                // which the outer catch turns into false.
                if (fileInfo.Length > 10 * 1024 * 1024) // 10MB
                {
                    LogHelper.Debug($"Settings file too large: {fileInfo.Length} bytes");
                    return false;
                }

                var json = File.ReadAllText(filePath);

                // Security: Use secure deserialization settings
                var settings = new JsonSerializerSettings
                {
                    MaxDepth = 32, // Prevent deeply nested attacks
                    MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                    TypeNameHandling = TypeNameHandling.None
                };

                // With TypeNameHandling.None and metadata ignored, "$type"-style properties cannot
                // choose which .NET types get built. Nesting deeper than 32 levels throws, and the
                // catch turns that into false.
                var config = JsonConvert.DeserializeObject<BimImportConfigData>(json, settings);

                if (config == null)
                {
                    LogHelper.Debug("Failed to deserialize BIM import config");
                    return false;
                }

                // Security: Validate deserialized object that it contains actual data
                var totalMappings = (config.OuterWalls?.Count ?? 0) +
                                   (config.StoryWalls?.Count ?? 0) +
                                   (config.UnitWalls?.Count ?? 0) +
                                   (config.Doors?.Sum(d => d.Value?.Count ?? 0) ?? 0) +
                                   (config.Windows?.Sum(w => w.Value?.Count ?? 0) ?? 0) +
                                   (config.Furniture?.Count ?? 0) +
                                   (config.RoomTag != null ? 1 : 0) +
                                   (config.FloorType != null ? 1 : 0);

                // totalMappings counts each width entry inside Doors and Windows, not each door or
                // window type: two outer walls plus one door type with three widths gives 5.
                // DoorMirrorHand is not counted, so a file that holds only mirror-hand data is
                // rejected here.
                if (totalMappings == 0)
                {
                    LogHelper.Debug("Settings file contains no mappings");
                    importedCount = 0;
                    notFoundCount = 0;
                    return false;
                }

                // Validate version - warn but don't fail for minor version differences
                if (!string.IsNullOrEmpty(config.Version) && config.Version != "1.0")
                {
                    // A missing or empty Version is accepted silently; any value other than "1.0"
                    // is only logged, and import continues.
                    LogHelper.Debug($"Warning: Config version {config.Version} may not be compatible");
                }

                // Restore all mappings
                int imported = 0;
                int notFound = 0;

                // Each restored map stays null unless its section is present in the file. The null
                // is what later tells the lock block to keep the current setting for that
                // category.
                Dictionary<double, Element> restoredOuterWalls = null;
                Dictionary<double, Element> restoredStoryWalls = null;
                Dictionary<double, Element> restoredUnitWalls = null;
                Dictionary<string, Dictionary<double, Element>> restoredDoors = null;
                Dictionary<string, Dictionary<double, bool>> restoredDoorMirrorHand = null;
                Dictionary<string, Dictionary<double, Element>> restoredWindows = null;
                Dictionary<string, Element> restoredFurniture = null;
                Element restoredRoomTag = null;
                Element restoredFloorType = null;

                // Each helper returns its own imported and not-found counts, which are summed
                // here. Example: outer walls with 3 matches and 1 miss, then doors with 2 matches,
                // give imported 5 and notFound 1.
                if (config.OuterWalls != null)
                {
                    restoredOuterWalls = RestoreWallDictionary(doc, config.OuterWalls, out var i, out var n);
                    imported += i;
                    notFound += n;
                }

                if (config.StoryWalls != null)
                {
                    restoredStoryWalls = RestoreWallDictionary(doc, config.StoryWalls, out var i, out var n);
                    imported += i;
                    notFound += n;
                }

                if (config.UnitWalls != null)
                {
                    restoredUnitWalls = RestoreWallDictionary(doc, config.UnitWalls, out var i, out var n);
                    imported += i;
                    notFound += n;
                }

                if (config.Doors != null)
                {
                    restoredDoors = RestoreDoorDictionary(doc, config.Doors, out var i, out var n);
                    imported += i;
                    notFound += n;
                }

                if (config.DoorMirrorHand != null)
                {
                    // Mirror-hand flags need no element lookup, so they add nothing to either
                    // count.
                    restoredDoorMirrorHand = BimImportConfigPersistence.RestoreDoorMirrorHandDictionary(config.DoorMirrorHand);
                }

                if (config.Windows != null)
                {
                    restoredWindows = RestoreWindowDictionary(doc, config.Windows, out var i, out var n);
                    imported += i;
                    notFound += n;
                }

                if (config.Furniture != null)
                {
                    restoredFurniture = RestoreFurnitureDictionary(doc, config.Furniture, out var i, out var n);
                    imported += i;
                    notFound += n;
                }

                if (config.RoomTag != null)
                {
                    restoredRoomTag = BimImportConfigPersistence.RestoreRoomTagType(doc, config.RoomTag);
                    // A room tag or floor type section counts as a single entry, added to imported
                    // or notFound depending on whether it resolved.
                    if (restoredRoomTag != null) imported++; else notFound++;
                }

                if (config.FloorType != null)
                {
                    restoredFloorType = BimImportConfigPersistence.RestoreFloorType(doc, config.FloorType);
                    if (restoredFloorType != null) imported++; else notFound++;
                }

                // Apply all restored mappings under lock
                lock (BimImportOptionsConfig.SettingsLock)
                {
                    // Each present section replaces the whole shared dictionary for its category
                    // rather than merging into it, so entries not in the file are dropped for that
                    // category. Categories absent from the file keep their current values.
                    if (restoredOuterWalls != null) BimImportOptionsConfig.outerWallSettings = restoredOuterWalls;
                    if (restoredStoryWalls != null) BimImportOptionsConfig.storyWallSettings = restoredStoryWalls;
                    if (restoredUnitWalls != null) BimImportOptionsConfig.unitWallSettings = restoredUnitWalls;
                    if (restoredDoors != null) BimImportOptionsConfig.doorSettings = restoredDoors;
                    if (restoredDoorMirrorHand != null) BimImportOptionsConfig.doorMirrorHandSettings = restoredDoorMirrorHand;
                    if (restoredWindows != null) BimImportOptionsConfig.windowSettings = restoredWindows;
                    if (restoredFurniture != null) BimImportOptionsConfig.furnitureSettings = restoredFurniture;
                    // These two depend on whether the file has the section, not on whether it
                    // resolved, so a room tag or floor type that was not found clears the current
                    // setting to null.
                    if (config.RoomTag != null) BimImportOptionsConfig.roomTagSetting = restoredRoomTag;
                    if (config.FloorType != null) BimImportOptionsConfig.floorTypeSetting = restoredFloorType;
                }

                // The counts are only copied to the out parameters after the settings are applied,
                // so a throw before this point reports 0 and 0.
                importedCount = imported;
                notFoundCount = notFound;

                LogHelper.Debug($"Imported BIM import config from: {filePath} ({importedCount} imported, {notFoundCount} not found)");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                LogHelper.Debug($"Failed to import BIM import config: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Validates a .finchbim config file and returns any errors.
        /// </summary>
        public static bool ValidateConfigFile(string filePath, out string errorMessage)
        {
            // A true result can still come with a non-null errorMessage, which then carries a
            // warning rather than an error.
            errorMessage = null;

            try
            {
                if (!File.Exists(filePath))
                {
                    errorMessage = "File does not exist";
                    return false;
                }

                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                // An unexpected extension only sets a warning; checking goes on and can still
                // return true.
                if (ext != ".finchbim" && ext != ".json")
                {
                    errorMessage = $"Unexpected file extension '{ext}'. Expected .finchbim or .json. File may not be valid.";
                }

                // Security: Check file size before reading (max 10MB)
                var fileInfo = new FileInfo(filePath);
                // Uses the same 10,485,760-byte cap as the import path, so a file that passes here
                // is not rejected by import for its size.
                if (fileInfo.Length > 10 * 1024 * 1024)
                {
                    errorMessage = "File is too large (max 10MB)";
                    return false;
                }

                var json = File.ReadAllText(filePath);

                // Security: Use secure deserialization settings
                var settings = new JsonSerializerSettings
                {
                    MaxDepth = 32,
                    MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                    TypeNameHandling = TypeNameHandling.None
                };

                // Uses the same parser settings as the import path, but skips the empty-mappings
                // check and any lookup in the document. A file that validates can still be
                // rejected by ImportConfigFromFile.
                var config = JsonConvert.DeserializeObject<BimImportConfigData>(json, settings);

                if (config == null)
                {
                    errorMessage = "Invalid JSON format";
                    return false;
                }

                // Like the extension check, an unknown version only leaves a warning and does not
                // fail validation.
                if (!string.IsNullOrEmpty(config.Version) && config.Version != "1.0")
                {
                    errorMessage = $"Unsupported config version: {config.Version}. This may cause import issues.";
                }

                return true;
            }
            catch (JsonException ex)
            {
                // This handler sits before the general one, so malformed JSON and depth-limit
                // errors report as "Invalid JSON" rather than as read errors.
                errorMessage = $"Invalid JSON: {ex.Message}";
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = $"Error reading file: {ex.Message}";
                return false;
            }
        }

        #region Restore Methods

        /// <summary>
        /// Turns the stored width-to-wall-type-name entries into a width-to-WallType map for the
        /// given document. Entries that are null or have no TypeName are skipped and counted in
        /// neither total; every other entry adds to exactly one of the two counts.
        /// </summary>
        internal static Dictionary<double, Element> RestoreWallDictionary(Document doc, Dictionary<double, ElementIdentifier> serialized,
            out int imported, out int notFound)
        {
            imported = 0;
            notFound = 0;
            var result = new Dictionary<double, Element>();

            if (serialized == null)
                return result;

            // Pre-cache all wall types by name
            Dictionary<string, WallType> wallTypeCache;
            // Loads all wall types in one pass so each entry is a dictionary lookup. Names that
            // repeat are grouped, and the first wall type returned for that name is used.
            using (var collector = new FilteredElementCollector(doc))
            {
                wallTypeCache = collector
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .GroupBy(wt => wt.Name)
                    .ToDictionary(g => g.Key, g => g.First());
            }

            // Restore each width entry, snapping widths for consistent lookup
            foreach (var kvp in serialized)
            {
                try
                {
                    // A per-entry try keeps one bad entry from stopping the rest; a throw counts
                    // that entry as not found.
                    if (kvp.Value == null || string.IsNullOrEmpty(kvp.Value.TypeName))
                        continue;

                    // Keys are stored in the form FinchHelper.SnapWidth returns. Two raw widths
                    // that snap to the same value share one slot, and the later entry overwrites
                    // the earlier one.
                    var snappedKey = FinchHelper.SnapWidth(kvp.Key);

                    // The name must match exactly, with case, and the element must still be valid
                    // in the document.
                    if (wallTypeCache.TryGetValue(kvp.Value.TypeName, out var wallType) && wallType.IsValidObject)
                    {
                        result[snappedKey] = wallType;
                        imported++;
                    }
                    else
                    {
                        LogHelper.Debug($"Wall type '{kvp.Value.TypeName}' not found in document (width: {kvp.Key})");
                        notFound++;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Debug($"Error restoring wall mapping for width {kvp.Key}: {ex.Message}");
                    notFound++;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a door-type to width to family-symbol map from the stored family and type names,
        /// checking them against the door symbols loaded in the document.
        /// </summary>
        private static Dictionary<string, Dictionary<double, Element>> RestoreDoorDictionary(Document doc,
            Dictionary<string, Dictionary<double, ElementIdentifier>> serialized, out int imported, out int notFound)
        {
            imported = 0;
            notFound = 0;
            var result = new Dictionary<string, Dictionary<double, Element>>();

            if (serialized == null)
                return result;

            // Pre-cache all door family symbols once
            List<FamilySymbol> doorFamilyCache;
            // Collects every door FamilySymbol once; each entry is then matched by a linear search
            // of this list.
            using (var collector = new FilteredElementCollector(doc))
            {
                doorFamilyCache = collector
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_Doors)
                    .Cast<FamilySymbol>()
                    .ToList();
            }

            foreach (var doorKvp in serialized)
            {
                // Each door type gets its own width map, which is only kept if at least one entry
                // resolved or is a fallback.
                var widthDict = new Dictionary<double, Element>();

                foreach (var widthKvp in doorKvp.Value)
                {
                    try
                    {
                        // Null entries are skipped and added to neither count.
                        if (widthKvp.Value == null)
                            continue;

                        var snappedWidthKey = FinchHelper.SnapWidth(widthKvp.Key);

                        if (widthKvp.Value.UseFinchFallback)
                        {
                            // A fallback entry is stored as a null element and counted as
                            // imported, so a null value in the map is meaningful and differs from
                            // a missing key.
                            widthDict[snappedWidthKey] = null; // null = Finch Tool fallback
                            imported++;
                            continue;
                        }

                        // An entry without both a family name and a type name cannot be matched
                        // and is skipped without counting.
                        if (string.IsNullOrEmpty(widthKvp.Value.FamilyName) || string.IsNullOrEmpty(widthKvp.Value.SymbolName))
                            continue;

                        // Both names must match exactly; when several symbols match, the first in
                        // collector order is used.
                        var matchingSymbol = doorFamilyCache
                            .FirstOrDefault(fs => fs.FamilyName == widthKvp.Value.FamilyName && fs.Name == widthKvp.Value.SymbolName);

                        if (matchingSymbol != null && matchingSymbol.IsValidObject)
                        {
                            widthDict[snappedWidthKey] = matchingSymbol;
                            imported++;
                        }
                        else
                        {
                            LogHelper.Debug($"Door family '{widthKvp.Value.FamilyName}' type '{widthKvp.Value.SymbolName}' not found (door type: {doorKvp.Key}, width: {widthKvp.Key})");
                            notFound++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Debug($"Error restoring door mapping for type {doorKvp.Key}, width {widthKvp.Key}: {ex.Message}");
                        notFound++;
                    }
                }

                // Door types whose entries all failed or were skipped are left out of the result,
                // so callers see no empty inner maps.
                if (widthDict.Count > 0)
                    result[doorKvp.Key] = widthDict;
            }

            return result;
        }

        /// <summary>
        /// Same steps as the door restore, but matched against window symbols, with its own counts
        /// and its own pruning of empty width maps.
        /// </summary>
        private static Dictionary<string, Dictionary<double, Element>> RestoreWindowDictionary(Document doc,
            Dictionary<string, Dictionary<double, ElementIdentifier>> serialized, out int imported, out int notFound)
        {
            imported = 0;
            notFound = 0;
            var result = new Dictionary<string, Dictionary<double, Element>>();

            if (serialized == null)
                return result;

            // Pre-cache all window family symbols once
            List<FamilySymbol> windowFamilyCache;
            using (var collector = new FilteredElementCollector(doc))
            {
                windowFamilyCache = collector
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_Windows)
                    .Cast<FamilySymbol>()
                    .ToList();
            }

            foreach (var windowKvp in serialized)
            {
                var widthDict = new Dictionary<double, Element>();

                foreach (var widthKvp in windowKvp.Value)
                {
                    try
                    {
                        if (widthKvp.Value == null)
                            continue;

                        var snappedWidthKey = FinchHelper.SnapWidth(widthKvp.Key);

                        // As with doors, a fallback entry becomes a null element and counts as
                        // imported.
                        if (widthKvp.Value.UseFinchFallback)
                        {
                            widthDict[snappedWidthKey] = null; // null = Finch Tool fallback
                            imported++;
                            continue;
                        }

                        // Entries lacking a family or type name are skipped without adding to
                        // either count.
                        if (string.IsNullOrEmpty(widthKvp.Value.FamilyName) || string.IsNullOrEmpty(widthKvp.Value.SymbolName))
                            continue;

                        var matchingSymbol = windowFamilyCache
                            .FirstOrDefault(fs => fs.FamilyName == widthKvp.Value.FamilyName && fs.Name == widthKvp.Value.SymbolName);

                        if (matchingSymbol != null && matchingSymbol.IsValidObject)
                        {
                            widthDict[snappedWidthKey] = matchingSymbol;
                            imported++;
                        }
                        else
                        {
                            LogHelper.Debug($"Window family '{widthKvp.Value.FamilyName}' type '{widthKvp.Value.SymbolName}' not found (window type: {windowKvp.Key}, width: {widthKvp.Key})");
                            notFound++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Debug($"Error restoring window mapping for type {windowKvp.Key}, width {widthKvp.Key}: {ex.Message}");
                        notFound++;
                    }
                }

                // Window types left with no restored widths are omitted from the result.
                if (widthDict.Count > 0)
                    result[windowKvp.Key] = widthDict;
            }

            return result;
        }

        /// <summary>
        /// Restores furniture mappings keyed by name rather than width, so no snapping is applied
        /// and each key keeps the text it had in the file.
        /// </summary>
        private static Dictionary<string, Element> RestoreFurnitureDictionary(Document doc,
            Dictionary<string, ElementIdentifier> serialized, out int imported, out int notFound)
        {
            imported = 0;
            notFound = 0;
            var result = new Dictionary<string, Element>();

            if (serialized == null)
                return result;

            // Pre-cache all furniture family symbols once across multiple categories
            var furnitureCategories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Furniture,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_Planting,
                BuiltInCategory.OST_LightingFixtures
            };

            List<FamilySymbol> furnitureCache;
            // One collector spans the furniture, plumbing fixture, planting and lighting fixture
            // categories, so a stored item resolves if its symbol is in any of the four.
            using (var collector = new FilteredElementCollector(doc))
            {
                furnitureCache = collector
                    .OfClass(typeof(FamilySymbol))
                    .WherePasses(new ElementMulticategoryFilter(furnitureCategories))
                    .Cast<FamilySymbol>()
                    .ToList();
            }

            foreach (var kvp in serialized)
            {
                try
                {
                    if (kvp.Value == null)
                        continue;

                    // A fallback entry is stored under its name as a null element and counted as
                    // imported.
                    if (kvp.Value.UseFinchFallback)
                    {
                        result[kvp.Key] = null; // null = Finch Tool fallback
                        imported++;
                        continue;
                    }

                    // Entries with a missing family or type name are skipped and counted in
                    // neither total.
                    if (string.IsNullOrEmpty(kvp.Value.FamilyName) || string.IsNullOrEmpty(kvp.Value.SymbolName))
                        continue;

                    var matchingSymbol = furnitureCache
                        .FirstOrDefault(fs => fs.FamilyName == kvp.Value.FamilyName && fs.Name == kvp.Value.SymbolName);

                    if (matchingSymbol != null && matchingSymbol.IsValidObject)
                    {
                        result[kvp.Key] = matchingSymbol;
                        imported++;
                    }
                    else
                    {
                        LogHelper.Debug($"Furniture family '{kvp.Value.FamilyName}' type '{kvp.Value.SymbolName}' not found (furniture name: {kvp.Key})");
                        notFound++;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Debug($"Error restoring furniture mapping for {kvp.Key}: {ex.Message}");
                    notFound++;
                }
            }

            // Entries that were not found are absent from the result rather than stored as null,
            // because null is reserved for the fallback.
            return result;
        }

        #endregion Restore Methods
    }
}
