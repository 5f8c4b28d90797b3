using System;

namespace Finch
{
    public static class MathComparisonUtils
    {
        /// <summary>
        /// True when a and b differ by at most tolerance.
        /// </summary>
        public static bool IsAlmostEqual(double a, double b, double tolerance = 1e-6)
        {
            return Math.Abs(a - b) <= tolerance;
        }
    }
}
