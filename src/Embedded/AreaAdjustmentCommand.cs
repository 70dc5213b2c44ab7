/*
 * Lets the user choose a closed Polyline or Polyline2d and a point on one of its edges, and
 * records that entity and the vertex indices of the edge for later use. PickAdjustmentTarget
 * prompts for the entity and then the point. SelectEntityAtPoint takes only a point and searches
 * the entities found in a small crossing window around it, via FindSegmentAtPoint. Both paths end
 * in TryGetPolylineSegment or TryGetPolyline2dSegment, which write the index fields directly
 * through out parameters. Callers read the properties, and the indices mean something only when
 * SelectedObjectId is not null.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;

namespace Embedded
{
    internal class AreaAdjustmentCommand
    {
        /// <summary>
        /// Written through out parameters on every segment search, so a failed search leaves them
        /// at 0.
        /// </summary>
        private int _startVertexIndex;
        private int _endVertexIndex;
        /// <summary>
        /// Set to a real id only after a segment containing the picked point was found.
        /// </summary>
        private ObjectId _selectedObjectId = ObjectId.Null;
		
        public AreaAdjustmentCommand()
        {
        }

        public int StartVertexIndex => _startVertexIndex;

        public int EndVertexIndex => _endVertexIndex;

        public ObjectId SelectedObjectId => _selectedObjectId;
		
        /// <summary>
        /// Two prompt loops. The first repeats until the user picks a geometrically closed Polyline
        /// or Polyline2d, which is then highlighted, or cancels. The second repeats until a point
        /// lies on one of that outline's segments, or the user cancels. Each rejected answer prints
        /// message 541 and prompts again.
        /// </summary>
        public void PickAdjustmentTarget(Editor editor, string promptSuffix)
        {
            var database = editor.Document.Database;
            var pickedId = ObjectId.Null;
            while (true)
            {
                var entityOptions = new PromptEntityOptions(ResourceStrings.ReadString(518));
                var entityResult = editor.GetEntity(entityOptions);
                if (entityResult.Status == PromptStatus.OK)
                {
				
                    // Leaving the using block by break disposes the transaction without Commit;
                    // the entity was only opened for read.
                    using (var transaction = database.TransactionManager.StartTransaction())
                    {
                        var entity = transaction.GetObject(entityResult.ObjectId, OpenMode.ForRead);
                        var polyline = entity as Polyline;
                        var polyline2d = entity as Polyline2d;
                        if (polyline != null)
                        {
                            if (AreaAdjustment.Utils.AreaAdjustmentUtils.IsPolylineGeometricClosed(polyline))
                            {
                                polyline.Highlight();
                                pickedId = entityResult.ObjectId;
                                break;
                            }
                        }
                        // An entity is at most one of these two types, so an open outline or
                        // another entity type falls through to Commit and the retry message.
                        if (polyline2d != null)
                        {
                            if (AreaAdjustment.Utils.AreaAdjustmentUtils.IsPolyline2dGeometricClosed(polyline2d))
                            {
                                polyline2d.Highlight();
                                pickedId = entityResult.ObjectId;
                                break;
                            }
                        }
                        transaction.Commit();
                    }
                }
                // Any status other than OK or Cancel, as well as an OK pick that was rejected,
                // reaches the message and repeats the prompt.
                if (entityResult.Status == PromptStatus.Cancel)
                {
                    break;
                }
                editor.WriteMessage(ResourceStrings.ReadString(541));
            }
            // Cancelled before a valid pick: nothing was highlighted, and the fields keep their
            // earlier values.
            if (pickedId.IsNull)
            {
                return;
            }
            // A new outline is picked, so an earlier pick's id no longer stands.
            _selectedObjectId = ObjectId.Null;
            while (true)
            {
                var pointOptions = new PromptPointOptions(ResourceStrings.ReadString(88) + promptSuffix);
                var pointResult = editor.GetPoint(pointOptions);
                if (pointResult.Status == PromptStatus.OK)
                {
                    using (var transaction = database.TransactionManager.StartTransaction())
                    {
                        var entity = transaction.GetObject(pickedId, OpenMode.ForRead);
                        var polyline = entity as Polyline;
                        var polyline2d = entity as Polyline2d;
                        if (polyline != null)
                        {
	                        // The out arguments are the index fields themselves, so a successful
	                        // search stores the indices without further copying.
	                        if (this.TryGetPolylineSegment(polyline, pointResult.Value, out _startVertexIndex, out _endVertexIndex))
	                        {
                                this._selectedObjectId = pickedId;
                                break;
	                        }
                        }
                        else if (polyline2d != null)
                        {
	                        if (this.TryGetPolyline2dSegment(transaction, polyline2d, pointResult.Value, out _startVertexIndex, out _endVertexIndex))
                            {
                                this._selectedObjectId = pickedId;
                                break;
                            }
                        }
                        transaction.Commit();
                    }
                }
                if (pointResult.Status == PromptStatus.Cancel)
                {
                    break;
                }
                editor.WriteMessage(ResourceStrings.ReadString(541));
            }
            
            // When the point prompt was cancelled, the outline highlighted in the first loop is
            // unhighlighted, so no highlight remains without a selection.
            if (SelectedObjectId.IsNull)
            {
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    var dbObject = transaction.GetObject(pickedId, OpenMode.ForRead);
                    var entity = dbObject as Entity;
                    entity.Unhighlight();
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Unlike PickAdjustmentTarget, the entity is not chosen first. Each point is tested
        /// against every polyline crossing a small window around it, and the method returns on the
        /// first hit. Because FindSegmentAtPoint clears the id on each failed attempt, a cancel
        /// after a failed attempt leaves SelectedObjectId null. A cancel at the very first prompt
        /// leaves the earlier values in place.
        /// </summary>
        public void SelectEntityAtPoint(Editor editor, string promptSuffix)
        {
            var filter = AreaAdjustment.Utils.SelectionFilterUtils.OnlySelectPolylineAndPolyline2d();
            while (true)
            {
                var pointOptions = new PromptPointOptions(ResourceStrings.ReadString(88) + promptSuffix);
                var pointResult = editor.GetPoint(pointOptions);
                if (pointResult.Status == PromptStatus.OK)
                {
					var pickedPoint = pointResult.Value;
					// The window reaches 0.5 drawing units on each side of the point, whatever the
					// zoom; e.g. a pick at (10,4) spans (9.5,3.5) to (10.5,4.5) at Z = 0.
					var leftPoint = new Point3d(pickedPoint.X - 0.5, pickedPoint.Y - 0.5, 0.0);
					var rightPoint = new Point3d(pickedPoint.X + 0.5, pickedPoint.Y + 0.5, 0.0);
					var selectionWindow = editor.SelectCrossingWindow(leftPoint, rightPoint, filter);
					if (selectionWindow.Status == PromptStatus.OK)
					{
						var value = selectionWindow.Value;
						if (value != null)
						{
							var objectIds = value.GetObjectIds();
							// On failure the out parameters have already set the id to Null and
							// the indices to 0, and the loop prints the message and asks again.
							if (this.FindSegmentAtPoint(editor, objectIds, pickedPoint, out _selectedObjectId, out _startVertexIndex, out _endVertexIndex))
							{
								return;
							}
						}
					}
                }
                else if (pointResult.Status == PromptStatus.Cancel)
                {
                    break;
                }
                editor.WriteMessage(ResourceStrings.ReadString(541));
            }
		}
		
		/// <summary>
		/// Walks the ids in the order the selection returned them, skipping entities that are
		/// neither Polyline nor Polyline2d, and skipping outlines that are not geometrically
		/// closed. The first closed outline with a segment under the point wins. The read-only
		/// transaction is disposed without Commit.
		/// </summary>
		private bool FindSegmentAtPoint(Editor editor, System.Collections.Generic.IEnumerable<ObjectId> objectIds, Point3d point, out ObjectId objectId, out int startIndex, out int endIndex)
		{
			var result = false;
		    objectId = ObjectId.Null;
		    endIndex = 0;
		    startIndex = 0;
		    var database = editor.Document.Database;
			using (var transaction = database.TransactionManager.StartTransaction())
			{
			    foreach (var id in objectIds)
			    {
			        var entity = transaction.GetObject(id, OpenMode.ForRead);
			        var polyline = entity as Polyline;
			        var polyline2d = entity as Polyline2d;
			        if (polyline == null)
			        {
			            if (polyline2d == null)
			            {
			                continue;
			            }
			        }
			        if (polyline != null)
					{
						// Short-circuit evaluation runs the segment search only on closed
						// polylines. A failed search still overwrites startIndex and endIndex with
						// 0.
						if (!AreaAdjustment.Utils.AreaAdjustmentUtils.IsPolylineGeometricClosed(polyline) || !TryGetPolylineSegment(polyline, point, out startIndex, out endIndex))
						{
							continue;
						}
						objectId = id;
						result = true;
					}
					else if (polyline2d != null && (AreaAdjustment.Utils.AreaAdjustmentUtils.IsPolyline2dGeometricClosed(polyline2d) && TryGetPolyline2dSegment(transaction, polyline2d, point, out startIndex, out endIndex)))
					{
						objectId = id;
						result = true;
					}
					if (result)
					{
						break;
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Segment i runs from vertex i to the next. Only arc and line segments are tested; other
		/// segment types are skipped. The first segment for which IsOn holds, within the library's
		/// default tolerance, wins. startIndex is that segment's start. endIndex is the same index,
		/// or the next vertex when the point is strictly nearer the segment end. For example, on a
		/// segment from (0,0) to (10,0), a point at (7,0) has squared distances 49 and 9, so
		/// endIndex moves on. A point at (5,0) is equidistant, so both indices stay i.
		/// </summary>
		private bool TryGetPolylineSegment(Polyline polyline, Point3d point, out int startIndex, out int endIndex)
		{
			startIndex = 0;
			endIndex = 0;
			var found = false;
			for (var i = 0; i < polyline.NumberOfVertices; i++)
			{
				Curve3d curve3d = null;
				var segmentType = polyline.GetSegmentType(i);
				if (segmentType == SegmentType.Arc)
				{
					curve3d = polyline.GetArcSegmentAt(i);
				}
				else if (segmentType == SegmentType.Line)
				{
					curve3d = polyline.GetLineSegmentAt(i);
				}
				if (curve3d != null)
				{
					// found is reassigned for each segment, but the loop breaks as soon as it is
					// true, so the method returns true for the first hit.
					found = curve3d.IsOn(point);
					if (found)
					{
						startIndex = i;
						endIndex = i;
						var startDistanceSqrd = (point - curve3d.StartPoint).LengthSqrd;
						var endDistanceSqrd = (point - curve3d.EndPoint).LengthSqrd;
						if (!(endDistanceSqrd < startDistanceSqrd))
						{
							break;
						}
						// The modulo wraps the closing segment, index n - 1, back to vertex 0.
						endIndex = (i + 1) % polyline.NumberOfVertices;
						break;
					}
				}
			}
			return found;
		}
		
		/// <summary>
		/// Collects the Vertex2d objects by iterating the polyline's vertex ids, then tests the
		/// straight line between each vertex and the next, including the closing edge from the last
		/// vertex back to vertex 0. Segments are tested as LineSegment3d, so bulged edges are
		/// checked along their chord. Positions come from VertexPosition. The index choice follows
		/// the same nearest-end rule as TryGetPolylineSegment.
		/// </summary>
		private bool TryGetPolyline2dSegment(Transaction transaction, Polyline2d polyline2d, Point3d point, out int startIndex, out int endIndex)
		{
			startIndex = 0;
			endIndex = 0;
			var found = false;
			var vertices = new System.Collections.Generic.List<Vertex2d>();
			foreach (var item in polyline2d)
			{
				var vertexId = (ObjectId)item;
				var vertex = transaction.GetObject(vertexId, OpenMode.ForRead) as Vertex2d;
				vertices.Add(vertex);
			}
			for (var i = 0; i < vertices.Count; i++)
			{
				var startPoint = polyline2d.VertexPosition(vertices[i]);
				var nextIndex = (i + 1) % vertices.Count;
				var endPoint = polyline2d.VertexPosition(vertices[nextIndex]);
				var lineSegment3d = new Autodesk.AutoCAD.Geometry.LineSegment3d(startPoint, endPoint);
				found = lineSegment3d.IsOn(point);
				if (found)
				{
					startIndex = i;
					endIndex = i;
					var startDistanceSqrd = (point - lineSegment3d.StartPoint).LengthSqrd;
					var endDistanceSqrd = (point - lineSegment3d.EndPoint).LengthSqrd;
					if (!(endDistanceSqrd < startDistanceSqrd))
					{
						break;
					}
					endIndex = nextIndex;
					break;
				}
			}
			return found;
		}
	}
}
