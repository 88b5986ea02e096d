using SAPFEWSELib;
using System;
using NLog;
using Newtonsoft.Json;
using Cyvovel.Infra.Log;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPTab : SAPVComponent
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Tabs without a caption are identified by their tooltip, so recorded steps still have a
        /// readable value.
        /// </summary>
        public SAPTab(GuiTab tab) : base(tab as GuiVComponent, true, null)
        {
            try
            {
                if (String.IsNullOrEmpty(Text))
                {
                    ControlVisualDesc = Tooltip;
                    // Throws on a null tooltip; that case is caught and logged, leaving the value
                    // unset.
                    ComponentValue = Tooltip.Trim();
                }
                else
                {
                    ControlVisualDesc = Text;
                    ComponentValue = Text.Trim();
                }
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, $"SAPTab:{e}");
            }
        }
    }
}
