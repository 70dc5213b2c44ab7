/*
 * Swaps AutoCAD's global geometry tolerance for fixed vector and point values and restores the
 * previous one on Dispose, so it belongs in a using block around geometric comparisons.
 */
using System;
using Autodesk.AutoCAD.Geometry;

namespace AreaAdjustment.Utils
{
    public class SafeToleranceOverride : IDisposable
    {
        private const double DEFAULT_ARITH_EPSILON = 0.005;
        private const double DEFAULT_EQUAL_POINT_EPSILON = 0.00005;

        private Tolerance _backup;

        public SafeToleranceOverride()
        {
            _backup = Tolerance.Global;
            Tolerance.Global = new Tolerance(DEFAULT_ARITH_EPSILON, DEFAULT_EQUAL_POINT_EPSILON);
        }

        public void Dispose()
        {
            Tolerance.Global = _backup;
        }
    }
}
