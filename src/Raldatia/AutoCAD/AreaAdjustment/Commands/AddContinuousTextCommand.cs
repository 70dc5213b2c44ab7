/*
 * Implements the LXBZ command, which places numbered text labels one after another in model space.
 * It asks for a prefix, possibly a start number, a height and a rotation. It then loops: each pass
 * builds a DBText from the prefix and current number, lets the user drag it with
 * AddContinousTextJig, appends it to model space, advances the number and saves the preferences
 * before committing. Cancelling any prompt or the drag throws ApplicationException, which the
 * command catches to end quietly. Prefix, height and rotation live in static fields, so later runs
 * offer the last answers as defaults.
 */
using System;
using System.Text;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;

namespace Raldatia.AutoCAD.AreaAdjustment.Commands
{
    /// <summary>
    /// 添加连续序号文字
    /// </summary>
    public static class AddContinuousTextCommand
    {
        /// <summary>
        /// 缓存的文字前缀
        /// </summary>
        private static string _textPrefix = null;

        /// <summary>
        /// Default offered at the height prompt, replaced by each answer.
        /// </summary>
        private static double _textHeight = 1.0d;

        /// <summary>
        /// Kept in degrees and converted to radians when each label is built.
        /// </summary>
        private static double _textRotation = 0.0d;

        

        [CommandMethod("LXBZ")]
        public static void AddContinuousTextCmd()
        {
            try
            {
                Database db = HostApplicationServices.WorkingDatabase;

                if (null == db)
                {
                    return;
                }

                Editor editor = Application.DocumentManager.MdiActiveDocument.Editor;

                if (editor == null)
                {
                    return;
                }

                // 创建用户信息提示
                ContinuousTextPreferences preferences = new ContinuousTextPreferences();

                // 初始化文字信息
                if (string.IsNullOrEmpty(_textPrefix))
                {
                    // The preferences' own prefix seeds the cache only while no prefix has been
                    // cached yet; after that the last answer is offered.
                    _textPrefix = preferences.TextPrefix;
                }

                // The chosen prefix is cached and stored before LoadFromDatabase runs.
                preferences.TextPrefix = GetUserTextPrefix(editor, _textPrefix);
                _textPrefix = preferences.TextPrefix;

                // 加载上次保存的信息
                preferences.LoadFromDatabase(db);

                // The start-number prompt appears only when the loaded number is not 1, so a saved
                // 7 is offered as the default. At 1, numbering starts at 1 without asking.
                if (preferences.StartNumber != 1)
                {
                    preferences.StartNumber = GetUserStartNumber(editor, preferences.StartNumber);
                }

                // 设置文字高度
                _textHeight = GetUserTextHeight(editor, _textHeight);

                // 设置文字旋转角度
                _textRotation = GetUserTextRotation(editor, _textRotation);

                // Each pass places one label in its own transaction, and the loop leaves only
                // through an exception.
                while (true)
                {
                    using (Transaction tran = db.TransactionManager.StartTransaction())
                    {
                        DBText text = new DBText();

                        text.Position = Point3d.Origin;
                        // Label text comes from a resource format string filled with the prefix
                        // and the current number.
                        text.TextString = string.Format(Resource.Configuration_Prompt_String, preferences.TextPrefix, preferences.StartNumber);
                        text.Height = _textHeight;
                        // Converts degrees to radians, so 90 becomes π/2.
                        text.Rotation = _textRotation * Math.PI / 180;

                        AddContinousTextJig jig = new AddContinousTextJig(text);

                        PromptResult pr = editor.Drag(jig);
                        // When the drag is cancelled, the transaction is disposed without a
                        // commit, so the unplaced text is never added; it is disposed here.
                        if (pr.Status != PromptStatus.OK)
                        {
                            text.Dispose();
                            // Throwing ends the loop, and the catch below treats it as the normal
                            // end of the command.
                            throw new ApplicationException();
                        }

                        BlockTable blockTable = tran.GetObject(
                            db.BlockTableId,
                            OpenMode.ForRead,
                            false
                        ) as BlockTable;

                        // Model space is opened for write because the new text is appended to it.
                        BlockTableRecord modelSpace = tran.GetObject(
                            blockTable[BlockTableRecord.ModelSpace],
                            OpenMode.ForWrite,
                            false
                        ) as BlockTableRecord;



                        modelSpace.AppendEntity(text);
                        // Registering the appended text with the transaction lets Commit keep it
                        // in the drawing.
                        tran.AddNewlyCreatedDBObject(text, true);

                        // The next number is saved in the same transaction as the label, so
                        // placing label 5 stores 6 once the commit succeeds.
                        preferences.StartNumber = preferences.StartNumber + 1;
                        preferences.SaveToDatabase(db);

                        tran.Commit();
                    }
                }
            }
            catch (ApplicationException)
            {

            }
            catch (System.Exception)
            {

            }

        }

