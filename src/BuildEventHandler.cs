/*
 * Runs a full variant import inside a Revit external event: it clears previously built buildings,
 * downloads the variant data and plan object templates, dispatches each downloaded list by its
 * runtime type into the window's creation methods, asks the user to confirm when unit plans do not
 * fit, then builds each selected building and moves elevation markers. Progress, step and status
 * are pushed to the window and the BIMImport panel, with FlushUI after each change. Each early
 * return reports the problem and calls EnableGui, as does the normal end. One ImportTimer is
 * advanced per stage and handed to each building build and to ShowImportComplete.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Finch.Properties;
using Settings = Finch.Properties.Settings;
using Finch.Revit;
using Newtonsoft.Json;
using Sentry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Finch
{
    /// <summary>
    /// A class with an External Event handler to safely raise the Revit API when importing a variant.
    /// </summary>
    public class BuildEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            var fw = FinchWindow.Instance;
            var doc = FinchWindow.document;

            var timer = new ImportTimer();

            // VariantInfo is set when at least one name is non-empty, so a project "A" with no
            // variant yields "A / ".
            var projectName = fw.SelectedProject?.Name ?? "";
            var variantName = fw.SelectedVariant?.Name ?? "";
            if (!string.IsNullOrEmpty(projectName) || !string.IsNullOrEmpty(variantName))
                timer.VariantInfo = $"{projectName} / {variantName}";

            // Read once before any building is built and passed to SetBuildingSubSteps for every
            // building.
            var hasDesignOption = DesignOption.GetActiveDesignOptionId(doc) != ElementId.InvalidElementId;

            timer.StartStage("Clear old data");
            // The maximum is 4, but this method only sets progress to 0, 1 and 2.
            SetMaxProgress(4);
            SetProgress(0);
            BIMImport.SetImportStep(0);
            BIMImport.SetImportStatus("Clearing old data...");
            BIMImport.FlushUI();

            // Clears the previous import's buildings before the list is replaced with a new empty
            // one further down.
            foreach (var building in FinchWindow.buildings)
                building.Clear();

            WriteLine($"Clearing old data took {timer.CurrentStageMs}ms");

            timer.StartStage("Download data");
            SetProgress(1);
            BIMImport.SetImportStep(1);
            BIMImport.SetImportStatus("Downloading variant data...");
            BIMImport.FlushUI();

            // Raw JSON capture is enabled only for internal accounts by giving SyncHelper a
            // dictionary. Every path after the downloads sets it back to null, so later downloads
            // are not captured.
            bool captureDebugJson = AuthHelper.IsFinchEmployee;
            if (captureDebugJson)
                SyncHelper.DebugJsonCapture = new ConcurrentDictionary<string, string>();

            List<VariantDataInfo> variantDataInfos = null;
            Dictionary<string, VariantData> output = null;
            try
            {
                // Each download runs on the thread pool and is waited on synchronously.
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so e.Message below is the download's message. The infos from
                // this first call feed the next two downloads.
                variantDataInfos = Task.Run(() => Download.DownloadVariantDataInfos(fw.SelectedVariant)).GetAwaiter().GetResult();
                fw.wallDefaultWidths = Task.Run(() => Download.DownloadDefaultWallWidths(fw.SelectedVariant, variantDataInfos)).GetAwaiter().GetResult();
                output = Task.Run(() => Download.DownloadVariantOutputData(fw.SelectedVariant, variantDataInfos)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                SyncHelper.DebugJsonCapture = null;
                FinchWindow.ReportError("Download failed", e);
                UpdateStatusMessage($"Download failed: {e.Message}");
                BIMImport.ShowImportError($"Download failed: {e.Message}");
                EnableGui();
                return;
            }

            // fetch plan object templates
            List<FurnitureObject> planObjectTemplates = null;
            try
            {
                // Cleared first so that a failed fetch leaves FurnitureObjects null rather than
                // holding the previous templates.
                Furniture.FurnitureObjects = null;
                planObjectTemplates = Task.Run(() => SyncHelper.FetchPlanObjectTemplate(fw.SelectedProject.Id)).GetAwaiter().GetResult();
                Furniture.FurnitureObjects = planObjectTemplates;
            }
            catch (Exception e)
            {
                SyncHelper.DebugJsonCapture = null;
                FinchWindow.ReportError("Download furnitures failed", e);
                UpdateStatusMessage($"Download furnitures failed: {e.Message}");
                BIMImport.ShowImportError($"Download furnitures failed: {e.Message}");
                EnableGui();
                return;
            }

            // write the output to a json folder in temp
            if (captureDebugJson)
            {
                try
                {
                    var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // Variant id plus timestamp gives a fresh folder per run, so repeated imports
                    // of the same variant do not overwrite each other.
                    var debugDir = Path.Combine(Path.GetTempPath(), "FinchDebugJson", $"{fw.SelectedVariant.Id}_{timestamp}");
                    Directory.CreateDirectory(debugDir);

                    // Map URLs to Path names for meaningful filenames
                    var urlToPath = variantDataInfos.ToDictionary(v => v.Url, v => v.Path);

                    int unnamed = 0;
                    foreach (var kvp in SyncHelper.DebugJsonCapture)
                    {
                        string filename;
                        // "manifest" keeps a fixed name. Known URLs use their path with slashes
                        // replaced, so "a/b" becomes "a_b.json". Any other key is numbered
                        // unknown_0.json, unknown_1.json and so on.
                        if (kvp.Key == "manifest")
                            filename = "manifest.json";
                        else if (urlToPath.TryGetValue(kvp.Key, out var path))
                            filename = path.Replace("/", "_") + ".json";
                        else
                            filename = $"unknown_{unnamed++}.json";
                        File.WriteAllText(Path.Combine(debugDir, filename), kvp.Value);
                    }
                    if (planObjectTemplates != null && planObjectTemplates.Count > 0)
                    {
                        var json = JsonConvert.SerializeObject(planObjectTemplates, Formatting.Indented);
                        File.WriteAllText(Path.Combine(debugDir, "plan_object_templates.json"), json);
                    }

                    WriteLine($"Debug JSON saved to {debugDir}");
                }
                catch (Exception e)
                {
                    WriteLine($"Failed to save debug JSON: {e.Message}");
                }
                finally
                {
                    SyncHelper.DebugJsonCapture = null;
                }
            }

            WriteLine($"Downloading data took {timer.CurrentStageMs}ms");

            // Covers a download that returned null without throwing.
            if (output == null)
            {
                BIMImport.ShowImportError("No variant data received.");
                EnableGui();
                return;
            }

            timer.StartStage("Process variant data");
            SetProgress(2);
            BIMImport.SetImportStep(2);
            BIMImport.SetImportStatus("Processing variant data...");
            BIMImport.FlushUI();

            UpdateStatusMessage("Creating Buildings");
            FinchWindow.buildings = new List<Revit.Building>();

            var planTemplates = new List<PlanTemplate>();
            StoryContainerGroups storyContainerGroups = null;

            try
            {
                // Each entry is dispatched by the runtime type of its Value, and null entries are
                // skipped. Plan templates and story container groups are only collected here and
                // applied after the loop, so they are processed after every other kind whatever
                // the dictionary order. Any unrecognised type throws and aborts processing through
                // the catch below.
                foreach (var variantData in output.Values)
                {
                    if (variantData == null || variantData.Value == null)
                        continue;

                    if (variantData.Value is List<Story> stories)
                        fw.CreateStories(stories);
                    else if (variantData.Value is List<WallSegment> wallSegments)
                        fw.CreateWallSegments(wallSegments);
                    else if (variantData.Value is List<Transition> transitions)
                        fw.CreateTransitions(transitions);
                    else if (variantData.Value is List<Space> spaces)
                        fw.CreateSpaces(spaces);
                    else if (variantData.Value is List<Divider> spacedividers)
                        fw.CreateSpaceDividers(spacedividers);
                    else if (variantData.Value is List<Building> buildings)
                        fw.CreateBuildings(buildings);
                    else if (variantData.Value is List<Unit> units)
                        fw.CreateUnits(units);
                    else if (variantData.Value is List<PlanTemplate> templates)
                        planTemplates = templates;
                    else if (variantData.Value is List<PlanObjectInstance> objects)
                        fw.CreatePlanObjectInstances(objects);
                    else if (variantData.Value is List<WindowInstance> windows)
                        fw.CreateWindowInstances(windows);
                    else if (variantData.Value is StoryContainerGroups sg)
                        storyContainerGroups = sg;
                    else
                        throw new Exception($"unknown variant type {variantData.Type}");
                }

                // Fixed order: plan templates, then story containers, then programs.
                // storyContainerGroups is still null if no such entry arrived.
                fw.CreatePlanTemplates(planTemplates);
                fw.CreateStoryContainers(storyContainerGroups);
                fw.CreatePrograms();
            }
            catch (Exception e)
            {
                FinchWindow.ReportError("Error reading VariantData", e);
                BIMImport.ShowImportError($"Error reading variant data: {e.Message}");
                EnableGui();
                return;
            }

            WriteLine($"Process variant data took {timer.CurrentStageMs}ms");

            // The static bounding box and the door and window symbol caches are reset before any
            // building is built.
            Revit.Building.boundingBoxProject = null;

            RevitTypeHelper.ClearDoorSymbolCache();
            RevitTypeHelper.ClearWindowSymbolCache();

            if (Settings.Default.Debug)
                PlanFitCheck.SelfTest();

            // check if any units do not fit
            bool importConfirmed = true;
            try
            {
                importConfirmed = ReportUnfittedPlans(fw);
            }
            catch (Exception e)
            {
                LogHelper.CaptureException(e);
            }

            if (!importConfirmed)
            {
                UpdateStatusMessage("Import cancelled");
                BIMImport.ShowImportCancelled();
                BIMImport.FlushUI();
                EnableGui();
                return;
            }

            BIMImport.FlushUI();

            timer.StartStage("Build Revit buildings");

            // Counted with the same filter the loop uses, so buildingIndex runs from 1 to
            // buildingTotal. For example, 3 selected buildings out of 5 report 1/3, 2/3 and 3/3.
            int buildingTotal = FinchWindow.buildings.Count(b => BIMImport.ShouldImportBuilding(b.BuildingId));
            int buildingIndex = 0;

            foreach (var building in FinchWindow.buildings)
            {
                if (!BIMImport.ShouldImportBuilding(building.BuildingId))
                    continue;

                try
                {
                    buildingIndex++;

                    UpdateStatusMessage("Creating building: " + building.BuildingName);
                    BIMImport.SetBuildingSubSteps(building.BuildingName, buildingIndex, buildingTotal, hasDesignOption);
                    BIMImport.FlushUI();

                    // Disposing the scope after the build ends the timing attributed to this
                    // building's name.
                    using (timer.BuildingScope(building.BuildingName))
                    {
                        // Dispatcher.Invoke runs the build synchronously on the window's
                        // dispatcher thread, and its exceptions propagate to the catch below. The
                        // first failing building therefore stops all remaining builds.
                        fw.Dispatcher.Invoke(() =>
                        {
                            building.Build(BIMImport.ImportFurniture, BIMImport.CreateRooms, timer);
                        });
                    }
                }
                catch (Exception e)
                {
                    FinchWindow.ReportError($"Error when building", e);
                    BIMImport.ShowImportError($"Error building {building.BuildingName}: {e.Message}");
                    EnableGui();
                    return;
                }
            }

            WriteLine($"Creating Revit Buildings took {timer.CurrentStageMs}ms");

            timer.StartStage("Move elevation markers");
            // Switches the panel back from the per-building sub-steps set in the loop before step
            // 4 is shown.
            BIMImport.RestoreTopLevelSteps();
            BIMImport.SetImportStep(4);
            BIMImport.SetImportStatus("Moving elevation markers...");
            BIMImport.FlushUI();

            try
            {
                fw.Dispatcher.Invoke(() => { Revit.Building.MoveElevationMarkers(doc); });
            }
            catch (Exception e)
            {
                FinchWindow.ReportError("Error moving elevation markers", e);
                BIMImport.ShowImportError($"Error moving elevation markers: {e.Message}");
                EnableGui();
                return;
            }

            // Stop closes the last stage, which is why LastStageMs is read here instead of
            // CurrentStageMs.
            timer.Stop();
            WriteLine($"Moving Elevation Markers took {timer.LastStageMs}ms");

            if (Settings.Default.Debug)
                timer.WriteToFile();

            UpdateStatusMessage("Finished");
            BIMImport.ShowImportComplete(timer);
            BIMImport.FlushUI();
            EnableGui();
        }

        /// <summary>
        /// Collects unfitted units only from buildings selected for import and returns true
        /// straight away when there are none. Otherwise it attaches a link to each unit, logs the
        /// units, and returns the user's choice from ConfirmUnfittedPlans, which decides whether
        /// Execute continues.
        /// </summary>
        private bool ReportUnfittedPlans(FinchWindow fw)
        {
            // check if any units do not fit
            var unfittedUnits = FinchWindow.buildings
                .Where(b => BIMImport.ShouldImportBuilding(b.BuildingId))
                .SelectMany(b => b.FindUnfittedUnits())
                .ToList();

            if (unfittedUnits.Count == 0)
                return true;

            // Links are added only when a variant id is known. Story and unit ids are escaped and
            // null becomes empty, so story "S 1" appears as "S%201".
            var variantId = fw.SelectedVariant?.Id;
            if (!string.IsNullOrEmpty(variantId))
            {
                var appBaseUrl = ConfigHelper.GetSetting("AppBaseUrl");
                foreach (var u in unfittedUnits)
                    u.Url = $"https://{appBaseUrl}/variants/{Uri.EscapeDataString(variantId)}/subdivision" +
                            $"?story={Uri.EscapeDataString(u.StoryId ?? "")}&unit={Uri.EscapeDataString(u.UnitId ?? "")}";
            }

            WriteLine($"{unfittedUnits.Count} unit(s) have a plan that does not fit:");
            foreach (var u in unfittedUnits)
                WriteLine($"  {u.Label}");

            var importConfirmed = BIMImport.ConfirmUnfittedPlans(unfittedUnits);
            // A warning is sent whichever way the user chooses, worded by the outcome.
            LogHelper.CaptureWarning(importConfirmed
                ? "Imported units whose plan does not fit the unit"
                : "Import cancelled: units whose plan does not fit the unit");
            WriteLine(importConfirmed
                ? "  User chose to import anyway"
                : "  User cancelled the import");

            return importConfirmed;
        }

        public string GetName()
        {
            return "External Event Build";
        }

        private void SetMaxProgress(int progress)
        {
            FinchWindow.Instance.SetMaxProgress(progress);
        }

        private void SetProgress(double progress)
        {
            FinchWindow.Instance.SetProgress(progress);
        }

        private void WriteLine(string msg)
        {
            FinchWindow.Instance.WriteLine(msg);
        }

        private void UpdateStatusMessage(string msg)
        {
            FinchWindow.Instance.UpdateStatusMessage(msg);
        }

        /// <summary>
        /// Hides the progress display and re-enables the project controls. It is public and static,
        /// so it can be called without a handler instance.
        /// </summary>
        public static void EnableGui()
        {
            FinchWindow.Instance.ToggleProgress(false, false);
            FinchWindow.Instance.EnableProjectGui(true);
        }
    }
}
