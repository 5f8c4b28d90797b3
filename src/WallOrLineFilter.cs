using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Finch
{
    /// <summary>
    /// Selection filter for the plan-template boundary: walls that have a location curve, and
    /// curve elements (model, detail and separation lines).
    /// </summary>
    public class WallOrLineFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (elem is Autodesk.Revit.DB.Wall wall) return wall.Location is LocationCurve;
            return elem is CurveElement;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return true;
        }
    }
}
