/*
 * Lets the user slide one end of a closed polyline edge along that edge's line, either by dragging
 * or by typing a target area, while vertices on the same line between the two ends keep their
 * relative positions. Construction scans outward from the edge to find the vertex group at each
 * end of the collinear run. It also records each inner vertex's fractional distance along the run.
 * Update projects the cursor onto the run's line and moves the dragged end group there, while
 * OnDimensionValueChanged asks AreaAdjustmentUtils for the point giving the typed area; both then
 * reposition the inner vertices from the stored ratios.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AreaAdjustment.Utils;

namespace AreaAdjustment.Jigs
{
    public class AreaAdjustmentEdgePointJig : AreaAjustmentJigBase, IDisposable
    {
        /// <summary>
        /// Helper line from the start group point to the end group point; it is never added to a
        /// database and serves only as the projection target for the cursor.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.Line _line;
        private bool _isStart;
        /// <summary>
        /// Indices moved together as the run's start, as returned by GetPreviousMovedIndices;
        /// element 0 is read as the group's position.
        /// </summary>
        private int[] _startIndices;
        private int[] _endIndices;
        /// <summary>
        /// Vertices found between the start and end groups; _ratios holds, at the same position,
        /// each one's distance from the start divided by the run length.
        /// </summary>
        private int[] _onLineIndices;
        private double[] _ratios;

        public AreaAdjustmentEdgePointJig(Polyline polyline, int edgeIndex, int vertexIndex) : base(polyline)
        {
            InitializeMovedIndices(edgeIndex, vertexIndex);
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // The prompt text embeds the name of the current area unit.
            return AcquirePoint(prompts, "\n请输入按"+ToAreaUnitChineseName(Unit) + "进行的面积值: ");
        }

        protected override bool Update()
        {
            // Passing true extends the line, so the end can be dragged past the other end or
            // beyond the original run while staying on the edge's line.
            var projectPt = _line.GetClosestPointTo(TempPoint, true);
            var projectPt2 = new Autodesk.AutoCAD.Geometry.Point2d(projectPt.X, projectPt.Y);
            var polyline = Polyline;
            var indies = _isStart ? _startIndices : _endIndices;
            foreach (var index in indies)
            {
                polyline.SetPointAt(index, projectPt2);
            }

            // The fixed end is read back from the polyline, while the moving end uses the
            // projected point just written.
            var p0 = _isStart ? projectPt : polyline.GetPoint3dAt(_startIndices[0]);
            var p1 = _isStart ? polyline.GetPoint3dAt(_endIndices[0]) : projectPt;
            for (int i = 0; i < _onLineIndices.Length; i++)
            {
                var r = _ratios[i];
                // Example: start (0,0), end (10,0), inner vertex at ratio 0.4; dragging the start
                // to (-10,0) places it at -10 + 20 × 0.4 = -2.
                var pt = p0 + (p1 - p0) * r;
                polyline.SetPointAt(_onLineIndices[i], new Autodesk.AutoCAD.Geometry.Point2d(pt.X, pt.Y));
            }

            UpdateDynamicDimension();
            return true;
        }

        protected override void OnDimensionValueChanged(DynamicDimensionChangedEventArgs e)
        {
            var areaValue = e.Value;
            // A value typed in mu is converted to square meters before solving; other units are
            // passed on unchanged.
            if (Unit == AreaUnit.Mu)
            {
                areaValue = MuToSqureMeter(areaValue);
            }
            var polyline = Polyline;
            var p0 = polyline.GetPoint3dAt(_startIndices[0]);
            var p1 = polyline.GetPoint3dAt(_endIndices[0]);
            var line = new LineSegment3d(p0, p1);

            var pt = _isStart ? p0 : p1;
            // The neighbour just outside the collinear run on the moving side: the vertex before
            // the start group when the start moves, the vertex after the end group when the end
            // moves.
            var oppPtIndex = _isStart ? (_startIndices.Last() - 1 + polyline.NumberOfVertices) % polyline.NumberOfVertices : (_endIndices.Last() + 1) % polyline.NumberOfVertices;
            var oppPt = polyline.GetPoint3dAt(oppPtIndex);
            var movedPoint = AreaAdjustmentUtils.GetPointAlongEdgeByArea(areaValue, polyline, line, pt, oppPt);
            // No point along the edge yields the requested area, so the vertices are left as they
            // are and Achievable is cleared.
            if (movedPoint == null)
            {
                Achievable = false;
                return;
            }
            Achievable = true;
            var indies = _isStart ? _startIndices : _endIndices;
            foreach (var index in indies)
            {
                polyline.SetPointAt(index, new Autodesk.AutoCAD.Geometry.Point2d(movedPoint.Value.X, movedPoint.Value.Y));
            }

            var pt0 = _isStart ? movedPoint.Value : polyline.GetPoint3dAt(_startIndices[0]);
            var pt1 = _isStart ? polyline.GetPoint3dAt(_endIndices[0]) : movedPoint.Value;
            for (int i = 0; i < _onLineIndices.Length; i++)
            {
                var r = _ratios[i];
                var newPt = pt0 + (pt1 - pt0) * r;
                polyline.SetPointAt(_onLineIndices[i], new Autodesk.AutoCAD.Geometry.Point2d(newPt.X, newPt.Y));
            }
        }

        private void InitializeMovedIndices(int edgeIndex, int vertexIndex)
        {
            var polyline = Polyline;
            // Edge i runs from vertex i to vertex i+1, so picking the vertex equal to edgeIndex
            // moves the start; any other vertexIndex moves the end.
            _isStart = edgeIndex == vertexIndex;
            var p0 = polyline.GetPoint3dAt(edgeIndex);
            var p1 = polyline.GetPoint3dAt((edgeIndex + 1) % polyline.NumberOfVertices);
            var edgeDir = p1 - p0;
            var startIndices = new List<int>();
            var endIndices = new List<int>();
            var onLineIndices = new List<int>();
            var index = edgeIndex;
            // The scan leaves only through break, at the first group whose previous neighbour is
            // off the edge's line; that group becomes the start.
            while (index >= 0)
            {
                var movedIndies = GetPreviousMovedIndices(polyline, index, true);
                var prevIndex = (movedIndies.Last() - 1 + polyline.NumberOfVertices) % polyline.NumberOfVertices;
                var prevPt = polyline.GetPoint3dAt(prevIndex);
                // The direction is measured from the edge start p0, so a neighbour counts as on
                // the run when it lies on the edge's line; IsParallelTo also accepts the opposite
                // direction.
                var currentDir = p0 - prevPt;
                if (currentDir.IsParallelTo(edgeDir))
                {
                    onLineIndices.AddRange(movedIndies);
                    index = prevIndex;
                }
                else
                {
                    startIndices.AddRange(movedIndies);
                    break;
                }
            }

            // The forward scan mirrors the backward one: groups whose next neighbour stays on the
            // line become inner vertices, and the first that leaves it becomes the end.
            index = (edgeIndex + 1) % polyline.NumberOfVertices;
            while (index >= 0)
            {
                var movedIndies = GetNextMovedIndices(polyline, index, true);
                var nextIndex = (movedIndies.Last() + 1) % polyline.NumberOfVertices;
                var nextPt = polyline.GetPoint3dAt(nextIndex);
                var currentDir = nextPt - p1;
                if (currentDir.IsParallelTo(edgeDir))
                {
                    onLineIndices.AddRange(movedIndies);
                    index = nextIndex;
                }
                else
                {
                    endIndices.AddRange(movedIndies);
                    break;
                }
            }

            _startIndices = startIndices.ToArray();
            _endIndices = endIndices.ToArray();
            _onLineIndices = onLineIndices.ToArray();

            p0 = polyline.GetPoint3dAt(startIndices[0]);
            p1 = polyline.GetPoint3dAt(endIndices[0]);
            _line = new Autodesk.AutoCAD.DatabaseServices.Line(p0, p1);

            var ratios = new List<double>();
            var d = p1 - p0;
            var dLength = d.Length;
            foreach (int idx in _onLineIndices)
            {
                var p = polyline.GetPoint3dAt(idx);
                var length = (p - p0).Length;
                // The distance is unsigned, so each ratio assumes the inner vertex lies between
                // the start and end points.
                var ratio = length / dLength;
                ratios.Add(ratio);
            }
            _ratios = ratios.ToArray();

            // The jig begins from the picked vertex's current position.
            TempPoint = polyline.GetPoint3dAt(vertexIndex);
        }

        public void Dispose()
        {
            // The jig owns _line because it never enters the database, so it must be disposed
            // here.
            _line.Dispose();
        }
    }
}
