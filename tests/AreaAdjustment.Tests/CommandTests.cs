/*
 * Runs each command the way the host does, on a fresh Drawing, with the answers to its prompts
 * given as typed lines. Each test then checks the outline's coordinates, its area or the labels
 * that were placed. Coordinates are compared as rounded x,y pairs, and areas to six decimals.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Raldatia.AutoCAD.AreaAdjustment.Commands;
using Xunit;
using AreaCommands = Raldatia.AutoCAD.AreaAdjustment.Commands.AreaAdjustment;

namespace AreaAdjustment.Tests
{
    /// <summary>
    /// Each command run as the host runs it, with typed input, and the drawing read afterwards.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// These are x,y pairs of a counter-clockwise 10 by 10 square with area 100, and vertex 2
        /// is its corner (10,10).
        /// </summary>
        internal static readonly double[] Square = { 0, 0, 10, 0, 10, 10, 0, 10 };

        [Fact]
        public void MjtzdDragsTheVertexNearerThePickedPoint()
        {
            var drawing = new Drawing();
            var id = drawing.AddOutline(true, Square);

            // The point 10,8 lies on the edge from (10,0) to (10,10). It is 2 from vertex 2 and 8
            // from vertex 1, so vertex 2 is the one that follows the drag to 12,12.
            drawing.Run(AreaCommands.AreaAdjustByPoint, "10,8", "10,8", "12,12");

            Assert.Equal(new double[] { 0, 0, 10, 0, 12, 12, 0, 10 }, Drawing.Coordinates(drawing.Get<Polyline>(id)));
        }

        [Fact]
        public void MjtzdMovesTheVertexToReachATypedArea()
        {
            var drawing = new Drawing();
            var id = drawing.AddOutline(true, Square);

            drawing.Run(AreaCommands.AreaAdjustByPoint, "10,8", "10,8", "P", "120");

            var polyline = drawing.Get<Polyline>(id);
            Assert.Equal(120, polyline.Area, 6);
            Assert.Equal(new Point2d(10, 0), polyline.GetPoint2dAt(1));
            Assert.Equal(new Point2d(0, 10), polyline.GetPoint2dAt(3));
        }

        [Fact]
        public void MjtzbShiftsTheEdgeToReachATypedArea()
        {
            var drawing = new Drawing();
            var id = drawing.AddOutline(true, 0, 0, 100, 0, 100, 100, 0, 100);

            drawing.Run(AreaCommands.AreaAdjustByLine, "100,50", "100,50", "P", "12000");

            Assert.Equal(new double[] { 0, 0, 120, 0, 120, 100, 0, 100 }, Drawing.Coordinates(drawing.Get<Polyline>(id)));
        }

        [Fact]
        public void MjtzbdSlidesTheEdgesEndToReachATypedArea()
        {
            var drawing = new Drawing();
            var id = drawing.AddOutline(true, Square);

            // 8,0 is nearer vertex 1, which slides along the bottom edge's line to (14,0): the
            // shoelace sum for (0,0),(14,0),(10,10),(0,10) is 240, and 240 / 2 = 120.
            drawing.Run(AreaCommands.AreaAdjustByPointOnLine, "8,0", "8,0", "P", "120");

            Assert.Equal(new double[] { 0, 0, 14, 0, 10, 10, 0, 10 }, Drawing.Coordinates(drawing.Get<Polyline>(id)));
        }

        [Fact]
        public void LxbzPlacesNumberedLabelsAndTheNextRunOffersTheNextNumber()
        {
            var drawing = new Drawing();

            drawing.Run(AddContinuousTextCommand.AddContinuousTextCmd, "J", "2", "90", "1,1", "2,2", "ESC");
            // The second run reuses the same Database, so numbering goes on from J2: 3 is offered
            // in angle brackets, and the empty lines take the offered answers.
            var output = drawing.Run(AddContinuousTextCommand.AddContinuousTextCmd, "J", "", "", "", "3,3");

            Assert.Contains("<3>", output);
            var labels = drawing.Labels();
            Assert.Equal(new[] { "J1", "J2", "J3" }, Array.ConvertAll(labels, label => label.TextString));
            Assert.Equal(new Point3d(2, 2, 0), labels[1].Position);
            Assert.Equal(2, labels[0].Height);
            Assert.Equal(Math.PI / 2, labels[0].Rotation, 9);
        }
    }
}
