using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPTextField : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SAPTextField(GuiTextField component) : base(component as GuiVComponent)
        {
            try
            {
                // The left label's text and type are taken only when the text is non-empty, so an
                // empty label falls through to the tooltips below.
                if (component.LeftLabel != null)
                {

                    try
                    {
                        var componentText = component.LeftLabel.Text;
                        if (!string.IsNullOrEmpty(componentText))
                        {
                            LeftLabelText = componentText;
                            LeftLabelType = component.LeftLabel.Type;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogCyvovelContext.SapGui, $"GuiTextField LeftLabel) {ex}");
                    }
                }
                // The description order is left label, then default tooltip, then accessibility
                // tooltip.
                ControlVisualDesc = string.IsNullOrEmpty(LeftLabelText) ? (string.IsNullOrEmpty(DefaultTooltip) ? AccTooltip : DefaultTooltip) : LeftLabelText;
                ComponentValue = Text.Trim();
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, $"GuiTextField component) {ex}");
            }
        }
        public SAPTextField(GuiCTextField component) : base(component as GuiVComponent)
        {
            try
            {
                if (component.LeftLabel != null)
                {

                    try
                    {
                        var componentText = component.LeftLabel.Text;
                        if (!string.IsNullOrEmpty(componentText))
                        {
                            LeftLabelText = componentText;
                            LeftLabelType = component.LeftLabel.Type;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogCyvovelContext.SapGui, $"GuiCTextField LeftLabel) {ex}");
                    }
                }
                // As for a plain text field: left label, then default tooltip, then accessibility
                // tooltip.
                ControlVisualDesc = string.IsNullOrEmpty(LeftLabelText) ? (string.IsNullOrEmpty(DefaultTooltip) ? AccTooltip : DefaultTooltip) : LeftLabelText;
                ComponentValue = Text.Trim();
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, $"GuiCTextField component) {ex}");
            }
        }
    }

}
