/*
 * Lets the user drag one edge of a polyline parallel to itself, or type a target area, while the
 * edge's two ends stay on the lines of the neighbouring side edges. Init walks backward and
 * forward from the picked edge over vertices collinear with it, splitting them into a stationary
 * end group, a moving end group and the interior vertices between them. It also builds helper
 * lines for the two side edges and an assist line. Update projects the cursor onto the assist line
 * and slides the edge there, while OnDimensionValueChanged places the edge from an area computed
 * by AreaAdjustmentUtils. Both keep interior vertices at their original fractions along the edge.
 */
namespace AreaAdjustment.Jigs
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using System.Linq;
    using AreaAdjustment.Utils;
    using Embedded;

    public class AreaAdjustmentEdgeJig : AreaAjustmentJigBase, System.IDisposable
    {
        /// <summary>
        /// The cursor position projected onto AssistantLine; Init sets it first to the midpoint
        /// between the two end vertices.
        /// </summary>
        private Point3d TemporaryAssistPoint;
        /// <summary>
        /// Direction of the originally picked edge, from vertex edgeIndex to the next vertex; used
        /// for the collinearity tests and to keep ReferenceLine parallel to that edge.
        /// </summary>
        private Vector3d BaseEdgeDirection;
        /// <summary>
        /// Indices of the end group on the backward side; Update places these vertices on
        /// LeftStationaryLine, and MovingIndex vertices on RightStationaryLine.
        /// </summary>
        private int[] StationaryIndex;
        private int[] MovingIndex;
        private int[] OnBaseEdgeIndex;
        /// <summary>
        /// Fraction of the end-to-end distance at which each OnBaseEdgeIndex vertex sat, matched to
        /// that array by position.
        /// </summary>
        private double[] BaseEdgeParameters;
        private Line LeftStationaryLine;
        private Line RightStationaryLine;
        /// <summary>
        /// Line the cursor is projected onto: from the edge midpoint toward the crossing of the two
        /// side lines, or parallel to the left side when they do not cross.
        /// </summary>
        private Line AssistantLine;
        private Line ReferenceLine;

        public AreaAdjustmentEdgeJig(Polyline polyline, int edgeIndex) : base(polyline)
        {
            Init(edgeIndex);
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            return AcquirePoint(prompts,
                ResourceStrings.ReadString(552) +
                ToAreaUnitChineseName(Unit) +
                ResourceStrings.ReadString(577));
        }

        protected override bool Update()
        {
            // 计算出辅助点，辅助线和变动的线的交点
            TemporaryAssistPoint = AssistantLine.GetClosestPointTo(TempPoint, true);
            ReferenceLine.StartPoint = TemporaryAssistPoint;
            // ReferenceLine becomes a line through the projected point parallel to the original
            // edge; crossing it with both side lines, extended, gives the new edge ends.
            ReferenceLine.EndPoint = TemporaryAssistPoint + BaseEdgeDirection;
            Point3dCollection leftPintOfEdge = new Point3dCollection();
            ReferenceLine.IntersectWith(LeftStationaryLine, Intersect.ExtendBoth, leftPintOfEdge, System.IntPtr.Zero, System.IntPtr.Zero);
            Point3dCollection rightPointOfEdge = new Point3dCollection();
            ReferenceLine.IntersectWith(RightStationaryLine, Intersect.ExtendBoth, rightPointOfEdge, System.IntPtr.Zero, System.IntPtr.Zero);

            // 对变动的顶点集合，根据比例关系计算出新的顶点，并对应设置
            if (leftPintOfEdge.Count > 0 && rightPointOfEdge.Count > 0)
            {
                // Reached only when both side lines cross the reference line; if either is
                // parallel to it, the polyline keeps its last shape and Update still returns true.
                Point3d leftPoint = leftPintOfEdge[0];
                Point3d rightPoint = rightPointOfEdge[0];
                Polyline polyline = Polyline;
                for (int i = 0; i < OnBaseEdgeIndex.Length; i++)
                {
                    double p = BaseEdgeParameters[i];
                    // With leftPoint (0,0), rightPoint (20,0) and p 0.25, the vertex lands at
                    // (5,0), so interior vertices keep their relative spacing as the edge
                    // stretches or shrinks.
                    Point3d newPoint = leftPoint + (rightPoint - leftPoint) * p;
                    polyline.SetPointAt(OnBaseEdgeIndex[i], new Point2d(newPoint.X, newPoint.Y));
                }

                //设置静止的特征顶点
                foreach (int i in StationaryIndex)
                {
                    polyline.SetPointAt(i, new Point2d(leftPoint.X, leftPoint.Y));
                }

                foreach (int i in MovingIndex)
                {
                    polyline.SetPointAt(i, new Point2d(rightPoint.X, rightPoint.Y));
                }

                // The dynamic dimension is refreshed only after the vertices have moved.
                UpdateDynamicDimension();
            }
            return true;
        }

        protected override void OnDimensionValueChanged(DynamicDimensionChangedEventArgs e)
        {
            // The typed value is converted by MuToSqureMeter when Unit is AreaUnit.Mu, before it
            // is passed to GetEdgePointsByArea.
            double v = e.Value;
            if (Unit == AreaUnit.Mu)
            {
                v = MuToSqureMeter(v);
            }

            // Named by their start vertex, these are the same two side segments Init used; adding
            // NumberOfVertices before the modulo keeps index 0 from turning into -1.
            int previousEdgeIndex = (StationaryIndex.Last() - 1 + Polyline.NumberOfVertices) % Polyline.NumberOfVertices;
            int nextEdgeIndex = MovingIndex.Last() % Polyline.NumberOfVertices;
            Point3d[] newKeyPointsOfBaseEdge = AreaAdjustmentUtils
                .GetEdgePointsByArea(
                    (Polyline)Entity,
                    v,
                    StationaryIndex.Last(),
                    previousEdgeIndex,
                    nextEdgeIndex);
            // Any result other than two points marks the area as unreachable and leaves the
            // vertices untouched; otherwise point 0 goes to the stationary group and point 1 to
            // the moving group.
            if (newKeyPointsOfBaseEdge.Length != 2)
            {
                Achievable = false;
                return;
            }
            Achievable = true;
            //设置基本估计的定点
            foreach (int i in StationaryIndex)
            {
                Polyline.SetPointAt(i, new Point2d(newKeyPointsOfBaseEdge[0].X, newKeyPointsOfBaseEdge[0].Y));
            }

            foreach (int i in MovingIndex)
            {
                Polyline.SetPointAt(i, new Point2d(newKeyPointsOfBaseEdge[1].X, newKeyPointsOfBaseEdge[1].Y));
            }

            //设置变动线段定点
            for (int i = 0; i < OnBaseEdgeIndex.Length; i++)
            {
                // Interior vertices are spread by the same fractions Update uses.
                double p = BaseEdgeParameters[i];
                Point3d newPoint = newKeyPointsOfBaseEdge[0] + (newKeyPointsOfBaseEdge[1] - newKeyPointsOfBaseEdge[0]) * p;
                Polyline.SetPointAt(OnBaseEdgeIndex[i], new Point2d(newPoint.X, newPoint.Y));
            }
        }

        /// <summary>
        /// Disposes the four helper lines made in Init, which this class uses only for geometry
        /// queries.
        /// </summary>
        public void Dispose()
        {
            LeftStationaryLine.Dispose();
            RightStationaryLine.Dispose();
            AssistantLine.Dispose();
            ReferenceLine.Dispose();
        }

        private void Init(int EdgeIndex)
        {
            Polyline thisPolyline = Polyline;
            Point3d pointA = thisPolyline.GetPoint3dAt(EdgeIndex);
            // The picked edge runs from vertex edgeIndex to the next vertex, wrapping to vertex 0
            // after the last.
            Point3d pointB = thisPolyline.GetPoint3dAt((EdgeIndex + 1) % thisPolyline.NumberOfVertices);
            BaseEdgeDirection = pointB - pointA;

            //首先计算不会移动的点，以及可以直接通过面积平移计算的点
            //初始化为不会变动的点
            var currentIndex = EdgeIndex;
            var staticIndexList = new System.Collections.Generic.List<int>();
            var baseEdgePointsIndexList = new System.Collections.Generic.List<int>();
            var movingIndexList = new System.Collections.Generic.List<int>();

            // The condition stays true because indices stay non-negative; each walk ends only at
            // its break.
            while (currentIndex >= 0)
            {
                var nonCoincidentIndices = GetPreviousMovedIndices(thisPolyline, currentIndex, true);
                // lastIndex is the vertex just before the current group; measuring always from the
                // original pointA lets the walk take in a run of collinear vertices group by group
                // until one leaves the line.
                var lastIndex = (nonCoincidentIndices.Last() - 1 + thisPolyline.NumberOfVertices) % thisPolyline.NumberOfVertices;
                var lastPoint = thisPolyline.GetPoint3dAt(lastIndex);
                var direction = pointA - lastPoint;
                if (direction.IsParallelTo(BaseEdgeDirection))
                {
                    // 是和需要变更的的直是位于同一个直线上的边，所以指针继续下一移动
                    baseEdgePointsIndexList.AddRange(nonCoincidentIndices);
                    currentIndex = lastIndex;
                    continue;
                }

                //碰到了不能平移的点
                staticIndexList.AddRange(nonCoincidentIndices);
                break;
            }

            // Mirror walk forward from the edge's second vertex, measuring from pointB to the
            // vertex after each group.
            currentIndex = (EdgeIndex + 1) % thisPolyline.NumberOfVertices;
            while (currentIndex >= 0)
            {
                var nonCoincidentIndices = GetNextMovedIndices(thisPolyline, currentIndex, true);
                var lastIndex = (nonCoincidentIndices.Last() + 1) % thisPolyline.NumberOfVertices;
                var lastPoint = thisPolyline.GetPoint3dAt(lastIndex);
                var direction = lastPoint - pointB;
                if (direction.IsParallelTo(BaseEdgeDirection))
                {
                    // 是和需要变更的的直是位于同一个直线上的边，所以指针继续下一移动
                    baseEdgePointsIndexList.AddRange(nonCoincidentIndices);
                    currentIndex = lastIndex;
                    continue;
                }
                //碰到了不能平移的点
                movingIndexList.AddRange(nonCoincidentIndices);
                break;
            }

            StationaryIndex = staticIndexList.ToArray();
            MovingIndex = movingIndexList.ToArray();
            OnBaseEdgeIndex = baseEdgePointsIndexList.ToArray();
            // The first index of each end group becomes an end point, so the span covers every
            // collinear vertex; e.g. if vertices 2 to 5 lie on one line, 1 and 6 lie off it and
            // each group holds one vertex, picking edge 3 makes 2 and 5 the ends and 3 and 4
            // interior.
            pointA = thisPolyline.GetPoint3dAt(staticIndexList[0]);
            pointB = thisPolyline.GetPoint3dAt(movingIndexList[0]);
            ReferenceLine = new Line(pointA, pointB);
            TemporaryAssistPoint = pointA + (pointB - pointA) / 2;

            //计算基线上的辅助点的比例
            var paramList = new System.Collections.Generic.List<double>();
            var baseDirection = pointB - pointA;
            var baseDistance = baseDirection.Length;
            foreach (var i in OnBaseEdgeIndex)
            {
                var point = thisPolyline.GetPoint3dAt(i);
                var distance = (point - pointA).Length;
                // Distances are measured from the stationary end, so 0 is that end and 1 the
                // moving end; a vertex 3 units along a 12-unit span gets 0.25.
                var p = distance / baseDistance;
                paramList.Add(p);
            }
            BaseEdgeParameters = paramList.ToArray();

            //计算用于求交点的左右辅助线段
            var leftIndex = (StationaryIndex.Last() - 1 + thisPolyline.NumberOfVertices) % thisPolyline.NumberOfVertices;
            var leftPoint = thisPolyline.GetPoint3dAt(leftIndex);
            LeftStationaryLine = new Line(leftPoint, pointA);
            var rightIndex = (MovingIndex.Last() + 1) % thisPolyline.NumberOfVertices;
            var rightPoint = thisPolyline.GetPoint3dAt(rightIndex);
            RightStationaryLine = new Line(pointB, rightPoint);
            var pt = new Point3dCollection();
            LeftStationaryLine.IntersectWith(RightStationaryLine, Intersect.ExtendBoth, pt, System.IntPtr.Zero, System.IntPtr.Zero);

            //对于辅助线段，会存在两条静止线段相交或者重合的情况，根据这两个情况对辅助线来进行处理
            //当左右静止的两条边相交的时候，将基线的中点与相交点连线作为辅助线
            if (pt.Count == 0)
            {
                // Parallel side lines give no crossing, so the assist line runs from the midpoint
                // along the left side's direction.
                AssistantLine = new Line(TemporaryAssistPoint, TemporaryAssistPoint + (LeftStationaryLine.EndPoint - LeftStationaryLine.StartPoint));
            }
            else
            {
                AssistantLine = new Line(TemporaryAssistPoint, pt[0]);
            }
        }
    }
}
