/*
 * Fetches a Finch variant's data through SyncHelper. A variant's manifest lists data items by path
 * and URL. The DownloadVariantDataInfos* methods filter the manifest by fixed path lists for
 * different import modes. The bulk methods fetch the chosen items concurrently into a dictionary
 * keyed by path, while the single-item methods look up one path and return its value. Most methods
 * catch failures and show a message box, and most of those also log. They then return what was
 * gathered, an empty collection or null, instead of throwing.
 */
using Autodesk.Revit.DB;
using Finch.Geometry;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Finch
{
  internal class Download
  {
    /// <summary>
    /// Manifest paths are matched by exact string comparison against these lists.
    /// </summary>
    private static readonly string[] VARIANT_DATA_PATHS = new[] { "outputs/stories", "outputs/transition_instances", "outputs/window_instances", "outputs/wall_segments", "outputs/spaces", "outputs/dividers", "outputs/buildings", "outputs/units", "inputs/plan_templates", "outputs/plan_object_instances", "inputs/story_containers" };
    private static readonly string[] VARIANT_DATA_PATHS_BIM_PREVIEW = new[] { "outputs/stories", "outputs/buildings", "outputs/wall_segments", "outputs/transition_instances", "outputs/window_instances", "outputs/plan_object_instances" };
    /// <summary>
    /// DownloadVariantDataInfos and DownloadVariantDataInfosStoryWalls also keep these paths, so
    /// their result can be passed to DownloadDefaultWallWidths, which filters it again.
    /// </summary>
    private static readonly string[] VARIANT_DATA_DEFAULT_WALL_WIDTHS = new[] { "inputs/outer_wall_width", "inputs/fire_wall_width", "inputs/inner_wall_width" };
    private static readonly string[] BUILDING_MASS_UPLOAD_STEP2 = new[] { "inputs/groups", "outputs/stories", "outputs/buildings" };
    private static readonly string[] VARIANT_DATA_PATHS_STORY_WALLS = new[] { "outputs/stories", "outputs/wall_segments", "outputs/buildings", "outputs/units" };

    public static async Task<Dictionary<string, WallDefaultWidth>> DownloadDefaultWallWidths(Variant variant, List<VariantDataInfo> variantDataInfos)
    {
      // Results are added from concurrently running continuations, under a lock on the Dictionary;
      // a manifest listing the same path twice makes Add throw.
      var remoteVariantData = new Dictionary<string, WallDefaultWidth>();
      if (variantDataInfos == null)
      {
        // The manifest is fetched only when no list is given. Passing one in saves a second
        // manifest request.
        variantDataInfos = await SyncHelper.FetchManifestData(variant.Id);
      }
      var tasks = variantDataInfos.Where(variantDataInfo => VARIANT_DATA_DEFAULT_WALL_WIDTHS.Contains(variantDataInfo.Path)).Select(
          async variantDataInfo =>
          {
            var variantData = await SyncHelper.FetchWallDefaultWidthFromUrl(variantDataInfo.Url);
            // Items whose fetch returns null are left out, so a missing key means no width for
            // that path.
            if (variantData != null)
            {
              lock (remoteVariantData) remoteVariantData.Add(variantDataInfo.Path, variantData);
            }
          }
      );
      // There is no catch here: after every fetch has finished, a failed fetch's exception reaches
      // the caller.
      await Task.WhenAll(tasks);
      return remoteVariantData;
    }

    public static async Task<List< VariantDataInfo >> DownloadVariantDataInfos(Variant variant)
    {
      var variantDataInfos = await SyncHelper.FetchManifestData(variant.Id);
      // The filter keeps manifest order.
      var selectedVariantDataInfos = variantDataInfos.Where(variantDataInfo => VARIANT_DATA_PATHS.Contains(variantDataInfo.Path) || VARIANT_DATA_DEFAULT_WALL_WIDTHS.Contains(variantDataInfo.Path));
      return selectedVariantDataInfos.ToList();
    }

    public static async Task<List<VariantDataInfo>> DownloadVariantDataInfosStoryWalls(Variant variant)
    {
      var variantDataInfos = await SyncHelper.FetchManifestData(variant.Id);
      var selectedVariantDataInfos = variantDataInfos.Where(variantDataInfo => VARIANT_DATA_PATHS_STORY_WALLS.Contains(variantDataInfo.Path) || VARIANT_DATA_DEFAULT_WALL_WIDTHS.Contains(variantDataInfo.Path));
      return selectedVariantDataInfos.ToList();
    }

    public static async Task<List<VariantDataInfo>> DownloadVariantDataInfosBimPreview(Variant variant)
    {
      var variantDataInfos = await SyncHelper.FetchManifestData(variant.Id);
      var selectedVariantDataInfos = variantDataInfos.Where(variantDataInfo => VARIANT_DATA_PATHS_BIM_PREVIEW.Contains(variantDataInfo.Path));
      return selectedVariantDataInfos.ToList();
    }
    public static async Task<List<VariantDataInfo>> DownloadBuildingMassStep2VariantDataInfos(Variant variant)
    {
      var variantDataInfos = await SyncHelper.FetchManifestData(variant.Id);
      var selectedVariantDataInfos = variantDataInfos.Where(variantDataInfo => BUILDING_MASS_UPLOAD_STEP2.Contains(variantDataInfo.Path));
      return selectedVariantDataInfos.ToList();
    }

    public static async Task<GeometryGroup> DownloadCustomGeometry(Variant variant, List<VariantDataInfo> manifestUrls = null)
    {
      GeometryGroup customGeometry = null;
      try
      {
        if (manifestUrls == null)
        {
          manifestUrls = await SyncHelper.FetchManifestData(variant.Id);
        }

        if (manifestUrls != null)
        {
          // Find returns the first item with this path.
          var inputsContextItem = manifestUrls.Find(p => p.Path == "inputs/context");
          if (inputsContextItem != null)
          {
            var result = await SyncHelper.FetchVariantDataFromUrl(inputsContextItem.Url);
            // The as cast gives null when the value is not a GeometryGroup, the same result as a
            // missing item.
            customGeometry = result.Value as GeometryGroup;
          }
        }
      }
      catch (System.Exception ex)
      {
        // In MessageBox.Show(text, caption) the second argument is the window caption, so the
        // exception message appears in the title bar.
        MessageBox.Show("Could not find custom geometry for this Variant, this usually happens if the Variant is deleted or you no longer have access to it", ex.Message);
      }

      return customGeometry;
    }
    public static async Task<VariantData> DownloadBuildingMass(Variant variant, List<VariantDataInfo> manifestUrls = null)
    {
      VariantData buildingMass = null;
      try
      {
        if (manifestUrls == null)
        {
          manifestUrls = await SyncHelper.FetchManifestData(variant.Id);
        }

        if (manifestUrls != null)
        {
          var inputsBuildingMassItem = manifestUrls.Find(p => p.Path == "inputs/building_mass");
          if (inputsBuildingMassItem != null)
          {
            // Returns the whole VariantData, unlike DownloadCustomGeometry, which unwraps Value.
            buildingMass = await SyncHelper.FetchVariantDataFromUrl(inputsBuildingMassItem.Url);
          }
        }
      }
      catch (System.Exception ex)
      {
        LogHelper.CaptureException(ex);
        MessageBox.Show("Could not find building mass for this Variant, this usually happens if the Variant is deleted or you no longer have access to it", ex.Message);
      }

      return buildingMass;
    }
    public static async Task<Dictionary<string, VariantData>> DownloadBimPreviewVariantData(Variant variant, List< VariantDataInfo> variantDataInfos = null)
    {
      // Every item in the given list is fetched, with no path filter here. Passing the result of
      // DownloadVariantDataInfosBimPreview limits it, while fetching the manifest here downloads
      // every item it lists.
      var variantDatas = new Dictionary<string, VariantData>();
      try
      {
        if (variantDataInfos == null)
        {
          variantDataInfos = await SyncHelper.FetchManifestData(variant.Id);
        }

        if (variantDataInfos != null)
        {
          var tasksInner = variantDataInfos.Select(
              async variantDataInfo =>
              {
                var variantData = await SyncHelper.FetchVariantDataFromUrl(variantDataInfo.Url);
                variantDatas.Add(variantDataInfo.Path, variantData);
              }
          );
          await Task.WhenAll(tasksInner);
        }
      }
      catch (System.Exception ex)
      {
        LogHelper.CaptureException(ex);
        MessageBox.Show("Could not find building mass for this Variant, this usually happens if the Variant is deleted or you no longer have access to it", ex.Message);
      }

      // After a failure the dictionary still holds the items that were added before it, so callers
      // can get a partial result.
      return variantDatas;
    }

    public static async Task<Dictionary<string, VariantData>> DownloadVariantData(Variant variant, List<VariantDataInfo> variantDataInfos)
    {
      var variantDatas = new Dictionary<string, VariantData>();
      try
      {
        // A null list gives an empty result without fetching the manifest, unlike the other bulk
        // methods.
        if (variantDataInfos != null)
        {
          var tasksInner = variantDataInfos.Select(
              async variantDataInfo =>
              {
                var variantData = await SyncHelper.FetchVariantDataFromUrl(variantDataInfo.Url);
                // The lock is needed because continuations can run on different thread-pool
                // threads. A duplicate path makes Add throw, which is caught below as a failed
                // download.
                lock (variantDatas) variantDatas.Add(variantDataInfo.Path, variantData);
              }
          );
          await Task.WhenAll(tasksInner);
        }
      }
      catch (System.Exception ex)
      {
        LogHelper.CaptureException(ex);
        MessageBox.Show("Could not find data for this Variant, this usually happens if the Variant is deleted or you no longer have access to it", ex.Message);
      }

      return variantDatas;
    }

    public static async Task<Dictionary<string, VariantData>> DownloadVariantOutputData(Variant variant, List<VariantDataInfo> variantDataInfos)
    {
      var variantDatas = new Dictionary<string, VariantData>();
      try
      {
        if (variantDataInfos == null)
        {
          // A null list falls back to the main selection, so the default wall width items are also
          // fetched here through FetchVariantDataFromUrl.
          variantDataInfos = await DownloadVariantDataInfos(variant);
        }

        var tasks = variantDataInfos.Select(
            async variantDataInfo =>
            {
              var variantData = await SyncHelper.FetchVariantDataFromUrl(variantDataInfo.Url);
              lock (variantDatas) variantDatas.Add(variantDataInfo.Path, variantData);
            }
        );

        await Task.WhenAll(tasks);
      }
      catch (System.Exception ex)
      {
        LogHelper.CaptureException(ex);
        MessageBox.Show("Downloading data failed", ex.Message);
      }

      return variantDatas;
    }
    internal static async Task<List<Story>> DownloadStories(Variant selectedVariant)
    {
      var stories = new List<Story>();
      try
      {
        var variantDataInfos = await SyncHelper.FetchManifestData(selectedVariant.Id);
        if (variantDataInfos != null)
        {
          var variantDataInfo = variantDataInfos.Find(p => p.Path == "outputs/stories");
          if (variantDataInfo != null)
          {
            var variantData = await SyncHelper.FetchVariantDataFromUrl(variantDataInfo.Url);
            if (variantData != null)
              stories = variantData.Value as List<Story> ?? stories;
          }
        }
      }
      catch (System.Exception ex)
      {
        LogHelper.CaptureException(ex);
        MessageBox.Show("Could not download stories for this Variant, this usually happens if the Variant is deleted or you no longer have access to it", ex.Message);
      }

      return stories;
    }

    /// <summary>
    /// Maps a manifest input path to an action name. DATA_PATH_TO_PAYLOAD below uses the same six
    /// paths.
    /// </summary>
    public static readonly Dictionary<string, string> DATA_PATH_TO_ACTION_MAPPING = new Dictionary<string, string>
    {
      { "inputs/building_mass", "updateBuildingMass" },
      { "inputs/context", "updateContext" },
      { "inputs/site_border", "updateSiteBorder" },
      { "inputs/external_analyses", "updateExternalAnalyses" },
      { "inputs/terrain_existing", "updateTerrain" },
      { "inputs/groups", "updateInputGroups" }
    };

    /// <summary>
    /// Maps the same six input paths to payload key names.
    /// </summary>
    public static readonly Dictionary<string, string> DATA_PATH_TO_PAYLOAD = new Dictionary<string, string>
    {
      { "inputs/building_mass", "buildingMass" },
      { "inputs/context", "context" },
      { "inputs/site_border", "siteBorder" },
      { "inputs/external_analyses", "externalAnalyses" },
      { "inputs/terrain_existing", "terrain" },
      { "inputs/groups", "groups" }
    };
  }
}
