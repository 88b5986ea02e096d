using Cyvovel.Infra.Log;
using Cyvovel.SapGui.Listeners;
using Cyvovel.SapGui.SapGuiObjects;
using NLog;
using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvovel.SapGui.SapGuiPlayer
{
    /// <summary>
    /// Holds the SAP GUI state the player works on: the scripting application, the connection and
    /// the current session, the listeners bound to them, the recorders attached per session, the
    /// sessions the player closed itself and a cache of table-control wrappers.
    /// One instance per process (resolved from the IoC container).
    /// </summary>
    public class SapGuiHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly object recordersLock = new object();
        private readonly Dictionary<string, SapGuiSessionListenerForRecording> recorders = new Dictionary<string, SapGuiSessionListenerForRecording>();

        private readonly object closedByUsLock = new object();
        private readonly HashSet<string> sessionsClosedByUs = new HashSet<string>();

        private readonly object tableControlsLock = new object();
        private readonly Dictionary<string, SAPTableControl> tableControls = new Dictionary<string, SAPTableControl>();
        private string tableControlsTransaction = "";

        private SapGuiApplicationListener applicationListener;
        private SapGuiSessionListener sessionListener;

        public GuiApplication GuiApplication { get; set; }
        public GuiConnection GuiConnection { get; set; }
        public GuiSession GuiSession { get; set; }

        /// <summary>
        /// True while a connect waits for SAP GUI; the session must not be touched meanwhile.
        /// </summary>
        public bool IsConnectInProgress { get; set; }

        /// <summary>
        /// SID of the system the player last connected to; "" when the session was lost.
        /// </summary>
        public string LastConnectionSID { get; set; } = "";

        /// <summary>
        /// DPI of the SAP window. Location selectors are recorded and played only at 96.
        /// </summary>
        public int SapScreenDPI { get; set; } = 96;

        /// <summary>
        /// True between StartRecording and StopRecording.
        /// </summary>
        public bool IsRecording { get; private set; }

        /// <summary>
        /// Application-level listener. A replaced listener is unsubscribed first, so a reconnect
        /// does not handle each application event twice.
        /// </summary>
        public SapGuiApplicationListener ApplicationListener
        {
            get => applicationListener;
            set
            {
                if (applicationListener != null && applicationListener != value)
                {
                    applicationListener.RemoveEventListeners();
                }
                applicationListener = value;
            }
        }

        /// <summary>
        /// Listener of the current session (destroy, error, element capture). A replaced listener
        /// is unsubscribed first.
        /// </summary>
        public SapGuiSessionListener SessionListener
        {
            get => sessionListener;
            set
            {
                if (sessionListener != null && sessionListener != value)
                {
                    sessionListener.RemoveEventListeners();
                }
                sessionListener = value;
            }
        }

        /// <summary>
        /// Id of the session, or "" when there is none or it can no longer be read (a closed
        /// session throws on Id).
        /// </summary>
        public static string SafeSessionId(GuiSession session)
        {
            if (session == null)
            {
                return "";
            }
            try
            {
                return session.Id ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        #region Recording

        /// <summary>
        /// Starts recording: a recorder is attached to every session of the current connection
        /// (or to the current session when no connection is known). Sessions created while
        /// recording get a recorder from the application listener.
        /// </summary>
        public void StartRecording()
        {
            logger.Info(LogCyvovelContext.Recorder, "Start recording SAP GUI sessions");
            IsRecording = true;
            foreach (var session in GetConnectionSessions())
            {
                AttachRecorder(session);
            }
        }

        /// <summary>
        /// Stops recording: every recorder is detached and its session leaves record mode.
        /// </summary>
        public void StopRecording()
        {
            logger.Info(LogCyvovelContext.Recorder, "Stop recording SAP GUI sessions");
            IsRecording = false;
            List<SapGuiSessionListenerForRecording> removed;
            lock (recordersLock)
            {
                removed = recorders.Values.ToList();
                recorders.Clear();
            }
            foreach (var recorder in removed)
            {
                recorder.RemoveEventListeners();
            }
        }

        /// <summary>
        /// Attaches a recorder to the session unless it already has one.
        /// </summary>
        public void AttachRecorder(GuiSession session)
        {
            var sessionId = SafeSessionId(session);
            if (sessionId == "")
            {
                logger.Warn(LogCyvovelContext.Recorder, "Recorder not attached: the session id cannot be read");
                return;
            }
            lock (recordersLock)
            {
                if (recorders.ContainsKey(sessionId))
                {
                    return;
                }
                logger.Info(LogCyvovelContext.Recorder, $"Attach recorder to session {sessionId}");
                recorders[sessionId] = new SapGuiSessionListenerForRecording(this, session);
            }
        }

        /// <summary>
        /// Removes the session's recorder and unsubscribes its events. A destroyed session may no
        /// longer report its id, so the recorder is also found by its session object.
        /// </summary>
        public void DetachRecorder(GuiSession session)
        {
            SapGuiSessionListenerForRecording recorder;
            lock (recordersLock)
            {
                var key = FindRecorderKey(session);
                if (key == null)
                {
                    return;
                }
                recorder = recorders[key];
                recorders.Remove(key);
            }
            logger.Info(LogCyvovelContext.Recorder, $"Detach recorder of session {recorder.SessionId}");
            recorder.RemoveEventListeners();
        }

        /// <summary>
        /// The session's recorder, or null when it has none.
        /// </summary>
        public SapGuiSessionListenerForRecording GetRecorder(GuiSession session)
        {
            lock (recordersLock)
            {
                var key = FindRecorderKey(session);
                return key == null ? null : recorders[key];
            }
        }

        private string FindRecorderKey(GuiSession session)
        {
            if (session == null)
            {
                return null;
            }
            var sessionId = SafeSessionId(session);
            if (sessionId != "" && recorders.ContainsKey(sessionId))
            {
                return sessionId;
            }
            return recorders.FirstOrDefault(x => ReferenceEquals(x.Value.Session, session)).Key;
        }

        #endregion

        #region Session switching

        /// <summary>
        /// Moves the player to another session of SAP GUI: the session, its connection and DPI
        /// are taken over, the table cache is dropped, the session listener is bound to the new
        /// session and, while recording, the session gets a recorder. On failure the player stays
        /// where it was.
        /// </summary>
        public void SwitchSession(GuiSession session)
        {
            var sessionId = SafeSessionId(session);
            if (sessionId == "")
            {
                logger.Warn(LogCyvovelContext.SapGui, "Switch session skipped: the target session cannot be read");
                return;
            }
            var previousSession = GuiSession;
            var previousConnection = GuiConnection;
            try
            {
                GuiConnection connection = (GuiConnection)session.Parent;
                GuiSession = session;
                GuiConnection = connection ?? previousConnection;
                ClearTableControls();
                try
                {
                    SapScreenDPI = WindowUtils.GetDpi(session);
                }
                catch (Exception ex)
                {
                    logger.Warn(LogCyvovelContext.SapGui, $"DPI of session {sessionId} not read, keeping {SapScreenDPI}: {ex.Message}");
                }
                SessionListener?.BindToCurrentSession();
                if (IsRecording)
                {
                    AttachRecorder(session);
                }
                logger.Info(LogCyvovelContext.SapGui, $"Switched from session {SafeSessionId(previousSession)} to {sessionId}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, $"Switch to session {sessionId} failed, staying on {SafeSessionId(previousSession)}");
                GuiSession = previousSession;
                GuiConnection = previousConnection;
            }
        }

        #endregion

        #region Sessions closed by us

        public void MarkSessionClosedByUs(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return;
            }
            lock (closedByUsLock)
            {
                sessionsClosedByUs.Add(sessionId);
            }
        }

        /// <summary>
        /// Marks every session of the current connection, before the whole connection is closed.
        /// </summary>
        public void MarkAllSessionsClosedByUs()
        {
            foreach (var session in GetConnectionSessions())
            {
                MarkSessionClosedByUs(SafeSessionId(session));
            }
        }

        public void ClearSessionsClosedByUs()
        {
            lock (closedByUsLock)
            {
                sessionsClosedByUs.Clear();
            }
        }

        public bool WasSessionClosedByUs(string sessionId)
        {
            lock (closedByUsLock)
            {
                return !string.IsNullOrEmpty(sessionId) && sessionsClosedByUs.Contains(sessionId);
            }
        }

        #endregion

        #region Table controls

        /// <summary>
        /// One wrapper per table and screen: the key is the transaction, the table name, the
        /// column signature and the qualifier. A cached wrapper is handed out with
        /// FlagUpdatedContent cleared, so the caller re-reads the visible cells for its own scroll
        /// position. The cache is dropped when the transaction changes or the session switches.
        /// </summary>
        public SAPTableControl GetOrCreateTableControl(GuiTableControl control, string qualifier = "")
        {
            var transaction = "";
            try
            {
                transaction = GuiSession?.Info.Transaction ?? "";
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, "Transaction not read for the table cache: " + ex.Message);
            }
            var key = $"{transaction}|{control.Name}|{SAPTableControl.GetColumnsSignature(control)}|{qualifier}";
            lock (tableControlsLock)
            {
                if (tableControlsTransaction != transaction)
                {
                    tableControls.Clear();
                    tableControlsTransaction = transaction;
                }
                if (tableControls.TryGetValue(key, out var cached) && cached.Id == control.Id)
                {
                    cached.FlagUpdatedContent = false;
                    return cached;
                }
#pragma warning disable CS0618 // the handler is the one place allowed to build table wrappers
                var tableControl = new SAPTableControl(control, this);
#pragma warning restore CS0618
                tableControls[key] = tableControl;
                return tableControl;
            }
        }

        private void ClearTableControls()
        {
            lock (tableControlsLock)
            {
                tableControls.Clear();
                tableControlsTransaction = "";
            }
        }

        #endregion

        /// <summary>
        /// Sessions of the current connection; the current session alone when the connection is
        /// unknown or its sessions cannot be read.
        /// </summary>
        private List<GuiSession> GetConnectionSessions()
        {
            var sessions = new List<GuiSession>();
            try
            {
                if (GuiConnection != null)
                {
                    var children = GuiConnection.Sessions;
                    for (int i = 0; i < children.Count; i++)
                    {
                        if (children.ElementAt(i) is GuiSession session)
                        {
                            sessions.Add(session);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, "Sessions of the connection not read: " + ex.Message);
            }
            if (sessions.Count == 0 && GuiSession != null)
            {
                sessions.Add(GuiSession);
            }
            return sessions;
        }
    }
}
