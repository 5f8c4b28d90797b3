/*
 * Hosts a dockable WPF page inside Revit that signs the user in through a browser-based SSO poll,
 * fills cascading organization, project and variant combo boxes, and launches import and export
 * dialogs or Revit external events against the current document. After sign-in,
 * RefreshOrganizations runs before RefreshProjects because ReloadProjects filters by the selected
 * organization, and a project selection then drives LoadVariantsForProject, which fills the
 * variant box. The BIM import path downloads variant data, and the Create* methods spread
 * downloaded records into per-building Finch.Revit.Building entries kept in the static buildings
 * list, which GetCurrentBuilding creates on demand. The static fields (document, buildings, the
 * two timers) and the single window reached through Instance are shared by every handler, and
 * SetDocument gates the project controls on whether a usable project document is active.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Application = Autodesk.Revit.ApplicationServices.Application;
using SettingsManager = Finch.Properties.Settings;
using System.Diagnostics;
using Module = Autodesk.Revit.DB.Module;
using System.Windows.Controls.Primitives;
using System.Threading;
using ComboBox = System.Windows.Controls.ComboBox;
using System.Timers;
using Element = Autodesk.Revit.DB.Element;
using Units = Autodesk.Revit.DB.DisplayUnit;
using CheckBox = System.Windows.Controls.CheckBox;
using Image = System.Windows.Controls.Image;



namespace Finch
{
    public partial class FinchWindow : System.Windows.Controls.Page, IFinchDebug, IDockablePaneProvider, IDisposable
    {
        /// <summary>
        /// The Revit document every action works on; SetDocument stores a new value only when the
        /// document is valid, non-family and different from the current one, so a closed or family
        /// document never replaces it there.
        /// </summary>
        public static Autodesk.Revit.DB.Document document;
        /// <summary>
        /// Per-building records matched by BuildingId; GetCurrentBuilding appends an entry the
        /// first time an id is looked up, and CreatePlanTemplates, CreateStoryContainers and
        /// CreatePrograms copy shared data into every entry already present.
        /// </summary>
        public static List<Finch.Revit.Building> buildings = new List<Finch.Revit.Building>();

        /// <summary>
        /// Null when the organization fetch fails; RefreshUI enables the organization box only when
        /// this holds more than one entry.
        /// </summary>
        private List<Organization> Organizations
        {
            get; set;
        }

        /// <summary>
        /// Set from the selected CbProjects item; CreateSpaces and CreatePrograms dereference it,
        /// so they need a project to be selected.
        /// </summary>
        public Project SelectedProject
        {
            get; set;
        }

        /// <summary>
        /// Set by CbVariants_SelectionChanged and reset to null by ClearVariants; the import and
        /// export buttons read the variant from here rather than from the combo box.
        /// </summary>
        public Variant SelectedVariant
        {
            get; set;
        }
        /// <summary>
        /// Holds the non-archived variants of the loaded project sorted by name;
        /// LoadVariantsForProject and ClearVariants replace a null result with an empty list.
        /// </summary>
        private List<Variant> Variants
        {
            get; set;
        }
        public static bool enableExportOptionsCheck = false;
        #region Events
        /// <summary>
        /// Set by BtnHideFinchOnly_Click; UpdateSuperUserVisibility keeps the super-user box
        /// collapsed while it is true, and nothing in this class sets it back to false.
        /// </summary>
        private bool finchOnlyUIHidden = false;
        /// <summary>
        /// One-shot one-second timer (AutoReset false), so PollLogin must restart it after each
        /// unsuccessful poll; being static, it is shared by every use of the class.
        /// </summary>
        private static System.Timers.Timer _pollTimer = new System.Timers.Timer(1000) { AutoReset = false };
        /// <summary>
        /// One-shot 180000 ms (three minute) login deadline; TimeOutPoll clears its Enabled flag
        /// when it fires, and PollLogin reads that flag to decide whether to keep polling.
        /// </summary>
        private static System.Timers.Timer _timeoutTimer = new System.Timers.Timer(180000) { AutoReset = false };
        /// <summary>
        /// Project fetched by id in super-user mode; ReloadProjects inserts it at the top of the
        /// project list when the organization filter would otherwise drop it, and
        /// UpdateSuperUserVisibility clears it when super-user mode is off.
        /// </summary>
        private Project loadedById = null;
        /// <summary>
        /// True only while the constructor sets initial control values, so the selection and
        /// checkbox handlers that those assignments trigger return early instead of loading data or
        /// changing settings.
        /// </summary>
        private readonly bool InitializeSettings;

        // Event Handling
        public ExternalEvent externalEventBuild;
        /// <summary>
        /// Raising an ExternalEvent queues its paired handler for Revit to run in a valid API
        /// context; BtnUploadPlanTemplate_Click and BtnGeneratePlan_Click raise two of these, and
        /// Dispose releases all four.
        /// </summary>
        public ExternalEvent externalEventStartGeneratePlan;
        public ExternalEvent externalEventFinchContext3D;
        public ExternalEvent externalEventUploadPlanTemplate;
        public BuildEventHandler buildHandler;
        public StartGeneratePlanEventHandler startGeneratePlanHandler;
        public FinchContext3D finchContext3DHandler;
        public UploadPlanTemplateEventHandler uploadPlanTemplateHandler;
        /// <summary>
        /// Variant-specific wall widths keyed by input path such as "inputs/outer_wall_width";
        /// BtnBimImport_Click replaces it, and GetCurrentBuilding reads it only when creating a
        /// building, so it must be filled before the first building is created.
        /// </summary>
        public Dictionary<string, WallDefaultWidth> wallDefaultWidths = new Dictionary<string, WallDefaultWidth>();
        
        // Default values as constants
        private static double DefaultFireWallWidth => 200.0; // mm
        /// <summary>
        /// Fallback widths in millimetres (fire 200, inner 120, outer 350), used by
        /// GetCurrentBuilding and BtnBimImport_Click whenever wallDefaultWidths lacks the matching
        /// key.
        /// </summary>
        private static double DefaultInnerWallWidth => 120.0; // mm
        private static double DefaultOuterWallWidth => 350.0; // mm

        #endregion

        #region Constructor

        /// <summary>
        /// Revit calls this through IDockablePaneProvider; the page itself becomes the pane
        /// content, and whether the pane starts visible follows the saved FinchWindowOpen setting.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.VisibleByDefault = Finch.Properties.Settings.Default.FinchWindowOpen;
        }
        /// <summary>
        /// Created with a count of one, so overlapping LoadVariantsForProject calls run one after
        /// another instead of interleaving their variant list updates.
        /// </summary>
        private readonly SemaphoreSlim projectLoadSemaphore;
        /// <summary>
        /// Creates the single window on first access; the private constructor makes this the only
        /// way to obtain one, and SetDocument reads the backing field directly, so Instance must
        /// have been read before SetDocument runs.
        /// </summary>
        public static FinchWindow Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new FinchWindow();
                }
                return instance;
            }
        }
        private static FinchWindow instance = null;
        private FinchWindow()
        {
            InitializeComponent();
            // Hooks the process-wide unhandled exception event so exceptions that
            // LogHelper.IsFinchException accepts reach the debug box and the log.
            AppDomain.CurrentDomain.UnhandledException += FinchUnhandledExceptionHandler;
            // Wires the login timers once here; BtnSignInSso_Click starts them and Dispose unhooks
            // these same handlers.
            _pollTimer.Elapsed += PollLogin;
            _timeoutTimer.Elapsed += TimeOutPoll;
            TiExport.Visibility = System.Windows.Visibility.Collapsed;
            TiGeneratePlan.Visibility = System.Windows.Visibility.Collapsed;

            // Guards the following assignments, since setting TbEmail and the development checkbox
            // fires handlers that would otherwise switch environments or load data.
            InitializeSettings = true;
            TbEmail.Text = SettingsManager.Default.UserEmail;
            // The development controls start collapsed and are shown only when the saved email
            // ends with the fixed development domain suffix.
            projectLoadSemaphore = new SemaphoreSlim(1);
            ToggleCbDevelopment(System.Windows.Visibility.Collapsed);
            if (TbEmail.Text.EndsWith("@planstudio.example")) {
                ToggleCbDevelopment(System.Windows.Visibility.Visible);
            }
            InitializeSettings = false;
        }
        /// <summary>
        /// Turns off the view and only shows the login screen with old Version
        /// </summary>
        public void TurnOffPlugin()
        {
            // Hides and disables every tab first, then reveals only the account tab; the account
            // panel's controls are hidden next, and the version label and update message are made
            // visible afterwards so those two assignments win over the loop.
            foreach (var item in FinchTab.Items)
            {
                if (item is TabItem tabItem) {
                    tabItem.Visibility = System.Windows.Visibility.Collapsed;
                    tabItem.IsEnabled = false;
                }
            }

            TiAccount.Visibility = System.Windows.Visibility.Visible;

            FinchTab.SelectedItem = TiAccount;
            // Assumes the account tab's content is a Panel; only children deriving from Control
            // are hidden and disabled here.
            foreach (var item in (TiAccount.Content as System.Windows.Controls.Panel).Children)
            {
                if (item is Control control)
                {
                    control.IsEnabled = false;
                    control.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            LblVersion.Visibility = System.Windows.Visibility.Visible;
            tbPleaseUpdate.Visibility = System.Windows.Visibility.Visible;
            tbPleaseUpdate.Text = "Finch plugin is outdated, please update";
        }

        /// <summary>
        /// Sets tab and organization visibility from the login state and the loaded organizations;
        /// it touches controls directly, so callers on other threads go through the Dispatcher
        /// first.
        /// </summary>
        private void RefreshUI()
        {
            if (AuthHelper.UserLoggedIn)
            {
                TiProject.Visibility = System.Windows.Visibility.Visible;
                // The null-conditional comparison yields false when Organizations is null, so the
                // box stays disabled both when loading failed and when there is zero or one
                // organization; with two organizations it becomes enabled and editable.
                CbOrganization.IsEnabled = Organizations?.Count > 1;
                CbOrganization.IsEditable = CbOrganization.IsEnabled;
                if (!CbOrganization.IsEnabled)
                {
                    // Hidden rather than Collapsed keeps the layout space of the organization row,
                    // so the controls below do not shift when it disappears.
                    CbOrganization.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    CbOrganization.Visibility = System.Windows.Visibility.Visible;
                }
                LblOrganization.Visibility = CbOrganization.Visibility;
            }
            else
            {
                CbOrganization.Visibility = System.Windows.Visibility.Hidden;
                LblOrganization.Visibility = CbOrganization.Visibility;
                TiProject.Visibility = System.Windows.Visibility.Collapsed;
            }

            // The export tab appears when upload access is granted, when any organization is
            // loaded, or when a signed-in user has the development email suffix.
            var exportFurnitureEnabled = UploadFurnitureEnabled() || (AuthHelper.UserLoggedIn && TbEmail.Text.EndsWith("@planstudio.example"));
            TiExport.Visibility = exportFurnitureEnabled ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Generate Plan visibility follows GeneratePlanEnabled, which also turns true as soon
            // as the organization box holds any item.
            if (GeneratePlanEnabled())
            {
                TiGeneratePlan.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                TiGeneratePlan.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        private bool UploadFurnitureEnabled()
        {
            return AuthHelper.HasUploadPlanObjectAccess() || this.CbOrganization.Items.Count > 0;
        }
        private bool GeneratePlanEnabled()
        {
            return AuthHelper.HasGeneratePlanAccess() || this.CbOrganization.Items.Count > 0;
        }
        public void CheckUser()
        {
            // Runs the async lookup on the thread pool and blocks on it; Task.Run keeps the inner
            // awaits off the calling thread's synchronization context, so blocking the UI thread
            // here does not stall their continuations.
            var user = Task.Run(() => AuthHelper.GetAuthenticatedUserAsync()).GetAwaiter().GetResult();
            
            if (user != null)
            {
                TbEmail.Text = user.Email;
                EnableSignIn(false);
                // Loading organizations and projects continues in the background, so this method
                // returns before the combo boxes are filled.
                Task.Run(() => CheckUserTasks());
            }
            else
            {
                EnableSignIn(true);
                // Disable GUI elements for not logged in users
                TiAccount.IsSelected = true;
                CbOrganization.Visibility = System.Windows.Visibility.Collapsed;
                LblOrganization.Visibility = CbOrganization.Visibility;
                this.RefreshUI();
            }
        }
        /// <summary>
        /// Organizations load before projects because ReloadProjects reads
        /// CbOrganization.SelectedValue to filter; RefreshUI then runs on the UI thread once both
        /// steps have finished.
        /// </summary>
        private async void CheckUserTasks()
        {
            await this.RefreshOrganizations();
            await this.RefreshProjects();
            await Dispatcher.InvokeAsync(() =>
            {
                this.RefreshUI();
            });
        }

        private void FinchUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // The handler sees every unhandled exception in the AppDomain, so
            // LogHelper.IsFinchException restricts logging to the ones it recognizes and lets the
            // rest pass untouched.
            if (e.ExceptionObject != null)
            {
                Exception exception = e.ExceptionObject as Exception;
                if (exception != null && LogHelper.IsFinchException(exception))
                {
                    WriteLine(exception.Message);
                    WriteLine(exception.StackTrace);
                    LogHelper.CaptureException(exception);
                }
            }
        }

        /// <summary>
        /// Uses a synchronous Dispatcher.Invoke so it can be called from a Revit external event
        /// thread; disabling the other tabs keeps the user from navigating away while an upload
        /// runs.
        /// </summary>
        public void EnableUploadPlanGui(bool enable)
        {
            Dispatcher.Invoke(() =>
            {
                BtnUploadPlanTemplate.IsEnabled = enable;
                BtnExportFurniture.IsEnabled = enable;
                TiProject.IsEnabled = enable;
                TiGeneratePlan.IsEnabled = enable;
                TiAccount.IsEnabled = enable;
                TiDebug.IsEnabled = enable;
            });
        }
        /// <summary>
        /// Toggles every project-related control together; called around long loads and sign-in so
        /// the boxes cannot be changed mid-request.
        /// </summary>
        public void EnableProjectGui(bool enable)
        {
            Dispatcher.Invoke(() =>
            {
                CbOrganization.IsEnabled = enable;
                CbProjects.IsEnabled = enable;
                CbVariants.IsEnabled = enable;
                BtnBimImport.IsEnabled = enable;
                BtnUploadMassing.IsEnabled = enable;
                BtnUploadStoryWalls.IsEnabled = enable;
                BtnUploadStoryWindows.IsEnabled = enable;
                CbMassingViewOnly.IsEnabled = enable;
            });
        }
        /// <summary>
        /// Queues the whole reload on the Dispatcher without awaiting it, so callers such as
        /// RefreshProjects continue before the project list is filled; projectId and variantId,
        /// when given, are reselected after loading.
        /// </summary>
        private void ReloadProjects(string projectId = null, string variantId = null)
        {
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // A null result means the fetch failed and is reported; an empty organization
                    // selection passes null as the organization id.
                    var allProjects = await SyncHelper.FetchProjects(this.CbOrganization.SelectedValue?.ToString());

                    if (allProjects == null)
                    {
                        ShowError("Error loading projects");
                    }
                    else
                    {
                        var selectedOrgId = "";
                        if (this.CbOrganization.SelectedValue != null)
                        {
                            selectedOrgId = this.CbOrganization.SelectedValue?.ToString();
                        }

                        // Keeps personal projects and only those organization projects owned by
                        // the selected organization; with organization "A" selected, a project
                        // with OwnerType "organization" and OwnerId "B" is dropped while one with
                        // OwnerType "user" stays.
                        var projects = allProjects.Where(p => p.OwnerType != "organization" || p.OwnerId == selectedOrgId).ToList();

                        // A project loaded by id in super-user mode is pinned at index zero when
                        // the filter removed it, so it stays selectable after every reload.
                        if (this.loadedById != null && !projects.Any(p => p.Id == this.loadedById.Id))
                        {
                            // Insert loaded project at top of list
                            projects.Insert(0, this.loadedById);
                        }

                        if (projects == null || projects.Count == 0)
                        {
                            this.CbProjects.ItemsSource = null;
                            await this.ClearVariants();
                        }
                        else
                        {
                            this.CbProjects.ItemsSource = projects;
                            this.CbProjects.DisplayMemberPath = "Name";
                            this.CbProjects.SelectedValuePath = "Id";
                            // If assigning SelectedValue changes the selection,
                            // CbProjects_SelectionChanged also starts a variant load; the explicit
                            // LoadVariantsForProject call below then waits behind it on
                            // projectLoadSemaphore, so its variantId selection is applied last.
                            if (!string.IsNullOrEmpty(projectId))
                            {
                                this.CbProjects.SelectedValue = projectId;
                                if (this.CbProjects.SelectedItem != null)
                                {
                                    // Load variants for the selected project
                                    await this.LoadVariantsForProject(projectId, variantId);
                                }
                                else
                                {
                                    // The requested project is no longer in the list, so variants
                                    // are cleared and the first project is selected instead, which
                                    // starts its own variant load through the selection handler.
                                    await this.ClearVariants();
                                    if (projects.Count > 0)
                                    {
                                        this.CbProjects.SelectedIndex = 0;
                                    }
                                }
                            }
                            else
                            {
                                // Without a requested id, the first project is selected only when
                                // nothing is selected yet; that selection change loads its
                                // variants.
                                if (this.CbProjects.SelectedItem == null && projects.Count > 0)
                                {
                                    this.CbProjects.SelectedIndex = 0;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError("Error reloading projects: " + e.Message);
                    LogHelper.CaptureException(e);
                }
            });
        }

        /// <summary>
        /// The progress bar and disabled controls cover only the WebSocket setup, since
        /// ReloadProjects is queued rather than awaited; the finally block restores the controls
        /// even if setup throws.
        /// </summary>
        private async Task RefreshProjects()
        {
            this.UpdateStatusMessage("Loading Projects");
            this.ToggleProgress(true);
            EnableProjectGui(false);
            this.ReloadProjects();
            
            try
            {
                // Resource change notifications trigger a project reload through
                // OnResourceChanged, and errors surface through OnError.
                await WebSocketHelper.SetupWebSocket(OnResourceChanged, OnVariantProcessing, OnVariantProcessed, OnVariantDataUpdated, OnError);
                this.UpdateStatusMessage("Please select a Project");
            }
            finally
            {
                this.ToggleProgress(false);
                EnableProjectGui(true);
            }
        }

        private void OnError(string errorMsg)
        {
            // Prefixes the received message with a user-facing explanation and also writes the raw
            // message to the debug box.
            ShowError("Something didn't quite work out correctly when trying to process the mass you uploaded to Finch\r\n" + errorMsg);
            WriteLine(errorMsg);
        }

        private void ShowError(string errorMsg)
        {
            // Queued asynchronously so this can be called from any thread without blocking; the
            // analytics event is tracked right away, before the message box appears.
            this.Dispatcher.InvokeAsync(() =>
            {
                MessageBox.Show(errorMsg, "Finch Error", MessageBoxButton.OK, MessageBoxImage.Error);
            });
            AnalyticsHelper.Track("error");
        }
        private void OnVariantDataUpdated(string variantId, string[] dataPaths)
        {
        }
        private void OnVariantProcessed(string variantId, bool updateFromThisClient)
        {
        }
        private void OnVariantProcessing(string variantId)
        {
        }
        /// <summary>
        /// Runs from the WebSocket callback, so the reload is marshalled onto the Dispatcher; a
        /// TaskCanceledException raised when the queued operation is aborted is swallowed.
        /// </summary>
        private async void OnResourceChanged(string type, string id)
        {
            try
            {
                await this.Dispatcher.InvokeAsync(() =>
                {
                    ReloadProjectsOnResourceChanged();
                });
            }
            catch (TaskCanceledException)
            {
            }
        }

        private void ReloadProjectsOnResourceChanged()
        {
            // Passes the current project and variant ids so a reload triggered by a remote change
            // keeps the user's selection where those items still exist.
            ReloadProjects(this.CbProjects?.SelectedValue?.ToString(), this.CbVariants?.SelectedValue?.ToString());
        }

        /// <summary>
        /// Sign-in and sign-out buttons are kept mutually exclusive: exactly one is visible and
        /// enabled for either value of enable.
        /// </summary>
        private void EnableSignIn(bool enable)
        {
            BtnSignInSso.IsEnabled = enable;
            if (enable)
            {
                BtnSignInSso.Visibility = System.Windows.Visibility.Visible;
                BtnSignOut.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                BtnSignInSso.Visibility = System.Windows.Visibility.Collapsed;
                BtnSignOut.Visibility = System.Windows.Visibility.Visible;
            }
            BtnSignOut.IsEnabled = !enable;
        }
        private bool CheckDocument()
        {
            // Rejects a missing document, one that is no longer valid, and family documents,
            // showing the same message for all three.
            if (document == null || !document.IsValidObject || document.IsFamilyDocument)
            {
                MessageBox.Show("Only project(.rvt) files supported");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Downloads the selected variant's BIM preview data and wall width defaults, optionally
        /// the project's plan object template, and then opens the BIMImport window with the
        /// downloaded lists.
        /// </summary>
        private async void BtnBimImport_Click(object sender, RoutedEventArgs e)
        {
            if (!this.CheckDocument()) return;

            // When either selection is missing the click does nothing and shows no message.
            if (this.CbVariants.SelectedItem != null && this.CbProjects.SelectedItem != null)
            {
                EnableProjectGui(false);
                // Track BIM download analytics
                try
                {
                    var analyticsParams = new Dictionary<string, object>();
                    if (this.SelectedVariant != null)
                    {
                        analyticsParams["variant_id"] = this.SelectedVariant.Id;
                        analyticsParams["variant_name"] = this.SelectedVariant.Name;
                    }

                    if (this.SelectedProject != null)
                    {
                        analyticsParams["project_id"] = this.SelectedProject.Id;
                        analyticsParams["project_name"] = this.SelectedProject.Name;
                    }

                    if (this.CbOrganization.SelectedValue != null)
                    {
                        analyticsParams["organization_id"] = this.CbOrganization.SelectedValue.ToString();
                    }

                    AnalyticsHelper.Track("download_bim", analyticsParams);
                }
                catch (Exception exc)
                {
                    LogHelper.Debug("Error tracking download_bim analytics: " + exc.Message);
                    // Still track basic event without parameters
                    AnalyticsHelper.Track("download_bim");
                }

                // The data infos are downloaded first because DownloadBimPreviewVariantData needs
                // them to know which outputs to fetch.
                var variantDataInfos = await Download.DownloadVariantDataInfosBimPreview(this.SelectedVariant);

                var variantData = await Download.DownloadBimPreviewVariantData(this.SelectedVariant, variantDataInfos);

                // Stories, buildings and wall segments are read without a key check, while
                // transitions, windows and plan objects fall back to empty lists when their keys
                // are absent; a value of another type becomes null through the as cast.
                List<Story> stories = variantData["outputs/stories"].Value as List<Story>;
                // This local list shadows the static FinchWindow.buildings field; it holds
                // downloaded building data, not the per-building records.
                List<Building> buildings = variantData["outputs/buildings"].Value as List<Building>;
                List<WallSegment> wallSegments = variantData["outputs/wall_segments"].Value as List<WallSegment>;
                List<Transition> transitions = variantData.ContainsKey("outputs/transition_instances") ?
                    variantData["outputs/transition_instances"].Value as List<Transition> : new List<Transition>();
                List<WindowInstance> windowInstances = variantData.ContainsKey("outputs/window_instances") ?
                    variantData["outputs/window_instances"].Value as List<WindowInstance> : new List<WindowInstance>();
                List<PlanObjectInstance> planObjectInstances = variantData.ContainsKey("outputs/plan_object_instances") ?
                    variantData["outputs/plan_object_instances"].Value as List<PlanObjectInstance> : new List<PlanObjectInstance>();

                // get default widths
                var wallDefaultWidthAttributes = await Download.DownloadVariantDataInfosStoryWalls(SelectedVariant);
                // Replaced before BIMImport is created, so buildings that GetCurrentBuilding
                // creates during the import pick up these variant widths.
                this.wallDefaultWidths = await Download.DownloadDefaultWallWidths(
                    this.SelectedVariant, wallDefaultWidthAttributes);
                // Outer wall width passed to BIMImport; with no "inputs/outer_wall_width" key it
                // stays at 350 mm.
                double outerWallWidth = DefaultOuterWallWidth;
                if (wallDefaultWidths.ContainsKey("inputs/outer_wall_width"))
                {
                    outerWallWidth = wallDefaultWidths["inputs/outer_wall_width"].Value.Site.Default;
                }

                if (this.SelectedProject != null)
                {
                    // fetch the plan object template of the project
                    if (!string.IsNullOrEmpty(this.SelectedProject.Id))
                    {
                        var planObjectTemplate = await SyncHelper.FetchPlanObjectTemplate(this.SelectedProject.Id);
                        // The furniture template is replaced only by a non-empty result, so a
                        // failed or empty fetch leaves the previous Furniture.FurnitureObjects in
                        // place.
                        if (planObjectTemplate != null && planObjectTemplate.Count > 0)
                        {
                            Furniture.FurnitureObjects = planObjectTemplate;
                        }
                    }
                }

                // The import window is shown modeless and Topmost so it stays above the Revit main
                // window while the user continues working.
                BIMImport import = new BIMImport(FinchWindow.document, buildings, stories, wallSegments,
                    transitions, outerWallWidth, planObjectInstances, windowInstances);

                import.Topmost = true;
                import.Show();
            }
        }

        private void BtnUploadMassing_Click(object sender, RoutedEventArgs e)
        {
            // Mass upload requires both a project and a variant, and a modal ExportBuildingMass
            // dialog handles the rest.
            if (this.CbVariants.SelectedItem == null || this.CbProjects.SelectedItem == null)
            {
                MessageBox.Show("Please select a Project and Variant first", "Finch Mass Upload", MessageBoxButton.OK);
                return;
            }

            new ExportBuildingMass(FinchWindow.document).ShowDialog();
        }

        public void ChangeAccountTabItemColors()
        {
            // Looks up the style by its resource key as spelled; the as cast yields null when the
            // key is missing, which clears the tab's style.
            TiAccount.Style = this.Resources["AcountOldVersion"] as Style;
        }

        /// <summary>
        /// Scans every building's plans, sheets and sections for the view id; IsValidObject is
        /// checked first because reading properties of a deleted Revit element raises an exception.
        /// </summary>
        private bool IsFinchView(UIView view)
        {
            // Check if the view is a Finch view by checking if it's in our buildings list
            foreach (var building in FinchWindow.buildings)
            {
                // Check if this view is related to any of our Finch objects
                foreach (var viewPlan in building.viewPlans)
                {
                    if (viewPlan.IsValidObject && view.ViewId == viewPlan.Id)
                        return true;
                }

                foreach (var viewSheet in building.viewSheets)
                {
                    if (viewSheet.IsValidObject && view.ViewId == viewSheet.Id)
                        return true;
                }

                foreach (var viewSection in building.viewSections)
                {
                    if (viewSection.IsValidObject && view.ViewId == viewSection.Id)
                        return true;
                }
            }

            return false;
        }

        public void CloseFinchViewsInRevit()
        {
            // Wraps the static document to reach its open UI views, then closes each one that
            // belongs to a building record.
            UIDocument uidoc = new UIDocument(FinchWindow.document);

            // Get all open views
            var openViews = uidoc.GetOpenUIViews();

            // Close views one by one
            foreach (var view in openViews)
            {
                // Each close is wrapped separately so one view that cannot be closed does not stop
                // the remaining ones.
                try
                {
                    if (view != null && view.IsValidObject && IsFinchView(view))
                    {
                        // Check if this is one of our Finch views
                        view.Close();
                    }
                }
                catch (Exception)
                {
                    // Silently continue if a view can't be closed
                }
            }
        }

        public void ToggleProgress(bool enable, bool isIndeterminate = false)
        {
            // Synchronous Invoke so callers on worker threads know the bar is shown or hidden
            // before they continue; hiding also resets Value to zero so the next run starts empty.
            Dispatcher.Invoke(() =>
            {
                PbProgress.IsIndeterminate = isIndeterminate;
                PbProgress.Visibility = enable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                if (PbProgress.Visibility == System.Windows.Visibility.Hidden)
                {
                    PbProgress.Value = 0;
                }
            });
        }

        public void SetProgress(double progress)
        {
            // Queued asynchronously so frequent progress updates do not block the caller; the bar
            // fills relative to the Maximum from SetMaxProgress, for example progress 10 with a
            // maximum of 40 shows a quarter.
            Dispatcher.InvokeAsync(() =>
            {
                PbProgress.Value = progress;
            });
        }
        
        public void SetMaxProgress(double max)
        {
            Dispatcher.InvokeAsync(() =>
            {
                PbProgress.Maximum = max;
            });
        }
        /**
         * Updates the status message text.
         */
        public void UpdateStatusMessage(string message)
        {
            // Synchronous Invoke, so the label is updated before the caller continues; called on
            // the UI thread it runs inline.
            Dispatcher.Invoke(() =>
            {
                this.LblStatus.Content = message;
            });
        }
        public void CreateBuildings(List<Building> buildings)
        {
            // Only buildings selected for import get a record; the name is stored with characters
            // Revit rejects removed, together with the downloaded bounding box.
            foreach (var building in buildings)
            {
                if (BIMImport.ShouldImportBuilding(building.Id))
                {
                    Finch.Revit.Building buildingInfo = GetCurrentBuilding(building.Id);
                    buildingInfo.BuildingName = RevitHelper.RemoveIllegalCharacters(building.Name);
                    buildingInfo.BoundingBox = building.BoundingBox;
                }
            }
        }
        public void CreateSpaces(List<Space> spaces)
        {
            foreach (Space space in spaces)
            {
                // The building id is derived from the space id with the same helper used for story
                // ids.
                string buildingId = FinchHelper.GetBuildingIdFromStoryId(space.Id);
                if (BIMImport.ShouldImportBuilding(buildingId))
                {
                    Finch.Revit.Building buildingInfo = GetCurrentBuilding(buildingId);
                    // The display name comes from the project's space type and becomes null when
                    // the type id is unknown; SelectedProject must be set.
                    space.DisplayName = this.SelectedProject.GetSpaceType(space.SpaceTypeId)?.DisplayName;
                    buildingInfo.spaces.Add(space);
                }
            }
        }
        public void CreateTransitions(List<Transition> transitions)
        {
            foreach (var transition in transitions)
            {
                string buildingId = FinchHelper.GetBuildingIdFromStoryId(transition.StoryId);
                // Transitions, windows, walls, dividers and units are filtered per story, so a
                // building can be imported with only some of its stories.
                if (BIMImport.ShouldImportStory(buildingId, transition.StoryId))
                {
                    Finch.Revit.Building buildingInfo = GetCurrentBuilding(buildingId);
                    buildingInfo.transitions.Add(transition);
                }
            }
        }
        public void CreateWindowInstances(List<WindowInstance> windowInstances)
        {
            foreach (var windowInstance in windowInstances)
            {
                string buildingId = FinchHelper.GetBuildingIdFromStoryId(windowInstance.StoryId);
                if (BIMImport.ShouldImportStory(buildingId, windowInstance.StoryId))
                {
                    Finch.Revit.Building buildingInfo = GetCurrentBuilding(buildingId);
                    buildingInfo.windowInstances.Add(windowInstance);
                }
            }
        }
        public void CreateWallSegments(List<WallSegment> wallSegments)
        {
            foreach (var wall in wallSegments)
            {
                // Unit-scoped segments carry a unit id instead of a story id; the story id is
                // rebuilt from the unit id's text before its last '-', for example "12-3-7" gives
                // "12-3", passed through RemoveLetters.StripLetters. This overwrites StoryId on
                // the passed-in segment object.
                if (wall.Scope == "unit")
                {
                    wall.StoryId = RemoveLetters.StripLetters(
                        wall.UnitId.Substring(0, wall.UnitId.LastIndexOf('-')));
                }
                string buildingId = FinchHelper.GetBuildingIdFromStoryId(wall.StoryId);
                if (BIMImport.ShouldImportStory(buildingId, wall.StoryId))
                {
                    Finch.Revit.Building buildingInfo = GetCurrentBuilding(buildingId);
                    buildingInfo.wallSegments.Add(wall);
                }
            }
        }
        public void CreateSpaceDividers(List<Divider> dividers)
        {
            foreach (var divider in dividers)
            {
                // Same story id recovery as for wall segments, applied to unit-scoped dividers and
                // written back onto the divider.
                if (divider.Scope == "unit")
                {
                    divider.StoryId = RemoveLetters.StripLetters(
                        divider.UnitId.Substring(0, divider.UnitId.LastIndexOf('-')));
                }
                string buildingId = FinchHelper.GetBuildingIdFromStoryId(divider.StoryId);
                if (BIMImport.ShouldImportStory(buildingId, divider.StoryId))
                {
                    Finch.Revit.Building buildingInfo = GetCurrentBuilding(buildingId);
                    buildingInfo.dividers.Add(divider);
                }
            }
        }
        /// <summary>
        /// Returns the record for buildingId, creating and registering it on first use; wall
        /// defaults are copied in only at creation, so later changes to wallDefaultWidths do not
        /// reach existing records.
        /// </summary>
        private Finch.Revit.Building GetCurrentBuilding(string buildingId)
        {
            Finch.Revit.Building buildingInfo = null;
            var buildingList = FinchWindow.buildings.Where(b => b.BuildingId == buildingId);
            if (buildingList.Count() == 0)
            {
                buildingInfo = new Finch.Revit.Building(FinchWindow.document, buildingId, this);
                
                // Use variant-specific default wall widths if available, otherwise use constants
                if (wallDefaultWidths.ContainsKey("inputs/outer_wall_width"))
                {
                    buildingInfo.OuterWallDefaultWidth = wallDefaultWidths["inputs/outer_wall_width"].Value.Site.Default;
                }
                else
                {
                    buildingInfo.OuterWallDefaultWidth = DefaultOuterWallWidth;
                }
                // The fire wall width feeds StoryWallDefaultWidth; without the key it is 200 mm.
                if (wallDefaultWidths.ContainsKey("inputs/fire_wall_width"))
                {
                    buildingInfo.StoryWallDefaultWidth = wallDefaultWidths["inputs/fire_wall_width"].Value.Site.Default;
                }
                else
                {
                    buildingInfo.StoryWallDefaultWidth = DefaultFireWallWidth;
                }
                
                if (wallDefaultWidths.ContainsKey("inputs/inner_wall_width"))
                {
                    buildingInfo.InnerWallDefaultWidth = wallDefaultWidths["inputs/inner_wall_width"].Value.Site.Default;
                }
                else
                {
                    buildingInfo.InnerWallDefaultWidth = DefaultInnerWallWidth;
                }
                buildings.Add(buildingInfo);
            }
            else
            {
                buildingInfo = buildingList.First();
            }
            return buildingInfo;
        }


        public void CreateStories(List<Story> stories)
        {
            // Create local dictionary based on building and height
            var buildingsWithHeight = new Dictionary<string, SortedList<double, List<Story>>>();

            foreach (Story story in stories)
            {
                if (BIMImport.ShouldImportStory(story.BuildingId, story.Id))
                {
                    var polygon = story.CenterPolygon as Finch.Geometry.Polygon;
                    // A story without a center polygon or polylines aborts the whole import with
                    // an ApplicationException naming the story.
                    if (polygon == null || polygon.Polylines == null)
                    {
                        throw new ApplicationException("Story data missing from " + story.Id + " please try to recalculate the building (eg add/remove a wall)");
                    }

                    // each Story has a different height, group by buildingId and height
                    foreach (Finch.Geometry.Polyline polyline in polygon.Polylines)
                    {
                        // The height of a polyline is the Z coordinate of its first point; a first
                        // point of {x, y, 3000} files the story under 3000.
                        double height = polyline.points[0][2];

                        if (!buildingsWithHeight.ContainsKey(story.BuildingId))
                        {
                            buildingsWithHeight.Add(story.BuildingId, new SortedList<double, List<Story>>());
                        }
                        if (!buildingsWithHeight[story.BuildingId].ContainsKey(height))
                        {
                            buildingsWithHeight[story.BuildingId].Add(height, new List<Story>());
                        }
                        buildingsWithHeight[story.BuildingId][height].Add(story);
                    }
                }
            }

            // Usually first item at each height is the "ground_level", the rest are true stories
            // but each building can have different callouts for ground levels, so it is impossible to know
            // unless we can mark the ground floor differently and download it key from the resource instead

            // create a flat list
            var stories1D = new List<Story>();
            // Flattening keeps the ascending height order within each building, so records receive
            // their stories bottom-up.
            foreach (var storiesByHeight in buildingsWithHeight.Values)
            {
                foreach (var heightOneLevelStories in storiesByHeight.Values)
                {
                    foreach (var story in heightOneLevelStories)
                    {
                        stories1D.Add(story);
                    }
                }
            }

            // collect story elevations
            var storyElevations = new List<string>();
            foreach (Story story in stories1D)
            {
                Finch.Revit.Building buildingInfo = GetCurrentBuilding(story.BuildingId);
                // finchStories keeps the first story object for each id, ignoring repeats.
                if (!buildingInfo.finchStories.ContainsKey(story.Id))
                {
                    buildingInfo.finchStories.Add(story.Id, story);
                }
                var polygon = story.CenterPolygon as Finch.Geometry.Polygon;

                // Optionally offset floor polygon points by the base level elevation offset (in mm)
                double offsetMm = BIMImport.BaseLevelElevationOffsetMm;
                Finch.Geometry.Polygon offsetPolygon = (offsetMm != 0)
                    ? OffsetPolygonZ(polygon, offsetMm)
                    : polygon;

                // floorPoints and floorPointsSubId grow together, so index i in one list pairs the
                // polygon with the sub id at index i in the other for the same story id.
                if (!buildingInfo.floorPoints.ContainsKey(story.Id))
                {
                    buildingInfo.floorPoints.Add(story.Id, new List<Finch.Geometry.Polygon>());
                }
                buildingInfo.floorPoints[story.Id].Add(offsetPolygon);

                if (!buildingInfo.floorPointsSubId.ContainsKey(story.Id))
                {
                    buildingInfo.floorPointsSubId.Add(story.Id, new List<string>());
                }
                buildingInfo.floorPointsSubId[story.Id].Add(story.SubId);

                // Every vertex proposes a story entry at its own Z; buildingInfo.stories.Contains
                // decides whether that entry is already present before it and its elevation text
                // are added.
                foreach (Finch.Geometry.Polyline polyline in offsetPolygon.Polylines)
                {
                    foreach (var point in polyline.points)
                    {
                        double height = point[2];

                        var newStory = new Finch.Revit.Story
                        {
                            Elevation = height,
                            Id = story.Id,
                            LabelPosition = story.LabelPosition
                        };
                        if (!buildingInfo.stories.Contains(newStory))
                        {
                            buildingInfo.stories.Add(newStory);
                            storyElevations.Add(newStory.Id + " " + newStory.Elevation);
                        }
                    }
                }
            }
        }

        // Creates a deep-copied polygon with each vertex's Z coordinate offset by offsetMm
        private static Finch.Geometry.Polygon OffsetPolygonZ(Finch.Geometry.Polygon original, double offsetMm)
        {
            // Copies every polyline and point array, so offsetting never changes the downloaded
            // story polygon that is still used elsewhere.
            var newPolygon = new Finch.Geometry.Polygon();
            // deep-copy the polylines
            newPolygon.Polylines = new Finch.Geometry.Polyline[original.Polylines.Length];
            for (int p = 0; p < original.Polylines.Length; p++)
            {
                var srcLine = original.Polylines[p];
                var newPoints = new double[srcLine.points.Length][];
                for (int i = 0; i < srcLine.points.Length; i++)
                    newPoints[i] = RevitHelper.OffsetPointZ(srcLine.points[i], offsetMm);
                newPolygon.Polylines[p] = new Finch.Geometry.Polyline { points = newPoints };
            }
            return newPolygon;
        }


        /// <summary>
        /// Static so code without a window reference can report errors; it goes through Instance,
        /// which creates the window if none exists yet.
        /// </summary>
        public static void ReportError(string msg, Exception exception)
        {
            LogHelper.CaptureException(exception);
            FinchWindow.Instance.WriteLine(msg);
            FinchWindow.Instance.WriteLine(exception.Message);
            FinchWindow.Instance.WriteLine(exception.StackTrace);
        }

        public void WriteLine(string msg)
        {
            // Queued asynchronously, so it can be called from any thread and returns before the
            // text is appended.
            Dispatcher.InvokeAsync(() =>
            {
                TbDebug.AppendText(msg + Environment.NewLine);
            });
        }
        public void Debug(string message)
        {
            // Reads the checkbox on the UI thread; an indeterminate state writes nothing, and only
            // a checked box forwards the message to WriteLine.
            Instance.Dispatcher.InvokeAsync(() =>
            {
                if (!CbDebug.IsChecked.HasValue)
                {
                    return;
                }
                if (CbDebug.IsChecked.Value)
                {
                    WriteLine(message);
                }
            });
        }
        private async void CbProjects_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignored during construction; afterwards a null selection, for example after the list
            // is cleared or ResetComboBoxes sets index -1, clears the variants.
            if (InitializeSettings)
            {
                return;
            }

            this.SelectedProject = this.CbProjects.SelectedItem as Project;

            if (this.SelectedProject == null)
            {
                await ClearVariants();
                return;
            }

            await LoadVariantsForProject(this.SelectedProject.Id);
        }

        /// <summary>
        /// Fetches the full project again by id, keeps its non-archived variants sorted by name and
        /// fills CbVariants, selecting variantIdToSelect when given; the semaphore serializes
        /// concurrent calls.
        /// </summary>
        private async Task LoadVariantsForProject(string projectId, string variantIdToSelect = null)
        {
            // Wait for semaphore to avoid concurrent loads.
            await this.projectLoadSemaphore.WaitAsync();
            try
            {
                var project = await SyncHelper.FetchProject(projectId);
                if (project == null)
                {
                    ShowError("Error loading project");
                    await ClearVariants();
                    return;
                }
                LogHelper.Debug("selected project " + project.Name + ", " + project.Id);
                AnalyticsHelper.Track("project_select");
                // Sort project variants by name.
                this.Variants = project.Variants?.Where(v => !(v.Archived ?? false))
                    .OrderBy(v => v.Name).ToList();

                if (this.Variants == null)
                {
                    this.Variants = new List<Variant>();
                }
                this.UpdateStatusMessage("Choose an action below");
                await Dispatcher.InvokeAsync(() =>
                {
                    if (this.Variants.Count == 0)
                    {
                        this.CbVariants.ItemsSource = null;
                        this.CbVariants.Visibility = System.Windows.Visibility.Hidden;
                        this.lblVariant.Visibility = System.Windows.Visibility.Hidden;
                        this.UpdateStatusMessage("No variants available for this project");
                    }
                    else
                    {
                        this.CbVariants.ItemsSource = this.Variants;
                        this.CbVariants.DisplayMemberPath = "Name";
                        this.CbVariants.SelectedValuePath = "Id";
                        this.CbVariants.Visibility = System.Windows.Visibility.Visible;
                        // A requested variant that no longer exists falls back to the first
                        // variant.
                        if (!string.IsNullOrEmpty(variantIdToSelect))
                        {
                            this.CbVariants.SelectedValue = variantIdToSelect;
                            if (this.CbVariants.SelectedItem == null && this.Variants.Count > 0)
                            {
                                this.CbVariants.SelectedIndex = 0;
                            }
                        }
                        else if (this.Variants.Count == 1)
                        {
                            this.CbVariants.SelectedIndex = 0;
                            this.CbVariants.Visibility = System.Windows.Visibility.Hidden;
                        }
                        else if (this.Variants.Count > 0)
                        {
                            this.CbVariants.SelectedIndex = 0;
                        }

                        // Keep the label above the dropdown in sync with it:
                        this.lblVariant.Visibility = this.CbVariants.Visibility;
                    }
                });
            }
            catch (Exception e)
            {
                ShowError("Error loading project variants: " + e.Message);
                LogHelper.CaptureException(e);
                await ClearVariants();
            }
            finally
            {
                // Released in finally so early returns and exceptions still free the semaphore for
                // the next load.
                this.projectLoadSemaphore.Release();
            }
        }

        private async Task ClearVariants()
        {
            // Runs on the UI thread; setting SelectedIndex to -1 also raises
            // CbVariants_SelectionChanged, and SelectedVariant is reset explicitly as well.
            await Dispatcher.InvokeAsync(() =>
            {
                this.Variants = new List<Variant>();
                this.CbVariants.ItemsSource = null;
                this.CbVariants.SelectedIndex = -1;
                this.CbVariants.Visibility = System.Windows.Visibility.Hidden;
                this.lblVariant.Visibility = System.Windows.Visibility.Hidden;
                this.SelectedVariant = null;
            });
        }

        private void CbVariants_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (InitializeSettings)
            {
                return;
            }

            // The null-conditional read copes with events raised while the box is being rebuilt,
            // and a null selection simply clears SelectedVariant.
            this.SelectedVariant = this.CbVariants?.SelectedItem as Variant;

            if (this.SelectedVariant != null)
            {
                LogHelper.Debug("Selected variant: " + this.SelectedVariant.Name + ", " + this.SelectedVariant.Id);
            }
        }

        private async void CbOrganization_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (InitializeSettings)
            {
                return;
            }

            // A null ItemsSource means the list was just cleared by sign-out or an environment
            // switch, so no project refresh is started.
            if (CbOrganization.ItemsSource == null)
            {
                return;
            }

            await this.RefreshProjects();
            this.RefreshUI();
        }

        private async Task RefreshOrganizations()
        {
            // Loads organizations with the project controls disabled and the bar shown; the
            // finally block restores them even when loading throws.
            UpdateStatusMessage("Loading Organizations");
            ToggleProgress(true);
            EnableProjectGui(false);
            try
            {
                await ReloadOrganizations();
            }
            finally
            {
                ToggleProgress(false);
                EnableProjectGui(true);
            }

            // Show/hide Finch-only UI and superuser control
            Dispatcher.Invoke(() =>
            {
                // The development controls follow only the email suffix here, and
                // UpdateSuperUserVisibility then reapplies the super-user rules.
                ToggleFinchOnlyUI(TbEmail.Text.EndsWith("@planstudio.example"));
                UpdateSuperUserVisibility();
            });
        }

        private async void CbSuperUser_Checked(object sender, RoutedEventArgs e)
        {
            if (InitializeSettings)
            {
                return;
            }

            // Returning early when the desired state already matches stops programmatic IsChecked
            // assignments in UpdateSuperUserVisibility from triggering another refresh.
            var desired = CbSuperUser.IsChecked ?? false;
            if (desired == ConfigHelper.AssumeSuperUser)
            {
                return;
            }

            ConfigHelper.AssumeSuperUser = desired;
            AnalyticsHelper.Track("superuser_toggled", new Dictionary<string, object> { { "enabled", desired } });
            // The box is disabled during the refresh so repeated clicks cannot start overlapping
            // reloads; on failure super-user mode is switched off and the box is unchecked again.
            CbSuperUser.IsEnabled = false;
            try
            {
                await this.RefreshOrganizations();
                await this.RefreshProjects();
            }
            catch (Exception ex)
            {
                ConfigHelper.AssumeSuperUser = false;
                CbSuperUser.IsChecked = false;
                LogHelper.CaptureException(ex);
                ShowError("Failed to change super user access: " + ex.Message);
            }
            finally
            {
                CbSuperUser.IsEnabled = true;
            }
        }

        private async void BtnLoadProject_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding spaces are trimmed, and an empty id does nothing.
            var id = TbProjectId.Text.Trim();
            if (id == "")
            {
                return;
            }
            BtnLoadProject.IsEnabled = false;
            try
            {
                var project = await SyncHelper.FetchProject(id);
                if (project == null)
                {
                    ShowError("Could not load project " + id);
                    return;
                }
                AnalyticsHelper.Track("superuser_load_project_by_id");
                // Stored before reloading so ReloadProjects can pin this project into the list
                // even when the organization filter excludes it, and then select it.
                this.loadedById = project;
                this.ReloadProjects(project.Id);
            }
            finally
            {
                BtnLoadProject.IsEnabled = true;
            }
        }

        private void UpdateSuperUserVisibility()
        {
            // Users who may not assume super-user have the mode forced off; the project id field
            // appears only when the box is visible and the mode is on, so a permitted user with
            // the mode off sees the box but not the field.
            var showSuper = AuthHelper.CanAssumeSuperUser();
            if (!showSuper)
            {
                ConfigHelper.AssumeSuperUser = false;
            }
            CbSuperUser.Visibility = showSuper && !this.finchOnlyUIHidden ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            CbSuperUser.IsChecked = ConfigHelper.AssumeSuperUser;
            var projectIdLoadVis = (CbSuperUser.Visibility == System.Windows.Visibility.Visible && ConfigHelper.AssumeSuperUser)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            TbProjectId.Visibility = projectIdLoadVis;
            BtnLoadProject.Visibility = projectIdLoadVis;
            if (!ConfigHelper.AssumeSuperUser)
            {
                this.loadedById = null;
            }
        }

        private void ResetSuperUser()
        {
            // Clears super-user mode and reapplies visibility, which also drops any project loaded
            // by id.
            ConfigHelper.AssumeSuperUser = false;
            this.UpdateSuperUserVisibility();
        }

        private void ToggleFinchOnlyUI(bool finchOnly)
        {
            // Toggle UI that should only be shown to development users
            Dispatcher.Invoke(() =>
            {
                if (finchOnly)
                {
                    this.BtnHideFinchOnly.Visibility = Visibility.Visible;
                    this.TiDebug.Visibility = Visibility.Visible;
                    this.ToggleCbDevelopment(Visibility.Visible);
                }
                else
                {
                    this.BtnHideFinchOnly.Visibility = Visibility.Collapsed;
                    this.TiDebug.Visibility = Visibility.Collapsed;
                    this.ToggleCbDevelopment(Visibility.Collapsed);
                }
            });
        }

        private async Task ReloadOrganizations()
        {
            // Fetched off the UI thread; the combo box is then filled through a synchronous
            // Dispatcher call.
            this.Organizations = await SyncHelper.GetOrganizations();

            this.Dispatcher.Invoke(() =>
            {
                // A null result is reported but still assigned, which leaves the organization box
                // empty.
                if (this.Organizations == null)
                {
                    ShowError("Error loading Organizations");
                }
                this.CbOrganization.ItemsSource = this.Organizations;
                this.CbOrganization.DisplayMemberPath = "Name";
                this.CbOrganization.SelectedValuePath = "Id";
                // Prefers the organization whose name equals the hard-coded string and otherwise
                // selects the first; if this changes the selection,
                // CbOrganization_SelectionChanged starts its own RefreshProjects.
                int index = this.Organizations?.FindIndex(o => o.Name == "Finch") ?? -1;
                if (index >= 0)
                {
                    CbOrganization.SelectedIndex = index;
                }
                else
                {
                    CbOrganization.SelectedIndex = 0;
                }
            });
        }

        private void BtnSignOut_Click(object sender, RoutedEventArgs e)
        {
            AnalyticsHelper.Track("signout");
            // Resets the super-user state and clears all three boxes; clearing the organization
            // box fires its selection handler, which returns early on the null ItemsSource.
            AuthHelper.SignoutUser();
            this.ResetSuperUser();
            this.TbEmail.Text = "";
            this.CbOrganization.ItemsSource = null;
            this.CbProjects.ItemsSource = null;
            this.CbVariants.ItemsSource = null;
            this.EnableSignIn(true);
            this.RefreshUI();
        }

        private void BtnSignUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AnalyticsHelper.Track("signup_button");
                // Opens the sign-up page built from the AppBaseUrl setting; a failure is only
                // logged, with no message to the user.
                FinchHelper.OpenInBrowser("https://" + ConfigHelper.GetSetting("AppBaseUrl"));
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
            }
        }

        /**
         * Toggles the visibility of the environment radio button and sets the state based
         * on the current environment
         */
        private void ToggleCbDevelopment(Visibility visibility)
        {
            // When shown, the checkbox reflects whether the saved Environment setting is
            // "development"; when hidden it is unchecked, and the debug checkbox is synced from
            // settings in both cases.
            this.CbDevelopment.Visibility = visibility;
            if (visibility == Visibility.Visible)
            {
                this.CbDevelopment.IsChecked = SettingsManager.Default.Environment == "development";
            }
            else
            {
                this.CbDevelopment.IsChecked = false;
            }
            this.CbDebug.IsChecked = SettingsManager.Default.Debug;
        }

        /**
         * Sets the setting for the development environment to either "development" or "production"
         */
        private async void CbDevelopment_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored during construction; the equality check skips the switch when the checkbox
            // already matches the active environment.
            if (InitializeSettings)
            {
                return;
            }

            var desired = this.CbDevelopment.IsChecked ?? false;
            if (desired == (ConfigHelper.GetEnvironmentName() == "development"))
            {
                return;
            }

            // Switch the environment config and sign out
            ConfigHelper.SetEnvironmentName(desired ? "development" : "production");
            // Switching environments resets super-user mode, hides its box, awaits
            // SyncHelper.CheckUserPool and then clears the signed-in UI the same way
            // BtnSignOut_Click does, without calling AuthHelper.SignoutUser.
            this.ResetSuperUser();
            if (this.CbSuperUser != null)
            {
                this.CbSuperUser.Visibility = Visibility.Collapsed;
            }
            await SyncHelper.CheckUserPool();
            this.TbEmail.Text = "";
            this.CbOrganization.ItemsSource = null;
            this.CbProjects.ItemsSource = null;
            this.CbVariants.ItemsSource = null;
            this.EnableSignIn(true);
            this.RefreshUI();
        }

        /**
* Sets the debug setting
*/
        private void CbDebug_Checked(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox leaves the debug setting unchanged.
            if (InitializeSettings)
            {
                return;
            }
            if (this.CbDebug.IsChecked.HasValue)
            {
                ConfigHelper.SetDebug(this.CbDebug.IsChecked.Value);
            }
        }

        internal static void SetDocument(Document doc)
        {
            // An unusable document disables the project controls but keeps the previous document
            // stored; the same document only re-enables them, and a new one is stored and the
            // project and variant selections are reset.
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
            {
                FinchWindow.instance.EnableProjectGui(false);
                return;
            }
            else
            {
                FinchWindow.instance.EnableProjectGui(true);
                if (FinchWindow.document != null && FinchWindow.document.IsValidObject && FinchWindow.document.Equals(doc))
                {
                    return;
                }
                FinchWindow.document = doc;
                FinchWindow.Instance.ResetComboBoxes();
            }
        }
        private void ResetComboBoxes()
        {
            // Setting both indices to -1 fires the selection handlers, which clear the variant
            // list and SelectedVariant.
            Dispatcher.Invoke(() =>
            {
                this.CbProjects.SelectedIndex = -1;
                this.CbVariants.SelectedIndex = -1;
            });
        }
        public void Dispose()
        {
            // Handlers are unhooked before the static timers are stopped and disposed, so a tick
            // already queued cannot reach this window afterwards.
            if (_pollTimer != null)
            {
                _pollTimer.Elapsed -= PollLogin;
                _pollTimer.Stop();
                _pollTimer.Dispose();
            }

            if (_timeoutTimer != null)
            {
                _timeoutTimer.Elapsed -= TimeOutPoll;
                _timeoutTimer.Stop();
                _timeoutTimer.Dispose();
            }

            this.externalEventBuild.Dispose();
            this.buildHandler = null;

            this.externalEventStartGeneratePlan.Dispose();
            this.startGeneratePlanHandler = null;

            this.externalEventFinchContext3D.Dispose();
            this.finchContext3DHandler = null;

            this.externalEventUploadPlanTemplate?.Dispose();
            this.uploadPlanTemplateHandler = null;

            // Disposing the semaphore last comes after the external events, so nothing here waits
            // on it during teardown.
            this.projectLoadSemaphore?.Dispose();
        }
        #endregion

        internal void CreateUnits(List<Unit> units)
        {
            foreach (var unit in units)
            {
                // The building record is fetched, and created if absent, before the story filter
                // is checked; accepted units are added with their id as the key.
                Finch.Revit.Building buildingInfo = GetCurrentBuilding(FinchHelper.GetBuildingIdFromStoryId(unit.StoryId));
                if (BIMImport.ShouldImportStory(buildingInfo.BuildingId, unit.StoryId))
                {
                    buildingInfo.units.Add(unit.Id, unit);
                }
            }
        }

        internal void CreatePlanTemplates(List<PlanTemplate> planTemplates)
        {
            // Every template is copied into every building record that exists at this point, so
            // records must be created before this call.
            foreach (var template in planTemplates)
            {
                foreach (var buildingInfo in FinchWindow.buildings)
                {
                    buildingInfo.planTemplateNames.Add(template.Id, template.Name);
                    buildingInfo.planTemplates.Add(template.Id, template);
                }
            }
        }

        internal void CreateStoryContainers(StoryContainerGroups storyContainerGroups)
        {
            // A null group set is ignored, and containers without attachments or attachments
            // without an id are skipped.
            if (storyContainerGroups == null)
            {
                return;
            }

            var storyContainers = storyContainerGroups.AllContainers();
            foreach (var storyContainer in storyContainers)
            {
                if (storyContainer?.PlanAttachments == null)
                {
                    continue;
                }

                foreach (var planAttachment in storyContainer.PlanAttachments)
                {
                    if (string.IsNullOrEmpty(planAttachment?.Id))
                    {
                        continue;
                    }

                    foreach (var buildingInfo in FinchWindow.buildings)
                    {
                        // Indexer assignment lets a later attachment with the same id replace an
                        // earlier one instead of failing, and each building gets the same
                        // attachment objects.
                        buildingInfo.planAttachments[planAttachment.Id] = planAttachment;
                    }
                }
            }
        }
        internal void CreatePrograms()
        {
            // Requires SelectedProject to be set; every program is copied into each building
            // record that already exists.
            if (this.SelectedProject.Programs == null)
            {
                return;
            }
            foreach (var program in this.SelectedProject.Programs)
            {
                foreach (var buildingInfo in FinchWindow.buildings)
                {
                    buildingInfo.programs.Add(program.Id, program);
                }
            }
        }

        internal void CreatePlanObjectInstances(List<PlanObjectInstance> planObjectInstances)
        {
            foreach (var planObject in planObjectInstances)
            {
                // Instances are grouped per unit id inside their building record, with a list
                // created the first time a unit id is seen.
                Finch.Revit.Building buildingInfo = GetCurrentBuilding(FinchHelper.GetBuildingIdFromStoryId(planObject.StoryId));
                if (BIMImport.ShouldImportStory(buildingInfo.BuildingId, planObject.StoryId))
                {
                    if (!buildingInfo.unitPlanObjectInstances.ContainsKey(planObject.UnitId))
                    {
                        buildingInfo.unitPlanObjectInstances.Add(planObject.UnitId, new List<PlanObjectInstance>());
                    }
                    buildingInfo.unitPlanObjectInstances[planObject.UnitId].Add(planObject);
                }
            }
        }

        private void BtnExportFurniture_Click(object sender, RoutedEventArgs e)
        {
            // Track furniture export analytics
            AnalyticsHelper.Track("export_furniture");
            // The active view must be valid and suitable for top-down extraction; otherwise a task
            // dialog explains why and nothing is exported.
            if (document.ActiveView == null || !document.ActiveView.IsValidObject)
            {
                TaskDialog.Show("Furniture Export", "Active view is not valid. Please ensure a valid view is active and try again.", TaskDialogCommonButtons.Ok);
                return;
            }

            // Check if view is suitable for top-down extraction
            if (!FurnitureExport.IsViewSuitableForTopDownExtraction(document.ActiveView))
            {
                string errorMessage = FurnitureExport.GetViewValidationErrorMessage(document.ActiveView);
                TaskDialog.Show("Furniture Export", errorMessage, TaskDialogCommonButtons.Ok);
                return;
            }

            // The current Revit selection is passed to the dialog as the element ids to export.
            UIDocument uiDoc = new UIDocument(document);
            List<ElementId> selectedIds = uiDoc.Selection.GetElementIds().ToList();
            FurnitureExport furnitureExport = new FurnitureExport();
            furnitureExport.doc = document;
            furnitureExport.selectedElementIds = selectedIds;
            furnitureExport.ShowDialog();
        }

        private void BtnExportCustomGeometry_Click(object sender, RoutedEventArgs e)
        {
            new CustomGeometryExport(document).ShowDialog();
        }

        private async void BtnExportStoryWalls_Click(object sender, RoutedEventArgs e)
        {
            // Only the variant is checked; the message still asks for both project and variant
            // because a variant cannot be selected without a project.
            if (SelectedVariant == null)
            {
                MessageBox.Show("Please select a Project and Variant first", "Finch Story Wall Export", MessageBoxButton.OK);
                return;
            }

            UIDocument uiDoc = new UIDocument(document);
            var selectedElementIds = uiDoc.Selection.GetElementIds();
            // Non-wall elements in the selection are dropped, and an empty wall list is still
            // passed on to the dialog.
            List<Autodesk.Revit.DB.Wall> selectedWalls = selectedElementIds.Select(id => document.GetElement(id)).OfType<Autodesk.Revit.DB.Wall>().ToList();

            var stories = await Download.DownloadStories(SelectedVariant);

            new ExportStoryWalls(document, selectedWalls, stories).ShowDialog();
        }

        private async void BtnExportStoryWindows_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVariant == null)
            {
                MessageBox.Show("Please select a Project and Variant first", "Finch Story Window Export", MessageBoxButton.OK);
                return;
            }

            UIDocument uiDoc = new UIDocument(document);
            var selectedElementIds = uiDoc.Selection.GetElementIds();
            // Keeps only family instances whose category is Windows; elements without a category
            // are skipped.
            List<FamilyInstance> selectedWindows = selectedElementIds.Select(id => document.GetElement(id)).OfType<FamilyInstance>()
                .Where(fi => fi.Category != null && fi.Category.BuiltInCategory == BuiltInCategory.OST_Windows).ToList();

            if (selectedWindows.Count == 0)
            {
                MessageBox.Show("No windows selected. Please select window elements in Revit first.", "Finch Story Window Export", MessageBoxButton.OK);
                return;
            }

            var stories = await Download.DownloadStories(SelectedVariant);

            new ExportStoryWindows(document, selectedWindows, stories).ShowDialog();
        }

        private void BtnUploadPlanTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (!AuthHelper.UserLoggedIn)
            {
                MessageBox.Show("Please sign in first.", "Upload Plan", MessageBoxButton.OK);
                return;
            }

            if (!CheckDocument())
            {
                return;
            }

            // Controls stay disabled until EnableUploadPlanGui(true) runs after the upload; the
            // external event runs the handler later in Revit's API context.
            EnableUploadPlanGui(false);
            externalEventUploadPlanTemplate.Raise();
        }

        private void BtnGeneratePlan_Click(object sender, RoutedEventArgs e)
        {
            // Check if GP window thread is already ready and bring it to front if so
            if (GeneratePlanImport.GpWindowReady != null && GeneratePlanImport.GpWindowReady.Task.IsCompleted)
            {
                GeneratePlanImport.BringToFront();
                return;
            }

            // Generate Plan needs the active view's level, so views without one are refused with a
            // warning.
            if (document.ActiveView.GenLevel == null)
            {
                MessageBox.Show("Please start Generate Plan from an active view that has a Level",
                    "No Level Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disable the Generate Plan button to prevent multiple clicks
            BtnGeneratePlan.IsEnabled = false;
            
            // Track generate plan button click
            AnalyticsHelper.Track("generate_plan_started");
            
            // The window thread is started before the external event is raised, and the button is
            // disabled beforehand so repeated clicks cannot start a second window.
            GeneratePlanImport.StartGpWindowThread();
            externalEventStartGeneratePlan.Raise();
        }

        private void BtnSignInSso_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AnalyticsHelper.Track("sso_signin");
                // The SSO URL is created first; if that throws, the outer catch reports it and no
                // timers are started.
                var ssoUrl = AuthHelper.InitiateSSOLogin();

                PbSignIn.Visibility = System.Windows.Visibility.Visible;
                BtnSignInSso.Visibility = System.Windows.Visibility.Collapsed;
                BtnCancelLogin.Visibility = System.Windows.Visibility.Visible;

                // Stop then Start restarts both one-shot timers from zero, so a new attempt gets a
                // fresh one-second poll and a full three-minute deadline.
                _pollTimer.Stop();
                _pollTimer.Start();
                _timeoutTimer.Stop();
                _timeoutTimer.Enabled = true;
                _timeoutTimer.Start();

                this.EnableProjectGui(false);
                this.BtnCancelLogin.IsEnabled = true;

                // If the default browser cannot be launched, the URL is shown in a dialog so the
                // user can open it manually.
                try
                {
                    Process.Start(new ProcessStartInfo(ssoUrl) { UseShellExecute = true });
                }
                catch (Exception)
                {
                    UrlMessageBox urlMessageBox = new UrlMessageBox(ssoUrl);
                    urlMessageBox.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                AnalyticsHelper.Track("sso_signin_error");
                MessageBox.Show("Error creating Url for Sign In: " + ex.Message);
                LogHelper.CaptureException(ex);
            }
        }

        private void BtnCancelLogin_Click(object sender, RoutedEventArgs e)
        {
            // Return UI to normal
            PbSignIn.Visibility = System.Windows.Visibility.Hidden;
            this.BtnCancelLogin.IsEnabled = false;
            BtnCancelLogin.Visibility = System.Windows.Visibility.Collapsed;
            BtnSignInSso.Visibility = System.Windows.Visibility.Visible;
            // Stopping both timers and clearing the timeout flag ends polling; the controls return
            // to the signed-out state.
            _pollTimer.Stop();
            _timeoutTimer.Enabled = false;
            _timeoutTimer.Stop();
            this.EnableProjectGui(true);
        }

        private void TimeOutPoll(object sender, ElapsedEventArgs e)
        {
            // Clearing Enabled is the timeout signal: the next unsuccessful PollLogin shows the
            // timeout message instead of restarting the poll timer.
            _timeoutTimer.Enabled = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread from the timer, so every control change below goes through
        /// the Dispatcher.
        /// </summary>
        private async void PollLogin(object sender, ElapsedEventArgs e)
        {
            // Called on a thread-pool thread by the one-shot poll timer; each unsuccessful poll
            // schedules the next one, so at most one poll is pending at a time, and with instant
            // responses roughly 180 polls happen before the three-minute deadline.
            try
            {
                var code = await SyncHelper.PollSSO();
                // Null and empty codes both mean the browser sign-in has not finished yet.
                if (code == null || code == "")
                {
                    // Login not complete
                    if (_timeoutTimer.Enabled)
                    {
                        _pollTimer.Stop();
                        _pollTimer.Start();
                    }
                    else
                    {
                        MessageBox.Show("Login timed out");
                        await this.Dispatcher.InvokeAsync(async () =>
                        {
                            this.EnableProjectGui(true);
                            this.EnableSignIn(true);
                            this.PbSignIn.Visibility = System.Windows.Visibility.Hidden;
                            this.BtnCancelLogin.Visibility = System.Windows.Visibility.Collapsed;
                            this.RefreshUI();
                        });
                    }
                }
                else
                {
                    // After exchanging the code, the user lookup and the organization and project
                    // refreshes run on the UI thread, where the refresh methods update controls.
                    await AuthHelper.LogInWithSSOCode(code);
                    await this.Dispatcher.InvokeAsync(async () =>
                    {
                        this.EnableSignIn(false);
                        try
                        {
                            var user = await AuthHelper.GetAuthenticatedUserAsync();
                            if (user != null)
                            {
                                this.TbEmail.Text = user.Email;

                                this.ResetSuperUser();
                                // Super-user mode is reset before loading, so a new user starts
                                // without elevated access, and the project tab is selected once
                                // loading succeeds.
                                await this.RefreshOrganizations();
                                await this.RefreshProjects();
                                this.PbSignIn.Visibility = System.Windows.Visibility.Hidden;
                                this.BtnCancelLogin.Visibility = System.Windows.Visibility.Collapsed;
                                this.TiProject.IsSelected = true;
                            }
                            else
                            {
                                MessageBox.Show("Login failed");
                                this.EnableSignIn(true);
                                this.PbSignIn.Visibility = System.Windows.Visibility.Hidden;
                                this.BtnCancelLogin.Visibility = System.Windows.Visibility.Collapsed;
                            }
                        }
                        catch(Exception ex)
                        {
                            this.EnableSignIn(true);
                            this.PbSignIn.Visibility = System.Windows.Visibility.Hidden;
                            this.BtnCancelLogin.Visibility = System.Windows.Visibility.Collapsed;
                            MessageBox.Show(ex.Message);
                        }
                        finally
                        {
                            this.RefreshUI();
                        }
                    });
                }
            }
            catch (Exception exception)
            {
                // Any failure in polling or code exchange is logged and shown, and the sign-in
                // button is restored so the user can retry.
                LogHelper.CaptureException(exception);
                MessageBox.Show("Error during login: " + exception.Message);
                await this.Dispatcher.InvokeAsync(() =>
                {
                    this.EnableSignIn(true);
                    this.PbSignIn.Visibility = System.Windows.Visibility.Hidden;
                    this.BtnCancelLogin.Visibility = System.Windows.Visibility.Collapsed;
                });
            }
        }

        private void BtnHideFinchOnly_Click(object sender, RoutedEventArgs e)
        {
            // Hide UI that should only be shown to development users
            this.finchOnlyUIHidden = true;
            this.ToggleFinchOnlyUI(false);  // Pass false to hide Finch-only UI
        }
        private async void MiRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedProject != null)
            {
                // Reloads the current project's variants and reselects the variant that was
                // selected, falling back to the first if it is gone.
                var selectedVariantId = this.CbVariants.SelectedValue?.ToString();
                await LoadVariantsForProject(SelectedProject.Id, selectedVariantId);
            }
        }
    }
}
