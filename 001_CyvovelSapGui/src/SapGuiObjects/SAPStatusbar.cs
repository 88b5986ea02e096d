using System;
using System.Collections.Generic;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.EnumsAndConst;
using CyvovelCommon.Player.PlayableScript;
using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Captures status bar text, message type and message parameters for checks during playback.
    /// </summary>
    public class SAPStatusbar : SAPVComponent
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public List<string> MessageParameter { get; }
        public SystemMessageType MessageType { get; set; }
        public SAPStatusbar(GuiStatusbar statusbar) : base(statusbar as GuiVComponent, true, null)
        {
            try
            {
                if (statusbar != null)
                {
                    MessageParameter = new List<string>();
                    try
                    {
                        // Reads up to seven parameters; reading stops silently at the first index
                        // that throws, keeping the values already read.
                        for (int i = 0; i < 7; i++)
                        {
                            MessageParameter.Add(statusbar[i]);
                        }
                    }
                    catch (Exception) { }
                    ComponentValue = statusbar.Text.Trim();
                    ControlVisualDesc = statusbar.Text.Trim();
                    // MessageType is set only for types the mapping knows, otherwise it keeps its
                    // base value.
                    if (SapStatusMessageType.TryGetByMessageType(statusbar.MessageType, out var messageTypeCode))
                    {
                        MessageType = messageTypeCode;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, $"SAPStatusbar:{e}");
            }
        }
    }
}
