using Finch.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finch
{
    /// <summary>
    /// Default inner bounds of a plan object: a concave hull around its 2D drawing, in the
    /// drawing's units (mm).
    /// </summary>
    internal static class ConcaveHullHelper
    {
        /// <summary>
        /// The drawing is sampled at this fraction of its bounding-box diagonal, so the hull can
        /// follow straight edges into notches.
        /// </summary>
        private const double SampleFraction = 1.0 / 64;
        /// <summary>
        /// An edge is dug in towards a point when its length is more than this many times the
        /// point's distance to the nearer end of the edge. Below √2, so a right-angled notch keeps
        /// its corner.
        /// </summary>
        private const double Concavity = 1.0;

        /// <summary>
        /// Returns one closed ring ([x, y, 0] points, first point repeated at the end), counter
        /// clockwise, or an empty polygon when the geometry spans no area.
        /// </summary>
        public static Polygon ComputeInnerBoundsFromShape2d(List<GeometryBase> shape2d)
        {
            var chains = new List<double[][]>();
            foreach (var geometry in shape2d ?? new List<GeometryBase>())
            {
                CollectChains(geometry, chains);
            }
            var vertices = chains.SelectMany(c => c).Where(p => p != null && p.Length >= 2).ToList();
            if (vertices.Count < 3) return new Polygon();

            double diagonal = Math.Sqrt(Math.Pow(vertices.Max(p => p[0]) - vertices.Min(p => p[0]), 2)
                + Math.Pow(vertices.Max(p => p[1]) - vertices.Min(p => p[1]), 2));
            if (diagonal <= 0) return new Polygon();
            double step = diagonal * SampleFraction;

            // Sample every segment, then drop repeated points (shared vertices of adjacent segments).
            var seen = new HashSet<(long, long)>();
            var points = new List<(double X, double Y)>();
            void Add(double x, double y)
            {
                if (seen.Add(((long)Math.Round(x * 1000), (long)Math.Round(y * 1000)))) points.Add((x, y));
            }
            foreach (var chain in chains)
            {
                var valid = chain.Where(p => p != null && p.Length >= 2).ToList();
                if (valid.Count == 1) Add(valid[0][0], valid[0][1]);
                for (int i = 0; i + 1 < valid.Count; i++)
                {
                    double dx = valid[i + 1][0] - valid[i][0], dy = valid[i + 1][1] - valid[i][1];
                    int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / step));
                    for (int k = 0; k <= n; k++) Add(valid[i][0] + dx * k / n, valid[i][1] + dy * k / n);
                }
            }

            var hull = ConvexHull(points);
            if (hull.Count < 3) return new Polygon();
            var inner = new HashSet<(double X, double Y)>(points);
            inner.ExceptWith(hull);

            // Dig each hull edge towards the nearest sample that projects onto it, while that
            // sample is close compared with the edge's length and the new edges cross no others.
            bool changed = true;
            while (changed)
            {
                changed = false;
                int i = 0;
                while (i < hull.Count && inner.Count > 0)
                {
                    var a = hull[i];
                    var b = hull[(i + 1) % hull.Count];
                    double length = Dist(a, b);
                    (double X, double Y) best = default;
                    double bestDist = double.MaxValue;
                    foreach (var p in inner)
                    {
                        double t = ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / (length * length);
                        if (t <= 0 || t >= 1) continue;
                        double d = Math.Abs((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X)) / length;
                        if (d < bestDist) { bestDist = d; best = p; }
                    }
                    bool dig = bestDist < double.MaxValue
                        && length / Math.Min(Dist(best, a), Dist(best, b)) > Concavity
                        && !CrossesHull(hull, i, best);
                    if (dig)
                    {
                        hull.Insert(i + 1, best);
                        inner.Remove(best);
                        changed = true;
                    }
                    else
                    {
                        i++;
                    }
                }
            }

            // Drop vertices lying on the straight line between their neighbours.
            for (int i = 0; i < hull.Count && hull.Count > 3;)
            {
                var prev = hull[(i + hull.Count - 1) % hull.Count];
                var next = hull[(i + 1) % hull.Count];
                var p = hull[i];
                double cross = (p.X - prev.X) * (next.Y - prev.Y) - (p.Y - prev.Y) * (next.X - prev.X);
                if (Math.Abs(cross) <= 1e-9 * diagonal * Dist(prev, next)) hull.RemoveAt(i);
                else i++;
            }

            var ring = hull.Select(p => new[] { p.X, p.Y, 0.0 }).ToList();
            ring.Add(ring[0]);
            return new Polygon { Polylines = new[] { new Polyline { points = ring.ToArray() } } };
        }

        private static void CollectChains(GeometryBase geometry, List<double[][]> chains)
        {
            if (geometry is Polyline polyline && polyline.points != null) chains.Add(polyline.points);
            else if (geometry is Line line && line.points != null) chains.Add(line.points);
            else if (geometry is Polygon polygon && polygon.Polylines != null)
            {
                foreach (var ring in polygon.Polylines) CollectChains(ring, chains);
            }
        }

        private static double Dist((double X, double Y) a, (double X, double Y) b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>
        /// Andrew's monotone chain, counter clockwise, without collinear points.
        /// </summary>
        private static List<(double X, double Y)> ConvexHull(List<(double X, double Y)> points)
        {
            var sorted = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (sorted.Count < 3) return sorted;
            var hull = new List<(double X, double Y)>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (var p in sorted)
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
                sorted.Reverse();
            }
            return hull;
        }

        private static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        /// <summary>
        /// Whether the edges from hull[i] and hull[i + 1] to p would cross another hull edge.
        /// </summary>
        private static bool CrossesHull(List<(double X, double Y)> hull, int i, (double X, double Y) p)
        {
            int n = hull.Count;
            var a = hull[i];
            var b = hull[(i + 1) % n];
            for (int j = 0; j < n; j++)
            {
                if (j == i) continue;
                var c = hull[j];
                var d = hull[(j + 1) % n];
                if ((j + 1) % n != i && SegmentsCross(a, p, c, d)) return true;
                if (j != (i + 1) % n && SegmentsCross(p, b, c, d)) return true;
            }
            return false;
        }

        private static bool SegmentsCross((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) q1, (double X, double Y) q2)
        {
            double d1 = Cross(q1, q2, p1), d2 = Cross(q1, q2, p2), d3 = Cross(p1, p2, q1), d4 = Cross(p1, p2, q2);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
    }
}