        /// <summary>
        /// Accepts only positive integers, and Enter takes defaultStart. Any other reply that is
        /// not OK throws ApplicationException, which ends the command.
        /// </summary>
        private static int GetUserStartNumber(Editor editor, int defaultStart)
        {
            PromptIntegerOptions piOpts = new PromptIntegerOptions(Resource.Prompt_StartNumber)
            {
                DefaultValue = defaultStart,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowNone = false,
                AllowZero = false,
            };

            PromptIntegerResult piRes =
                            editor.GetInteger(piOpts);
            if (piRes.Status == PromptStatus.OK)
            {
                return piRes.Value;
            }

            throw new System.ApplicationException();
        }

        /// <summary>
        /// The parameter holds the default rotation in degrees. Negative and zero values are
        /// allowed here.
        /// </summary>
        private static double GetUserTextRotation(Editor editor, double defaultRotation)
        {
            PromptDoubleOptions pdoRot = new PromptDoubleOptions(Resource.Propmt_EnterTextRotation)
            {
                DefaultValue = defaultRotation,
                UseDefaultValue = true,
            };


            PromptDoubleResult pdrRot = editor.GetDouble(pdoRot);
            if (pdrRot.Status == PromptStatus.OK)
            {
                return pdrRot.Value;
            }

            // A cancelled prompt throws here, ending the command before any text is placed.
            throw new System.ApplicationException();
        }

        /// <summary>
        /// Accepts only positive heights, and the answer becomes the default for the next run. A
        /// cancel throws ApplicationException.
        /// </summary>
        private static double GetUserTextHeight(Editor editor, double defaultHeight)
        {
            PromptDoubleOptions pdoHeight = new PromptDoubleOptions(Resource.Propmt_EnterTextHeight)
            {
                AllowNegative = false,
                AllowZero = false,
                AllowNone = false,
                DefaultValue = defaultHeight,
                UseDefaultValue = true,
        };

            PromptDoubleResult pdrHeight =
             editor.GetDouble(pdoHeight);
            if (pdrHeight.Status == PromptStatus.OK)
            {
                return pdrHeight.Value;
            }

            throw new System.ApplicationException();
        }

        /// <summary>
        /// 获取用户输入的序号文字前缀
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="defaultPrefix"></param>
        /// <returns></returns>
        private static string GetUserTextPrefix(Editor editor, string defaultPrefix)
        {
            // Prefixes already used in the drawing are listed on one line before the prompt; a
            // null or empty list prints nothing.
            var textPrefixes = ContinuousTextPreferences.GetAvaiableTextPrefixes(editor.Document.Database);
            if (textPrefixes != null)
            {
                if (textPrefixes.Count >= 1)
                {
                    editor.WriteMessage(Resource.Prompt_Previous_Used_Prefix);

                    foreach (string prefix in textPrefixes)
                    {
                        editor.WriteMessage(prefix + " ");
                    }
                }
            }

            // With spaces disallowed, a space ends the input like Enter, so a prefix cannot
            // contain one.
            PromptStringOptions pso = new PromptStringOptions(Resource.Promt_EnterPrefix)
            {
                AllowSpaces = false,
                DefaultValue = defaultPrefix,
                UseDefaultValue = true
            };

            PromptResult pr = editor.GetString(pso);
            if (pr.Status == PromptStatus.OK)
            {
                return pr.StringResult;
            }

            throw new System.ApplicationException();
        }
    }
}
