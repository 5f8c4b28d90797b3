using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Finch.Geometry;

namespace Finch
{
    /// <summary>
    /// The Generate Plan window. It runs on its own STA thread so that it stays responsive while
    /// Revit's thread is busy; everything Revit does for it goes through external events.
    /// StartGeneratePlanEventHandler fills in the unit and calls StartJob; a result's Generate
    /// button fetches the plan into generatePlanResult and raises generatePlanEvent, whose
    /// GeneratePlanEventHandler places it.
    /// </summary>
    public partial class GeneratePlanImport : System.Windows.Window
    {
        /// <summary>
        /// Completed with the window once its thread has made it; null while no window exists.
        /// </summary>
        public static TaskCompletionSource<GeneratePlanImport> GpWindowReady;

        /// <summary>
        /// The plan chosen in the window, placed by GeneratePlanEventHandler.
        /// </summary>
        public static GeneratePlanResult generatePlanResult;

        /// <summary>
        /// What the last placement added; replaced when another result of the same unit is placed.
        /// </summary>
        public static List<Element> gpAddedElements = new List<Element>();

        /// <summary>
        /// The room that stood at the picked point; removed when a plan is placed in its place.
        /// </summary>
        public static Room startingRoom;

        /// <summary>
        /// Raises GeneratePlanEventHandler; made by StartGeneratePlanEventHandler, inside Revit's
        /// API context.
        /// </summary>
        public static Autodesk.Revit.UI.ExternalEvent generatePlanEvent;

        private static GeneratePlanImport instance;

