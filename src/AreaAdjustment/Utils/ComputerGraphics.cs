/*
 * Static 2D polygon tests on AutoCAD Point2d arrays: a winding-number point-in-polygon test, a
 * clockwise-orientation test from a signed-area sum, and a convexity classification. Each method
 * works only on the array it is given. CrossProduct is the orientation helper that IsInPolygon
 * calls for each edge.
 */
using Autodesk.AutoCAD.Geometry;

namespace AreaAdjustment.Utils
{
    public class ComputerGraphics
    {
        public ComputerGraphics()
        {
        }

        /// <summary>
        /// Reads V[i + 1] for i up to n - 1, so V must hold n + 1 points with the first vertex
        /// repeated at the end. An edge crossing P's height upward with P on its left adds one, and
        /// an edge crossing downward with P on its right subtracts one. All comparisons use a 1E-06
        /// tolerance, and any nonzero total counts as inside.
        /// </summary>
        public static bool IsInPolygon(Point2d[] V, Point2d P, int n)
        {
            int windingNumber = 0;
            for (var i = 0; i < n; i++)
            {
                if (DoubleExtensions.SmallerOrEqual(V[i].Y, P.Y, 1E-06))
                {
                    if (DoubleExtensions.Larger(V[i + 1].Y, P.Y, 1E-06))
                    {
                        if (DoubleExtensions.Larger(ComputerGraphics.CrossProduct(V[i], V[i + 1], P), 0.0, 1E-06))
                        {
                            windingNumber++;
                        }
                    }
                }
                else if (DoubleExtensions.SmallerOrEqual(V[i + 1].Y, P.Y, 1E-06))
                {
                    if (DoubleExtensions.Smaller(ComputerGraphics.CrossProduct(V[i], V[i + 1], P), 0.0, 1E-06))
                    {
                        windingNumber--;
                    }
                }
            }
            if (windingNumber == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Twice the signed area of the triangle: positive when point is left of the directed line,
        /// negative when right, zero when collinear; e.g. (0,0),(1,0),(0,1) gives 1*1 - 0*0 = 1.
        /// </summary>
        internal static double CrossProduct(Point2d lineStart, Point2d lineEnd, Point2d point)
        {
            return (lineEnd.X - lineStart.X) * (point.Y - lineStart.Y) - (point.X - lineStart.X) * (lineEnd.Y - lineStart.Y);
        }

        /// <summary>
        /// Each pair adds (x2 - x1)(y2 + y1), so the sum is minus twice the signed area and a
        /// positive sum means clockwise; e.g. (0,0),(0,1),(1,1),(1,0),(0,0) gives 0 + 2 + 0 + 0 =
        /// 2. Only consecutive array pairs count, so the closing edge is included only when the
        /// first point is repeated at the end.
        /// </summary>
        public static bool ClockWise2(Point2d[] polygon)
        {
            var sum = 0.0;
            for (var i = 0; i < polygon.Length - 1; i++)
            {
                sum += (polygon[i + 1].X - polygon[i].X) * (polygon[i + 1].Y + polygon[i].Y);
            }
            return sum > 0.0;
        }

        /// <summary>
        /// Bit 1 records a negative cross product and bit 2 a positive one, with modulo wrap-around
        /// so the ring need not be closed. Both bits set returns -1 at once; one sign only returns
        /// 1; all-collinear input or fewer than three points returns 0.
        /// </summary>
        public static int Convex(Point2d[] p)
        {
            var turns = 0;
            var count = p.Length;
            if (count < 3)
            {
                return 0;
            }
            for (var i = 0; i < count; i++)
            {
                var j = (i + 1) % count;
                var k = (i + 2) % count;
                var cross = ((p[j].X - p[i].X) * (p[k].Y - p[j].Y));
                cross -= ((p[j].Y - p[i].Y) * (p[k].X - p[j].X));
                if (cross < 0.0)
                {
                    turns |= 1;
                }
                else if (cross > 0.0)
                {
                    turns |= 2;
                }
                if (turns == 3)
                {
                    return -1;
                }
            }
            if (turns != 0)
            {
                return 1;
            }
            return 0;
        }
    }
}
