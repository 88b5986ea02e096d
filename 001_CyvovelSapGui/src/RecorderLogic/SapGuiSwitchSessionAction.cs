using System;
using System.Collections.Generic;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.Screenshot;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.WebRecorder.Model;
using NLog;
using SAPFEWSELib;

namespace Cyvovel.SapGui.RecorderLogic
{
    /// <summary>
    /// The recorded "Switch to SAP session" step, made when the user goes on working in another
    /// session. It finds the session again by its session number: the variables MatchBy,
    /// MatchValue and MatchOperator are the ones the player reads for
    /// PlayableScriptInstructionSubType.SwitchSession.
    /// </summary>
    public class SapGuiSwitchSessionAction : SAPGuiAction
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public const string MatchByVariable = "MatchBy";
        public const string MatchValueVariable = "MatchValue";
        public const string MatchOperatorVariable = "MatchOperator";

        /// <summary>
        /// The sub type the step is played with.
        /// </summary>
        public PlayableScriptInstructionSubType SubType => PlayableScriptInstructionSubType.SwitchSession;

        /// <summary>
        /// The switch step for the session, with a screenshot of it; null when the session cannot
        /// be read.
        /// </summary>
        public static SapGuiSwitchSessionAction Build(GuiSession session, ScreenshotManagerForSapGui screenshotManager)
        {
            try
            {
                var info = session.Info;
                string sessionNumber = info.SessionNumber.ToString();
                string title = "";
                try
                {
                    title = WindowUtils.GetMainWindow(session).Text;
                }
                catch (Exception ex)
                {
                    logger.Debug(LogCyvovelContext.Recorder, "Session title not read: " + ex.Message);
                }

                var action = new SapGuiSwitchSessionAction
                {
                    ApplicationName = "SAPGUI",
                    SapGuiAction = PlayableScriptInstructionSubType.SwitchSession.ToString(),
                    SapGuiCommandValue = new List<string>(),
                    SapGuiComponentId = SapGuiHandler.SafeSessionId(session),
                    SapGuiComponentType = session.Type,
                    SapGuiComponentName = session.Name,
                    SapGuiComponentValue = sessionNumber,
                    SapGuiControlVisualDesc = title,
                    SapGuiTransaction = info.Transaction,
                    Enabled = true,
                    Evidence = $"Switch to SAP session {sessionNumber} ('{title}')",
                    MessageTempInstruction = string.Empty,
                    Variables = new List<PlayableScriptVariable>
                    {
                        new PlayableScriptVariable { Name = MatchByVariable, Value = SapSessionMatchBy.SessionNumber.ToString() },
                        new PlayableScriptVariable { Name = MatchValueVariable, Value = sessionNumber },
                        new PlayableScriptVariable { Name = MatchOperatorVariable, Value = nameof(MatchOperator.Equals) },
                    }
                };
                var screenshot = screenshotManager?.Capture(session);
                if (screenshot != null)
                {
                    action.Screenshot = screenshot.Bitmap;
                    action.ScreenshotId = Guid.NewGuid().ToString();
                }
                return action;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.Recorder, "Switch session step not built");
                return null;
            }
        }
    }
}
