/*
 * Gives each test a drawing: entities are added to its model space, commands run against it
 * through Run, and results are read back by ObjectId. The Database lives across runs, so a later
 * command sees what an earlier one saved. Each Run, though, gets a new Document with its own typed
 * input and its own transcript.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

// The host's document and system variables are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AreaAdjustment.Tests
{
    /// <summary>
    /// A drawing on which the plug-in's commands run as the host runs them, reading typed lines.
    /// </summary>
    public class Drawing
    {
        public Database Database { get; } = new Database();

        public string Run(Action command, params string[] typedLines)
        {
            var output = new StringWriter();
            // Because a new Document is made for each run, typed lines never carry over between
            // runs; there is one answer per line, in the order the command asks for them.
            Application.DocumentManager.MdiActiveDocument = new Document(Database, new StringReader(string.Join("\n", typedLines)), output);
            HostApplicationServices.WorkingDatabase = Database;
            command();
            return output.ToString();
        }

        public ObjectId Add(Entity entity)
        {
            using (var transaction = Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                return modelSpace.AppendEntity(entity);
            }
        }

        public ObjectId AddOutline(bool closed, params double[] xy)
        {
            return Add(Outline(closed, xy));
        }

        public T Get<T>(ObjectId id) where T : DBObject
        {
            using (var transaction = Database.TransactionManager.StartTransaction())
            {
                return (T)transaction.GetObject(id, OpenMode.ForRead);
            }
        }

        public DBText[] Labels()
        {
            using (var transaction = Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                return modelSpace.Select(id => transaction.GetObject(id, OpenMode.ForRead)).OfType<DBText>().ToArray();
            }
        }

        public static Polyline Outline(bool closed, params double[] xy)
        {
            var polyline = new Polyline { Closed = closed };
            // xy holds flat x,y pairs, so { 0, 0, 10, 0 } gives two vertices, and an odd last
            // value is dropped by the integer halving. A bulge and widths of 0 keep every segment
            // straight.
            for (int i = 0; i < xy.Length / 2; i++)
            {
                polyline.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            }
            return polyline;
        }

        public static double[] Coordinates(Polyline polyline)
        {
            // Rounding to 6 decimals lets a computed 119.9999999 compare equal to 120. The result
            // has the same flat layout that Outline takes.
            return Enumerable.Range(0, polyline.NumberOfVertices)
                .SelectMany(i => new[] { Math.Round(polyline.GetPoint2dAt(i).X, 6), Math.Round(polyline.GetPoint2dAt(i).Y, 6) }).ToArray();
        }
    }
}
