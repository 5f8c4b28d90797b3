/*
 * Tests for WallJoiner.JoinColinearWalls on walls created in a fresh document. Join creates walls
 * from endpoint pairs in feet on one level, calls the joiner and commits, all in one transaction.
 * One test checks that colinear pieces merge while keeping the direction they were drawn in, and
 * that walls meeting at a small angle stay separate. The other checks that the merged wall keeps
 * its top level and top offset.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Finch;
using Xunit;
using RevitWall = Autodesk.Revit.DB.Wall;

namespace Finch.Tests
{
    public class WallJoinerTests
    {
        /// <summary>Walls of the default type drawn from point to point (feet), joined in one transaction.</summary>
        private static List<RevitWall> Join(Document doc, Level level, params XYZ[][] ends)
        {
            // Creating and joining walls changes the document, and Revit allows that only inside a
            // started transaction.
            using (var t = new Transaction(doc, "join"))
            {
                t.Start();
                // The false argument creates non-structural walls.
                var walls = ends.Select(e => RevitWall.Create(doc, Line.CreateBound(e[0], e[1]), level.Id, false)).ToList();
                var joined = WallJoiner.JoinColinearWalls(doc, walls);
                t.Commit();
                return joined;
            }
        }

        /// <summary>
        /// Both ends lie at z = 0, on the plane of the base level.
        /// </summary>
        private static XYZ[] From(double x1, double y1, double x2, double y2) => new[] { new XYZ(x1, y1, 0), new XYZ(x2, y2, 0) };

        [Fact]
        public void ColinearWallsJoinKeepingTheirDirectionAndWallsAtAnAngleStayApart()
        {
            var doc = new Document();
            // The first level found in the document serves as the base level.
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();

            // Drawn westward, listed west piece first: the joined wall still runs west.
            var west = Join(doc, level, From(10, 0, 0, 0), From(20, 0, 10, 0));
            var line = (Line)((LocationCurve)west.Single().Location).Curve;
            // Pieces 10→0 and 20→10 must become one wall from (20, 0) to (0, 0).
            Assert.True(line.GetEndPoint(0).IsAlmostEqualTo(new XYZ(20, 0, 0)) && line.GetEndPoint(1).IsAlmostEqualTo(XYZ.Zero));

            // End to end at about 1.7 degrees: two walls, as drawn.
            Assert.Equal(2, Join(doc, level, From(0, 10, 10, 10), From(10, 10, 20, 10.3)).Count);
        }

        [Fact]
        public void JoinedWallKeepsTheTopOffsetAboveItsTopLevel()
        {
            var doc = new Document();
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
            Level top;
            List<RevitWall> walls;
            using (var t = new Transaction(doc, "walls"))
            {
                t.Start();
                // The top level is 10 ft above the base level.
                top = Level.Create(doc, level.Elevation + 10);
                walls = new[] { From(0, 0, 10, 0), From(10, 0, 20, 0) }.Select(e => RevitWall.Create(doc, Line.CreateBound(e[0], e[1]), level.Id, false)).ToList();
                foreach (var w in walls)
                {
                    // Both pieces are constrained to the top level with a 2 ft top offset, so the
                    // merged wall must carry over both values.
                    w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(top.Id);
                    w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(2.0);
                }
                walls = WallJoiner.JoinColinearWalls(doc, walls);
                t.Commit();
            }

            Assert.Equal(top.Id, walls.Single().get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId());
            Assert.Equal(2.0, walls.Single().get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble());
        }
    }
}
