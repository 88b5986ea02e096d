/*
 * Attaches the recording handlers for ten session events to this listener's Session, and detaches
 * the same handlers again, taking the session out of record mode when it detaches.
 */
using Cyvovel.Infra.Log;
using System;

namespace Cyvovel.SapGui.Listeners
{
    public partial class SapGuiSessionListenerForRecording
    {
        /// <summary>
        /// Subscribes the recording handlers to this listener's session. Record is already on.
        /// </summary>
        private void InitEventListeners()
        {
            // Each handler added here has a matching removal in RemoveEventListeners, so an event
            // added to one list needs the same event in the other, or its handler stays subscribed
            // after recording stops.
            Session.StartRequest += GuiSession_StartRequest;
            Session.EndRequest += GuiSession_EndRequest;
            Session.Change += GuiSession_Change;
            Session.ProgressIndicator += GuiSession_ProgressIndicator;
            Session.HistoryOpened += GuiSession_HistoryOpened;
            Session.ContextMenu += GuiSession_ContextMenu;
            Session.AutomationFCode += GuiSession_AutomationFCode;
            Session.Activated += GuiSession_Activated;
            Session.AbapScriptingEvent += GuiSession_AbapScriptingEvent;
            Session.FocusChanged += GuiSession_FocusChanged;
        }

        /// <summary>
        /// Stops recording this session: the handlers are unsubscribed and the session leaves
        /// record mode. A closed session may throw, which is only logged.
        /// </summary>
        public void RemoveEventListeners()
        {
            try
            {
                // One try covers every removal and the Record switch, so a throw from a closed
                // session skips all the steps after it.
                Session.StartRequest -= GuiSession_StartRequest;
                Session.EndRequest -= GuiSession_EndRequest;
                Session.Change -= GuiSession_Change;
                Session.ProgressIndicator -= GuiSession_ProgressIndicator;
                Session.HistoryOpened -= GuiSession_HistoryOpened;
                Session.ContextMenu -= GuiSession_ContextMenu;
                Session.AutomationFCode -= GuiSession_AutomationFCode;
                Session.Activated -= GuiSession_Activated;
                Session.AbapScriptingEvent -= GuiSession_AbapScriptingEvent;
                Session.FocusChanged -= GuiSession_FocusChanged;
                // This is set last, so it runs only when all ten removals succeeded.
                Session.Record = false;
            }
            catch (Exception ex)
            {
                Logger.Warn(LogCyvovelContext.Technology, $"Recorder of session {SessionId} not fully detached: {ex.Message}");
            }
        }
    }
}
