using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Finch
{
    /// <summary>
    /// Helper class to join colinear walls of the same type and thickness
    /// </summary>
    public static class WallJoiner
    {
        /// <summary>
        /// Used for width difference, direction parallelism and the off-line check. Endpoint
        /// connection uses a separate 0.1 ft limit.
        /// </summary>
        private const double TOLERANCE = 0.001; // Very tight tolerance for exact matches only
        
        /// <summary>
        /// Joins colinear walls of the same type and thickness
        /// </summary>
        public static List<Autodesk.Revit.DB.Wall> JoinColinearWalls(Document doc, List<Autodesk.Revit.DB.Wall> walls)
        {
            List<Autodesk.Revit.DB.Wall> result = new List<Autodesk.Revit.DB.Wall>();
            
            // Any failure in grouping, or in a loop step that is not caught inside, returns the
            // input list unchanged. Deletions or creations made before that failure are not undone
            // here.
            try
            {
                // Group walls by colinearity and type/thickness
                var groupedWalls = GroupColinearWalls(walls);
                
                foreach (var group in groupedWalls)
                {
                    // Each wall falls into exactly one group, so an empty group never occurs.
                    if (group.Count > 1)
                    {
                        // Create combined wall
                        Autodesk.Revit.DB.Wall combinedWall = CreateCombinedWall(doc, group);
                        if (combinedWall != null)
                        {
                            result.Add(combinedWall);
                            
                            // Delete the individual walls that were combined
                            foreach (Autodesk.Revit.DB.Wall oldWall in group)
                            {
                                try
                                {
                                    // The delete happens only after the combined wall exists, so a
                                    // failed combine never removes the originals.
                                    doc.Delete(oldWall.Id);
                                }
                                catch (Exception ex)
                                {
                                    // The wall is still in the model, so it stays in the result
                                    result.Add(oldWall);
                                    // Log the specific exception for debugging
                                    LogHelper.Debug($"WallJoiner: Warning - Could not delete original wall (Id: {oldWall.Id}): {ex.Message}");
                                }
                            }
                        }
                        else
                        {
                            // If combination failed, keep original walls
                            result.AddRange(group);
                        }
                    }
                    else if (group.Count == 1)
                    {
                        // Single wall, keep as is
                        result.Add(group[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                LogHelper.Debug($"WallJoiner: Error during wall joining: {ex.Message}");
                return walls; // Return original walls if joining fails
            }
            
            return result;
        }
        
        /// <summary>
        /// Groups walls that are colinear, have the same type, and same thickness
        /// </summary>
        private static List<List<Autodesk.Revit.DB.Wall>> GroupColinearWalls(List<Autodesk.Revit.DB.Wall> walls)
        {
            var groups = new List<List<Autodesk.Revit.DB.Wall>>();
            // Wall uses reference equality, so the same element passed twice as separate objects
            // could land in a group twice.
            var processed = new HashSet<Autodesk.Revit.DB.Wall>();
            
            foreach (Autodesk.Revit.DB.Wall wall in walls)
            {
                if (processed.Contains(wall))
                    continue;
                    
                var group = new List<Autodesk.Revit.DB.Wall> { wall };
                processed.Add(wall);
                
                // Find colinear walls with the same type and thickness
                bool foundNew = true;
                // This is a transitive closure: rescan until nothing new joins, so a chain A-B-C
                // groups together even when C only touches B. The cost is roughly O(n³) in the
                // worst case.
                while (foundNew)
                {
                    foundNew = false;
                    foreach (Autodesk.Revit.DB.Wall otherWall in walls)
                    {
                        if (processed.Contains(otherWall))
                            continue;
                            
                        // Check if this wall can be joined with any wall in current group
                        foreach (Autodesk.Revit.DB.Wall groupWall in group)
                        {
                            // A wall is tested against every current group member, not just the
                            // seed wall.
                            if (AreWallsColinearAndSameType(groupWall, otherWall))
                            {
                                group.Add(otherWall);
                                processed.Add(otherWall);
                                foundNew = true;
                                break;
                            }
                        }
                    }
                }
                
                groups.Add(group);
            }
            
            return groups;
        }
        
        /// <summary>
        /// Checks if two walls are colinear and have the same type and thickness
        /// </summary>
        private static bool AreWallsColinearAndSameType(Autodesk.Revit.DB.Wall wall1, Autodesk.Revit.DB.Wall wall2)
        {
            // Check wall types
            if (wall1.WallType.Id != wall2.WallType.Id)
                return false;
            
            // Check thickness (width parameter) - very tight tolerance
            double thickness1 = wall1.Width;
            double thickness2 = wall2.Width;
            // Width is in feet (internal units), so 0.001 ft is about 0.3 mm.
            if (Math.Abs(thickness1 - thickness2) > TOLERANCE)
                return false;
            
            // Get wall curves
            LocationCurve curve1 = wall1.Location as LocationCurve;
            LocationCurve curve2 = wall2.Location as LocationCurve;
            
            if (curve1 == null || curve2 == null)
                return false;
                
            Line line1 = curve1.Curve as Line;
            Line line2 = curve2.Curve as Line;
            
            if (line1 == null || line2 == null)
                return false;
            
            // Check if lines are colinear with very tight tolerance
            return AreLineColinearAndConnected(line1, line2);
        }
        
        /// <summary>
        /// Checks if two lines are perfectly colinear and connected end-to-end
        /// </summary>
        private static bool AreLineColinearAndConnected(Line line1, Line line2)
        {
            // Direction is already a unit vector for a bound line; normalizing it again keeps the
            // cross-product test independent of that.
            XYZ dir1 = line1.Direction.Normalize();
            XYZ dir2 = line2.Direction.Normalize();
            
            // Check if directions are parallel (cross product, the sine of the angle between them,
            // near zero) with the same tolerance as the off-line check below. It accepts lines drawn
            // in opposite directions: (1,0,0)×(-1,0,0) = 0.
            if (dir1.CrossProduct(dir2).GetLength() >= TOLERANCE)
                return false;
            
            // Check if the lines are on the same line (cross product should be near zero) with very tight tolerance
            XYZ point1 = line1.GetEndPoint(0);
            // Because the vector is normalized, this tests the angle off the line, not the
            // distance. A small absolute offset far from point1 still passes.
            XYZ vectorToPoint2 = (line2.GetEndPoint(0) - point1).Normalize();
            XYZ crossProduct = dir1.CrossProduct(vectorToPoint2);
            
            if (crossProduct.GetLength() >= TOLERANCE)
                return false;
            
            // Check if walls are connected (endpoints are very close) - this is the key requirement
            // We need them to be connected, not just colinear
            XYZ end1_1 = line1.GetEndPoint(0);
            XYZ end1_2 = line1.GetEndPoint(1);
            XYZ end2_1 = line2.GetEndPoint(0);
            XYZ end2_2 = line2.GetEndPoint(1);
            
            // Check if any endpoints are very close (connected)
            double minDistance = Math.Min(
                Math.Min(end1_1.DistanceTo(end2_1), end1_1.DistanceTo(end2_2)),
                Math.Min(end1_2.DistanceTo(end2_1), end1_2.DistanceTo(end2_2)));
            
            // Allow a bit more tolerance for connection but still very tight
            return minDistance <= 0.1; // 0.1 ft (internal units) connection tolerance
        }
        
        /// <summary>
        /// Creates a combined wall from a group of colinear walls
        /// </summary>
        private static Autodesk.Revit.DB.Wall CreateCombinedWall(Document doc, List<Autodesk.Revit.DB.Wall> wallGroup)
        {
            if (wallGroup.Count < 2)
                return null;
                
            try
            {
                // Get the overall bounds of all walls in the group
                List<XYZ> allPoints = new List<XYZ>();
                
                foreach (Autodesk.Revit.DB.Wall wall in wallGroup)
                {
                    LocationCurve curve = wall.Location as LocationCurve;
                    if (curve != null)
                    {
                        Line line = curve.Curve as Line;
                        if (line != null)
                        {
                            allPoints.Add(line.GetEndPoint(0));
                            allPoints.Add(line.GetEndPoint(1));
                        }
                    }
                }
                
                if (allPoints.Count == 0)
                {
                    LogHelper.Debug("WallJoiner: No valid points found in wall group");
                    return null;
                }
                
                // Find the extreme points that represent the overall wall
                XYZ startPoint = null;
                XYZ endPoint = null;
                double maxDistance = 0;
                
                // The farthest pair of endpoints spans the whole collinear chain. For segments
                // 0–10 and 10–25, the pair (0, 25) is chosen. This is O(p²) in the number of
                // endpoints.
                for (int i = 0; i < allPoints.Count; i++)
                {
                    for (int j = i + 1; j < allPoints.Count; j++)
                    {
                        double distance = allPoints[i].DistanceTo(allPoints[j]);
                        if (distance > maxDistance)
                        {
                            maxDistance = distance;
                            startPoint = allPoints[i];
                            endPoint = allPoints[j];
                        }
                    }
                }
                
                // This catches degenerate groups where every endpoint coincides, which
                // Line.CreateBound would reject.
                if (startPoint == null || endPoint == null || startPoint.IsAlmostEqualTo(endPoint))
                {
                    LogHelper.Debug("WallJoiner: Could not find valid start/end points for combined wall");
                    return null;
                }
                
                // Create the combined wall, running the way the first wall runs so that its
                // exterior stays on the same side
                XYZ firstDirection = ((Line)((LocationCurve)wallGroup[0].Location).Curve).Direction;
                Line combinedLine = (endPoint - startPoint).DotProduct(firstDirection) < 0 ? Line.CreateBound(endPoint, startPoint) : Line.CreateBound(startPoint, endPoint);
                // The first wall in the group supplies the level, type, structural flag and
                // parameters. Any differing values on the other walls are dropped.
                Autodesk.Revit.DB.Wall firstWall = wallGroup[0];
                WallType wallType = firstWall.WallType;
                
                // Get level and structural usage
                Level level = doc.GetElement(firstWall.LevelId) as Level;
                if (level == null)
                {
                    LogHelper.Debug("WallJoiner: Could not get level for wall");
                    return null;
                }
                
                // Only Bearing maps to structural here. The exact usage is copied afterwards
                // through its parameter.
                bool isStructural = firstWall.StructuralUsage == StructuralWallUsage.Bearing;
                
                // Create the combined wall
                Autodesk.Revit.DB.Wall combinedWall = Autodesk.Revit.DB.Wall.Create(doc, combinedLine, level.Id, isStructural);
                combinedWall.WallType = wallType;
                
                if (combinedWall == null)
                {
                    LogHelper.Debug("WallJoiner: Wall.Create returned null");
                    return null;
                }
                
                // Copy additional parameters from first wall
                CopyWallParameters(firstWall, combinedWall);
                
                return combinedWall;
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                LogHelper.Debug($"WallJoiner: Error creating combined wall: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Copies important parameters from source wall to target wall
        /// </summary>
        private static void CopyWallParameters(Autodesk.Revit.DB.Wall sourceWall, Autodesk.Revit.DB.Wall targetWall)
        {
            try
            {
                // Wall-specific parameters
                Parameter heightParam = sourceWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                Parameter targetHeightParam = targetWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (heightParam != null && targetHeightParam != null && !targetHeightParam.IsReadOnly)
                {
                    targetHeightParam.Set(heightParam.AsDouble());
                }

                // Copy top constraint level before the top offset, which is read-only while the
                // wall is unconnected
                Parameter topConstraintParam = sourceWall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                Parameter targetTopConstraintParam = targetWall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                if (topConstraintParam != null && targetTopConstraintParam != null && !targetTopConstraintParam.IsReadOnly)
                {
                    targetTopConstraintParam.Set(topConstraintParam.AsElementId());
                }
                
                Parameter topOffsetParam = sourceWall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                Parameter targetTopOffsetParam = targetWall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                if (topOffsetParam != null && targetTopOffsetParam != null && !targetTopOffsetParam.IsReadOnly)
                {
                    targetTopOffsetParam.Set(topOffsetParam.AsDouble());
                }

                Parameter baseOffsetParam = sourceWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                Parameter targetBaseOffsetParam = targetWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (baseOffsetParam != null && targetBaseOffsetParam != null && !targetBaseOffsetParam.IsReadOnly)
                {
                    targetBaseOffsetParam.Set(baseOffsetParam.AsDouble());
                }
                
                // Copy structural usage
                Parameter structuralUsageParam = sourceWall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM);
                Parameter targetStructuralUsageParam = targetWall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM);
                if (structuralUsageParam != null && targetStructuralUsageParam != null && !targetStructuralUsageParam.IsReadOnly)
                {
                    targetStructuralUsageParam.Set(structuralUsageParam.AsInteger());
                }
            }
            catch (Exception ex)
            {
                // Don't fail the entire operation if parameter copying fails
                LogHelper.Debug($"WallJoiner: Warning - Error copying some wall parameters: {ex.Message}");
            }
        }
    }
}
