using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;
using System.Collections.Generic;

namespace Cyvovel.SapGui.UI_Connections.ConnectionObjects
{
    /// <summary>
    /// Copies system name, client and user when constructed, and keeps the live connection and
    /// session objects. Later changes in the session do not update the copied strings.
    /// </summary>
    public class SapGuiSessionInfo
    {
        private readonly static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public SapGuiSessionInfo(SAPFEWSELib.GuiConnection connection, SAPFEWSELib.GuiSession session, int index)
        {
            string windowText = "";
            if ((session as SAPFEWSELib.ISapSessionTarget).FindById("wnd[0]") is SAPFEWSELib.GuiMainWindow mainWindow)
            {
                windowText = mainWindow.Text;
            }
            this.SystemName = session.Info.SystemName;
            this.Client = session.Info.Client;
            this.User = session.Info.User;
            this.GuiSession = session;
            this.GuiConnection = connection;
        }

        public string SystemName { get; set; }
        public string Client { get; set; }
        public string User { get; set; }
        public GuiSession GuiSession { get; set; }
        public GuiConnection GuiConnection { get; set; }

        /// <summary>
        /// Flattens every session of every connection, connections first, then each connection's
        /// sessions in order. It never returns null. A null application gives an empty list. Any
        /// exception also gives an empty list, and sessions collected before it are dropped.
        /// </summary>
        public static List<SapGuiSessionInfo> BuildCurrentSessionList(GuiApplication guiApplication)
        {
            try
            {
                List<SapGuiSessionInfo> list = new List<SapGuiSessionInfo>();
                if (guiApplication != null)
                {
                    // Counts are read once before looping. If a connection or session closes
                    // meanwhile, Item throws and the whole result becomes empty.
                    int count = guiApplication.Connections.Count;
                    // Numbers sessions from 1 across all connections, counting only sessions
                    // actually added.
                    int index = 1;
                    for (int i = 0; i < count; i++)
                    {
                        SAPFEWSELib.GuiConnection connection = null;

                        // Items that are not GuiConnection or GuiSession are skipped without
                        // error.
                        if (guiApplication.Connections != null && guiApplication.Connections.Item(i) is SAPFEWSELib.GuiConnection)
                        {
                            connection = (SAPFEWSELib.GuiConnection)guiApplication.Connections.Item(i);
                        }
                        if (connection != null)
                        {
                            int sessionCount = connection.Sessions.Count;
                            for (int j = 0; j < sessionCount; j++)
                            {
                                SAPFEWSELib.GuiSession session = null;
                                if (connection.Sessions != null && connection.Sessions.Item(j) is SAPFEWSELib.GuiSession)
                                {
                                    session = (SAPFEWSELib.GuiSession)connection.Sessions.Item(j);
                                }
                                if (session != null)
                                {
                                    list.Add(new SapGuiSessionInfo(connection, session, index++));
                                }
                            }
                        }
                    }
                    return list;
                }

                return new List<SapGuiSessionInfo>();
            }
            catch (Exception ex)
            {
                logger.Info(LogCyvovelContext.SapGui, $"Build current session list return empty list {ex.Message}");
                return new List<SapGuiSessionInfo>();
            }
        }
    }
}
