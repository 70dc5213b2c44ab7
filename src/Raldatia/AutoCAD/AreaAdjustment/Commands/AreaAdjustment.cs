/*
 * Three AutoCAD commands let the user pick a polyline and drag one of its vertices or edges to
 * change the area it encloses, then write the new vertex positions back to the original entity.
 * Each command picks a target, then builds a working lightweight Polyline copy, either by cloning
 * a Polyline or by converting a Polyline2d. It then runs the jig chosen by type, with osmode
 * temporarily set to 2. Only an accepted result that the jig marks achievable and that does not
 * self-intersect is copied back, vertex by vertex, by index.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AreaAdjustment.Utils;
using AreaAdjustment.Jigs;
using Autodesk.AutoCAD.Geometry;
using Embedded;

namespace Raldatia.AutoCAD.AreaAdjustment.Commands
{
    public class AreaAdjustment
    {
        /// <summary>
        /// 移动边上的点来调整面积
        /// </summary>
        [CommandMethod("MC", "MJTZD", CommandFlags.Modal)]
        public static void AreaAdjustByPoint()
        {
            // The override is disposed when the block exits, including on the early return below.
            using (SafeToleranceOverride _ = new SafeToleranceOverride())
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;

                var command = new AreaAdjustmentCommand();
                command.PickAdjustmentTarget(ed, "移动边上的点来调整面积");
                var id = command.SelectedObjectId;
                // A null id ends the command before anything is highlighted, dragged or modified.
                if (id.IsNull) return;

                var polyline = DrawPolyLineWithJig(ed, id, command.StartVertexIndex, command.EndVertexIndex, typeof(AreaAdjustmentPointJig));
                ChangeObject(id, polyline);
            }
        }
        /// <summary>
        /// 选定一边，延长或缩短来调整面积
        /// </summary>
        [CommandMethod("MC", "MJTZB", CommandFlags.Modal)]
        public static void AreaAdjustByLine()
        {
            using (SafeToleranceOverride _ = new SafeToleranceOverride())
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;

                var command = new AreaAdjustmentCommand();
                command.PickAdjustmentTarget(ed, "选定一边，延长或缩短来调整面积");
                var id = command.SelectedObjectId;
                if (id.IsNull) return;

                var polyline = DrawPolyLineWithJig(ed, id, command.StartVertexIndex, command.EndVertexIndex, typeof(AreaAdjustmentEdgeJig));
                ChangeObject(id, polyline);
            }
        }
        /// <summary>
        /// 选定一边并选定端点，以终点来移动调整面积
        /// </summary>
        [CommandMethod("MC", "MJTZBD", CommandFlags.Modal)]
        public static void AreaAdjustByPointOnLine()
        {
            using (SafeToleranceOverride _ = new SafeToleranceOverride())
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;

                var command = new AreaAdjustmentCommand();
                command.PickAdjustmentTarget(ed, "选定一边并选定端点，以终点来移动调整面积");
                var id = command.SelectedObjectId;
                if (id.IsNull) return;

                var polyline = DrawPolyLineWithJig(ed, id, command.StartVertexIndex, command.EndVertexIndex, typeof(AreaAdjustmentEdgePointJig));
                ChangeObject(id, polyline);
            }
        }

        /// <summary>
        /// Vertices are matched purely by index, so the new polyline is expected to have the same
        /// vertex order and count as the original entity.
        /// </summary>
        private static void ChangeObject(ObjectId id, Polyline newObject)
        {
            // A null polyline means the drag was cancelled or rejected, so the database is left
            // untouched.
            if (newObject == null) return;
            using (Transaction trans = id.Database.TransactionManager.StartTransaction())
            {
                var dbObject = trans.GetObject(id, OpenMode.ForWrite);
                // For any other entity type the transaction commits without changes.
                if (dbObject is Polyline)
                {
                    var polyline = dbObject as Polyline;
                    for (int i = 0; i < newObject.NumberOfVertices; i++)
                    {
                        var pt = newObject.GetPoint2dAt(i);
                        // SetPointAt moves only the 2D position, so existing bulges and widths on
                        // the original Polyline are kept.
                        polyline.SetPointAt(i, pt);
                    }
                }
                else if (dbObject is Polyline2d)
                {
                    var pline2d = dbObject as Polyline2d;
                    int i = 0;
                    // This enumeration yields vertices in the same order CreateClonedPolyline used
                    // to build the working copy, which keeps index i aligned with the matching new
                    // point.
                    foreach (ObjectId item in pline2d)
                    {
                        Vertex2d vertex2d = (Vertex2d)trans.GetObject(item, OpenMode.ForWrite);
                        Point3d newPoint3d = newObject.GetPoint3dAt(i++);
                        vertex2d.Position = newPoint3d;
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// 根据给定的类型开始绘制面积调整的多段线
        /// </summary>
        private static Polyline DrawPolyLineWithJig(Editor ed, ObjectId id, int startVertexIndex, int endVertexIndex, Type jigType)
        {
            // If the entity is neither a Polyline nor a Polyline2d, this stays null when it is
            // handed to the jig factory.
            Polyline changedPolyline = null;
            Database db = ed.Document.Database;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                DBObject dbObject = trans.GetObject(id, OpenMode.ForRead);
                Polyline polyline = dbObject as Polyline;
                if (polyline != null)
                {
                    // The original stays highlighted for the whole drag and is unhighlighted in a
                    // separate transaction afterwards, because this transaction ends before the
                    // drag starts.
                    polyline.Highlight();
                    // The jig edits this copy outside the database, so the drawing changes only
                    // when ChangeObject writes the result back.
                    changedPolyline = (Polyline)polyline.Clone();
                }
                else
                {
                    Polyline2d pline2d = dbObject as Polyline2d;
                    if (pline2d != null)
                    {
                        pline2d.Highlight();
                        changedPolyline = CreateClonedPolyline(trans, pline2d);
                    }
                }
                trans.Commit();
            }
            // The previous value is saved so it can be restored once the keyword loop finishes.
            var oldOsmode = Application.GetSystemVariable("osmode");
            Application.SetSystemVariable("osmode", 2);
            AreaAjustmentJigBase myJig = CreateJigToUse(jigType, changedPolyline, startVertexIndex, endVertexIndex);
            var result = ed.Drag(myJig);
            // A keyword only switches the area unit. The keyword Mu selects Mu, and any other
            // keyword selects Ping, and then the same jig instance is dragged again.
            while (result.Status == PromptStatus.Keyword)
            {
                if(result.StringResult == AreaAjustmentJigBase.AreaUnit.Mu.ToString())
                {
                    myJig.Unit = AreaAjustmentJigBase.AreaUnit.Mu;
                }
                else
                {
                    myJig.Unit = AreaAjustmentJigBase.AreaUnit.Ping;
                }
                result = ed.Drag(myJig);
            }
            Application.SetSystemVariable("osmode", oldOsmode);
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                var dbObject = trans.GetObject(id, OpenMode.ForRead) as Entity;
                dbObject.Unhighlight();
                trans.Commit();
            }

            Polyline returnValue = null;
            // Only OK or Other counts as accepted. Any other status, such as a cancel, returns
            // null.
            if(result.Status == PromptStatus.OK || result.Status == PromptStatus.Other)
            {
                // A result the jig reports as not achievable gets the same self-intersection
                // message as a polygon that really self-intersects.
                if (!myJig.Achievable || GeometryUtils.IsPoygonSelfIntersect(myJig.Polyline))
                {
                    ed.WriteMessage("多义线段自交");
                }
                else
                {
                    returnValue = myJig.Polyline;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Each jig takes different indices. The point jig uses only the end vertex, the edge jig
        /// uses only the start vertex, and the edge-point jig uses both. An unrecognised type
        /// returns null.
        /// </summary>
        private static AreaAjustmentJigBase CreateJigToUse(Type jigType, Polyline changedPolyline, int startVertexIndex, int endVertexIndex)
        {
            AreaAjustmentJigBase jig = null;
            if (jigType == typeof(AreaAdjustmentPointJig))
            {
                jig = new AreaAdjustmentPointJig(changedPolyline, endVertexIndex);
            }
            else if (jigType == typeof(AreaAdjustmentEdgeJig))
            {
                jig = new AreaAdjustmentEdgeJig(changedPolyline, startVertexIndex);
            }
            else if(jigType == typeof(AreaAdjustmentEdgePointJig))
            {
                jig = new AreaAdjustmentEdgePointJig(changedPolyline, startVertexIndex, endVertexIndex);
            }

            return jig;
        }

        /// <summary>
        /// Every vertex is added with zero bulge and zero widths, so arc segments in the Polyline2d
        /// become straight edges in the working copy. VertexPosition supplies each vertex's
        /// position, and only its X and Y are kept.
        /// </summary>
        private static Polyline CreateClonedPolyline(Transaction trans, Polyline2d pline2d)
        {
            Polyline polyline = new Polyline();
            int i = 0;
            foreach (ObjectId item in pline2d) 
            {
                Vertex2d vertex2d = trans.GetObject(item, OpenMode.ForRead) as Vertex2d;
                Point3d pt = pline2d.VertexPosition(vertex2d);
                polyline.AddVertexAt(i++, new Point2d(pt.X, pt.Y), 0, 0, 0);
            }
            //一定要将其置为闭合，因为当为hatch边界时2d多段线AreaProperty永远为0，转换为1d之后将不能计算需要闭合的边界的面积
            if (!AreaAdjustmentUtils.IsPolylineGeometricClosed(polyline))
            {
                polyline.Closed = true;
            }
            return polyline;
        }
    }
}
