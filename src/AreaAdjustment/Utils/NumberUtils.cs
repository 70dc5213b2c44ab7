/*
 * Converts between nullable numbers and booleans for flag storage: null or zero gives false, any
 * other value gives true, and true maps back to 1, false to 0.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace AreaAdjustment.Utils
{
    public static class NumberUtils
    {
        public static bool NumberToBool(decimal? number)
        {
            if (number.HasValue)
            {
                return number.Value != 0;
            }
            return false;
        }

        public static bool NumberToBool(int? number)
        {
            if (number.HasValue)
            {
                return number.Value != 0;
            }
            return false;
        }

        public static int BoolToNumber(bool b)
        {
            return b ? 1 : 0;
        }
    }
}
