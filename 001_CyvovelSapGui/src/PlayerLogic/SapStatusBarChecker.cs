using System;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using NLog;

namespace Cyvovel.SapGui.PlayerLogic
{
    /// <summary>
    /// After a failed step: reports an error or warning message that SAP shows in the status bar,
    /// since it usually explains the failure.
    /// </summary>
    public static class SapStatusBarChecker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public const string WarningCode = "SapStatusBarMessage";

        /// <summary>
        /// A warning with the status bar text when its message is an error or a warning; null
        /// otherwise or when the status bar cannot be read.
        /// </summary>
        public static InstructionWarning Check(SapGuiGlobalFunctions sapGuiGlobalFunctions)
        {
            try
            {
                var statusBar = sapGuiGlobalFunctions.GetStatusBar();
                if (statusBar == null || string.IsNullOrWhiteSpace(statusBar.Text))
                {
                    return null;
                }
                var messageType = sapGuiGlobalFunctions.GetTypeStatus(statusBar.MessageType ?? "");
                if (messageType != SystemMessageType.Error && messageType != SystemMessageType.Warn)
                {
                    return null;
                }
                return new InstructionWarning
                {
                    Code = WarningCode,
                    Message = $"SAP status bar shows {(messageType == SystemMessageType.Error ? "an error" : "a warning")}: {statusBar.Text.Trim()}",
                    Details = $"Message type {statusBar.MessageType}, id {statusBar.MessageId?.Trim()}, number {statusBar.MessageNumber?.Trim()}"
                };
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, "Status bar check skipped: " + ex.Message);
                return null;
            }
        }
    }
}
