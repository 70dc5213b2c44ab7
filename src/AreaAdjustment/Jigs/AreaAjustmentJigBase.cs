/*
 * Drags a polyline while showing its area as the value of one ordinate dimension. The area unit
 * defaults to Mu. Changing Unit, or calling UpdateDynamicDimension, reads the area through
 * AreaAdjustmentUtils.GetArea, converts it to mu when that unit is chosen, and moves the dimension
 * around TempPoint. AcquirePoint prompts for a point with the unit keywords and stores any new
 * point in TempPoint. The vertex-index helpers collect runs of coincident vertices next to a given
 * index, wrapping around the vertex list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AreaAdjustment.Utils;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Embedded;

namespace AreaAdjustment.Jigs
{
    public abstract class AreaAjustmentJigBase : EntityJig
    {
        #region Enum
        /// <summary>
        /// Selects how UpdateDynamicDimension reports the area: Mu converts square metres to mu,
        /// while Ping leaves the value as GetArea returns it.
        /// </summary>
        public enum AreaUnit
        {
            Ping,
            Mu,
        }
        #endregion
        #region Fileds

        private Point3d _tempPoint;

        /// <summary>
        /// Defaults to Mu, so areas show in mu until Unit is set.
        /// </summary>
        private AreaUnit _unit = AreaUnit.Mu;

        /// <summary>
        /// Holds one ordinate dimension at index 0, which UpdateDynamicDimension casts and moves;
        /// GetDynamicDimensionData hands this same collection to the jig.
        /// </summary>
        private DynamicDimensionDataCollection _dimensions = new DynamicDimensionDataCollection();

        /// <summary>
        /// Starts true, and only derived classes can change it.
        /// </summary>
        private bool _achievable = true;
        #endregion

        #region Properties

        public AreaUnit Unit
        {
            get
            {
                return _unit;
            }

            set
            {
                _unit = value;

                // Setting a unit moves the area dimension at once, even when the new value equals
                // the old one.
                OnAreaUnitChanged();
            }
        }

        /// <summary>
        /// Maps a unit to its display text from resources, used as the shown keywords in
        /// AcquirePoint; an undefined value gives an empty string.
        /// </summary>
        protected string ToAreaUnitChineseName(AreaUnit unit)
        {
            switch (unit)
            {
                case AreaUnit.Ping:
                    return Resource.Text_Ping;

                case AreaUnit.Mu:
                    return Resource.Text_Mu;

                default:
                    return String.Empty;
            }
        }

        public DynamicDimensionDataCollection DynamicDimensions
        {
            get
            {
                return _dimensions;
            }
        }

        public Polyline Polyline
        {
            get
            {
                return base.Entity as Polyline;
            }
        }


        /// <summary>
        /// Last point taken by AcquirePoint; it starts at the origin and anchors the area
        /// dimension.
        /// </summary>
        protected Point3d TempPoint
        {
            get
            {
                return _tempPoint;
            }

            set
            {
                _tempPoint = value;
            }
        }

        public bool Achievable
        {
            get
            {
                return _achievable;
            }

            protected set
            {
                _achievable = value;
            }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Builds the single dimension the jig shows: database defaults, measuring along the Y
        /// axis, and marked focal and editable.
        /// </summary>
        public AreaAjustmentJigBase(Polyline polyline)
            : base(polyline)
        {
            OrdinateDimension dim = new OrdinateDimension();
            dim.SetDatabaseDefaults();
                      
            dim.UsingXAxis = false;

            _dimensions.Add(new DynamicDimensionData(dim, true, true));

            _dimensions[0].Focal = true;
            _dimensions[0].Editable = true;

        }
        #endregion

        #region Members
        /// <summary>
        /// Ignores dimScale and returns the same collection every time, so the jig shows whatever
        /// positions UpdateDynamicDimension last set.
        /// </summary>
        protected override DynamicDimensionDataCollection GetDynamicDimensionData(double dimScale)
        {
            return _dimensions;
        }

        /// <summary>
        /// vertexIndex appears once, from the backward walk. Example: if vertices 3, 4 and 0 share
        /// a point and vertexIndex is 4, the backward walk gives [4, 3], the forward walk gives
        /// [0], and the result is [4, 3, 0].
        /// </summary>
        protected int[] GetMovedIndices(Polyline polyline, int vertexIndex)
        {
            List<int> indices = new List<int>();

            var previous = GetPreviousMovedIndices(polyline, vertexIndex, true);
            indices.AddRange(previous);

            var next = GetNextMovedIndices(polyline, vertexIndex, false);
            indices.AddRange(next);

            return indices.ToArray();
        }

        /// <summary>
        /// The result lists vertexIndex first when includeThis is set, then the coincident vertices
        /// in backward order.
        /// </summary>
        protected int[] GetPreviousMovedIndices(Polyline polyline, int vertexIndex, bool includeThis)
        {
            List<int> indices = new List<int>();

            if (includeThis)
                indices.Add(vertexIndex);

            Point3d vertexPos = polyline.GetPoint3dAt(vertexIndex);
            // Walks backward, wrapping past index 0 to the last vertex, collecting neighbours that
            // sit on the same point as vertexIndex. If every vertex coincides, the walk ends when
            // it comes back round to vertexIndex.
            for (int i = (vertexIndex - 1 + polyline.NumberOfVertices) % polyline.NumberOfVertices;
                i != vertexIndex; i = (i - 1 + polyline.NumberOfVertices) % polyline.NumberOfVertices)
            {
                Point3d pos = polyline.GetPoint3dAt(i);
                if (pos != vertexPos)
                    break;

                indices.Add(i);
            }

            return indices.ToArray();
        }

        /// <summary>
        /// Mirrors GetPreviousMovedIndices, listing coincident vertices in forward order after the
        /// optional vertexIndex.
        /// </summary>
        protected int[] GetNextMovedIndices(Polyline polyline, int vertexIndex, bool includeThis)
        {
            List<int> indices = new List<int>();

            if (includeThis)
                indices.Add(vertexIndex);

            Point3d vertexPos = polyline.GetPoint3dAt(vertexIndex);
            // Walks forward, wrapping from the last vertex to 0, collecting coincident neighbours.
            // As with the backward walk, it ends at the first other point or back at vertexIndex.
            for (int i = (vertexIndex + 1) % polyline.NumberOfVertices;
                i != vertexIndex; i = (i + 1) % polyline.NumberOfVertices)
            {
                Point3d pos = polyline.GetPoint3dAt(i);
                if (pos != vertexPos)
                    break;

                indices.Add(i);
            }

            return indices.ToArray();
        }

        protected void OnAreaUnitChanged()
        {
            UpdateDynamicDimension();
        }

        /// <summary>
        /// Places the dimension so the Y ordinate it measures equals the area: the defining point
        /// is TempPoint and the origin lies area units below it. For example, 1.5 mu puts the
        /// origin at TempPoint.Y − 1.5. The leader ends 2 units to the right.
        /// </summary>
        protected void UpdateDynamicDimension()
        {
            double area = 0;

            AreaAdjustmentUtils.GetArea(Polyline, out area);

            if (Unit == AreaUnit.Mu)
            {
                area = SqureMeterToMu(area);
            }

            OrdinateDimension dimension = (OrdinateDimension)DynamicDimensions[0].Dimension;
            dimension.Origin = TempPoint + new Vector3d(0, -area, 0);
            dimension.DefiningPoint = TempPoint;
            dimension.LeaderEndPoint = TempPoint + new Vector3d(2, 0, 0);
        }

        /// <summary>
        /// One mu is 10000 / 15 ≈ 666.67 m², so 1000 m² gives 1000 × 15 / 10000 = 1.5 mu.
        /// </summary>
        protected double SqureMeterToMu(double area)
        {
            return (area * 15) / 10000;
        }

        /// <summary>
        /// Inverse of SqureMeterToMu: 3 mu gives 3 × 10000 / 15 = 2000 m².
        /// </summary>
        protected double MuToSqureMeter(double area)
        {
            return (area * 10000) / 15;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Ping and Mu are offered as keywords, shown under their resource names and picked by P or
        /// M. Cancel returns Cancel, and a keyword returns NoChange. A point returns OK only when
        /// it differs from TempPoint.
        /// </summary>
        protected SamplerStatus AcquirePoint(JigPrompts prompts, string promptText)
        {
            string[] KeyWords = { AreaUnit.Ping.ToString(), AreaUnit.Mu.ToString() };
            string[] ForDisplayKeyWords = { ToAreaUnitChineseName(AreaUnit.Ping), ToAreaUnitChineseName(AreaUnit.Mu) };
            char[] Letters = { 'P', 'M' };

            JigPromptPointOptions ppo = PromptOptionsFactory.CreateKeywordPrompt<JigPromptPointOptions>(promptText, KeyWords, ForDisplayKeyWords, Letters);
            ppo.UserInputControls = (
               UserInputControls.Accept3dCoordinates |
               UserInputControls.NoZeroResponseAccepted |
               UserInputControls.NoNegativeResponseAccepted |
               UserInputControls.NullResponseAccepted
            );

            PromptPointResult ppr = prompts.AcquirePoint(ppo);
            if (ppr.Status == PromptStatus.Cancel)
            {
                return SamplerStatus.Cancel;
            }

            if (ppr.Status == PromptStatus.Keyword)
            {
                return SamplerStatus.NoChange;
            }

            Point3d cur = ppr.Value;

            // Comparing against TempPoint gives NoChange when the cursor has not moved.
            if (cur != TempPoint)
            {
                TempPoint = cur;

                return SamplerStatus.OK;
            }

            return SamplerStatus.NoChange;
        }
        #endregion
    }
}
