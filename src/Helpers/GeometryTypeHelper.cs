/*
 * Walks one Revit geometry object and adds the kinds of geometry it finds to the caller's set,
 * flattening instances recursively. Curves count as 2D and solids with positive volume as 3D.
 * Anything else, or any failure while classifying, counts as unknown. The set accumulates across
 * calls, so one set can gather the results for many objects.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Finch.Helpers
{
    /// <summary>
    /// Helper class to identify if a geometry object is 2D or 3D.
    /// Checks for solid volume to determine 3D geometry.
    /// </summary>
    internal static class GeometryTypeHelper
    {
        /// <summary>
        /// Nested instance levels deeper than this are skipped and add nothing; the public call
        /// starts at depth 0, so levels 0 through 10 are classified.
        /// </summary>
        private const int MAX_RECURSION_DEPTH = 10;

        public static void CheckGeometryForType(GeometryObject geometryObject, HashSet<GeometryTypes> types)
        {
            CheckGeometryForType(geometryObject, types, 0);
        }

        private static void CheckGeometryForType(GeometryObject geometryObject, HashSet<GeometryTypes> types, int depth)
        {
            if (depth > MAX_RECURSION_DEPTH)
            {
                return;
            }

            try
            {
                switch (geometryObject)
                {
                    case Line _:
                    case Arc _:
                    case Ellipse _:
                    case NurbSpline _:
                    case HermiteSpline _:
                        types.Add(GeometryTypes.TwoD);

                        break;
                    case GeometryInstance instance:
                        // A failure while reading instance geometry is logged but adds no type,
                        // unlike the outer handler, so children classified before the failure stay
                        // recorded.
                        try
                        {
                            var instanceGeo = instance.GetInstanceGeometry();
                            if (instanceGeo != null)
                            {
                                foreach (var geo in instanceGeo)
                                {
                                    if (geo != null)
                                    {
                                        CheckGeometryForType(geo, types, depth + 1);
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            LogHelper.CaptureException(ex);
                        }

                        break;

                    // Check for 3D geometry - must have actual volume
                    case Solid solid:
                        // A solid with zero volume adds nothing, neither 3D nor unknown.
                        if (solid.Volume > 0)
                        {
                            types.Add(GeometryTypes.ThreeD);
                        }

                        break;
                    // Any other geometry object, such as a mesh or a point, is recorded as
                    // unknown.
                    default:
                        types.Add(GeometryTypes.Unknown);

                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.CaptureException(ex);

                types.Add(GeometryTypes.Unknown);
            }
        }
    }
}
