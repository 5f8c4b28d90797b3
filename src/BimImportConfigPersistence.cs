/*
 * Copies the import mapping tables held in the shared static fields of BimImportOptionsConfig to
 * and from one JSON string kept in the user settings. Saving reads those tables under
 * BimImportOptionsConfig.SettingsLock through BuildConfigData, turns each live Revit element into
 * a name-based ElementIdentifier, and serializes with a size cap. Loading goes the other way: it
 * deserializes, then looks each stored name up again in the given Document and replaces every
 * table inside the same lock. Mappings whose element cannot be found are dropped and logged, so a
 * config saved in one project still loads in another with fewer entries. ClearConfig empties both
 * the stored string and the in-memory tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// Handles persistence of BIM import configuration (Settings Dialog mappings) in Settings.
    /// Saves to Settings as JSON and restores from Settings.
    /// </summary>
    public static class BimImportConfigPersistence
    {
        /// <summary>
        /// Saves the current BIM import configuration to Settings as JSON.
        /// </summary>
        public static void SaveConfig(Document doc)
        {
            // Any exception from building, serializing or saving is logged and swallowed, so
            // calling code never sees a failed save.
            try
            {
                // Building and serializing happen before settings are touched, so a failure here
                // leaves the previously stored JSON in place.
                string json = SerializeConfigToJson();

                // A null result means the size cap in SerializeConfigToJson was hit; returning
                // early keeps the older saved config rather than overwriting it with nothing.
                if (json == null)
                {
                    return; // Payload too large, already logged
                }

                // Assigning the property only changes the in-memory settings object; the Save call
                // on the next line is what writes it to disk.
                Properties.Settings.Default.BimImportConfig = json;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                // CaptureException is called before Debug so the full exception is reported, not
                // only the message text written to the debug log.
                LogHelper.CaptureException(ex);
                LogHelper.Debug($"Failed to save BIM import config: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a BimImportConfigData from the current in-memory BIM mapping dictionaries.
        /// </summary>
        internal static BimImportConfigData BuildConfigData()
        {
            // ExportedDate uses the round-trip "o" format on UTC time, and a null ProjectId is
            // stored as an empty string, which LoadConfig's project check treats as "no project"
            // and ignores.
            var config = new BimImportConfigData
            {
                Version = "1.0",
                ExportedDate = DateTime.UtcNow.ToString("o"),
                ProjectId = Properties.Settings.Default.ProjectId ?? ""
            };

            // The whole read of the shared fields sits under SettingsLock, the same lock
            // LoadConfig and ClearConfig take before replacing them, so a save never sees a
            // half-replaced set of tables.
            lock (BimImportOptionsConfig.SettingsLock)
            {
                // Walls
                if (BimImportOptionsConfig.outerWallSettings != null)
                {
                    // Each wall table maps a width to a wall type; only the type's Name is
                    // written, and the restore side finds the type again by that name alone.
                    foreach (var kvp in BimImportOptionsConfig.outerWallSettings)
                    {
                        // Null, deleted (IsValidObject false) or non-WallType values are skipped
                        // without any marker, unlike doors, windows and furniture where a null
                        // value is saved as a fallback entry.
                        if (kvp.Value != null && kvp.Value.IsValidObject && kvp.Value is WallType wt)
                            config.OuterWalls[kvp.Key] = new ElementIdentifier(wt.Name);
                    }
                }

                if (BimImportOptionsConfig.storyWallSettings != null)
                {
                    foreach (var kvp in BimImportOptionsConfig.storyWallSettings)
                    {
                        if (kvp.Value != null && kvp.Value.IsValidObject && kvp.Value is WallType wt)
                            config.StoryWalls[kvp.Key] = new ElementIdentifier(wt.Name);
                    }
                }

                if (BimImportOptionsConfig.unitWallSettings != null)
                {
                    foreach (var kvp in BimImportOptionsConfig.unitWallSettings)
                    {
                        if (kvp.Value != null && kvp.Value.IsValidObject && kvp.Value is WallType wt)
                            config.UnitWalls[kvp.Key] = new ElementIdentifier(wt.Name);
                    }
                }

                // Doors
                if (BimImportOptionsConfig.doorSettings != null)
                {
                    // Doors are keyed by a door type string and then by width; each width maps to
                    // a family name and symbol name pair.
                    foreach (var typeKvp in BimImportOptionsConfig.doorSettings)
                    {
                        // A fresh width map per door type means an inner map with nothing
                        // serializable is simply left out of the output.
                        var widthMap = new Dictionary<double, ElementIdentifier>();
                        foreach (var widthKvp in typeKvp.Value)
                        {
                            // A null element here is kept as an
                            // ElementIdentifier.CreateFinchFallback entry; on load, entries with
                            // UseFinchFallback set become null again, so a deliberate null mapping
                            // survives the round trip.
                            if (widthKvp.Value == null)
                            {
                                widthMap[widthKvp.Key] = ElementIdentifier.CreateFinchFallback();
                            }
                            else if (widthKvp.Value.IsValidObject && widthKvp.Value is FamilySymbol fs)
                            {
                                widthMap[widthKvp.Key] = new ElementIdentifier(
                                    fs.FamilyName, fs.Name);
                            }
                        }

                        // For example, a door type whose widths all point to deleted symbols
                        // yields an empty map and no key at all in config.Doors.
                        if (widthMap.Count > 0)
                            config.Doors[typeKvp.Key] = widthMap;
                    }
                }

                // Door Mirror Hand (user-saved mirror hand per width)
                if (BimImportOptionsConfig.doorMirrorHandSettings != null)
                {
                    // Mirror-hand flags are plain booleans per door type and width, so no document
                    // lookup is needed for them on either side.
                    foreach (var typeKvp in BimImportOptionsConfig.doorMirrorHandSettings)
                    {
                        var widthDict = new Dictionary<double, bool>();
                        foreach (var widthKvp in typeKvp.Value)
                        {
                            // A false flag and a missing width read back the same way after
                            // loading, because the restored dictionary then has no entry for that
                            // width.
                            if (widthKvp.Value) // Only save true values to reduce size
                                widthDict[widthKvp.Key] = widthKvp.Value;
                        }

                        if (widthDict.Count > 0)
                            config.DoorMirrorHand[typeKvp.Key] = widthDict;
                    }
                }

                // Windows
                if (BimImportOptionsConfig.windowSettings != null)
                {
                    // Windows follow exactly the same rules as doors: null becomes a fallback
                    // entry, invalid or non-FamilySymbol values are dropped, and empty width maps
                    // are omitted.
                    foreach (var typeKvp in BimImportOptionsConfig.windowSettings)
                    {
                        var widthMap = new Dictionary<double, ElementIdentifier>();
                        foreach (var widthKvp in typeKvp.Value)
                        {
                            if (widthKvp.Value == null)
                            {
                                widthMap[widthKvp.Key] = ElementIdentifier.CreateFinchFallback();
                            }
                            else if (widthKvp.Value.IsValidObject && widthKvp.Value is FamilySymbol fs)
                            {
                                widthMap[widthKvp.Key] = new ElementIdentifier(
                                    fs.FamilyName, fs.Name);
                            }
                        }

                        if (widthMap.Count > 0)
                            config.Windows[typeKvp.Key] = widthMap;
                    }
                }

                // Furniture
                if (BimImportOptionsConfig.furnitureSettings != null)
                {
                    // Furniture has a single level keyed by a name string, but keeps the same
                    // null-to-fallback rule as doors and windows.
                    foreach (var kvp in BimImportOptionsConfig.furnitureSettings)
                    {
                        if (kvp.Value == null)
                        {
                            config.Furniture[kvp.Key] = ElementIdentifier.CreateFinchFallback();
                        }
                        else if (kvp.Value.IsValidObject && kvp.Value is FamilySymbol fs)
                        {
                            config.Furniture[kvp.Key] = new ElementIdentifier(
                                fs.FamilyName, fs.Name);
                        }
                    }
                }

                // Room Tag
                if (BimImportOptionsConfig.roomTagSetting != null &&
                    BimImportOptionsConfig.roomTagSetting.IsValidObject &&
                    BimImportOptionsConfig.roomTagSetting is FamilySymbol roomTagFs)
                {
                    // When the room tag is null, deleted or not a FamilySymbol, no assignment is
                    // made and RestoreRoomTagType later returns null for it.
                    config.RoomTag = new ElementIdentifier(
                        roomTagFs.FamilyName, roomTagFs.Name);
                }

                // Floor Type
                if (BimImportOptionsConfig.floorTypeSetting != null &&
                    BimImportOptionsConfig.floorTypeSetting.IsValidObject &&
                    BimImportOptionsConfig.floorTypeSetting is FloorType floorType)
                {
                    // Floor types, like walls, are stored by type name only, and RestoreFloorType
                    // looks them up by that name.
                    config.FloorType = new ElementIdentifier(floorType.Name);
                }
            }

            return config;
        }

        /// <summary>
        /// Serializes the current BIM import configuration to JSON without saving to Settings.
        /// Returns null if the payload exceeds the 512000 byte limit.
        /// </summary>
        internal static string SerializeConfigToJson()
        {
            var config = BuildConfigData();
            // Indented output makes the stored text larger than compact JSON, and it is this
            // indented text whose size is checked against the cap below.
            string json = JsonConvert.SerializeObject(config, Formatting.Indented);
            // The cap is measured in UTF-8 bytes, not characters, so names with non-ASCII letters
            // count for more than one unit each.
            int jsonSizeBytes = System.Text.Encoding.UTF8.GetByteCount(json);
            // 512000 bytes is 500 × 1024, which matches the 500KB in the message; for example
            // 600000 bytes reports as 585KB.
            if (jsonSizeBytes > 512000)
            {
                // The KB figure uses integer division, so a payload of 512001 bytes is rejected
                // yet reported as 500KB.
                string message = $"BIM import config is too large ({jsonSizeBytes / 1024}KB exceeds 500KB limit). Configuration not saved. Consider reducing the number of mapped elements.";
                LogHelper.Debug(message);
                LogHelper.CaptureException(new InvalidOperationException(message));
                return null;
            }
            return json;
        }

        /// <summary>
        /// Loads the BIM import configuration from Settings and restores it into BimImportOptionsConfig.
        /// </summary>
        public static void LoadConfig(Document doc)
        {
            try
            {
                // An empty or missing string leaves every in-memory table untouched, so whatever
                // mappings are already in memory stay in use.
                string json = Properties.Settings.Default.BimImportConfig;
                if (string.IsNullOrEmpty(json))
                {
                    LogHelper.Debug("No saved BIM import config found");
                    return;
                }

                // Json.NET writes dictionary keys as strings, so the double width keys come back
                // here parsed from text before being snapped by the restore helpers.
                var config = JsonConvert.DeserializeObject<BimImportConfigData>(json);
                if (config == null)
                {
                    LogHelper.Debug("Failed to deserialize BIM import config");
                    return;
                }

                // Verify ProjectId matches (config is loaded across projects anyway)
                if (!string.IsNullOrEmpty(config.ProjectId) &&
                    !string.IsNullOrEmpty(Properties.Settings.Default.ProjectId) &&
                    config.ProjectId != Properties.Settings.Default.ProjectId)
                {
                    // A project mismatch is only logged; the check runs only when both the saved
                    // and the current ProjectId are non-empty.
                    LogHelper.Debug($"BIM import config is from different project (saved: {config.ProjectId}, current: {Properties.Settings.Default.ProjectId}), but loading anyway");
                }

                // Restore all mappings from the config
                int restoredCount;
                // Every table is replaced inside one lock so readers holding SettingsLock see
                // either the old set or the new set; missing sections become empty dictionaries,
                // and room tag and floor type become null.
                lock (BimImportOptionsConfig.SettingsLock)
                {
                    BimImportOptionsConfig.outerWallSettings = RestoreWallDictionary(doc, config.OuterWalls);
                    BimImportOptionsConfig.storyWallSettings = RestoreWallDictionary(doc, config.StoryWalls);
                    BimImportOptionsConfig.unitWallSettings = RestoreWallDictionary(doc, config.UnitWalls);
                    BimImportOptionsConfig.doorSettings = RestoreDoorDictionary(doc, config.Doors);
                    BimImportOptionsConfig.doorMirrorHandSettings = RestoreDoorMirrorHandDictionary(config.DoorMirrorHand);
                    BimImportOptionsConfig.windowSettings = RestoreWindowDictionary(doc, config.Windows);
                    BimImportOptionsConfig.furnitureSettings = RestoreFurnitureDictionary(doc, config.Furniture);
                    BimImportOptionsConfig.roomTagSetting = RestoreRoomTagType(doc, config.RoomTag);
                    BimImportOptionsConfig.floorTypeSetting = RestoreFloorType(doc, config.FloorType);

                    // The count adds up width entries for doors and windows and includes fallback
                    // entries stored as null, but mirror-hand flags are not counted; for example
                    // two walls, three door widths and a floor type give 6.
                    restoredCount = (BimImportOptionsConfig.outerWallSettings?.Count ?? 0) +
                                    (BimImportOptionsConfig.storyWallSettings?.Count ?? 0) +
                                    (BimImportOptionsConfig.unitWallSettings?.Count ?? 0) +
                                    (BimImportOptionsConfig.doorSettings?.Sum(d => d.Value.Count) ?? 0) +
                                    (BimImportOptionsConfig.windowSettings?.Sum(w => w.Value.Count) ?? 0) +
                                    (BimImportOptionsConfig.furnitureSettings?.Count ?? 0) +
                                    (BimImportOptionsConfig.roomTagSetting != null ? 1 : 0) +
                                    (BimImportOptionsConfig.floorTypeSetting != null ? 1 : 0);
                }

                LogHelper.Debug($"BIM import config loaded successfully ({restoredCount} mappings restored)");
            }
            catch (Exception ex)
            {
                // Any exception that reaches this point, not only a JSON parse error, causes the
                // saved string to be wiped below.
                LogHelper.CaptureException(ex);
                LogHelper.Debug($"Failed to load BIM import config: {ex.Message}");
                // If deserialization fails, clear the corrupted config
                try
                {
                    // Clearing the saved string means the next LoadConfig finds it empty and
                    // returns early instead of failing again on the same data.
                    Properties.Settings.Default.BimImportConfig = "";
                    Properties.Settings.Default.Save();
                }
                catch { /* ignore cleanup errors */ }
            }
        }

        /// <summary>
        /// Rebuilds a width-to-wall-type table for one wall category by matching stored type names
        /// against the wall types in the document.
        /// </summary>
        internal static Dictionary<double, Element> RestoreWallDictionary(
            Document doc, Dictionary<double, ElementIdentifier> serialized)
        {
            // A null section returns an empty dictionary rather than null, so LoadConfig always
            // assigns a non-null wall table.
            var restored = new Dictionary<double, Element>();
            if (serialized == null) return restored;

            // Build type name lookup for wall types
            Dictionary<string, WallType> wallTypeByName;
            using (var collector = new FilteredElementCollector(doc))
            {
                // Grouping by Name before ToDictionary avoids a duplicate-key exception; when two
                // wall types share a name, the first one the collector returns is used.
                wallTypeByName = collector.OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .GroupBy(wt => wt.Name)
                    .ToDictionary(g => g.Key, g => g.First());
            }

            foreach (var kvp in serialized)
            {
                try
                {
                    // Entries without a type name are skipped silently, with no log line, unlike
                    // names that are not found.
                    if (kvp.Value == null || string.IsNullOrEmpty(kvp.Value.TypeName))
                        continue;

                    // Each stored width passes through FinchHelper.SnapWidth, so two stored widths
                    // that snap to the same value collapse into one key, with the later entry
                    // winning.
                    double snappedWidth = FinchHelper.SnapWidth(kvp.Key);
                    // The IsValidObject check rejects a type that was found in the lookup but is
                    // no longer valid in the document.
                    if (wallTypeByName.TryGetValue(kvp.Value.TypeName, out WallType wallType) &&
                        wallType.IsValidObject)
                    {
                        restored[snappedWidth] = wallType;
                    }
                    else
                    {
                        LogHelper.Debug($"Wall type '{kvp.Value.TypeName}' not found in document (width: {kvp.Key})");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Debug($"Error restoring wall mapping for width {kvp.Key}: {ex.Message}");
                }
            }

            return restored;
        }

        /// <summary>
        /// Restores the mirror-hand flags without using the document; only the width keys are
        /// changed, by snapping, and each bool is copied as stored.
        /// </summary>
        internal static Dictionary<string, Dictionary<double, bool>> RestoreDoorMirrorHandDictionary(
            Dictionary<string, Dictionary<double, bool>> serialized)
        {
            var restored = new Dictionary<string, Dictionary<double, bool>>();
            if (serialized == null) return restored;

            foreach (var typeKvp in serialized)
            {
                // A null inner dictionary is skipped, and a type whose inner dictionary is empty
                // is left out of the result.
                if (typeKvp.Value == null) continue;

                var widthDict = new Dictionary<double, bool>();
                foreach (var widthKvp in typeKvp.Value)
                {
                    double snappedWidth = FinchHelper.SnapWidth(widthKvp.Key);
                    widthDict[snappedWidth] = widthKvp.Value;
                }

                if (widthDict.Count > 0)
                    restored[typeKvp.Key] = widthDict;
            }

            return restored;
        }

        /// <summary>
        /// Rebuilds the door table by matching each stored family name and symbol name pair against
        /// the door family symbols in the document.
        /// </summary>
        private static Dictionary<string, Dictionary<double, Element>> RestoreDoorDictionary(
            Document doc, Dictionary<string, Dictionary<double, ElementIdentifier>> serialized)
        {
            var restored = new Dictionary<string, Dictionary<double, Element>>();
            if (serialized == null) return restored;

            // Pre-collect all door family types once (avoid repeated document queries)
            List<FamilySymbol> doorFamilyTypes;
            using (var collector = new FilteredElementCollector(doc))
            {
                doorFamilyTypes = collector.OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_Doors)
                    .Cast<FamilySymbol>()
                    .ToList();
            }

            // Each width entry has its own try/catch so one bad entry is logged and skipped while
            // the remaining widths and door types still load.
            foreach (var typeKvp in serialized)
            {
                var widthDict = new Dictionary<double, Element>();

                foreach (var widthKvp in typeKvp.Value)
                {
                    try
                    {
                        if (widthKvp.Value == null)
                            continue;

                        double snappedWidth = FinchHelper.SnapWidth(widthKvp.Key);

                        // A fallback entry is restored as an explicit null value, so the width key
                        // exists in the table but points to no element.
                        if (widthKvp.Value.UseFinchFallback)
                        {
                            widthDict[snappedWidth] = null;
                            continue;
                        }

                        // Both names are required; an identifier carrying only one of them is
                        // skipped without logging.
                        if (string.IsNullOrEmpty(widthKvp.Value.FamilyName) ||
                            string.IsNullOrEmpty(widthKvp.Value.SymbolName))
                            continue;

                        // This is a linear search over the pre-collected list for every width, so
                        // the cost grows with the number of mappings times the number of door
                        // symbols.
                        FamilySymbol matchedSymbol = doorFamilyTypes.FirstOrDefault(
                            fs => fs.FamilyName == widthKvp.Value.FamilyName &&
                                  fs.Name == widthKvp.Value.SymbolName);

                        if (matchedSymbol != null && matchedSymbol.IsValidObject)
                            widthDict[snappedWidth] = matchedSymbol;
                        else
                            LogHelper.Debug($"Door family '{widthKvp.Value.FamilyName}' type '{widthKvp.Value.SymbolName}' not found (door type: {typeKvp.Key}, width: {widthKvp.Key})");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Debug($"Error restoring door mapping for type {typeKvp.Key}, width {widthKvp.Key}: {ex.Message}");
                    }
                }

                // For example, a door type whose every width failed to match is left out entirely,
                // rather than kept with an empty inner map.
                if (widthDict.Count > 0)
                    restored[typeKvp.Key] = widthDict;
            }

            return restored;
        }

        /// <summary>
        /// Mirrors RestoreDoorDictionary but searches only symbols in the windows category, so a
        /// door symbol with the same names will not match here.
        /// </summary>
        private static Dictionary<string, Dictionary<double, Element>> RestoreWindowDictionary(
            Document doc, Dictionary<string, Dictionary<double, ElementIdentifier>> serialized)
        {
            var restored = new Dictionary<string, Dictionary<double, Element>>();
            if (serialized == null) return restored;

            // Pre-collect all window family types once (avoid repeated document queries)
            List<FamilySymbol> windowFamilyTypes;
            using (var collector = new FilteredElementCollector(doc))
            {
                windowFamilyTypes = collector.OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_Windows)
                    .Cast<FamilySymbol>()
                    .ToList();
            }

            foreach (var typeKvp in serialized)
            {
                var widthDict = new Dictionary<double, Element>();

                foreach (var widthKvp in typeKvp.Value)
                {
                    try
                    {
                        if (widthKvp.Value == null)
                            continue;

                        double snappedWidth = FinchHelper.SnapWidth(widthKvp.Key);

                        if (widthKvp.Value.UseFinchFallback)
                        {
                            widthDict[snappedWidth] = null;
                            continue;
                        }

                        if (string.IsNullOrEmpty(widthKvp.Value.FamilyName) ||
                            string.IsNullOrEmpty(widthKvp.Value.SymbolName))
                            continue;

                        FamilySymbol matchedSymbol = windowFamilyTypes.FirstOrDefault(
                            fs => fs.FamilyName == widthKvp.Value.FamilyName &&
                                  fs.Name == widthKvp.Value.SymbolName);

                        if (matchedSymbol != null && matchedSymbol.IsValidObject)
                            widthDict[snappedWidth] = matchedSymbol;
                        else
                            LogHelper.Debug($"Window family '{widthKvp.Value.FamilyName}' type '{widthKvp.Value.SymbolName}' not found (window type: {typeKvp.Key}, width: {widthKvp.Key})");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Debug($"Error restoring window mapping for type {typeKvp.Key}, width {widthKvp.Key}: {ex.Message}");
                    }
                }

                if (widthDict.Count > 0)
                    restored[typeKvp.Key] = widthDict;
            }

            return restored;
        }

        /// <summary>
        /// Restores furniture mappings by family and symbol name across several placeable
        /// categories collected in a single document query.
        /// </summary>
        private static Dictionary<string, Element> RestoreFurnitureDictionary(
            Document doc, Dictionary<string, ElementIdentifier> serialized)
        {
            var restored = new Dictionary<string, Element>();
            if (serialized == null) return restored;

            // Only symbols in these four categories can be matched, so a stored mapping that
            // points to a symbol of any other category is logged as not found.
            var furnitureCategories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Furniture,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_Planting,
                BuiltInCategory.OST_LightingFixtures
            };

            // Pre-collect all furniture family types once (avoid repeated document queries)
            List<FamilySymbol> allFamilyTypes;
            using (var collector = new FilteredElementCollector(doc))
            {
                var multiCategoryFilter = new ElementMulticategoryFilter(furnitureCategories);
                allFamilyTypes = collector.OfClass(typeof(FamilySymbol))
                    .WherePasses(multiCategoryFilter)
                    .Cast<FamilySymbol>()
                    .ToList();
            }

            foreach (var kvp in serialized)
            {
                try
                {
                    if (kvp.Value == null)
                        continue;

                    // As with doors and windows, a fallback entry is kept as a key with a null
                    // value rather than being dropped.
                    if (kvp.Value.UseFinchFallback)
                    {
                        restored[kvp.Key] = null;
                        continue;
                    }

                    if (string.IsNullOrEmpty(kvp.Value.FamilyName) ||
                        string.IsNullOrEmpty(kvp.Value.SymbolName))
                        continue;

                    FamilySymbol matchedSymbol = allFamilyTypes.FirstOrDefault(
                        fs => fs.FamilyName == kvp.Value.FamilyName &&
                              fs.Name == kvp.Value.SymbolName);

                    if (matchedSymbol != null && matchedSymbol.IsValidObject)
                        restored[kvp.Key] = matchedSymbol;
                    else
                        LogHelper.Debug($"Furniture family '{kvp.Value.FamilyName}' type '{kvp.Value.SymbolName}' not found (furniture name: {kvp.Key})");
                }
                catch (Exception ex)
                {
                    LogHelper.Debug($"Error restoring furniture mapping for {kvp.Key}: {ex.Message}");
                }
            }

            return restored;
        }

        /// <summary>
        /// Returns the first room tag symbol whose family and symbol names both match, or null when
        /// the identifier is incomplete, nothing matches, or the lookup throws.
        /// </summary>
        internal static Element RestoreRoomTagType(Document doc, ElementIdentifier serialized)
        {
            if (serialized == null || string.IsNullOrEmpty(serialized.FamilyName) || string.IsNullOrEmpty(serialized.SymbolName))
                return null;

            try
            {
                FamilySymbol matchedSymbol;
                using (var collector = new FilteredElementCollector(doc))
                {
                    // The collector is filtered to the room tags category and stops at the first
                    // match, so of two symbols with identical names only the first one returned is
                    // used.
                    matchedSymbol = collector.OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_RoomTags)
                        .Cast<FamilySymbol>()
                        .FirstOrDefault(s => s.FamilyName == serialized.FamilyName &&
                                           s.Name == serialized.SymbolName);
                }

                if (matchedSymbol != null && matchedSymbol.IsValidObject)
                    return matchedSymbol;
                else
                    LogHelper.Debug($"Room tag family '{serialized.FamilyName}' type '{serialized.SymbolName}' not found in document");
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"Error restoring room tag type: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Finds a floor type by name only; as with walls, if several share a name, the first one
        /// the collector returns is used.
        /// </summary>
        internal static Element RestoreFloorType(Document doc, ElementIdentifier serialized)
        {
            if (serialized == null || string.IsNullOrEmpty(serialized.TypeName))
                return null;

            try
            {
                FloorType matchedType;
                using (var collector = new FilteredElementCollector(doc))
                {
                    // Both a class filter and the floors category are applied, so only FloorType
                    // elements in the floors category can match.
                    matchedType = collector.OfClass(typeof(FloorType))
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .Cast<FloorType>()
                        .FirstOrDefault(ft => ft.Name == serialized.TypeName);
                }

                if (matchedType != null && matchedType.IsValidObject)
                    return matchedType;
                else
                    LogHelper.Debug($"Floor type '{serialized.TypeName}' not found in document");
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"Error restoring floor type: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Clears saved BIM import configuration from Settings.
        /// </summary>
        public static void ClearConfig()
        {
            // The stored string is cleared and saved before the in-memory tables are reset, so if
            // saving throws, the tables keep their current values.
            try
            {
                Properties.Settings.Default.BimImportConfig = "";
                Properties.Settings.Default.Save();

                // The tables are set to null here, whereas LoadConfig sets them to empty
                // dictionaries; BuildConfigData checks each table for null, so a save after
                // clearing writes an empty config.
                lock (BimImportOptionsConfig.SettingsLock)
                {
                    BimImportOptionsConfig.outerWallSettings = null;
                    BimImportOptionsConfig.storyWallSettings = null;
                    BimImportOptionsConfig.unitWallSettings = null;
                    BimImportOptionsConfig.doorSettings = null;
                    BimImportOptionsConfig.doorMirrorHandSettings = null;
                    BimImportOptionsConfig.windowSettings = null;
                    BimImportOptionsConfig.furnitureSettings = null;
                    BimImportOptionsConfig.roomTagSetting = null;
                    BimImportOptionsConfig.floorTypeSetting = null;
                }

                LogHelper.Debug("BIM import config cleared");
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                LogHelper.Debug($"Failed to clear BIM import config: {ex.Message}");
            }
        }
    }
}
