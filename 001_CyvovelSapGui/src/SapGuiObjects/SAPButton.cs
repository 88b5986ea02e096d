using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPButton : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SAPButton(GuiButton b) : base(b, true)
        {
            // Prefer the button text; with no text the tooltip gives both the description and the
            // value.
            if (!string.IsNullOrEmpty(Text))
            {
                ControlVisualDesc = Text;
                ComponentValue = Text?.Trim();
            }
            else
            {
                ControlVisualDesc = Tooltip;
                ComponentValue = Tooltip;
            }

            // Left-label errors are logged by the inner catch; the outer catch swallows anything
            // else so construction still succeeds.
            try
            {
                if (b.LeftLabel != null)
                {
                    try
                    {
                        var text = b.LeftLabel.Text;
                        // A label with empty text is ignored, so LeftLabelType stays unset too.
                        if (!string.IsNullOrEmpty(text))
                        {
                            LeftLabelText = text;
                            LeftLabelType = b.LeftLabel.Type;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogCyvovelContext.SapGui, $"SAPButton LeftLabel) {ex}");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
