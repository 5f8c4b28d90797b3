/*
 * Exercises GeometryHelper and RevitHelper on small hand-built shapes: story lookup by point among
 * extruded slabs, point-in-solid, inversion of a 4x4 frame with point and direction transforms,
 * solid-to-mesh conversion, 2D point-in-polygon and near-polygon checks, and 2D line intersection.
 * LShape gives a concave outline whose notch lies inside its bounding box, so answers that depend
 * only on a bounding box would fail there. Slab turns such an outline into a solid in feet; the
 * mesh check expects millimetres back.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Finch;
using Xunit;
using Line = Autodesk.Revit.DB.Line;

namespace Finch.Tests
{
    public class GeometryHelperTests
    {
        /// <summary>
        /// An L in plan (feet): a 20×20 square without its top-right 10×10 quarter.
        /// </summary>
        private static List<XYZ> LShape(double z) => new List<XYZ>
        {
            new XYZ(0, 0, z), new XYZ(20, 0, z), new XYZ(20, 10, z),
            new XYZ(10, 10, z), new XYZ(10, 20, z), new XYZ(0, 20, z)
        };

        /// <summary>
        /// The outline extruded height ft up; by default 1 ft, a story slab as the story-wall and
        /// story-window exports make it.
        /// </summary>
        private static Solid Slab(List<XYZ> outline, double height = 1)
        {
            // Joins each point to the next and wraps with (i + 1) % Count, so the last curve
            // closes back to the first point and CurveLoop.Create gets one contiguous loop.
            var curves = outline.Select((p, i) => (Curve)Line.CreateBound(p, outline[(i + 1) % outline.Count])).ToList();
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(curves) }, XYZ.BasisZ, height);
        }

        [Fact]
        public void StoryMatchPicksTheStoryUnderThePointAndNothingOutsideAll()
        {
            // The ground slab spans z 0 to 1 ft and the first-story slab z 10 to 11 ft; the query
            // points float above them, at z 3 and z 18.
            var stories = new Dictionary<string, List<Solid>>
            {
                { "ground", new List<Solid> { Slab(LShape(0)) } },
                { "first", new List<Solid> { Slab(LShape(10)) } }
            };

            var onGround = GeometryHelper.FindStoryIdWithSolidIntersection(null, new XYZ(5, 15, 3), stories);
            Assert.Equal("ground", onGround.storyId);
            // For (5, 15, 3) the height reported is 3, which equals the point's z and also its
            // rise above the ground slab's base at 0.
            Assert.Equal(3, onGround.height, 6);

            Assert.Equal("first", GeometryHelper.FindStoryIdWithSolidIntersection(null, new XYZ(15, 5, 18), stories).storyId);
            // The notch of the L lies inside both bounding boxes but outside both outlines.
            Assert.Equal("", GeometryHelper.FindStoryIdWithSolidIntersection(null, new XYZ(15, 15, 3), stories).storyId);
            // (-5, 5) is outside both outlines and their bounding boxes; an empty storyId means no
            // story.
            Assert.Equal("", GeometryHelper.FindStoryIdWithSolidIntersection(null, new XYZ(-5, 5, 3), stories).storyId);
        }

        [Fact]
        public void PointIsInsideTheMassThatHoldsItAndNotTheMassBesideIt()
        {
            // Mass B lies east of mass A, so a ray east from a point in A runs through B.
            Solid a = Slab(LShape(0)), b = Slab(LShape(0).Select(p => p + new XYZ(30, 0, 0)).ToList());
            // Inside A's lower arm (x 0–20, y 0–10) and within its 1 ft thickness.
            var inA = new XYZ(5, 5, 0.5);

            Assert.True(RevitHelper.IsPointInsideSolid(a, inA));
            // B occupies x 30 to 50, so the point at x 5 is outside it even though B lies on the
            // ray.
            Assert.False(RevitHelper.IsPointInsideSolid(b, inA));
        }

        [Fact]
        public void PointTakenIntoAStoryFrameAndBackReturnsWhereItStarted()
        {
            // Row-major: a quarter turn about Z, then a move of (1000, 2000, 3000) mm.
            double[] global = { 0, -1, 0, 1000, 1, 0, 0, 2000, 0, 0, 1, 3000, 0, 0, 0, 1 };
            double[] inverse = GeometryHelper.Invert4x4(global);
            double[] world = { 5000, 7000, 3000 };

            // Trace: (5000, 7000, 3000) less the move gives (4000, 5000, 0); turning back a
            // quarter, (x, y) to (y, -x), gives (5000, -4000, 0). Results are rounded to 6 places
            // before comparing.
            double[] local = GeometryHelper.ApplyInverseToPoint(world, inverse);
            Assert.Equal(new double[] { 5000, -4000, 0 }, local.Select(v => System.Math.Round(v, 6)));
            // Despite its name ApplyInverseToPoint applies whatever matrix it is given, so passing
            // the forward matrix maps the local point back to world.
            Assert.Equal(world, GeometryHelper.ApplyInverseToPoint(local, global).Select(v => System.Math.Round(v, 6)));

            // Directions skip the move: (0, 1, 0) turned back a quarter becomes (1, 0, 0).
            double[] direction = GeometryHelper.ApplyInverseToDirection(new double[] { 0, 1, 0 }, inverse);
            Assert.Equal(new double[] { 1, 0, 0 }, direction.Select(v => System.Math.Round(v, 6)));

            // The third row is all zeros, so the matrix flattens z, has determinant 0 and
            // Invert4x4 returns null.
            double[] flat = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 };
            Assert.Null(GeometryHelper.Invert4x4(flat));
        }

        [Fact]
        public void MassSolidMeshesToOneFinchMeshInMillimetres()
        {
            var square = new List<XYZ> { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 10, 0), new XYZ(0, 10, 0) };
            // A 10 ft cube, 3048 mm on each side.
            Solid mass = Slab(square, 10);

            var mesh = GeometryHelper.SolidToMesh(mass).Single();

            // Every corner of the 10 ft cube, and nothing else, in mm.
            var corners = mesh.vertices.Select(v => (v[0], v[1], v[2])).Distinct().OrderBy(v => v).ToList();
            var expected = from x in new[] { 0.0, 3048 } from y in new[] { 0.0, 3048 } from z in new[] { 0.0, 3048 } select (x, y, z);
            Assert.Equal(expected.OrderBy(v => v), corners);
            // A cube needs at least two triangles on each of its six faces.
            Assert.True(mesh.faces.Length >= 12);
            // Every face index must point into the vertex array.
            Assert.All(mesh.faces, f => Assert.All(f, i => Assert.InRange(i, 0, mesh.vertices.Length - 1)));

            // A null solid yields an empty list rather than an exception.
            Assert.Empty(GeometryHelper.SolidToMesh(null));
        }

        [Fact]
        public void PointInsideOutsideAndOnTheEdgeOfAConcavePolygon()
        {
            var polygon = LShape(0);

            // (5, 15) lies in the upper arm; (15, 15) lies in the notch.
            Assert.True(GeometryHelper.IsPointInPolygon2D(new XYZ(5, 15, 0), polygon));
            Assert.False(GeometryHelper.IsPointInPolygon2D(new XYZ(15, 15, 0), polygon));

            var onEdge = new XYZ(15, 10, 0);
            // (15, 10) lies on the edge from (20, 10) to (10, 10), so even a 1e-6 tolerance
            // accepts it.
            Assert.True(GeometryHelper.IsPointWithinOrNearPolygon2D(onEdge, polygon, 1e-6));
            // 0.5 ft into the notch is within the 1.0 tolerance of that edge, while (15, 15) is 5
            // ft from every edge.
            Assert.True(GeometryHelper.IsPointWithinOrNearPolygon2D(new XYZ(15, 10.5, 0), polygon, 1.0));
            Assert.False(GeometryHelper.IsPointWithinOrNearPolygon2D(new XYZ(15, 15, 0), polygon, 1.0));
        }

        [Fact]
        public void ParallelLinesHaveNoIntersection()
        {
            // Both lines are horizontal, at y 0 and y 5, so there is no crossing and the result is
            // null.
            Assert.Null(GeometryHelper.LineLineIntersection2D(new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(0, 5, 0), new XYZ(10, 5, 0)));

            // The segments do not touch, but their lines meet at (10, 0), so the result is the
            // crossing of the infinite lines.
            XYZ corner = GeometryHelper.LineLineIntersection2D(new XYZ(0, 0, 0), new XYZ(4, 0, 0), new XYZ(10, 3, 0), new XYZ(10, 5, 0));
            Assert.Equal(10, corner.X, 9);
            Assert.Equal(0, corner.Y, 9);
        }
    }
}
