using Cyvovel.Infra.Log;
using System;

namespace Cyvovel.SapGui.Listeners
{
    public partial class SapGuiApplicationListener
    {
        /// <summary>
        /// Subscribes the application-level handlers to the handler's scripting application.
        /// </summary>
        public void InitEventListeners()
        {
            // Read once, so the null check and the subscriptions act on the same object.
            var application = _sapGuiHandler.GuiApplication;
            if (application == null)
            {
                Logger.Warn(LogCyvovelContext.ExecClient, "Application events not subscribed: no SAP GUI application");
                return;
            }
            application.CreateSession += GuiApplication_CreateSession;
            application.DestroySession += GuiApplication_DestroySession;
            application.Error += GuiApplication_Error;
            application.IgnoreSession += GuiApplication_IgnoreSession;
            // Stored only after all four subscriptions succeed; RemoveEventListeners detaches from
            // this object even if the handler's application changes later.
            _application = application;
        }

        /// <summary>
        /// Unsubscribes from the application this listener was bound to.
        /// </summary>
        public void RemoveEventListeners()
        {
            var application = _application;
            // Cleared before unsubscribing, so a second call returns at once and a failed
            // unsubscribe is never retried.
            _application = null;
            if (application == null)
            {
                return;
            }
            try
            {
                application.CreateSession -= GuiApplication_CreateSession;
                application.DestroySession -= GuiApplication_DestroySession;
                application.Error -= GuiApplication_Error;
                application.IgnoreSession -= GuiApplication_IgnoreSession;
            }
            catch (Exception e)
            {
                // Logged, not rethrown, so teardown goes on.
                Logger.Warn(LogCyvovelContext.ExecClient, "Application events not unsubscribed: " + e.Message);
            }
        }

        private SAPFEWSELib.GuiApplication _application;
    }
}
