using System;
using System.Collections.Generic;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using NLog;

namespace Cyvovel.SapGui.DataModels
{
    /// <summary>
    /// One Change event of a recorded session: the session and component as they were at change
    /// time and the decoded command list ([0] kind, [1] action, [2..] arguments). When the change
    /// happened in a popup, the popup's object tree is kept as JSON, because the popup is gone by
    /// the time the request ends. Used as a dictionary key by reference.
    /// </summary>
    public class GuiSessionChangeEntity
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SAPSession SAPSession { get; }
        public SAPVComponent SAPComponent { get; }
        public List<string> CommandList { get; }

        /// <summary>
        /// Object tree (standard properties with value) of the popup the change happened in;
        /// null for changes in the main window.
        /// </summary>
        public string InternalWindowJsonTree { get; }

        public GuiSessionChangeEntity(SAPSession session, SAPVComponent component, List<string> commandList, SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions)
        {
            SAPSession = session;
            SAPComponent = component;
            CommandList = commandList;
            try
            {
                var activeWindowId = session.ActiveWindow.Id;
                if (sapGuiHandler.GuiSession != null && !string.IsNullOrEmpty(activeWindowId) && !activeWindowId.Contains("wnd[0]"))
                {
                    InternalWindowJsonTree = sapGuiGlobalFunctions.GetObjectTreeStringStandardPropertiesSafely(activeWindowId);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.Technology, "Popup tree not kept for the change: " + ex.Message);
            }
        }
    }
}
