// Stand-in for the host's (AutoCAD's) geometry API, written from the plug-in's callers: points, vectors
// and straight lines in the XY plane, compared within Tolerance.Global as the host does.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public class Tolerance
    {
        public Tolerance(double equalVector, double equalPoint)
        {
            EqualVector = equalVector;
            EqualPoint = equalPoint;
        }

        public double EqualVector { get; }

        public double EqualPoint { get; }

        public static Tolerance Global { get; set; } = new Tolerance(1e-10, 1e-10);
    }

    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public static bool operator ==(Point2d a, Point2d b)
        {
            return new Point3d(a.X, a.Y, 0) == new Point3d(b.X, b.Y, 0);
        }

        public static bool operator !=(Point2d a, Point2d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Point2d && this == (Point2d)obj;
        }

        public override int GetHashCode()
        {
            return 0;
        }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Point3d operator +(Point3d p, Vector3d v)
        {
            return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        }

        public static bool operator ==(Point3d a, Point3d b)
        {
            return a.IsEqualTo(b);
        }

        public static bool operator !=(Point3d a, Point3d b)
        {
            return !a.IsEqualTo(b);
        }

        public bool IsEqualTo(Point3d other)
        {
            return DistanceTo(other) <= Tolerance.Global.EqualPoint;
        }

        public Vector3d GetVectorTo(Point3d other)
        {
            return other - this;
        }

        public double DistanceTo(Point3d other)
        {
            return (other - this).Length;
        }

        public override bool Equals(object obj)
        {
            return obj is Point3d && IsEqualTo((Point3d)obj);
        }

        public override int GetHashCode()
        {
            return 0;
        }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(LengthSqrd);

        public double LengthSqrd => X * X + Y * Y + Z * Z;

        public Vector3d GetNormal()
        {
            return this / Length;
        }

        public Vector3d CrossProduct(Vector3d v)
        {
            return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        }

        /// <summary>
        /// Parallel when the sine of the angle between the two is within EqualVector; a zero vector
        /// is parallel to nothing.
        /// </summary>
        public bool IsParallelTo(Vector3d v)
        {
            return CrossProduct(v).Length <= Tolerance.Global.EqualVector * Length * v.Length && Length > 0 && v.Length > 0;
        }

        public bool IsCodirectionalTo(Vector3d v)
        {
            Vector3d a = GetNormal();
            Vector3d b = v.GetNormal();
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z).Length <= Tolerance.Global.EqualVector;
        }

        public static Vector3d operator *(Vector3d v, double factor)
        {
            return new Vector3d(v.X * factor, v.Y * factor, v.Z * factor);
        }

        public static Vector3d operator *(double factor, Vector3d v)
        {
            return v * factor;
        }

        public static Vector3d operator /(Vector3d v, double divisor)
        {
            return v * (1 / divisor);
        }
    }

    /// <summary>
    /// Only Count, the indexer and Add are imitated here; AutoCAD's Point3dCollection can also
    /// insert, remove and search points.
    /// </summary>
    public class Point3dCollection
    {
        private readonly System.Collections.Generic.List<Point3d> _points = new System.Collections.Generic.List<Point3d>();

        public int Count => _points.Count;

        public Point3d this[int index] => _points[index];

        public int Add(Point3d point)
        {
            _points.Add(point);
            return _points.Count - 1;
        }
    }

    public class PointOnCurve3d
    {
        /// <summary>
        /// Only the point is kept and the constructor is internal; AutoCAD's PointOnCurve3d can be
        /// built by callers and also carries the curve parameter.
        /// </summary>
        internal PointOnCurve3d(Point3d point)
        {
            Point = point;
        }

        public Point3d Point { get; }
    }

    public abstract class Curve3d
    {
        public abstract Point3d StartPoint { get; }

        public abstract Point3d EndPoint { get; }

        public abstract bool IsOn(Point3d point);
    }

    /// <summary>
    /// A straight line through StartPoint and EndPoint: bounded by them for a segment, unbounded for
    /// a Line3d.
    /// </summary>
    public abstract class LinearEntity3d : Curve3d
    {
        private readonly Point3d _start;
        private readonly Point3d _end;
        private readonly bool _bounded;

        internal LinearEntity3d(Point3d start, Point3d end, bool bounded)
        {
            _start = start;
            _end = end;
            _bounded = bounded;
        }

        public override Point3d StartPoint => _start;

        public override Point3d EndPoint => _end;

        public Vector3d Direction => (_end - _start).GetNormal();

        public override bool IsOn(Point3d point)
        {
            return GetClosestPointTo(point).Point.IsEqualTo(point);
        }

        public PointOnCurve3d GetClosestPointTo(Point3d point)
        {
            Vector3d span = _end - _start;
            double t = ((point.X - _start.X) * span.X + (point.Y - _start.Y) * span.Y + (point.Z - _start.Z) * span.Z) / span.LengthSqrd;
            if (_bounded)
            {
                t = Math.Max(0, Math.Min(1, t));
            }
            return new PointOnCurve3d(_start + span * t);
        }

        public double GetDistanceTo(Point3d point)
        {
            return GetClosestPointTo(point).Point.DistanceTo(point);
        }

        /// <summary>
        /// 0 where they meet; otherwise the nearest pair lies at an end of one of them.
        /// </summary>
        public double GetDistanceTo(LinearEntity3d other)
        {
            if (IntersectWith(other) != null)
            {
                return 0;
            }
            return Math.Min(Math.Min(GetDistanceTo(other.StartPoint), GetDistanceTo(other.EndPoint)),
                Math.Min(other.GetDistanceTo(StartPoint), other.GetDistanceTo(EndPoint)));
        }

        /// <summary>
        /// The crossing point in the XY plane, or null for parallel lines or where a bounded one
        /// stops short of it.
        /// </summary>
        public Point3d[] IntersectWith(LinearEntity3d other)
        {
            Vector3d d1 = _end - _start;
            Vector3d d2 = other._end - other._start;
            if (d1.IsParallelTo(d2))
            {
                return null;
            }
            Vector3d between = other._start - _start;
            // t is solved from X and Y alone, so two unbounded lines at different heights still
            // meet here. AutoCAD intersects lines in 3D and reports no intersection for such skew
            // lines.
            double t = (between.X * d2.Y - between.Y * d2.X) / (d1.X * d2.Y - d1.Y * d2.X);
            Point3d point = _start + d1 * t;
            if ((_bounded && !IsOn(point)) || (other._bounded && !other.IsOn(point)))
            {
                return null;
            }
            return new[] { point };
        }

        public Line3d GetLine()
        {
            return new Line3d(_start, _end);
        }
    }

    public class Line3d : LinearEntity3d
    {
        public Line3d(Point3d point1, Point3d point2) : base(point1, point2, false)
        {
        }

        public Line3d(Point3d point, Vector3d direction) : base(point, point + direction, false)
        {
        }
    }

    public class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d(Point3d start, Point3d end) : base(start, end, true)
        {
        }

        public double Length => StartPoint.DistanceTo(EndPoint);
    }

    /// <summary>
    /// Only the type that Polyline.GetArcSegmentAt names: every segment here is straight, so none is
    /// ever made.
    /// </summary>
    public class CircularArc3d : Curve3d
    {
        private CircularArc3d()
        {
        }

        /// <summary>
        /// Each member here throws NotSupportedException, whereas AutoCAD's CircularArc3d returns
        /// the arc's end points and tests whether points lie on it.
        /// </summary>
        public override Point3d StartPoint => throw new NotSupportedException();

        public override Point3d EndPoint => throw new NotSupportedException();

        public override bool IsOn(Point3d point)
        {
            throw new NotSupportedException();
        }
    }
}
