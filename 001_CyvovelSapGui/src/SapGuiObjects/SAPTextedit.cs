using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPTextedit : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SAPTextedit(GuiTextedit txt) : base(txt as GuiVComponent)
        {
            try
            {
                // A text editor is described by its default tooltip and valued by its trimmed
                // text; a failure leaves both unset and is only logged.
                this.ControlVisualDesc = DefaultTooltip;
                this.ComponentValue = Text.Trim();
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, $"GuiTextedit:{ex}");
            }
        }
    }
}
