/*
 * Drags a single DBText so its Position follows the cursor, leaving the text string, height and
 * rotation as the caller set them.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Raldatia.AutoCAD.AreaAdjustment.Commands
{
    public class AddContinousTextJig : EntityJig
    {
        private DBText _text;
        public AddContinousTextJig(DBText entity)
            : base(entity)
        {
            TextEntity = entity;
        }

        public DBText TextEntity
        {
            get
            {
                return _text;
            }

            private set
            {
                _text = value;
            }
        }

        /// <summary>
        /// Returns true without further work because Sampler already writes the new position into
        /// the entity.
        /// </summary>
        protected override bool Update()
        {
            return true;
        }

        /// <summary>
        /// Any status other than OK ends the drag as Cancel. A point equal to the current position
        /// within the default tolerance gives NoChange.
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jigOptions = new JigPromptPointOptions(Resource.JigPrompt_Text_Position);
            jigOptions.UserInputControls = UserInputControls.Accept3dCoordinates;


            PromptPointResult answer = prompts.AcquirePoint(jigOptions);
            if (answer.Status == PromptStatus.OK)
            {

                Point3d newPos = answer.Value;
                if (newPos.IsEqualTo(TextEntity.Position))
                {
                    return SamplerStatus.NoChange;
                }

                TextEntity.Position = answer.Value;

                return SamplerStatus.OK;
            }

            return SamplerStatus.Cancel;
        }
    }
}
