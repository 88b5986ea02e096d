using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using NLog;
using System;
using System.Linq;
using System.Threading;

namespace Cyvovel.SapGui.Listeners
{
    /// <summary>
    /// Tracks SAP GUI application-level session events so the handler's current session and its
    /// recorders stay consistent.
    /// </summary>
    public partial class SapGuiApplicationListener
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly SapGuiHandler _sapGuiHandler;

        public SapGuiApplicationListener(SapGuiHandler _sapGuiHandler)
        {
            this._sapGuiHandler = _sapGuiHandler;
        }

        private void GuiApplication_IgnoreSession(int SessionMainWindowHandle)
        {
            Logger.Debug(LogCyvovelContext.ExecClient, $"Gui Application Ignore Session: {SessionMainWindowHandle}");
        }

        private void GuiApplication_DestroySession(GuiSession session)
        {
            try
            {
                Logger.Debug(LogCyvovelContext.ExecClient, "Gui Application Destroy Session Id: " + session.Id + " ");

                // SAP's ErrorList can hang the caller indefinitely on a dead/closed session.
                // We have no other way to read it, so: run it on a background thread and abandon after 5s.
                // Never call Abort() — that toothpicks the session. The abandoned thread dies with the process.
                if (!_sapGuiHandler.WasSessionClosedByUs(session.Id))
                {
                    var errorListThread = new Thread(() =>
                    {
                        try
                        {
                            // At most five entries are logged. ElementAt throws once the list is
                            // shorter, and that exception ends the loop.
                            for (var i = 0; i < 5; i++)
                            {
                                Logger.Debug(LogCyvovelContext.ExecClient, $"error {session.ErrorList.ElementAt(i)}");
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Debug(LogCyvovelContext.ExecClient, "ErrorList ended at index or failed: " + e.Message);
                        }
                    });
                    // The thread uses STA because the COM call is made from a new thread.
                    // IsBackground lets the process exit while the thread is still blocked.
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

                // The recorder is detached before the current-session check, so it is released
                // even when another session stays attached.
                _sapGuiHandler.DetachRecorder(session);

                var destroyedId = SapGuiHandler.SafeSessionId(session);
                var currentId = SapGuiHandler.SafeSessionId(_sapGuiHandler.GuiSession);
                // When another live session is current, the closed one was not the attached
                // session, so the attachment is kept. If either id is unreadable (empty), the
                // handler is cleared to be safe.
                if (currentId != "" && destroyedId != "" && destroyedId != currentId)
                {
                    Logger.Info(LogCyvovelContext.ExecClient, $"Session {destroyedId} closed, staying attached to {currentId}");
                    return;
                }

                _sapGuiHandler.GuiSession = null;
                _sapGuiHandler.LastConnectionSID = "";
            }
            catch (Exception e)
            {
                Logger.Error(e, LogCyvovelContext.ExecClient, "Error on destroy session");
            }
        }

        private void GuiApplication_CreateSession(GuiSession session)
        {
            Logger.Debug(LogCyvovelContext.ExecClient, "Gui Application Create Session Id: " + SapGuiHandler.SafeSessionId(session));

            // Self-attach while recording. Some SapLogon connections don't surface the
            // new session as the app-level GuiSession before the NewSession event fires,
            // so _sapGuiHandler.GuiSession is null here and the user's clicks would be lost.
            try
            {
                // Attaching only while recording means that sessions opened during playback get no
                // recorder.
                if (_sapGuiHandler.IsRecording)
                {
                    _sapGuiHandler.AttachRecorder(session);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, LogCyvovelContext.ExecClient, "Error on create session");
            }
        }

        private static void GuiApplication_Error(int ErrorId, string Desc1, string Desc2, string Desc3, string Desc4)
        {
            Logger.Debug(LogCyvovelContext.Undefined, $"Gui Application ErrorId {ErrorId} Desc1{Desc1} Desc2{Desc2} Desc3{Desc3} Desc4{Desc4}");
        }
    }
}
