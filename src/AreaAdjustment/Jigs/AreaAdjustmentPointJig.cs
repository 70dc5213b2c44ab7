/*
 * Lets the user drag one polyline vertex, together with the indices GetMovedIndices groups with
 * it, or type a target area that AreaAdjustmentUtils.GetPointByArea turns into a position. Update
 * and OnDimensionValueChanged both write one shared point to every index in PointIndexArray.
 */
namespace AreaAdjustment.Jigs
{
    using AreaAdjustment.Utils;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Embedded;

    public class AreaAdjustmentPointJig : AreaAjustmentJigBase
    {
        private int[] PointIndexArray;

        public AreaAdjustmentPointJig(Polyline polyline, int index) : base(polyline)
        {
            // TempPoint starts at the picked vertex rather than at the origin.
            TempPoint = polyline.GetPoint3dAt(index);
            PointIndexArray = GetMovedIndices(polyline, index);
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            return AcquirePoint(prompts,
                ResourceStrings.ReadString(682) +
                ToAreaUnitChineseName(Unit) +
                ResourceStrings.ReadString(577));
        }

        protected override bool Update()
        {
            Polyline thisPolyline = (Polyline)Entity;
            Point2d tempPoint = new Point2d(TempPoint.X, TempPoint.Y);

            foreach (var index in PointIndexArray)
            {
                thisPolyline.SetPointAt(index, tempPoint);
            }
            UpdateDynamicDimension();
            return true;
        }

        protected override void OnDimensionValueChanged(DynamicDimensionChangedEventArgs e)
        {
            double value = e.Value;
            if (Unit == AreaUnit.Mu)
            {
                value = MuToSqureMeter(value);
            }
            var point = AreaAdjustmentUtils.GetPointByArea((Polyline)Entity, value, PointIndexArray);
            // A null result marks the area as unreachable and leaves the vertices where they were;
            // otherwise TempPoint is updated too, so it matches the vertices written below.
            if (point == null)
            {
                Achievable = false;
                return;
            }
            Achievable = true;
            TempPoint = point.Value;
            foreach (var index in PointIndexArray)
            {
                ((Polyline)Entity).SetPointAt(index, new Point2d(TempPoint.X, TempPoint.Y));
            }
        }
    }
}
