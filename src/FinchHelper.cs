using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace Finch
{
    internal static class FinchHelper
    {
        /// <summary>
        /// Snap a width to whole millimetres.
        /// </summary>
        public static double SnapWidth(double widthMm) => Math.Round(widthMm, 0);

        /// <summary>
        /// UseShellExecute hands the URL to the default browser; without it Process.Start would
        /// treat the URL as an executable path.
        /// </summary>
        public static void OpenInBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                // On failure the URL is shown so the user can copy it and open it by hand.
                MessageBox.Show($"Could not open the browser. Please navigate to:\n{url}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Throws if the ID has no '-', because IndexOf returns -1 and Substring then gets a
        /// negative length; "B12-3" gives "B12".
        /// </summary>
        public static string GetBuildingIdFromStoryId(string storyId)
        {
            // Building ID is the part of the story ID before the first '-'
            return storyId.Substring(0, storyId.IndexOf('-'));
        }

        /// <summary>
        /// Extracts the Revit family name from the component tags.
        /// Tags contain "RevitFamily:{name}".
        /// </summary>
        public static string ExtractFamilyNameFromTags(List<string> tags)
        {
            if (tags == null) return null;
            // The first matching tag wins, so later duplicates are ignored; the prefix match is
            // case-sensitive and ordinal.
            foreach (var tag in tags)
            {
                if (tag.StartsWith("RevitFamily:"))
                {
                    // A tag of exactly "RevitFamily:" yields an empty string, not null.
                    return tag.Substring("RevitFamily:".Length);
                }
            }
            return null;
        }

        /// <summary>
        /// Extracts the Revit type name from the component tags.
        /// Tags may contain "RevitTypeName:{name}".
        /// </summary>
        public static string ExtractTypeNameFromTags(List<string> tags)
        {
            // Same first-match, case-sensitive rule as the family lookup.
            if (tags == null) return null;
            foreach (var tag in tags)
            {
                if (tag.StartsWith("RevitTypeName:"))
                {
                    return tag.Substring("RevitTypeName:".Length);
                }
            }
            return null;
        }

        /// <summary>
        /// Checks whether the component tags contain the "FromModelGroup" marker.
        /// </summary>
        public static bool HasFromModelGroupTag(List<string> tags)
        {
            // Needs an exact whole-tag match; a tag with extra text after the marker does not
            // count.
            return tags != null && tags.Contains("FromModelGroup");
        }

        /// <summary>
        /// Extracts the Revit family category from the component tags.
        /// Tags may contain "RevitCategory:{name}".
        /// </summary>
        public static string ExtractCategoryFromTags(List<string> tags)
        {
            // Same first-match, case-sensitive rule as the family lookup.
            if (tags == null) return null;
            foreach (var tag in tags)
            {
                if (tag.StartsWith("RevitCategory:"))
                {
                    return tag.Substring("RevitCategory:".Length);
                }
            }
            return null;
        }
    }
}
