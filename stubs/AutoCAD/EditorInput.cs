// Stand-in for the host's (AutoCAD's) editor API, written from the plug-in's callers: every prompt
// writes its message and reads one line of typed input from the document's reader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
        None,
        Error,
        Keyword,
        Other,
    }

    public class KeywordCollection
    {
        private readonly List<string[]> _keywords = new List<string[]>();

        public void Add(string globalName, string localName, string displayName)
        {
            _keywords.Add(new[] { globalName, localName, displayName });
        }

        internal string Display => _keywords.Count == 0 ? "" : " [" + string.Join("/", _keywords.Select(k => k[2])) + "]";

        /// <summary>
        /// The global name of the keyword typed as its global or local name, or as a beginning that
        /// fits that keyword alone; null for none.
        /// </summary>
        internal string Find(string text)
        {
            Func<string, bool> starts = name => name.StartsWith(text, StringComparison.OrdinalIgnoreCase);
            var exact = _keywords.FirstOrDefault(k => k.Take(2).Any(name => name.Equals(text, StringComparison.OrdinalIgnoreCase)));
            var begun = _keywords.Where(k => k.Take(2).Any(starts)).ToList();
            return exact != null ? exact[0] : begun.Count == 1 ? begun[0][0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        protected PromptOptions(string messageAndKeywords, string globalKeywords) : this(messageAndKeywords)
        {
            foreach (var name in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Keywords.Add(name, name, name);
            }
        }

        public string Message { get; set; }

        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message)
        {
        }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message)
        {
        }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message)
        {
        }

        public bool AllowSpaces { get; set; }

        public string DefaultValue { get; set; }

        public bool UseDefaultValue { get; set; }
    }

    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message)
        {
        }

        public bool UseDefaultValue { get; set; }

        public bool AllowNegative { get; set; } = true;

        public bool AllowZero { get; set; } = true;

        public bool AllowNone { get; set; }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message)
        {
        }

        public int DefaultValue { get; set; }
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message)
        {
        }

        public double DefaultValue { get; set; }
    }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 0x80,
        NoZeroResponseAccepted = 0x2,
        NoNegativeResponseAccepted = 0x4,
        NullResponseAccepted = 0x1,
    }

    public class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message)
        {
        }

        public JigPromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords)
        {
        }

        public UserInputControls UserInputControls { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId) : base(status, null)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string stringResult, Point3d value) : base(status, stringResult)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value) : base(status, null)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) : base(status, null)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids)
        {
            _ids = ids;
        }

        public ObjectId[] GetObjectIds()
        {
            return _ids;
        }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(SelectionSet value) : base(value == null ? PromptStatus.Error : PromptStatus.OK, null)
        {
            Value = value;
        }

        public SelectionSet Value { get; }
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values)
        {
            Values = values;
        }

        internal TypedValue[] Values { get; }
    }

    public class Editor
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;

        internal Editor(Document document, TextReader input, TextWriter output)
        {
            Document = document;
            _input = input;
            _output = output;
        }

        public Document Document { get; }

        /// <summary>
        /// Whether each line read is written back, as a transcript shows it; the host turns it off
        /// when a person types at a terminal.
        /// </summary>
        internal bool EchoInput { get; set; } = true;

        public void WriteMessage(string message)
        {
            _output.Write(message);
            _output.Flush();
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            var result = GetPoint(options);
            if (result.Status != PromptStatus.OK)
            {
                return new PromptEntityResult(result.Status, ObjectId.Null);
            }
            // Picks the last-added model-space entity with an edge within 0.5 drawing units of the
            // typed point; AutoCAD picks with its pickbox, whose size is set in pixels, so its
            // reach in drawing units follows the zoom.
            var picked = Document.Database.ModelSpace.Reverse().FirstOrDefault(id => Edges(Document.Database.GetObject(id)).Any(edge => edge.GetDistanceTo(result.Value) <= 0.5));
            return new PromptEntityResult(picked.IsNull ? PromptStatus.Error : PromptStatus.OK, picked);
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            return GetPoint((PromptOptions)options);
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            string text;
            var status = Read(options, options.UseDefaultValue ? options.DefaultValue : null, out text);
            return new PromptResult(status, status == PromptStatus.OK && !options.AllowSpaces ? text.Split(' ')[0] : text);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            double value;
            var status = GetNumber(options, options.DefaultValue, true, out value);
            return new PromptIntegerResult(status, (int)value);
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            double value;
            var status = GetNumber(options, options.DefaultValue, false, out value);
            return new PromptDoubleResult(status, value);
        }

        /// <summary>
        /// The model-space entities of the filter's type names (LWPOLYLINE, POLYLINE) with an edge
        /// that touches the window.
        /// </summary>
        public PromptSelectionResult SelectCrossingWindow(Point3d corner1, Point3d corner2, SelectionFilter filter)
        {
            // Only the entity type names (code 0) in the filter are used; operators, layers and
            // other codes are ignored here, while AutoCAD applies the whole filter.
            var names = filter.Values.Where(v => v.TypeCode == (short)DxfCode.Start).Select(v => v.Value as string).ToList();
            var low = new Point3d(Math.Min(corner1.X, corner2.X), Math.Min(corner1.Y, corner2.Y), 0);
            var high = new Point3d(Math.Max(corner1.X, corner2.X), Math.Max(corner1.Y, corner2.Y), 0);
            var sides = new[]
            {
                new LineSegment3d(low, new Point3d(high.X, low.Y, 0)), new LineSegment3d(new Point3d(high.X, low.Y, 0), high),
                new LineSegment3d(high, new Point3d(low.X, high.Y, 0)), new LineSegment3d(new Point3d(low.X, high.Y, 0), low),
            };
            Func<Point3d, bool> inside = p => p.X >= low.X && p.X <= high.X && p.Y >= low.Y && p.Y <= high.Y;
            var ids = Document.Database.ModelSpace.Where(id =>
            {
                var entity = Document.Database.GetObject(id);
                var name = entity is Polyline ? "LWPOLYLINE" : entity is Polyline2d ? "POLYLINE" : null;
                return names.Contains(name) && Edges(entity).Any(edge => inside(edge.StartPoint) || sides.Any(side => side.IntersectWith(edge) != null));
            }).ToArray();
            return new PromptSelectionResult(ids.Length == 0 ? null : new SelectionSet(ids));
        }

        /// <summary>
        /// Before each input, writes what each dynamic dimension measures and lets the jig sample the
        /// typed line: a point updates it and ends OK, a lone number goes to an editable dimension
        /// and ends Other, a keyword, an empty line or a cancel end the drag with that status.
        /// </summary>
        public PromptResult Drag(Jig jig)
        {
            var dimensions = jig.GetDynamicDimensionData(1.0) ?? new DynamicDimensionDataCollection();
            while (true)
            {
                for (int i = 0; i < dimensions.Count; i++)
                {
                    var dimension = dimensions[i].Dimension as OrdinateDimension;
                    if (dimension != null && !dimension.UsingXAxis)
                    {
                        WriteMessage("\n[" + Format(dimension.DefiningPoint.Y - dimension.Origin.Y) + "]");
                    }
                }
                var prompts = new JigPrompts(this);
                var sampled = jig.Sampler(prompts);
                var result = prompts.Result;
                double number;
                if (result.Status == PromptStatus.OK)
                {
                    if (sampled == SamplerStatus.OK)
                    {
                        ((EntityJig)jig).Update();
                    }
                    return result;
                }
                if (result.Status != PromptStatus.Error)
                {
                    return result;
                }
                if (Enumerable.Range(0, dimensions.Count).Any(i => dimensions[i].Editable) && double.TryParse(result.StringResult, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    jig.OnDimensionValueChanged(new DynamicDimensionChangedEventArgs(number));
                    return new PromptResult(PromptStatus.Other, result.StringResult);
                }
                WriteMessage("\nInvalid point.");
            }
        }

        internal string ReadLine()
        {
            var line = _input.ReadLine();
            if (EchoInput && line != null)
            {
                WriteMessage(line);
            }
            return line;
        }

        internal static string Format(double value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A point for "x,y" or "x,y,z"; Error with the text for anything else.
        /// </summary>
        internal PromptPointResult ReadPoint(PromptOptions options)
        {
            string text;
            var status = Read(options, null, out text);
            var parts = status == PromptStatus.OK ? text.Split(',') : new string[0];
            double[] values = new double[3];
            if (parts.Length < 2 || parts.Length > 3 || Enumerable.Range(0, parts.Length).Any(i => !double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])))
            {
                return new PromptPointResult(status == PromptStatus.OK ? PromptStatus.Error : status, text, Point3d.Origin);
            }
            return new PromptPointResult(PromptStatus.OK, null, new Point3d(values[0], values[1], values[2]));
        }

        private PromptPointResult GetPoint(PromptOptions options)
        {
            var result = ReadPoint(options);
            while (result.Status == PromptStatus.Error)
            {
                WriteMessage("\nInvalid point.");
                result = ReadPoint(options);
            }
            return result;
        }

        private PromptStatus GetNumber(PromptNumericalOptions options, double defaultValue, bool integer, out double value)
        {
            while (true)
            {
                string text;
                var status = Read(options, options.UseDefaultValue ? defaultValue.ToString(CultureInfo.InvariantCulture) : null, out text);
                value = defaultValue;
                // AllowNone is not read here: an empty line with no default returns None, while
                // AutoCAD asks again unless AllowNone is set.
                if (status != PromptStatus.OK)
                {
                    return status;
                }
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || (integer && value != Math.Floor(value)))
                {
                    WriteMessage(integer ? "\nRequires an integer value." : "\nRequires a numeric value.");
                }
                else if (!options.AllowZero && value == 0)
                {
                    WriteMessage("\nValue must not be zero.");
                }
                else if (!options.AllowNegative && value < 0)
                {
                    WriteMessage("\nValue must be positive.");
                }
                else
                {
                    return status;
                }
            }
        }

        /// <summary>
        /// Writes the prompt and reads one line: Cancel at the end of input or for ESC, Keyword with
        /// its global name, OK with the default or None for an empty line, else OK with the text.
        /// </summary>
        private PromptStatus Read(PromptOptions options, string defaultText, out string text)
        {
            WriteMessage("\n" + options.Message.TrimStart('\r', '\n') + options.Keywords.Display + (defaultText == null ? "" : " <" + defaultText + ">") + " ");
            text = ReadLine()?.Trim();
            // A typed ESC or the escape character counts as the Esc key and cancels; in AutoCAD
            // only the key cancels, and GetString would return the text ESC.
            if (text == null || text.Equals("ESC", StringComparison.OrdinalIgnoreCase) || text == "\u001b")
            {
                return PromptStatus.Cancel;
            }
            if (text.Length == 0)
            {
                text = defaultText;
                return defaultText == null ? PromptStatus.None : PromptStatus.OK;
            }
            var keyword = options.Keywords.Find(text);
            text = keyword ?? text;
            return keyword == null ? PromptStatus.OK : PromptStatus.Keyword;
        }

        /// <summary>
        /// The straight edges of a polyline, 2D polyline or line.
        /// </summary>
        private static IEnumerable<LineSegment3d> Edges(DBObject entity)
        {
            var polyline = entity as Polyline;
            if (polyline != null)
            {
                return Enumerable.Range(0, polyline.NumberOfVertices).Where(i => polyline.GetSegmentType(i) == SegmentType.Line).Select(polyline.GetLineSegmentAt);
            }
            var polyline2d = entity as Polyline2d;
            if (polyline2d != null)
            {
                var points = polyline2d.Cast<ObjectId>().Select(id => ((Vertex2d)id.Database.GetObject(id)).Position).ToList();
                return Enumerable.Range(0, polyline2d.Closed ? points.Count : points.Count - 1).Select(i => new LineSegment3d(points[i], points[(i + 1) % points.Count]));
            }
            var line = entity as Line;
            return line == null ? new LineSegment3d[0] : new[] { new LineSegment3d(line.StartPoint, line.EndPoint) };
        }
    }

    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel,
    }

    public class JigPrompts
    {
        private readonly Editor _editor;

        internal JigPrompts(Editor editor)
        {
            _editor = editor;
        }

        internal PromptPointResult Result { get; private set; }

        /// <summary>
        /// Reads a point; a lone zero or negative number that the options refuse writes why and
        /// asks again.
        /// </summary>
        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            Result = _editor.ReadPoint(options);
            double number;
            while (Result.Status == PromptStatus.Error && double.TryParse(Result.StringResult, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && (number == 0 ? options.UserInputControls.HasFlag(UserInputControls.NoZeroResponseAccepted) : number < 0 && options.UserInputControls.HasFlag(UserInputControls.NoNegativeResponseAccepted)))
            {
                _editor.WriteMessage(number == 0 ? "\nValue must not be zero." : "\nValue must be positive.");
                Result = _editor.ReadPoint(options);
            }
            return Result;
        }
    }

    public class DynamicDimensionChangedEventArgs : EventArgs
    {
        internal DynamicDimensionChangedEventArgs(double value)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class DynamicDimensionData
    {
        public DynamicDimensionData(Dimension dimension, bool focal, bool editable)
        {
            Dimension = dimension;
            Focal = focal;
            Editable = editable;
        }

        public Dimension Dimension { get; }

        public bool Focal { get; set; }

        public bool Editable { get; set; }
    }

    public class DynamicDimensionDataCollection
    {
        private readonly List<DynamicDimensionData> _items = new List<DynamicDimensionData>();

        public int Count => _items.Count;

        public DynamicDimensionData this[int index] => _items[index];

        public int Add(DynamicDimensionData data)
        {
            _items.Add(data);
            return _items.Count - 1;
        }
    }

    public abstract class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);

        protected internal virtual DynamicDimensionDataCollection GetDynamicDimensionData(double dimScale)
        {
            return null;
        }

        protected internal virtual void OnDimensionValueChanged(DynamicDimensionChangedEventArgs e)
        {
        }
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        protected Entity Entity { get; }

        protected internal abstract bool Update();
    }
}
