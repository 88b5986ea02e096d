using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.Listeners
{
    public partial class SapGuiSessionListener
    {
        /// <summary>
        /// The session whose Destroy and Error events this listener receives.
        /// </summary>
        private GuiSession _boundSession;

        /// <summary>
        /// Subscribes to the handler's current session.
        /// </summary>
        private void InitEventListeners()
        {
            var session = _sapGuiHandler.GuiSession;
            if (session == null)
            {
                Logger.Warn(LogCyvovelContext.ExecClient, "Session events not subscribed: no current session");
                return;
            }
            session.Destroy += GuiSession_Destroy;
            session.Error += GuiSession_Error;
            _boundSession = session;
        }

        /// <summary>
        /// Moves the subscription to the handler's current session, after a session switch.
        /// </summary>
        internal void BindToCurrentSession()
        {
            if (ReferenceEquals(_boundSession, _sapGuiHandler.GuiSession))
            {
                return;
            }
            RemoveEventListeners();
            InitEventListeners();
        }

        /// <summary>
        /// Unsubscribes from the bound session.
        /// </summary>
        internal void RemoveEventListeners()
        {
            var session = _boundSession;
            _boundSession = null;
            if (session == null)
            {
                return;
            }
            try
            {
                session.Destroy -= GuiSession_Destroy;
                session.Error -= GuiSession_Error;
            }
            catch (Exception e)
            {
                Logger.Warn(LogCyvovelContext.ExecClient, "Session events not unsubscribed: " + e.Message);
            }
        }
    }
}
