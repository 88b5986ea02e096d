using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.IoC;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.RecorderLogic;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.Screenshot;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using NLog;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using PlayerLogic.Interfaces;

namespace Cyvovel.SapGui.Listeners
{
    public partial class SapGuiSessionListener
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IRecorderLogic _recorderLogic;
        private readonly SapGuiHandler _sapGuiHandler;
        private CaptureAndHighlightElement HighlightElementOnMouseHover;
        private readonly SapGuiInstructionBuilder _instructionBuilder;
        private ScreenshotManagerForSapGui _screenshotManagerForSapGui;

        public SapGuiSessionListener(SapGuiHandler sapGuiHandler, SapGuiInstructionBuilder instructionBuilder, ScreenshotManagerForSapGui screenshotManagerForSapGui)
        {
            _recorderLogic = IocContainer.Resolve<IRecorderLogic>();
            _sapGuiHandler = sapGuiHandler;
            _instructionBuilder = instructionBuilder;
            _screenshotManagerForSapGui = screenshotManagerForSapGui;
            InitEventListeners();
        }

        /// <summary>
        /// Logs the raw error, then the Description attribute of the matching SapGuiErrorCodes
        /// member. An id with no member or no attribute throws, and the catch logs only the
        /// message.
        /// </summary>
        private void GuiSession_Error(GuiSession Session, int errorId, string desc1, string desc2, string desc3, string desc4)
        {
            try
            {
                Logger.Info(LogCyvovelContext.ExecClient, $"Gui Session ErrorId {errorId} Desc1: {desc1} Desc2: {desc2} Desc3: {desc3} Desc4: {desc4}");

                var errorType = (SapGuiErrorCodes)errorId;
                var enumType = errorType.GetType();
                var memInfo = enumType.GetField(errorType.ToString());
                var descriptionAttribute = (DescriptionAttribute)Attribute.GetCustomAttribute(memInfo, typeof(DescriptionAttribute));

                Logger.Info(LogCyvovelContext.ExecClient, $"errorType {errorType} Description {descriptionAttribute.Description}");
            }
            catch (Exception e)
            {
                Logger.Error(LogCyvovelContext.ExecClient, e.Message);
            }
        }

        /// <summary>
        /// Like the application listener, this method clears the handler's current session only
        /// when the destroyed session is the current one, or when either id cannot be read.
        /// </summary>
        private void GuiSession_Destroy(GuiSession session)
        {
            Logger.Debug(LogCyvovelContext.ExecClient, "Gui Session  Session.Id " + session.Id + " ");

            // The ErrorList read is limited to 5 seconds on a background STA thread because it can
            // block on a closed session.
            if (!_sapGuiHandler.WasSessionClosedByUs(session.Id))
            {
                var errorListThread = new Thread(() =>
                {
                    try
                    {
                        for (var i1 = 0; i1 < 5; i1++)
                            Logger.Debug(LogCyvovelContext.ExecClient, $"error {session.ErrorList.ElementAt(i1)}");
                    }
                    catch (Exception e)
                    {
                        Logger.Debug(LogCyvovelContext.ExecClient, "ErrorList ended at index or failed: " + e.Message);
                    }
                });
                errorListThread.SetApartmentState(ApartmentState.STA);
                errorListThread.IsBackground = true;
                errorListThread.Start();
                if (!errorListThread.Join(TimeSpan.FromSeconds(5)))
                {
                    Logger.Warn(LogCyvovelContext.ExecClient, "ErrorList read timed out after 5 seconds, abandoning — background thread will be killed on process exit");
                }
            }
            else
            {
                Logger.Debug(LogCyvovelContext.ExecClient, "Session closed by us, skipping ErrorList query");
            }

            var currentRecorder = _sapGuiHandler.GetRecorder(session);
            // EndRequest is called with true to end the destroyed session's recorder; a session
            // without a recorder is skipped.
            currentRecorder?.EndRequest(session, true);
            var destroyedId = SapGuiHandler.SafeSessionId(session);
            var currentId = SapGuiHandler.SafeSessionId(_sapGuiHandler.GuiSession);
            if (currentId != "" && destroyedId != "" && destroyedId != currentId)
            {
                return;
            }
            _sapGuiHandler.GuiSession = null;
            _sapGuiHandler.LastConnectionSID = "";
        }

        /// <summary>
        /// Locks the session UI and brings SAP to the front before hover capture starts. A null
        /// GuiSession throws, and that is rethrown with the message appended.
        /// </summary>
        internal void StartCaptureElement()
        {
            try
            {
                Logger.Info(LogCyvovelContext.Plugin, $"Start Capture Element SAPGUI");
                // The UI is locked first, so user input cannot change the screen while elements
                // are being captured.
                _sapGuiHandler.GuiSession.LockSessionUI();
                WindowUtils.ActivateSap(_sapGuiHandler.GuiSession);
                HighlightElementOnMouseHover = new CaptureAndHighlightElement(_recorderLogic, _sapGuiHandler, _instructionBuilder, _screenshotManagerForSapGui);
                HighlightElementOnMouseHover.Start();
            }
            catch (Exception ex)
            {
                throw new Exception("Error in start Capture Element" + ex.Message);
            }
        }

        internal void StopCaptureElement()
        {
            try
            {
                Logger.Info(LogCyvovelContext.Plugin, $"Stop Capture Element SAPGUI");
                // Calling stop before start is a no-op. The session UI locked in
                // StartCaptureElement is not unlocked here.
                HighlightElementOnMouseHover?.CancelActivity();
            }
            catch (Exception ex)
            {
                throw new Exception("Error in stop Capture Element" + ex.Message);
            }
        }
    }
}
