/*
 * Builds a selection filter from two DxfCode.Start entity-type values placed between two
 * DxfCode.Operator entries, with every value read from ResourceStrings.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Embedded;

namespace AreaAdjustment.Utils
{
    public static class SelectionFilterUtils
    {
        public static SelectionFilter OnlySelectPolylineAndPolyline2d()
        {
            // The operator entries sit before and after the two type entries, so the filter reads
            // the pair as one grouped condition.
            TypedValue[] filterlist = new TypedValue[]{
                new TypedValue((int)DxfCode.Operator, ResourceStrings.ReadString(630)),
                new TypedValue((int)DxfCode.Start, ResourceStrings.ReadString(637)),
                    new TypedValue((int)DxfCode.Start, ResourceStrings.ReadString(658)),
                new TypedValue((int)DxfCode.Operator, ResourceStrings.ReadString(675))
                };
            SelectionFilter filter = new SelectionFilter(filterlist);
            return filter;
        }
    }
}
