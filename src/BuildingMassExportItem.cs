using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Finch
{
    /// <summary>
    /// Holds the meshes and solids gathered for one element, with the element id kept private and
    /// reached only through SetElement and GetElement.
    /// </summary>
    class BuildingMassExportItem
    {
        internal BuildingMassExportItem()
        {
            Meshes = new List<Mesh>();
            Solids = new List<Solid>();
        }

        public string Name { get; set; }
        public string Group { get; set; }
        public string Data { get; set; }
        public string Type { get; set; }
        public List<Mesh> Meshes { get; set; }
        public List<Solid> Solids { get; set; }
        ElementId ElementId { get; set; }


        /// <summary>
        /// Overwrites any id set before, so an item refers to at most one element.
        /// </summary>
        internal void SetElement(ElementId id)
        {
            ElementId = id;
        }
        internal ElementId GetElement()
        {
            return ElementId;
        }
    }
}
