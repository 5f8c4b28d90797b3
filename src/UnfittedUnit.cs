/*
 * Holds a unit's id, story id, label and URL as settable strings.
 */
using Finch.Geometry;

namespace Finch
{
    public class UnfittedUnit
    {
        public string UnitId { get; set; }
        public string StoryId { get; set; }
        public string Label { get; set; }
        public string Url { get; set; }
    }
}
