/*
 * Polygon tests on Polyline vertices: a pairwise segment check for self-intersection, the winding
 * direction, and whether a vertex is concave. The self-intersection and winding checks first drop
 * each vertex that equals the one before it.
 */
namespace AreaAdjustment.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    public class GeometryUtils
    {
        public GeometryUtils()
        {

        }

        /// <summary>
        /// Compares every pair of segments; a shared endpoint is allowed only between neighbouring
        /// segments (including the first and last), and any other intersection point returns true.
        /// </summary>
        public static bool IsPoygonSelfIntersect(Polyline polygon)
        {
            // The deduplicated polyline is a new object only when a vertex was removed, so it is
            // disposed on return only in that case.
            Polyline polyline = GetWithoutDuplicatedPointPolyline(polygon);
            int n = polyline.NumberOfVertices;
            // A ring whose last vertex repeats the first has n - 1 segments; otherwise the closing
            // segment from the last vertex back to the first is the nth.
            int segments = polyline.GetPoint2dAt(0) == polyline.GetPoint2dAt(n - 1) ? n - 1 : n;
            for (int i = 0; i < segments; i++)
            {
                for (int j = i + 1; j < segments; j++)
                {
                    LineSegment3d thisLine = polyline.GetLineSegmentAt(i);
                    LineSegment3d otherLine = polyline.GetLineSegmentAt(j);
                    Point3d[] points = thisLine.IntersectWith(otherLine);
                    if (points != null)
                    {
                        foreach (Point3d p in points)
                        {
                            // Example: segments 0 and 1 meeting at their joint are skipped, but
                            // segments 0 and 2 touching at a vertex count as a self-intersection.
                            if (p == thisLine.StartPoint || p == thisLine.EndPoint)
                            {
                                if (p == otherLine.StartPoint ||
                                    p == otherLine.EndPoint)
                                {
                                    //如果两个线段只有一个交点（线段端点重合）并且线段端点的索引相邻的时候，我们认为这个线段是不属于自交
                                    if (j == (i + 1) || j == (i - 1) || (i == 0 && j == (segments - 1)))
                                    {
                                        continue;
                                    }
                                }
                            }
                            if (polyline != polygon)
                                polyline.Dispose();
                            return true;
                        }
                    }
                }
            }
            if (polyline != polygon)
                polyline.Dispose();
            return false;
        }

        /// <summary>
        /// Keeps the first point and each later point that differs from the last one kept; only
        /// consecutive repeats are removed, so a closing vertex equal to the first is kept.
        /// </summary>
        private static List<Point2d> GetPointsWithoutDuplicatedPoint(Polyline polyLine)
        {
            List<Point2d> points = new List<Point2d>();
            //首先添加一个特征点
            Point2d lastPoint = polyLine.GetPoint2dAt(0);
            points.Add(lastPoint);
            for (int i = 1; i < polyLine.NumberOfVertices; i++)
            {
                Point2d point = polyLine.GetPoint2dAt(i);
                if (point != lastPoint)
                {
                    points.Add(point);
                    lastPoint = point;
                }
            }
            return points;
        }

        private static Polyline GetWithoutDuplicatedPointPolyline(Polyline polyLine)
        {
            List<Point2d> points = GetPointsWithoutDuplicatedPoint(polyLine);
            // Returning the input itself when nothing was removed lets callers spot a new copy by
            // comparing references.
            if (points.Count == polyLine.NumberOfVertices)
            {
                return polyLine;
            }
            Polyline result = new Polyline(points.Count);
            for (int i = 0; i < points.Count; ++i)
            {
                result.AddVertexAt(i, points[i], 0, 0, 0);
            }
            result.Closed = polyLine.Closed;
            return result;
        }

        public static bool IsPolygonClockWise(Polyline polyline)
        {
            List<Point2d> points = GetPointsWithoutDuplicatedPoint(polyline);
            // The ring is closed explicitly before ClockWise2 when the last point differs from the
            // first.
            if (points[0] != points[points.Count - 1])
            {
                points.Add(points[0]);
            }
            return ComputerGraphics.ClockWise2(points.ToArray());
        }

        /// <summary>
        /// 判断一个顶点是否在多边形上凹的点
        /// </summary>
        public static bool IsPitVertex(Polyline polyline, Point3d vertex, Point3d prevVertex, Point3d nextVertex)
        {
            // The winding is recomputed from the whole polyline on each call. Example: prev (0,0),
            // vertex (1,1), next (2,0) gives v1 (1,1), v2 (2,0) and a z of -2, which is reported
            // as concave for a counter-clockwise polygon.
            bool isClockWise = IsPolygonClockWise(polyline);
            Vector3d v1 = vertex - prevVertex;
            Vector3d v2 = nextVertex - prevVertex;
            Vector3d outerProduct = v1.CrossProduct(v2);
            if (!isClockWise)
            {
                // 指向屏幕外
                return outerProduct.Z < 0;
            }
            return outerProduct.Z > 0;
        }
    }
}
