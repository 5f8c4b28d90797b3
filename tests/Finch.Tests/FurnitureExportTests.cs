using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Finch;
using Finch.Geometry;
using Xunit;
using Line = Autodesk.Revit.DB.Line;

namespace Finch.Tests
{
    public class FurnitureExportTests
    {
        /// <summary>
        /// The default inner bounds of an L-shaped drawing (mm, drawn as loose segments) follow the
        /// L into its notch instead of cutting across it as a convex hull would.
        /// </summary>
        [Fact]
        public void ConcaveHullOfAnLShapeKeepsTheNotch()
        {
            double[][] corners =
            {
                new double[] { 0, 0, 0 }, new double[] { 2000, 0, 0 }, new double[] { 2000, 1000, 0 },
                new double[] { 1000, 1000, 0 }, new double[] { 1000, 2000, 0 }, new double[] { 0, 2000, 0 }
            };
            var shape2d = Enumerable.Range(0, 6)
                .Select(i => (GeometryBase)new Polyline { points = new[] { corners[(i + 1) % 6], corners[i] } })
                .ToList();

            Polygon bounds = ConcaveHullHelper.ComputeInnerBoundsFromShape2d(shape2d);

            double[][] ring = bounds.Polylines.Single().points;
            Assert.Equal(ring.First(), ring.Last());
            var vertices = ring.Skip(1).Select(p => (p[0], p[1])).OrderBy(p => p).ToList();
            Assert.Equal(corners.Select(p => (p[0], p[1])).OrderBy(p => p), vertices);
        }

        /// <summary>
        /// Bounds curves come in any order and direction, in feet; the polygon is one closed ring
        /// in mm.
        /// </summary>
        [Fact]
        public void BoundsCurvesInFeetJoinIntoOneClosedRingInMm()
        {
            XYZ a = new XYZ(0, 0, 0), b = new XYZ(10, 0, 0), c = new XYZ(10, 5, 0), d = new XYZ(0, 5, 0);
            var curves = new List<Curve> { Line.CreateBound(c, d), Line.CreateBound(a, b), Line.CreateBound(a, d), Line.CreateBound(b, c) };

            Polygon polygon = GeometryHelper.ConvertCurvesToPolygon(curves);

            double[][] ring = polygon.Polylines.Single().points;
            Assert.Equal(5, ring.Length);
            Assert.Equal(ring.First(), ring.Last());
            var vertices = ring.Skip(1).Select(p => (p[0], p[1], p[2])).OrderBy(p => p).ToList();
            Assert.Equal(new[] { (0.0, 0.0, 0.0), (0.0, 1524.0, 0.0), (3048.0, 0.0, 0.0), (3048.0, 1524.0, 0.0) }, vertices);
        }
    }
}
