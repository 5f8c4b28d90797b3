using Autodesk.Revit.DB;

namespace Finch
{
    public static class ElementExtensions
    {
        /// <summary>
        /// A model element that is not drawn in one view only: what the building-mass export
        /// looks at. Annotations, internal elements and elements without a category are not.
        /// </summary>
        public static bool IsPhysicalElement(this Element element)
        {
            return element.Category != null
                && !element.ViewSpecific
                && element.Category.CategoryType == CategoryType.Model;
        }
    }
}
