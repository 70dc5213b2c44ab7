/*
 * Pins down the rules the area and labelling commands rest on: which vertex a pick moves, which
 * picks are refused, how both polyline kinds, units and winding are handled, when a change is
 * withheld, how label numbers are kept per prefix, and that escaping changes nothing. Most cases
 * run a command on a Drawing; the winding and pit cases call AreaAdjustmentUtils directly and
 * write its point back with SetPointAt.
 */
using System.Linq;
using AreaAdjustment.Utils;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Raldatia.AutoCAD.AreaAdjustment.Commands;
using Xunit;
using AreaCommands = Raldatia.AutoCAD.AreaAdjustment.Commands.AreaAdjustment;

namespace AreaAdjustment.Tests
{
    /// <summary>
    /// The rules and error paths that the commands rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// 8,0 is nearer (10,0), which is vertex 1. 5,0 is equally far from both ends and moves
        /// vertex 0. 0,2 lies on the closing edge from (0,10) to (0,0) and also moves vertex 0.
        /// </summary>
        [Theory]
        [InlineData("8,0", 1)]
        [InlineData("5,0", 0)]
        [InlineData("0,2", 0)]
        public void ThePickedPointsNearerEndOfTheEdgeIsTheVertexThatMoves(string pick, int movedVertex)
        {
            var drawing = new Drawing();
            var id = drawing.AddOutline(true, CommandTests.Square);

            drawing.Run(AreaCommands.AreaAdjustByPoint, pick, pick, "5,-5");

            var polyline = drawing.Get<Polyline>(id);
            Assert.Equal(new Point2d(5, -5), polyline.GetPoint2dAt(movedVertex));
            Assert.Equal(3, Enumerable.Range(0, 4).Count(i => polyline.GetPoint2dAt(i) != new Point2d(5, -5)));
        }

        [Fact]
        public void AnOpenOutlineOrAPointOffTheEdgesIsRefusedAndAskedAgain()
        {
            var drawing = new Drawing();
            var open = drawing.AddOutline(false, 20, 0, 30, 0, 30, 10);
            var closed = drawing.AddOutline(true, CommandTests.Square);

            // In order, the lines are: a pick on the open outline (refused), a pick on the square,
            // 3,3 which is off every edge (refused), the pick 10,8 on an edge, and then the drag.
            var output = drawing.Run(AreaCommands.AreaAdjustByPoint, "25,0", "10,8", "3,3", "10,8", "12,12");

            // "#541" is what ReadString gives for id 541. Splitting on it and subtracting one
            // counts the refusals, which must be exactly two.
            Assert.Equal(2, output.Split(new[] { "#541" }, System.StringSplitOptions.None).Length - 1);
            Assert.Equal(new double[] { 20, 0, 30, 0, 30, 10 }, Drawing.Coordinates(drawing.Get<Polyline>(open)));
            Assert.Equal(new Point2d(12, 12), drawing.Get<Polyline>(closed).GetPoint2dAt(2));
        }

