using System;
using System.Collections.Generic;
using System.Linq;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using NLog;
using PlayerLogic.WebPlayer.WebSelectors;
using SAPFEWSELib;

namespace Cyvovel.SapGui.PlayerLogic
{
    /// <summary>
    /// After a failed step: reports differences between the screen layout the step was recorded
    /// with and the current one that make its locators unreliable.
    /// </summary>
    public static class SapLayoutChecker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public const string DpiWarningCode = "SapScreenDpiChanged";

        /// <summary>
        /// Position locators are recorded only at 96 DPI; a step that has one is reported when the
        /// SAP window now runs at another DPI. Never null.
        /// </summary>
        public static List<InstructionWarning> Check(PlayableScriptWebInstruction instruction, GuiSession session)
        {
            var warnings = new List<InstructionWarning>();
            if (instruction == null || session == null)
            {
                return warnings;
            }
            try
            {
                bool hasLocationSelector = instruction.Selectors?.Any(s => s.MustBeRunWith == MustBeRunWith.SapGui_Location && s.LocationData != null) == true;
                if (hasLocationSelector)
                {
                    int dpi = WindowUtils.GetDpi(session);
                    if (dpi != 96)
                    {
                        warnings.Add(new InstructionWarning
                        {
                            Code = DpiWarningCode,
                            Message = $"The SAP window runs at {dpi} DPI, but the step's position locator was recorded at 96 DPI",
                            Details = "Position locators are only used at 96 DPI (100% display scaling)"
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, "Layout check skipped: " + ex.Message);
            }
            return warnings;
        }
    }
}
