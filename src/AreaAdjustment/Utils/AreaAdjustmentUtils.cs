/*
 * Computes where to move polygon vertices or edges so that a closed polyline reaches a target
 * area. The public entry points compare the target with the polyline's current Area. They reduce
 * it to a positive difference plus a grow-or-shrink flag, then delegate to geometric workers that
 * place new points using triangle relations. Whether a move goes outward or inward comes from an
 * edge's perpendicular in the XY plane, flipped according to the winding reported by
 * GeometryUtils.IsPolygonClockWise. Results are returned as new points; the polylines passed in
 * are only read.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AreaAdjustment.Utils
{
    /// <summary>
    /// Stateless helpers: every method is static and the public constructor does nothing.
    /// </summary>
    public class AreaAdjustmentUtils
    {
        public AreaAdjustmentUtils()
        {
        }

        public static bool IsPolylineGeometricClosed(Polyline polyline)
        {
            return polyline.Closed || (polyline.StartPoint == polyline.EndPoint);
        }

        public static bool IsPolyline2dGeometricClosed(Polyline2d polyline2d)
        {
            return polyline2d.Closed || (polyline2d.StartPoint == polyline2d.EndPoint);
        }

        /// <summary>
        /// Returns false and leaves area at 0 for an open polyline, so callers can test closure and
        /// read the area in one call.
        /// </summary>
        public static bool GetArea(Polyline polyline, out double area)
        {
            area = 0;
            if (!IsPolylineGeometricClosed(polyline))
            {
                return false;
            }
            area = polyline.Area;
            return true;
        }

        /// <summary>
        /// Half the magnitude of the cross product of the two edges leaving pt1, so the result is
        /// unsigned whatever the vertex order; e.g. (0,0),(4,0),(0,3) gives |(0,0,12)| / 2 = 6.
        /// </summary>
        public static double GetTriangleArea(Point3d pt1, Point3d pt2, Point3d pt3)
        {
            var v1 = pt1.GetVectorTo(pt2);
            var v2 = pt1.GetVectorTo(pt3);
            return v1.CrossProduct(v2).Length / 2;
        }

        public static double GetTrapezoidArea(LineSegment3d topLine, LineSegment3d baseLine)
        {
            // Takes the height as the shortest distance between the two segments; e.g. lengths 4
            // and 6 at distance 2 give (4 + 6) * 2 / 2 = 10.
            Double h = topLine.GetDistanceTo(baseLine);
            return (topLine.Length + baseLine.Length) * h / 2;
        }

        public static Point3d GetPointByArea(Point3d pt1, Point3d pt2, Point3d pt3src, double area, Vector3d moveDirection)
        {
            // Places a point whose triangle with base pt1–pt2 has the given area: height = 2 *
            // area / base, e.g. base 4 and area 6 give height 3. Coincident pt1 and pt2 make the
            // height infinite.
            double bottomLength = pt1.DistanceTo(pt2);
            double pt3Height = area * 2 / bottomLength;

            var line = new Line3d(pt1, pt2);

            // The height is measured from the foot of pt3src on the infinite line through pt1 and
            // pt2, along the normalised moveDirection, not from pt3src itself.
            var proj = line.GetClosestPointTo(pt3src).Point;

            var pt3Bottom = proj + moveDirection.GetNormal() * pt3Height;
            return pt3Bottom;
        }

        /// <summary>
        /// Moves one vertex so the polygon reaches expectArea. The polygon without pt3src is kept
        /// fixed, and the returned point forms with pt1–pt2 a triangle whose area is the shortfall
        /// or excess.
        /// </summary>
        public static Point3d? GetPointByArea(double expectArea, Polyline selectedRegion, Point3d pt1, Point3d pt2, Point3d pt3src)
        {
            double regionArea;
            AreaAdjustmentUtils.GetArea(selectedRegion, out regionArea);
            // Within 1e-6 of the target, the vertex stays where it is.
            if (regionArea.EqualsWithTolerance(expectArea, 1e-6))
            {
                return pt3src;
            }
            double diffArea;
            using (var poly = new Polyline())
            {
                int poIndex = 0;
                // Rebuilds the polygon in the same order with every vertex equal to pt3src
                // dropped; bulges are written as 0, so arcs become straight edges.
                for (int i = 0; i < selectedRegion.NumberOfVertices; i++)
                {
                    var p = selectedRegion.GetPoint3dAt(i);
                    if (!pt3src.IsEqualTo(p))
                    {
                        poly.AddVertexAt(poIndex, selectedRegion.GetPoint2dAt(i), 0, 0, 0);
                        poIndex++;
                    }
                }

                var polyArea = poly.Area;
                var clockWise = GeometryUtils.IsPolygonClockWise(poly);
                var v1 = pt2 - pt1;
                // v1 × Z is the in-plane perpendicular on the right of travel from pt1 to pt2,
                // e.g. (1,0,0) × (0,0,1) = (0,-1,0).
                var v2 = v1.CrossProduct(Vector3d.ZAxis).GetNormal();
                // With pt1 before pt2 in vertex order, a clockwise polygon's interior lies on that
                // right side. Growing therefore needs the triangle outside, flipped for clockwise;
                // shrinking needs it inside, flipped for counter-clockwise. E.g. expectArea 10
                // with polyArea 7 adds a triangle of area 3 outside.
                if (expectArea > polyArea)
                {
                    diffArea = expectArea - polyArea;
                    if (clockWise)
                    {
                        v2 *= -1;
                    }
                }
                else
                {
                    diffArea = polyArea - expectArea;
                    if (!clockWise)
                    {
                        v2 *= -1;
                    }
                }
                return GetPointByArea(pt1, pt2, pt3src, diffArea, v2);
            }
        }

        /// <summary>
        /// If you select the corners of the polygon (the edges forming an angle), the result doesn't changed.
        /// So this operation just applied on the middle edges.
        /// </summary>
        /// <param name="polygon"></param>
        /// <param name="expectArea"></param>
        /// <param name="moveIndices"></param>
        /// <returns></returns>
        public static Point3d? GetPointByArea(Polyline polygon, double expectArea, int[] moveIndices)
        {
            // Walks backwards from the first moved index, wrapping modulo the vertex count, to the
            // nearest vertex not being moved; e.g. 5 vertices with moveIndices {0} give prevIndex
            // 4.
            var prevIndex = moveIndices[0];
            do
            {
                prevIndex = (prevIndex - 1 + polygon.NumberOfVertices) % polygon.NumberOfVertices;
            } while (moveIndices.Contains(prevIndex));

            // Same walk forwards from the last moved index; with {0} of 5 vertices, nextIndex
            // becomes 1.
            var nextIndex = moveIndices[moveIndices.Length - 1];
            do
            {
                nextIndex = (nextIndex + 1) % polygon.NumberOfVertices;
            } while (moveIndices.Contains(nextIndex));

            // Only the first moved vertex's position is used as the point to move.
            Point3d pt3Source = polygon.GetPoint3dAt(moveIndices[0]);
            var pt1 = polygon.GetPoint3dAt(prevIndex);
            var pt2 = polygon.GetPoint3dAt(nextIndex);
            return GetPointByArea(expectArea, polygon, pt1, pt2, pt3Source);
        }

        /// <summary>
        /// Find d1 d2 location. Rules:
        /// 1. the corsponding d1 d2 should be both on the source segment.
        /// 2. The d1/d2 should be both on teh given length line of prev/next segment.
        /// 3. area of the result should be expectArea.
        /// </summary>
        /// <param name="polygon"></param>
        /// <param name="prevSegment"></param>
        /// <param name="nextSegment"></param>
        /// <param name="sourceSegment"></param>
        /// <param name="expectArea"></param>
        /// <param name="arealarger"></param>
        /// <returns></returns>
        public static Point3d[] GetEdgePointsByArea(Polyline polygon, LineSegment3d prevSegment, LineSegment3d nextSegment, LineSegment3d sourceSegment, double expectArea, bool arealarger)
        {
            // The normal is perpendicular to the source edge on the right of its direction. It is
            // turned to point outward when arealarger and inward otherwise, using the same winding
            // rule as the single-vertex case.
            var clockWise = GeometryUtils.IsPolygonClockWise(polygon);
            //movedirection
            var v = sourceSegment.Direction;
            var v1 = v.CrossProduct(Vector3d.ZAxis);
            Vector3d normal = v1.GetNormal();
            if (arealarger)//outside 
            {
                if (clockWise) normal *= -1;
            }
            else if (!clockWise) normal *= -1;

            //next/prevet line length
            var prevLine = prevSegment.GetLine();
            var nextLine = nextSegment.GetLine();
            // The infinite lines through the previous and next segments meet at the apex of the
            // triangle that the source edge cuts off; no intersection means they are parallel.
            var intersections = prevLine.IntersectWith(nextLine);
            if (intersections == null || !intersections.Any())//parallel
            {
                // With parallel neighbours the strip added or removed is a parallelogram, so the
                // shift along the normal is area / source length, e.g. 12 / 4 = 3. The shifted
                // copy of the source line is then intersected with both neighbour lines.
                var len = expectArea / sourceSegment.Length;
                var startPt = sourceSegment.StartPoint + normal * len;
                var tempLine = new Line3d(startPt, sourceSegment.Direction);
                var d1All = tempLine.IntersectWith(prevLine);
                var d2All = tempLine.IntersectWith(nextLine);
                if (d1All != null && d1All.Any() && d2All != null && d2All.Any())
                {
                    return new[] { d1All[0], d2All[0] };
                }
                else
                {
                    // An empty array signals that no solution was found.
                    return new Point3d[0];
                }
                
            }
            // td is the area of the triangle between the source edge and the apex.
            var intersectionPt = intersections[0];
            //is it on the source segment or its extension?
            var td = GetTriangleArea(sourceSegment.StartPoint, sourceSegment.EndPoint, intersectionPt);
            var testLine = sourceSegment.GetLine();
            var proj = testLine.GetClosestPointTo(intersectionPt).Point;
            var vt = proj.GetVectorTo(intersectionPt);
            // When the apex lies on the normal's side, moving the edge toward it shrinks the
            // cut-off triangle; otherwise the triangle grows.
            var onSource = normal.IsCodirectionalTo(vt);
            double px, py;
            if (onSource)
            {
                // No more than the whole triangle can be removed, so an empty result is returned.
                if (td < expectArea)
                {
                    return new Point3d[0];
                }
                // Triangles sharing the apex and its angle scale in area with the square of their
                // sides. The new sides are the old distances times sqrt of the area ratio, e.g. td
                // 16 minus 12 gives factor sqrt(4 / 16) = 0.5.
                px = Math.Sqrt((td - expectArea) / td) * intersectionPt.DistanceTo(prevSegment.EndPoint);
                py = Math.Sqrt((td - expectArea) / td) * intersectionPt.DistanceTo(nextSegment.StartPoint);
            }
            else
            {
                // Moving away from the apex enlarges the triangle, e.g. td 16 plus 9 gives factor
                // sqrt(25 / 16) = 1.25.
                px = Math.Sqrt((td + expectArea) / td) * intersectionPt.DistanceTo(prevSegment.EndPoint);
                py = Math.Sqrt((td + expectArea) / td) * intersectionPt.DistanceTo(nextSegment.StartPoint);
            }
            // The new endpoints lie on the rays from the apex through prevSegment's end and
            // through nextSegment's start.
            var endPt1 = intersectionPt + (intersectionPt.GetVectorTo(prevSegment.EndPoint)).GetNormal() * px;
            var endPt2 = intersectionPt + (intersectionPt.GetVectorTo(nextSegment.StartPoint)).GetNormal() * py;
            return new [] { endPt1, endPt2 };
        }

        /// <summary>
        /// Find d1 d2 location. Rules:
        /// 1. the corsponding d1 d2 should be both on the source segment.
        /// 2. The d1/d2 should be both on teh given length line of prev/next segment.
        /// 3. area of the result should be expectArea.
        /// </summary>
        /// <param name="polygon"></param>
        /// <param name="sourceLine"></param>
        /// <param name="nextLine"></param>
        /// <param name="prevLine"></param>
        /// <param name="expectArea"></param>
        /// <returns></returns>
        public static Point3d[] GetEdgePointsByArea(double expectArea, Polyline polygon, LineSegment3d prevLine, LineSegment3d nextLine, LineSegment3d sourceLine)
        {
            //if expectArea == area
            double area;
            GetArea(polygon, out area);
            // An exact match returns the source edge unchanged.
            if (area == expectArea)
            {
                return new[] { sourceLine.StartPoint, sourceLine.EndPoint };
            }

            var areaLarger = false;
            // Converts the target into a positive difference plus a grow flag, e.g. area 50 and
            // target 60 give 10 with areaLarger true.
            if (expectArea > area)
            {
                areaLarger = true;
                expectArea = expectArea - area;
            }
            else
            {
                areaLarger = false;
                expectArea = area - expectArea;
            }

            return GetEdgePointsByArea(polygon, prevLine, nextLine, sourceLine, expectArea, areaLarger);
        }

        public static Point3d[] GetEdgePointsByArea(Polyline polygon, double expectArea, int edgeIndex, int previousEdgeIndex, int nextEdgeIndex)
        {
            // The neighbour edges come from the polyline's segments, while the source edge is
            // built from the vertices at edgeIndex and nextEdgeIndex.
            var prevLine = polygon.GetLineSegmentAt(previousEdgeIndex);
            var nextLine = polygon.GetLineSegmentAt(nextEdgeIndex);

            Point3d startPoint = polygon.GetPoint3dAt(edgeIndex);
            Point3d endPoint = polygon.GetPoint3dAt(nextEdgeIndex);
            var sourceLine = new LineSegment3d(startPoint, endPoint);

            return GetEdgePointsByArea(expectArea, polygon, prevLine, nextLine, sourceLine);
        }


        public static Point3d? GetPointAlongEdgeByArea(Polyline polygon, LineSegment3d sourceLine, Point3d movedVertex, Point3d connectVertex, double area, bool arealarger)
        {
            // Slides movedVertex along the edge so that the triangle with apex connectVertex
            // changes by area. The base change is 2 * area / the apex's distance to the edge's
            // line, e.g. area 6 at distance 3 gives 4.
            var disToPt = sourceLine.GetLine().GetDistanceTo(connectVertex);
            var diffLength = area * 2 / disToPt;

            Point3d connectingPoint;
            // connectingPoint is the end of sourceLine that stays fixed.
            if (sourceLine.StartPoint == movedVertex)
            {
                connectingPoint = sourceLine.EndPoint;
            }
            else
            {
                connectingPoint = sourceLine.StartPoint;
            }
            //v1 move to
            Vector3d v1;
            //scan follow the vertext sequenec
            if (arealarger)
            {
                // Growing pushes movedVertex away from the fixed end; shrinking pulls it toward
                // it.
                v1 = connectingPoint.GetVectorTo(movedVertex);
            }
            else v1 = movedVertex.GetVectorTo(connectingPoint);

            //pit vertex
            Point3d end1, end2;
            // end1 and end2 are the neighbours of movedVertex, ordered as the pit test expects.
            if (movedVertex.IsEqualTo(sourceLine.StartPoint))
            {
                end1 = connectVertex;
                end2 = sourceLine.EndPoint;
            }
            else
            {
                end1 = sourceLine.StartPoint;
                end2 = connectVertex;
            }
            // When GeometryUtils.IsPitVertex reports movedVertex as a pit, the direction is
            // reversed.
            if (GeometryUtils.IsPitVertex(polygon, movedVertex, end1, end2))
            {
                v1 = -1 * (v1);
            }

            var newPoint = movedVertex + v1.GetNormal() * diffLength;
            return newPoint;
        }

        public static Point3d? GetPointAlongEdgeByArea(double expectArea, Polyline polygon, LineSegment3d sourceLine, Point3d ptOnLine, Point3d prePoint)
        {
            double area;
            AreaAdjustmentUtils.GetArea(polygon, out area);
            // Same target-to-difference conversion as the edge version; an exact match returns
            // ptOnLine unchanged.
            if (area == expectArea)
            {
                return ptOnLine;
            }
            bool areaLarger = false;
            double areaDiff;
            if (expectArea > area)
            {
                areaLarger = true;
                areaDiff = expectArea - area;
            }
            else
            {
                areaLarger = false;
                areaDiff = area - expectArea;
            }

            return GetPointAlongEdgeByArea(polygon, sourceLine, ptOnLine, prePoint, areaDiff, areaLarger);
        }
    }
}
