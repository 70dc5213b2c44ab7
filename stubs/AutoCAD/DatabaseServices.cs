// Stand-in for the host's (AutoCAD's) drawing database API, written from the plug-in's callers: a
// database that keeps its objects by id, model space, dictionaries and the entities the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct ObjectId
    {
        internal ObjectId(Database database, int handle)
        {
            Database = database;
            Handle = handle;
        }

        public static ObjectId Null => new ObjectId();

        public bool IsNull => Database == null;

        public Database Database { get; }

        internal int Handle { get; }

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return !a.Equals(b);
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId && ((ObjectId)obj).Database == Database && ((ObjectId)obj).Handle == Handle;
        }

        public override int GetHashCode()
        {
            return Handle;
        }
    }

    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    public class Database
    {
        private readonly List<DBObject> _objects = new List<DBObject>();

        public Database()
        {
            var blockTable = new BlockTable();
            BlockTableId = Add(blockTable);
            blockTable.Records[BlockTableRecord.ModelSpace] = Add(new BlockTableRecord());
            NamedObjectsDictionaryId = Add(new DBDictionary());
            TransactionManager = new TransactionManager();
        }

        public ObjectId BlockTableId { get; }

        public ObjectId NamedObjectsDictionaryId { get; }

        public TransactionManager TransactionManager { get; }

        internal BlockTableRecord ModelSpace => (BlockTableRecord)GetObject(((BlockTable)GetObject(BlockTableId))[BlockTableRecord.ModelSpace]);

        internal ObjectId Add(DBObject dbObject)
        {
            _objects.Add(dbObject);
            dbObject.ObjectId = new ObjectId(this, _objects.Count);
            return dbObject.ObjectId;
        }

        internal DBObject GetObject(ObjectId id)
        {
            return _objects[id.Handle - 1];
        }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public class TransactionManager
    {
        internal TransactionManager()
        {
        }

        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    /// <summary>
    /// Objects are the database's own, changed in place; a transaction that is not committed rolls
    /// nothing back.
    /// </summary>
    public class Transaction : IDisposable
    {
        internal Transaction()
        {
        }

        /// <summary>
        /// The open mode is ignored here, so an object got ForRead can still be changed; AutoCAD
        /// throws when an object opened for read is modified.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.Database.GetObject(id);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return GetObject(id, mode);
        }

        /// <summary>
        /// Does nothing in this stub, where the append and SetAt calls alone store the object; in
        /// AutoCAD this call hands the new object to the transaction, which closes it when the
        /// transaction ends.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; internal set; }

        /// <summary>
        /// Does nothing here, as open modes are not kept; in AutoCAD it reopens a read-open object
        /// for write.
        /// </summary>
        public void UpgradeOpen()
        {
        }

        public virtual object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = ObjectId.Null;
            return copy;
        }

        public void Dispose()
        {
        }
    }

    public enum Intersect
    {
        ExtendBoth,
    }

    public class Entity : DBObject
    {
        public void Highlight()
        {
        }

        public void Unhighlight()
        {
        }

        /// <summary>
        /// Only asked for Line with Line, extending both.
        /// </summary>
        public void IntersectWith(Entity entity, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            var line = (Line)this;
            var other = (Line)entity;
            var found = new Line3d(line.StartPoint, line.EndPoint).IntersectWith(new Line3d(other.StartPoint, other.EndPoint));
            if (found != null)
            {
                points.Add(found[0]);
            }
        }
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }

        public virtual Point3d EndPoint { get; set; }

        public virtual double Area => 0;
    }

    public enum SegmentType
    {
        Line,
        Arc,
        Coincident,
        Empty,
    }

    public class Polyline : Curve
    {
        private List<Point2d> _vertices = new List<Point2d>();

        public Polyline()
        {
        }

        /// <summary>
        /// The count is ignored in this stub; in AutoCAD it only reserves room, so both start with
        /// no vertices.
        /// </summary>
        public Polyline(int vertices)
        {
        }

        public int NumberOfVertices => _vertices.Count;

        public bool Closed { get; set; }

        public override Point3d StartPoint => GetPoint3dAt(0);

        public override Point3d EndPoint => GetPoint3dAt(NumberOfVertices - 1);

        /// <summary>
        /// Shoelace area of the outline as if it were closed.
        /// </summary>
        public override double Area
        {
            get
            {
                double sum = 0;
                for (int i = 0; i < NumberOfVertices; i++)
                {
                    Point2d a = _vertices[i];
                    Point2d b = _vertices[(i + 1) % NumberOfVertices];
                    sum += a.X * b.Y - b.X * a.Y;
                }
                return Math.Abs(sum) / 2;
            }
        }

        /// <summary>
        /// Bulge and widths are dropped here, so every segment is straight; AutoCAD keeps them per
        /// vertex, and a nonzero bulge gives an arc segment.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            _vertices.Insert(index, point);
        }

        public Point2d GetPoint2dAt(int index)
        {
            return _vertices[index];
        }

        public Point3d GetPoint3dAt(int index)
        {
            return new Point3d(_vertices[index].X, _vertices[index].Y, 0);
        }

        public void SetPointAt(int index, Point2d point)
        {
            _vertices[index] = point;
        }

        /// <summary>
        /// Never returns Arc in this stub, unlike AutoCAD, which reports Arc for a segment with a
        /// bulge.
        /// </summary>
        public SegmentType GetSegmentType(int index)
        {
            if (index >= NumberOfVertices || (index == NumberOfVertices - 1 && !Closed))
            {
                return SegmentType.Empty;
            }
            return GetLineSegmentAt(index).Length == 0 ? SegmentType.Coincident : SegmentType.Line;
        }

        public LineSegment3d GetLineSegmentAt(int index)
        {
            return new LineSegment3d(GetPoint3dAt(index), GetPoint3dAt((index + 1) % NumberOfVertices));
        }

        /// <summary>
        /// Always throws here, since no segment is an arc; AutoCAD returns the arc of an arc
        /// segment.
        /// </summary>
        public CircularArc3d GetArcSegmentAt(int index)
        {
            throw new InvalidOperationException("Segment " + index + " is not an arc.");
        }

        public override object Clone()
        {
            var copy = (Polyline)base.Clone();
            copy._vertices = new List<Point2d>(_vertices);
            return copy;
        }
    }

    public class Vertex2d : Entity
    {
        public Point3d Position { get; set; }
    }

    /// <summary>
    /// An old-style 2D polyline whose vertices are objects of their own in the database.
    /// </summary>
    public class Polyline2d : Curve, IEnumerable
    {
        private readonly List<ObjectId> _vertexIds = new List<ObjectId>();

        public bool Closed { get; set; }

        public override Point3d StartPoint => ((Vertex2d)ObjectId.Database.GetObject(_vertexIds.First())).Position;

        public override Point3d EndPoint => ((Vertex2d)ObjectId.Database.GetObject(_vertexIds.Last())).Position;

        public ObjectId AppendVertex(Vertex2d vertex)
        {
            _vertexIds.Add(ObjectId.Database.Add(vertex));
            return vertex.ObjectId;
        }

        public Point3d VertexPosition(Vertex2d vertex)
        {
            return vertex.Position;
        }

        public IEnumerator GetEnumerator()
        {
            return _vertexIds.GetEnumerator();
        }
    }

    public class Line : Curve
    {
        public Line(Point3d start, Point3d end)
        {
            StartPoint = start;
            EndPoint = end;
        }

        public Point3d GetClosestPointTo(Point3d point, bool extend)
        {
            LinearEntity3d line = extend ? (LinearEntity3d)new Line3d(StartPoint, EndPoint) : new LineSegment3d(StartPoint, EndPoint);
            return line.GetClosestPointTo(point).Point;
        }
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }

        public string TextString { get; set; }

        public double Height { get; set; }

        public double Rotation { get; set; }
    }

    public abstract class Dimension : Entity
    {
    }

    public class OrdinateDimension : Dimension
    {
        /// <summary>
        /// Empty in this stub; in AutoCAD it sets layer, color, linetype and other properties from
        /// the database's current settings.
        /// </summary>
        public void SetDatabaseDefaults()
        {
        }

        public bool UsingXAxis { get; set; }

        public Point3d Origin { get; set; }

        public Point3d DefiningPoint { get; set; }

        public Point3d LeaderEndPoint { get; set; }
    }

    public class BlockTable : DBObject
    {
        internal Dictionary<string, ObjectId> Records { get; } = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public ObjectId this[string name] => Records[name];
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            _entities.Add(ObjectId.Database.Add(entity));
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return _entities.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    /// <summary>
    /// Keys are kept sorted and compared without regard to case.
    /// </summary>
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly SortedDictionary<string, ObjectId> _entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string key)
        {
            return _entries.ContainsKey(key);
        }

        public ObjectId SetAt(string key, DBObject value)
        {
            _entries[key] = ObjectId.Database.Add(value);
            return value.ObjectId;
        }

        public ObjectId GetAt(string key)
        {
            return _entries[key];
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator()
        {
            return _entries.Keys.Select(key => new DBDictionaryEntry(key)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }

        public object Value { get; }
    }

    public class ResultBuffer
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();

        public void Add(TypedValue value)
        {
            _values.Add(value);
        }

        public List<TypedValue>.Enumerator GetEnumerator()
        {
            return _values.GetEnumerator();
        }
    }

    public enum DxfCode
    {
        Operator = -4,
        Start = 0,
        ExtendedDataAsciiString = 1000,
        ExtendedDataInteger32 = 1071,
    }
}
