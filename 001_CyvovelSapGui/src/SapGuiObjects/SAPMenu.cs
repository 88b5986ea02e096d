using SAPFEWSELib;
using NLog;
using Cyvovel.Infra.Log;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    class SAPMenu : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SAPMenu(GuiMenu guiMenu) : base(guiMenu)
        {
            try
            {
            // A null Text throws here, so neither value is set and the error is only logged.
            ComponentValue = Text.Trim();
            ControlVisualDesc = Text;
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.User, $"SAPMenu {ex.ToString()}");
            }
        }
    }
}
