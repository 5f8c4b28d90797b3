/*
 * Holds one story's row: its id, the height from the first matched wall, and the wall ids and wall
 * guide segments gathered for that story. Validity is fixed at construction. Upload reports true
 * only when the row is valid and chosen, and an invalid row ignores attempts to check it.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace Finch
{
    internal class StoryWallsItem
    {
        public bool Upload
        {
            get
            {
                return IsValid && ShouldUpload;
            }
            set
            {
                if (!IsValid)
                {
                    ShouldUpload = false;
                    return;
                }

                ShouldUpload = value;
            }
        }

        public string StoryId { get; private set; }
        public int WallCount
        {
            get
            {
                // Counts segments, not walls: a wall tessellated into 4 segments counts as 4.
                return WallGuides.Count;
            }
        }
        public double RevitFinchHeightDifference { get; private set; }
        private List<WallGuideSegment> WallGuides { get; set; }
        private readonly List<ElementId> Elements;
        private bool IsValid { get; set; }
        private bool ShouldUpload { get; set; }

        public StoryWallsItem(string storyId, bool valid, double closestHeight)
        {
            StoryId = storyId;
            RevitFinchHeightDifference = closestHeight;
            WallGuides = new List<WallGuideSegment>();
            Elements = new List<ElementId>();
            IsValid = valid;
            // Going through the setter makes valid rows start checked and invalid ones unchecked.
            Upload = IsValid;
        }

        public List<WallGuideSegment> GetWallGuides()
        {
            // Returns the internal list itself, so changes made by callers affect the row.
            return WallGuides;
        }

        public List<ElementId> GetElements()
        {
            return Elements;
        }

        public void AddWallGuide(WallGuideSegment wallGuide)
        {
            WallGuides.Add(wallGuide);
        }

        public void AddElementId(ElementId elementId)
        {
            Elements.Add(elementId);
        }
    }
}