        [Fact]
        public void AnOldStyle2dPolylineIsAdjustedAndWrittenBackVertexByVertex()
        {
            var drawing = new Drawing();
            var polyline2d = new Polyline2d { Closed = true };
            // The Polyline2d is in the drawing before its vertices are appended, and the vertices
            // are read back through their own ObjectIds.
            drawing.Add(polyline2d);
            foreach (var point in new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 100, 0), new Point3d(0, 100, 0) })
            {
                polyline2d.AppendVertex(new Vertex2d { Position = point });
            }

            drawing.Run(AreaCommands.AreaAdjustByLine, "100,50", "100,50", "P", "12000");

            var positions = polyline2d.Cast<ObjectId>().Select(vertex => drawing.Get<Vertex2d>(vertex).Position).ToArray();
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(120, 0, 0), new Point3d(120, 100, 0), new Point3d(0, 100, 0) }, positions);
        }

        [Fact]
        public void MuIsTheDefaultUnitAndTheKeywordsSwitchIt()
        {
            var byDefault = new Drawing();
            var first = byDefault.AddOutline(true, 0, 0, 100, 0, 100, 100, 0, 100);
            var switched = new Drawing();
            var second = switched.AddOutline(true, 0, 0, 100, 0, 100, 100, 0, 100);

            // With no keyword, the typed 18 still reaches 12000, so the default unit counts as
            // 12000 / 18 ≈ 666.67 square units.
            byDefault.Run(AreaCommands.AreaAdjustByLine, "100,50", "100,50", "18");
            var output = switched.Run(AreaCommands.AreaAdjustByLine, "100,50", "100,50", "P", "M", "18");

            Assert.Equal(12000, byDefault.Get<Polyline>(first).Area, 6);
            Assert.Equal(12000, switched.Get<Polyline>(second).Area, 6);
            // [10000] is the current area in square units and [15] is the same area in the default
            // unit (10000 × 18 / 12000 = 15). The first must appear no later than the second.
            Assert.InRange(output.IndexOf("[10000]"), 0, output.IndexOf("[15]"));
        }

        /// <summary>
        /// The outline starts at 84, and its bottom edge slides between the neighbour lines x = y /
        /// 2 and x = 10 − y / 2, which meet at (5,10). The targets 90 and 80 are reached. Reaching
        /// 20 would need the edge past that meeting point, where at most 50 comes off (84 − 50 =
        /// 34), so the area stays at 84.
        /// </summary>
        [Theory]
        [InlineData("90", 90)]
        [InlineData("80", 80)]
        [InlineData("20", 84)]
        public void AnEdgeBetweenConvergingNeighboursGrowsAndShrinksButNotPastTheirMeetingPoint(string typedArea, double area)
        {
            var drawing = new Drawing();
            var id = drawing.AddOutline(true, 0, 0, 10, 0, 9, 2, 12, 8, -2, 8, 1, 2);

            drawing.Run(AreaCommands.AreaAdjustByLine, "5,0", "5,0", "P", typedArea);

            Assert.Equal(area, drawing.Get<Polyline>(id).Area, 6);
        }

        [Theory]
        [InlineData(false, 120)]
        [InlineData(true, 120)]
        [InlineData(false, 80)]
        [InlineData(true, 80)]
        public void AVertexMovesOutwardOrInwardByTheOutlinesWinding(bool clockwise, double area)
        {
            // Both outlines are the same 10 by 10 square, one clockwise and one counter-clockwise.
            // moved names the corner (10,10) in each, and it must go outward for 120 and inward
            // for 80.
            var polygon = clockwise ? Drawing.Outline(true, 0, 10, 10, 10, 10, 0, 0, 0) : Drawing.Outline(true, CommandTests.Square);
            var moved = clockwise ? 1 : 2;

            var point = AreaAdjustmentUtils.GetPointByArea(polygon, area, new[] { moved }).Value;
            polygon.SetPointAt(moved, new Point2d(point.X, point.Y));

            Assert.Equal(area, polygon.Area, 6);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void APitVertexSlidesTheOtherWayAlongItsEdge(bool clockwise)
        {
            // The vertex (5,4) cuts a 30-unit notch into the square, so the starting area is 70 in
            // both windings. Reaching 80 means the notch must shrink.
            var polygon = clockwise ? Drawing.Outline(true, 0, 10, 5, 4, 10, 10, 10, 0, 0, 0) : Drawing.Outline(true, 0, 0, 10, 0, 10, 10, 5, 4, 0, 10);
            var moved = clockwise ? 1 : 3;
            var edge = clockwise ? new LineSegment3d(polygon.GetPoint3dAt(0), polygon.GetPoint3dAt(1)) : new LineSegment3d(polygon.GetPoint3dAt(3), polygon.GetPoint3dAt(4));

            var point = AreaAdjustmentUtils.GetPointAlongEdgeByArea(80, polygon, edge, polygon.GetPoint3dAt(moved), new Point3d(10, 10, 0)).Value;
            polygon.SetPointAt(moved, new Point2d(point.X, point.Y));

            Assert.Equal(80, polygon.Area, 6);
        }

        [Theory]
        [InlineData("10,8", "5,-5")]
        [InlineData("1,0", "15,5")]
        public void ADragThatMakesTheOutlineCrossItselfIsNotWrittenBack(string pick, string drag)
        {
            var drawing = new Drawing();
            var id = drawing.AddOutline(true, CommandTests.Square);

            // With 10,8, vertex 2 dragged to (5,-5) makes the edge to (0,10) cross the bottom edge
            // at x ≈ 3.33. With 1,0, vertex 0 moved to (15,5) makes the closing edge cross x = 10
            // at y ≈ 6.67. In both cases the square keeps its starting coordinates.
            var output = drawing.Run(AreaCommands.AreaAdjustByPoint, pick, pick, drag);

            Assert.Contains("多义线段自交", output);
            Assert.Equal(CommandTests.Square, Drawing.Coordinates(drawing.Get<Polyline>(id)));
        }

        [Fact]
        public void EachPrefixKeepsItsOwnNextNumberInTheDrawing()
        {
            var database = new Database();
            // Loading takes the number given as the constructor's second argument: K, saved with 1
            // but with StartNumber 0, loads as 1 over the 7 set on k. L was never saved, so
            // loading fails and its 7 stays.
            new ContinuousTextPreferences("J", 5).SaveToDatabase(database);
            new ContinuousTextPreferences("K", 1) { StartNumber = 0 }.SaveToDatabase(database);
            var j = new ContinuousTextPreferences { TextPrefix = "J" };
            var k = new ContinuousTextPreferences { TextPrefix = "K", StartNumber = 7 };
            var unsaved = new ContinuousTextPreferences { TextPrefix = "L", StartNumber = 7 };

            Assert.True(j.LoadFromDatabase(database));
            Assert.True(k.LoadFromDatabase(database));
            Assert.False(unsaved.LoadFromDatabase(database));

            Assert.Equal(5, j.StartNumber);
            Assert.Equal(1, k.StartNumber);
            Assert.Equal(7, unsaved.StartNumber);
            Assert.Equal(new[] { "J", "K" }, ContinuousTextPreferences.GetAvaiableTextPrefixes(database));
        }

        [Theory]
        [InlineData("ESC")]
        [InlineData("100,50|ESC")]
        [InlineData("100,50|100,50|ESC")]
        [InlineData("100,50|100,50|P|ESC")]
        public void EscapeAtAnyStageOfAnAdjustmentChangesNothing(string typed)
        {
            var drawing = new Drawing();
            var id = drawing.AddOutline(true, 0, 0, 100, 0, 100, 100, 0, 100);

            drawing.Run(AreaCommands.AreaAdjustByLine, typed.Split('|'));

            Assert.Equal(new double[] { 0, 0, 100, 0, 100, 100, 0, 100 }, Drawing.Coordinates(drawing.Get<Polyline>(id)));
            Assert.Equal(0, Application.GetSystemVariable("OSMODE"));
        }

        /// <summary>
        /// Whether ESC answers the first prompt or comes after Q, 1 and 0, no label is placed and
        /// no prefix is saved.
        /// </summary>
        [Theory]
        [InlineData("ESC")]
        [InlineData("Q|ESC")]
        [InlineData("Q|1|ESC")]
        [InlineData("Q|1|0|ESC")]
        public void EscapeAtAnyStageOfLabellingPlacesNothing(string typed)
        {
            var drawing = new Drawing();

            drawing.Run(AddContinuousTextCommand.AddContinuousTextCmd, typed.Split('|'));

            Assert.Empty(drawing.Labels());
            Assert.Empty(ContinuousTextPreferences.GetAvaiableTextPrefixes(drawing.Database));
        }
    }
}
