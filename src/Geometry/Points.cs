/*
 * Defines several geometry kinds, each a plain coordinate holder serialized under its own kind
 * name, with coordinates stored as three-element double arrays. A shared comparer lets mesh and
 * polyline equality treat those arrays as sets of points, so order and repeats are ignored.
 * Polygon and multipolygon equality build the same set comparison over their parts' own Equals.
 * Polylines compute axis-aligned bounds, and polygons reuse them for their first ring.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Finch.Geometry
{
    /// <summary>
    /// Compares coordinate arrays by content, but the hash reads only the first three entries, so
    /// every array must have at least three.
    /// </summary>
    internal class Point3fEqualityComparer : IEqualityComparer<double[]>
    {
        public bool Equals(double[] f1, double[] f2)
        {
            return f1.SequenceEqual(f2);
        }

        public int GetHashCode(double[] f)
        {
            return System.HashCode.Combine(f[0], f[1], f[2]);
        }
    }

    public class Line : GeometryBase
    {
        public double[][] points;

        public override string Type
        {
            get { return "line"; }
        }
    }

    public class Mesh : GeometryBase, System.IEquatable<Mesh>
    {
        public double[][] vertices; // [x,y,z]
        public int[][] faces; // [i,j,k,l]
        public string[] vertexColors; // [#000000]

        public override string Type
        {
            get { return "mesh"; }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Mesh)) { return  false; }
            var comp = new Point3fEqualityComparer();
            var thisVertices = vertices;
            var otherVertices = ((Mesh)obj).vertices;
            // Except is a set difference, so the meshes are equal when each difference is empty.
            // For [[0,0,0],[1,0,0]] and [[1,0,0],[0,0,0],[1,0,0]] both differences are empty, so
            // the meshes are equal; faces and colors are never compared.
            var fwd = thisVertices.Except(otherVertices, comp).ToArray();
            var bck = otherVertices.Except(thisVertices, comp).ToArray();
            return bck.Length == 0 & fwd.Length == 0;
        }
        
        public bool Equals(Mesh other)
        {
            // Unlike Equals(object), this compares vertex order, faces and colors, each inner array
            // by its content.
            var comp = System.Collections.StructuralComparisons.StructuralEqualityComparer;
            return comp.Equals(vertices, other.vertices) && comp.Equals(faces, other.faces) && comp.Equals(vertexColors, other.vertexColors);
        }
        
        public override int GetHashCode()
        {
            // A constant hash puts every mesh into one bucket, so hashed lookups decide each match
            // through Equals.
            return -1;
        }
    }

    public class Brep : GeometryBase
    {
        public override string Type
        {
            get { return "brep"; }
        }
    }

    public class BezierCurve : GeometryBase
    {
        [JsonProperty("points")]
        public double[][] points;

        public override string Type
        {
            get { return "bezier_curve"; }
        }
    }

    public class Polyline : GeometryBase
    {
        public double[][] points;

        public override string Type
        {
            get { return "polyline"; }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Polyline)) { return  false; }
            
            var comp = new Point3fEqualityComparer();
            var thisPoints = points;
            var otherPoints = ((Polyline)obj).points;
            var fwd = thisPoints.Except(otherPoints, comp).ToArray();
            var bck = otherPoints.Except(thisPoints, comp).ToArray();
            return bck.Length == 0 & fwd.Length == 0;
        }
        
        public override int GetHashCode()
        {
            // The constant hash lets Polygon's Except match polylines through Equals alone.
            return -1;
        }

        /// <summary>
        /// Scans every point once and tracks the extremes on each axis; each point needs three
        /// coordinates. With no points, the maxima stay at double.MinValue and the minima at
        /// double.MaxValue.
        /// </summary>
        public List<Point> GetBoundingBoxXYZ()
        {
            double xMax = double.MinValue;
            double yMax = double.MinValue;
            double zMax = double.MinValue;
            
            double xMin = double.MaxValue;
            double yMin = double.MaxValue;
            double zMin = double.MaxValue;
            
            foreach (var p in points)
            {
                if (p[0] > xMax) xMax = p[0];
                if (p[0] < xMin) xMin = p[0];
                if (p[1] > yMax) yMax = p[1];
                if (p[1] < yMin) yMin = p[1];
                if (p[2] > zMax) zMax = p[2];
                if (p[2] < zMin) zMin = p[2];
            }

            // The corner of the maxima comes first, then the corner of the minima. For
            // points (0,0,0) and (2,3,1), the list is [(2,3,1), (0,0,0)].
            var maxCorner = new Point
            {
                x = xMax,
                y = yMax,
                z = zMax
            };
            var minCorner = new Point
            {
                x = xMin,
                y = yMin,
                z = zMin
            };
            
            return new List<Point>
            {
                maxCorner,
                minCorner
            };
        }

    }

    public class Polygon : GeometryBase
    {
        // Exterior followed by 0..n interior holes
        [JsonProperty("polylines")]
        public Polyline[] Polylines;

        public override string Type
        {
            get { return "polygon"; }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Polygon)) { return  false; }
            var thisPolylines = Polylines;
            var otherPolylines = ((Polygon)obj).Polylines;
            // Uses Polyline.Equals, so polygons match when they hold the same distinct rings,
            // taken as point sets, whatever the ring order.
            var fwd = thisPolylines.Except(otherPolylines).ToArray();
            var bck = otherPolylines.Except(thisPolylines).ToArray();
            return bck.Length == 0 && fwd.Length == 0;
        }

        public override int GetHashCode()
        {
            return -1;
        }
        
        /// <summary>
        /// Bounds only the first polyline and returns null when there are no polylines.
        /// </summary>
        public List<Point> GetBoundingBox()
        {
            if (Polylines == null || Polylines.Length == 0)
            {
                return null;
            }

            return Polylines[0].GetBoundingBoxXYZ();
        }
    }

    public class MultiPolygon : GeometryBase
    {
        public Polygon[] Polygons;

        public override string Type
        {
            get { return "multipolygon"; }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is MultiPolygon)) { return  false; }
            var thisPolygons = Polygons;
            var otherPolygons = ((MultiPolygon)obj).Polygons;
            // Uses the same two-way set difference as Polygon, matching polygons through
            // Polygon.Equals.
            var fwd = thisPolygons.Except(otherPolygons).ToArray();
            var bck = otherPolygons.Except(thisPolygons).ToArray();
            return bck.Length == 0 && fwd.Length == 0;
        }

        public override int GetHashCode()
        {
            return -1;
        }
    }
}
