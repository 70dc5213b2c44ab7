// Stand-in for the host program (AutoCAD) itself: loads the plug-in named on the command line and
// runs a command line on the console, with the plug-in's commands and PLINE, LIST and system
// variables of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            var commands = Assembly.LoadFrom(args[0]).GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .Where(method => method.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(method => method.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            var database = new Database();
            var document = new Document(database, input, output);
            Application.DocumentManager.MdiActiveDocument = document;
            HostApplicationServices.WorkingDatabase = database;
            var editor = document.Editor;
            editor.EchoInput = Console.IsInputRedirected;
            while (true)
            {
                editor.WriteMessage("\nCommand: ");
                var name = editor.ReadLine();
                if (name == null)
                {
                    editor.WriteMessage("\n");
                    return;
                }
                name = name.Trim();
                MethodInfo command;
                if (commands.TryGetValue(name, out command))
                {
                    try
                    {
                        command.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        editor.WriteMessage("\n" + e.InnerException);
                    }
                }
                else if (name.Equals("PLINE", StringComparison.OrdinalIgnoreCase))
                {
                    DrawPolyline(editor, database);
                }
                else if (name.Equals("LIST", StringComparison.OrdinalIgnoreCase))
                {
                    List(editor, database);
                }
                else if (Application.SystemVariables.ContainsKey(name))
                {
                    // Every system variable is read and set as an integer here, whereas AutoCAD's
                    // system variables can also hold reals, strings and points.
                    var result = editor.GetInteger(new PromptIntegerOptions("Enter new value for " + name.ToUpperInvariant()) { DefaultValue = (int)Application.GetSystemVariable(name), UseDefaultValue = true });
                    if (result.Status == PromptStatus.OK)
                    {
                        Application.SetSystemVariable(name, result.Value);
                    }
                }
                else if (name.Length > 0)
                {
                    editor.WriteMessage("\nUnknown command \"" + name + "\".");
                }
            }
        }

        /// <summary>
        /// Typed points until an empty line (open) or Close; a Polyline, or a Polyline2d where
        /// PLINETYPE is 0.
        /// </summary>
        private static void DrawPolyline(Editor editor, Database database)
        {
            var points = new List<Point3d>();
            PromptPointResult result;
            while (true)
            {
                // Only straight segments are offered, plus a Close keyword from the third point
                // on; AutoCAD's PLINE also offers arcs, widths, length and undo.
                var options = new PromptPointOptions(points.Count == 0 ? "Specify start point:" : "Specify next point:");
                if (points.Count >= 2)
                {
                    options.Keywords.Add("Close", "Close", "Close");
                }
                result = editor.GetPoint(options);
                if (result.Status != PromptStatus.OK)
                {
                    break;
                }
                points.Add(result.Value);
            }
            if (points.Count < 2)
            {
                return;
            }
            if ((int)Application.GetSystemVariable("PLINETYPE") == 0)
            {
                var polyline2d = new Polyline2d { Closed = result.Status == PromptStatus.Keyword };
                database.ModelSpace.AppendEntity(polyline2d);
                points.ForEach(point => polyline2d.AppendVertex(new Vertex2d { Position = point }));
                return;
            }
            var polyline = new Polyline { Closed = result.Status == PromptStatus.Keyword };
            points.ForEach(point => polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(point.X, point.Y), 0, 0, 0));
            database.ModelSpace.AppendEntity(polyline);
        }

        /// <summary>
        /// Lists every polyline and text in model space, one line each, without asking which
        /// objects to list; AutoCAD's LIST first asks for a selection and prints many more
        /// properties.
        /// </summary>
        private static void List(Editor editor, Database database)
        {
            Func<Point3d, string> format = point => "(" + Editor.Format(point.X) + "," + Editor.Format(point.Y) + ")";
            foreach (var id in database.ModelSpace)
            {
                var entity = database.GetObject(id);
                var polyline = entity as Polyline;
                var polyline2d = entity as Polyline2d;
                var text = entity as DBText;
                if (polyline != null || polyline2d != null)
                {
                    var outline = polyline ?? new Polyline { Closed = polyline2d.Closed };
                    foreach (ObjectId vertexId in (System.Collections.IEnumerable)polyline2d ?? new ObjectId[0])
                    {
                        var position = ((Vertex2d)database.GetObject(vertexId)).Position;
                        outline.AddVertexAt(outline.NumberOfVertices, new Point2d(position.X, position.Y), 0, 0, 0);
                    }
                    var vertices = Enumerable.Range(0, outline.NumberOfVertices).Select(i => format(outline.GetPoint3dAt(i)));
                    editor.WriteMessage("\n" + (polyline != null ? "LWPOLYLINE" : "POLYLINE") + " vertices: " + string.Join(" ", vertices) + " closed: " + outline.Closed + " area: " + Editor.Format(outline.Area));
                }
                else if (text != null)
                {
                    editor.WriteMessage("\nTEXT \"" + text.TextString + "\" position: " + format(text.Position) + " height: " + Editor.Format(text.Height) + " rotation: " + Editor.Format(text.Rotation));
                }
            }
        }
    }
}
