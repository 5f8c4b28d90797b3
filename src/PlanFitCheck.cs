using System;
using System.Collections.Generic;
using Finch.Geometry;

namespace Finch
{
    internal static class PlanFitCheck
    {
        // Tolerance for two corresponding corners to count as "the same place".
        // API coordinates are authored as decimetre constants run through the
        // (default precision 8) C# round-trip - micron-level - so a coincident
        // corner registers clean, while a broken pairing misses by metres.
        private const double ToleranceMm = 10;

        /// <summary>
        /// True if the level's plan boundary coincides with the unit's boundary
        /// footprint, mapped into world coordinates through planToWorld. Used to
        /// tell a full-footprint plan apart from a partial built-space plan in a
        /// multi-unit level.
        /// <br/><br/>
        /// False only when both boundaries resolve and the world space shapes
        /// differ. Missing data, or a shape that can't be compared, is treated as
        /// a fit.
        /// </summary>
        internal static bool PlanFitsUnit(Polygon planBounds, double[] planToWorld, Polygon unitPolygon)
        {
            // Any missing boundary counts as a fit, so absent data never rejects a level.
            if (planBounds?.Polylines == null || unitPolygon?.Polylines == null)
                return true;

            // Only a full 16-element 4x4 matrix is used; any other length is treated as a fit.
            if (planToWorld == null || planToWorld.Length != 16)
                return true;

            // Rings are paired by index, so both polygons must list their rings in the same order.
            if (planBounds.Polylines.Length != unitPolygon.Polylines.Length)
                return false;

            for (int i = 0; i < planBounds.Polylines.Length; i++)
            {
                var planRing = ToWorldXY(planToWorld, planBounds.Polylines[i]?.points);
                var unitRing = ToWorldXY(Identity, unitPolygon.Polylines[i]?.points);

                // A ring with a null or short point counts as a fit for the whole polygon, even if
                // earlier rings already matched.
                if (planRing == null || unitRing == null)
                    return true;

                if (!RingsEqual(planRing, unitRing))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the first two rows of a row-major 4x4 matrix, dropping z and ignoring
        /// perspective; a missing z is taken as 0.
        /// </summary>
        private static double[][] ToWorldXY(double[] m, double[][] points)
        {
            if (points == null) return null;

            var result = new double[points.Length][];
            for (int i = 0; i < points.Length; i++)
            {
                var p = points[i];
                if (p == null || p.Length < 2) return null;

                double x = p[0], y = p[1], z = p.Length > 2 ? p[2] : 0;

                result[i] = new[]
                {
                    m[0] * x + m[1] * y + m[2] * z + m[3],
                    m[4] * x + m[5] * y + m[6] * z + m[7]
                };
            }
            return result;
        }

        /// <summary>
        /// Equal as closed rings: same vertices within tolerance, starting at any
        /// vertex, in either winding.
        /// </summary>
        private static bool RingsEqual(double[][] a, double[][] b)
        {
            // Both rings are opened first, so one closed and one open copy of the same outline
            // still compare equal.
            a = OpenRing(a);
            b = OpenRing(b);

            if (a.Length != b.Length) return false;
            // Two empty rings are equal.
            if (a.Length == 0) return true;

            // Tries each start offset in both directions: 2n alignments of n point checks, so cost
            // grows with the square of the vertex count.
            for (int offset = 0; offset < b.Length; offset++)
            {
                if (MatchesFrom(a, b, offset, false) || MatchesFrom(a, b, offset, true))
                    return true;
            }
            return false;
        }

        private static bool MatchesFrom(double[][] a, double[][] b, int offset, bool reversed)
        {
            int n = a.Length;
            for (int i = 0; i < n; i++)
            {
                // The double modulo keeps the index non-negative; with n = 4, offset 0, i = 1
                // gives 3.
                int j = reversed ? ((offset - i) % n + n) % n : (offset + i) % n;
                if (!PointsClose(a[i], b[j]))
                    return false;
            }
            return true;
        }

        // Drop the repeated first point a closed polyline carries, so a ring is
        // compared vertex-for-vertex rather than with its start duplicated.
        private static double[][] OpenRing(double[][] ring)
        {
            // Closure is judged by tolerance, so a ring whose last point lies within 10 mm of its
            // first loses that last point.
            if (ring.Length < 2 || !PointsClose(ring[0], ring[ring.Length - 1]))
                return ring;

            var open = new double[ring.Length - 1][];
            Array.Copy(ring, open, open.Length);
            return open;
        }

        private static bool PointsClose(double[] p, double[] q)
        {
            double dx = p[0] - q[0];
            double dy = p[1] - q[1];
            // Compares squared distances against 10 mm squared, so 9 mm passes and 20 mm fails, as
            // the self-test cases expect.
            return dx * dx + dy * dy <= ToleranceMm * ToleranceMm;
        }

        // Row-major 4x4 identity, so a unit polygon - already in world space -
        // reads through the same matrix path as a plan.
        private static readonly double[] Identity =
        {
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        };

        /// <summary>
        /// Verification hook: run in the debugger. Synthetic inputs exercise every
        /// branch of the match. Not wired to UI or Sentry.
        /// </summary>
        internal static void SelfTest()
        {
            // 5m x 4m square on the plan side, CCW from an arbitrary corner.
            var plan = Ring(0, 0, 5000, 0, 5000, 4000, 0, 4000);

            var failures = new List<string>();
            void Check(string name, bool actual, bool expected)
            {
                if (actual != expected) failures.Add(name);
            }

            // Identical space fits.
            Check("identical", Fits(plan, Identity, plan), true);

            // First vertex differs - same space, different start.
            Check("rotated start vertex",
                Fits(Ring(5000, 0, 5000, 4000, 0, 4000, 0, 0), Identity, plan), true);

            // Opposite winding - same space, reversed ring order.
            Check("reversed winding",
                Fits(Ring(0, 4000, 5000, 4000, 5000, 0, 0, 0), Identity, plan), true);

            // A corner drifted inside the tolerance still counts as the same place.
            Check("within tolerance",
                Fits(Ring(0, 0, 5000, 0, 5000, 4009, 0, 4009), Identity, plan), true);

            // A corner drifted past the tolerance is a different space.
            Check("beyond tolerance",
                Fits(Ring(0, 0, 5000, 0, 5000, 4020, 0, 4020), Identity, plan), false);

            // Same path with an extra vertex - same area, but a different outline.
            Check("extra vertex",
                Fits(Ring(0, 0, 2500, 0, 5000, 0, 5000, 4000, 0, 4000), Identity, plan), false);

            // Different shape.
            Check("different shape",
                Fits(Ring(0, 0, 4000, 0, 4000, 5000, 0, 5000), Identity, plan), false);

            // Plan rings pass through planToWorld before the comparison - row-major
            // rotate-90 plus a translation. The same world corner arrives at every
            // plan vertex in turn, so the answer can't come out right by ignoring
            // the matrix.
            double[] rotate90 = { 0, -1, 0, 1000, 1, 0, 0, 2000, 0, 0, 1, 0, 0, 0, 0, 1 };
            // Plan corner (0,0) maps to (1000,2000) and (5000,0) to (1000,7000) under this matrix.
            Check("placed by transform",
                Fits(plan, rotate90, Ring(1000, 2000, 1000, 7000, -3000, 7000, -3000, 2000)), true);

            // A mirror transform reverses traversal order - the same ring two
            // different ways, both of which must match.
            double[] mirrorX = { -1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            // Plan corner (5000,0) maps to (-5000,0); the expected ring is listed in the mirrored
            // order.
            Check("mirrored unit",
                Fits(plan, mirrorX, Ring(0, 4000, -5000, 4000, -5000, 0, 0, 0)), true);

            // Missing data is never a reject - the caller keeps the level.
            Check("missing plan bounds", PlanFitsUnit(null, Identity, ToPolygon(plan)), true);
            Check("missing transform", PlanFitsUnit(ToPolygon(plan), null, ToPolygon(plan)), true);
            Check("missing unit polygon", PlanFitsUnit(ToPolygon(plan), Identity, null), true);

            if (failures.Count == 0)
                LogHelper.Debug("PlanFitCheck.SelfTest: all cases passed");
            else
                LogHelper.Info("PlanFitCheck.SelfTest FAILED: " + string.Join(", ", failures));
        }

        private static bool Fits(double[][] planRing, double[] planToWorld, double[][] unitRing)
            => PlanFitsUnit(ToPolygon(planRing), planToWorld, ToPolygon(unitRing));

        // Z is always 0; the match is XY-only, matching the production path.
        private static double[][] Ring(params double[] xy)
        {
            // One extra slot holds the closing point; an odd number of values drops the trailing
            // one.
            var ring = new double[xy.Length / 2 + 1][];
            for (int i = 0; i < xy.Length / 2; i++)
                ring[i] = new double[] { xy[i * 2], xy[i * 2 + 1], 0 };
            // The closing point is the same array as the first, not a copy.
            ring[ring.Length - 1] = ring[0]; // closed, exactly as CAD writes it
            return ring;
        }

        private static Polygon ToPolygon(double[][] ring) => new Polygon
        {
            Polylines = new[] { new Polyline { points = ring } }
        };
    }
}