        /// <summary>
        /// The window, made on its own thread if there is none yet; waits until it is ready.
        /// </summary>
        public static GeneratePlanImport Instance
        {
            get
            {
                if (GpWindowReady == null) StartGpWindowThread();
                return GpWindowReady.Task.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The unit's boundary walls, as the start handler stored them in WallElementBounds.
        /// </summary>
        public static List<Autodesk.Revit.DB.Wall> boundaryWalls =>
            Instance.WallElementBounds.Select(id => Instance.Doc.GetElement(id)).OfType<Autodesk.Revit.DB.Wall>().ToList();

        // The unit, set by StartGeneratePlanEventHandler before StartJob.
        public Level ActiveLevel { get; set; }
        public List<ElementId> EntranceWalls { get; set; }
        public List<ElementId> WallElementBounds { get; set; }
        public List<Curve> WallCurveBounds { get; set; }
        public List<ElementId> OuterWalls { get; set; }
        public Document Doc { get; set; }
        public double AreaInSquareFeet { get; set; }

        private string jobId;
        private int jobRun;
        private int resultsRun;
        private JobStatusFilter filter = new JobStatusFilter { Limit = 20 };

        public GeneratePlanImport()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the window's thread; nothing happens when a window exists or is being made.
        /// The window stays hidden until ShowWindowAsync.
        /// </summary>
        public static void StartGpWindowThread()
        {
            if (GpWindowReady != null) return;
            TaskCompletionSource<GeneratePlanImport> ready = new TaskCompletionSource<GeneratePlanImport>(TaskCreationOptions.RunContinuationsAsynchronously);
            GpWindowReady = ready;
            Thread thread = new Thread(() =>
            {
                try
                {
                    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
                    GeneratePlanImport window = new GeneratePlanImport();
                    window.Closed += (s, e) =>
                    {
                        instance = null;
                        GpWindowReady = null;
                        gpAddedElements.Clear();
                        startingRoom = null;
                        Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                    };
                    instance = window;
                    ready.SetResult(window);
                }
                catch (Exception e)
                {
                    GpWindowReady = null;
                    ready.SetException(e);
                    return;
                }
                Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        public static async Task ShowWindowAsync()
        {
            GeneratePlanImport window = await GpWindowReady.Task;
            await window.Dispatcher.InvokeAsync(() =>
            {
                window.Show();
                window.Activate();
            });
        }

        public static void BringToFront()
        {
            SafeInvoke(window =>
            {
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Show();
                window.Activate();
            });
        }

        public static void SafeClose()
        {
            SafeInvoke(window => window.Close());
        }

        /// <summary>
        /// Runs the action on the window's thread; does nothing when there is no window.
        /// </summary>
        public static void SafeInvoke(Action<GeneratePlanImport> action)
        {
            GeneratePlanImport window = instance;
            window?.Dispatcher.BeginInvoke(new Action(() => action(window)));
        }

        /// <summary>
        /// Asks the server for plans that fit the unit, follows the job and lists its results.
        /// May be called from any thread.
        /// </summary>
        public void StartJob()
        {
            Dispatcher.InvokeAsync(RunJobAsync);
        }

        private async Task RunJobAsync()
        {
            int run = ++jobRun;
            jobId = null;
            filter = new JobStatusFilter { Limit = 20 };
            // A new unit: the plan placed in the last one stays.
            gpAddedElements.Clear();
            FilterPanel.Children.Clear();
            ResultsPanel.Children.Clear();
            TbArea.Text = $"Unit area: {AreaInSquareFeet * 0.09290304:F1} m²";
            TbStatus.Text = "Starting plan generation…";
            PbProgress.Value = 0;
            try
            {
                string orgId = await FinchWindow.Instance.Dispatcher.InvokeAsync(() => FinchWindow.Instance.CbOrganization.SelectedValue?.ToString());
                GeneratePlan payload = GeneratePlanPayload.Build(Doc, WallCurveBounds, WallElementBounds, OuterWalls, EntranceWalls, orgId);
                GeneratePlanJob job = await SyncHelper.StartGeneratePlanJob(payload);
                jobId = job.Id;
                while (!GeneratePlanPayload.IsFinished(job))
                {
                    ShowProgress(job);
                    await Task.Delay(1000);
                    if (run != jobRun) return;
                    job = await SyncHelper.FetchGeneratePlanJob(jobId);
                }
                if (run != jobRun) return;
                ShowProgress(job);
                if (GeneratePlanPayload.HasFailed(job))
                {
                    TbStatus.Text = "Plan generation failed.";
                    return;
                }
                ShowFilters(job.ProgressDetails?.FilterStats);
                await LoadResultsAsync();
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                TbStatus.Text = "Plan generation failed: " + ex.Message;
            }
        }

        private void ShowProgress(GeneratePlanJob job)
        {
            PbProgress.Value = GeneratePlanPayload.ProgressPercent(job);
            TbStatus.Text = $"Generating plans: {job.Status} ({job.ProgressDetails?.JobResultsCount ?? 0} found)";
        }

        /// <summary>
        /// One row of check boxes per kind of filter the job reports; each box adds its value to
        /// the filter and lists the results again.
        /// </summary>
        private void ShowFilters(FilterStats stats)
        {
            FilterPanel.Children.Clear();
            if (stats == null) return;
            AddFilterRow("Bedrooms", stats.Bedrooms, filter.BedroomCounts);
            AddFilterRow("Bathrooms", stats.Bathrooms, filter.BathroomCounts);
            AddFilterRow("Continents", stats.Continents, filter.Continents);
            AddFilterRow("Tags", stats.Tags, filter.Tags);
            AddFilterRow("Programs", stats.ProgramNames, filter.Programs);
        }

        private void AddFilterRow<T>(string label, Dictionary<T, int> counts, List<T> selected)
        {
            if (counts == null || counts.Count == 0) return;
            WrapPanel row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = label + ":", Width = 75 });
            foreach (KeyValuePair<T, int> count in counts.OrderBy(kv => kv.Key))
            {
                CheckBox box = new CheckBox { Content = $"{count.Key} ({count.Value})", Margin = new Thickness(0, 0, 10, 0) };
                box.Checked += async (s, e) => { selected.Add(count.Key); await LoadResultsAsync(); };
                box.Unchecked += async (s, e) => { selected.Remove(count.Key); await LoadResultsAsync(); };
                row.Children.Add(box);
            }
            FilterPanel.Children.Add(row);
        }

        /// <summary>
        /// Lists the job's results that pass the filter, best first, each with its score, image
        /// and a Generate button.
        /// </summary>
        private async Task LoadResultsAsync()
        {
            if (jobId == null) return;
            int run = ++resultsRun;
            string job = jobId;
            try
            {
                List<JobStatus> results = await SyncHelper.FetchGeneratePlanJobResults(job, filter);
                if (run != resultsRun) return;
                ResultsPanel.Children.Clear();
                TbStatus.Text = results.Count == 0 ? "No plans fit this unit." : $"{results.Count} plan(s). Choose one to place it in the unit.";
                List<(GeneratePlanImageResult row, string id)> rows = new List<(GeneratePlanImageResult row, string id)>();
                foreach (JobStatus result in results)
                {
                    GeneratePlanImageResult row = new GeneratePlanImageResult
                    {
                        ImageHeader = $"Score {result.CombinedScore}   {result.BedroomCount} bedroom(s), {result.BathroomCount} bathroom(s)",
                        ImageToolTip = $"Continent: {result.Continent}\nTags: {string.Join(", ", result.Tags ?? new string[0])}",
                        Margin = new Thickness(0, 0, 0, 10)
                    };
                    row.GpButton.Click += async (s, e) => await PlaceResultAsync(job, result.Id);
                    ResultsPanel.Children.Add(row);
                    rows.Add((row, result.Id));
                }
                // Images come after the list, so the rows show at once.
                foreach ((GeneratePlanImageResult row, string id) in rows)
                {
                    byte[] png = await SyncHelper.FetchGeneratePlanResultImage(job, id);
                    if (run != resultsRun) return;
                    row.Image = ToBitmap(png);
                }
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                TbStatus.Text = "Failed to list the plans: " + ex.Message;
            }
        }

        /// <summary>
        /// Fetches the chosen plan and asks Revit to place it.
        /// </summary>
        private async Task PlaceResultAsync(string job, string resultId)
        {
            ResultsPanel.IsEnabled = false;
            try
            {
                generatePlanResult = await SyncHelper.FetchGeneratePlanResult(job, resultId);
                generatePlanEvent.Raise();
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                TbStatus.Text = "Failed to fetch the plan: " + ex.Message;
            }
            finally
            {
                ResultsPanel.IsEnabled = true;
            }
        }

        private static BitmapImage ToBitmap(byte[] png)
        {
            BitmapImage image = new BitmapImage();
            using (MemoryStream stream = new MemoryStream(png))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Picks another unit: the start handler runs again and enables this button when done.
        /// </summary>
        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            BtnGenerate.IsEnabled = false;
            FinchWindow.Instance.externalEventStartGeneratePlan.Raise();
        }
    }

    /// <summary>
    /// The Generate Plan job request built from the unit (plain code, no WPF), and how the
    /// window reads the job back.
    /// </summary>
    internal static class GeneratePlanPayload
    {
        /// <summary>
        /// Classes of the adjacent segments: along an outer wall (daylight) or an entrance wall.
        /// Segments along other walls have none.
        /// </summary>
        internal const string OuterClass = "exterior";
        internal const string EntranceClass = "corridor";

        /// <summary>
        /// The request for a unit: its outline (the largest loop of the room's 2D curves) in
        /// millimetres and one adjacent segment per edge, classed by the nearest boundary wall.
        /// </summary>
        internal static GeneratePlan Build(Document doc, List<Curve> roomCurves, List<ElementId> boundaryWalls, List<ElementId> outerWalls, List<ElementId> entranceWalls, string orgId)
        {
            List<XYZ> ring = GeometryHelper.JoinCurvesIntoRings(roomCurves).FirstOrDefault() ?? new List<XYZ>();
            List<double[]> points = ring.Select(ToMm).ToList();
            points.Add(points[0]);

            List<Autodesk.Revit.DB.Wall> walls = boundaryWalls.Select(id => doc.GetElement(id)).OfType<Autodesk.Revit.DB.Wall>().Where(w => w.Location is LocationCurve).ToList();
            List<AdjacentSegment> segments = new List<AdjacentSegment>();
            for (int i = 0; i < ring.Count; i++)
            {
                XYZ a = ring[i];
                XYZ b = ring[(i + 1) % ring.Count];
                Autodesk.Revit.DB.Wall wall = NearestWall((a + b) / 2.0, walls);
                string spaceClass = wall == null ? "" : entranceWalls.Contains(wall.Id) ? EntranceClass : outerWalls.Contains(wall.Id) ? OuterClass : "";
                segments.Add(new AdjacentSegment(ToMm(a), ToMm(b), spaceClass));
            }

            GeneratePlan plan = new GeneratePlan { OrgId = orgId };
            plan.Params.Bounds = new Polygon { Polylines = new[] { new Polyline { points = points.ToArray() } } };
            plan.Params.AdjacentSegments = segments.ToArray();
            return plan;
        }

        internal static bool IsFinished(GeneratePlanJob job) => job.Status == "completed" || HasFailed(job);

        internal static bool HasFailed(GeneratePlanJob job) => job.Status == "failed";

        /// <summary>
        /// The job's progress (a fraction of 1) in percent.
        /// </summary>
        internal static double ProgressPercent(GeneratePlanJob job)
        {
            return double.TryParse(job.Progress, NumberStyles.Float, CultureInfo.InvariantCulture, out double progress) ? progress * 100 : 0;
        }

        /// <summary>
        /// The wall whose centerline lies within half its width (plus a little) of the point.
        /// </summary>
        private static Autodesk.Revit.DB.Wall NearestWall(XYZ point, List<Autodesk.Revit.DB.Wall> walls)
        {
            Autodesk.Revit.DB.Wall nearest = null;
            double best = double.MaxValue;
            foreach (Autodesk.Revit.DB.Wall wall in walls)
            {
                Curve curve = ((LocationCurve)wall.Location).Curve;
                double distance = GeometryHelper.DistanceToSegment2D(point, curve.GetEndPoint(0), curve.GetEndPoint(1)) - wall.Width / 2.0;
                if (distance < best)
                {
                    best = distance;
                    nearest = wall;
                }
            }
            return best <= 0.25 ? nearest : null;
        }

        private static double[] ToMm(XYZ point) => new[] { RevitHelper.FeetToMm(point.X), RevitHelper.FeetToMm(point.Y), 0.0 };
    }
}
