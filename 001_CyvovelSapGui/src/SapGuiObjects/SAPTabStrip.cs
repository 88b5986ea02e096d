using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPTabStrip : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SAPTabStrip(GuiTabStrip strip) : base(strip as GuiVComponent)
        {
            try
            {
                // A tab strip's description is its tooltip and its value is its trimmed text; a
                // failure leaves both unset and is only logged.
                this.ControlVisualDesc = Tooltip;
                this.ComponentValue = Text.Trim();
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, $"SAPTabStrip:{ex}");
            }
        }
    }
}
