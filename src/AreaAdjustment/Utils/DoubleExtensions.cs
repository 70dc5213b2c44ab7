/*
 * Compares doubles with a tolerance: one value is larger or smaller only when it passes the other
 * by more than the tolerance, so 1.05 is not Larger than 1.0 with tolerance 0.1, since 1.05 > 1.1
 * fails.
 */
using System;

namespace AreaAdjustment.Utils
{
    /// <summary>
    /// Comparisons of doubles within a tolerance.
    /// </summary>
    public static class DoubleExtensions
    {
        public static bool Larger(this double a, double b, double tolerance)
        {
            return a > b + tolerance;
        }

        public static bool Smaller(this double a, double b, double tolerance)
        {
            return a < b - tolerance;
        }

        public static bool SmallerOrEqual(this double a, double b, double tolerance)
        {
            return !Larger(a, b, tolerance);
        }

        public static bool EqualsWithTolerance(this double a, double b, double tolerance)
        {
            return Math.Abs(a - b) <= tolerance;
        }
    }
}
