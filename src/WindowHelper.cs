/*
 * Loads window definitions from an embedded JSON resource on first use and keeps them in a static
 * dictionary keyed by definition id. The two size methods look up a window instance's definition
 * and return its scaled and snapped width or height, with fixed fallbacks.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Finch
{
    public static class WindowHelper
    {
        static Dictionary<string, WindowDefinition> _windowDefinitions;
        public static Dictionary<string, WindowDefinition> WindowDefinitions
        {
            get
            {
                // Filled lazily on first access, then kept for the life of the process.
                if(_windowDefinitions == null)
                {
                    _windowDefinitions = GetWindowDefinitions();
                }
                return _windowDefinitions;
            }
        }

        public static double GetEffectiveWidth(WindowInstance window)
        {
            if (WindowDefinitions.TryGetValue(window.DefinitionId, out WindowDefinition windowDefinition))
            {
                // A Scale of 0 counts as 1; for example Scale 0.5 and width 1000 give
                // SnapWidth(500).
                return FinchHelper.SnapWidth((window.Scale == 0 ? 1 : window.Scale) * windowDefinition.Width);
            }

            // An unknown definition id gives 900, unscaled and unsnapped.
            return 900;
        }
        public static double GetEffectiveHeight(WindowInstance window)
        {
            // Stays 1200 when the definition is missing or its Height is zero or negative.
            double height = 1200;

            if (WindowDefinitions.TryGetValue(window.DefinitionId, out WindowDefinition windowDefinition))
            {
                if(windowDefinition.Height > 0) height = windowDefinition.Height;
            }

            // Index 10 of the facade transform is read as a height factor, so the array needs at
            // least 11 entries; for example factor 1.5 on 1200 gives SnapWidth(1800).
            if (window.Transforms?.Facade != null && window.Transforms.Facade.Length > 10)
            {
                var heightFactor = window.Transforms.Facade[10];
                if (heightFactor > 0)
                {
                    return FinchHelper.SnapWidth(heightFactor * height);
                }
            }

            // Without a positive factor the height is returned unsnapped.
            return height;
        }

        private static Dictionary<string, WindowDefinition> GetWindowDefinitions()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Finch.Finch.windowDefinitions.json"))
            using (StreamReader reader = new StreamReader(stream))
            {
                // GeometryBaseConverter is passed so the geometry-typed members inside each
                // definition can be deserialised.
                return JsonConvert.DeserializeObject<Dictionary<string, WindowDefinition>>(reader.ReadToEnd(), new GeometryBaseConverter());
            }
        }
    }
}
