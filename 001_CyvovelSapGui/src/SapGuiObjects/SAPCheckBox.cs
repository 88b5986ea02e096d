using System;
using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;

// ReSharper disable EmptyGeneralCatchClause

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPCheckBox : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public SAPCheckBox(GuiCheckBox b) : base(b, true)
        {
            try
            {
                if (b.LeftLabel != null)
                {
                    try
                    {
                        var text = b.LeftLabel.Text;
                        if (!string.IsNullOrEmpty(text))
                        {
                            LeftLabelText = text;
                            LeftLabelType = b.LeftLabel.Type;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogCyvovelContext.SapGui, $"GuiCheckBox LeftLabel) {ex}");
                    }
                }

                // Description fallback order: trimmed text, left label, default tooltip, then the
                // fixed word "Checkbox".
                ComponentValue = Text.Trim();
                ControlVisualDesc = (string.IsNullOrEmpty(Text.Trim()) ? LeftLabelText : Text.Trim());
                ControlVisualDesc = string.IsNullOrEmpty(ControlVisualDesc) ? DefaultTooltip : ControlVisualDesc;
                ControlVisualDesc = string.IsNullOrEmpty(ControlVisualDesc) ? "Checkbox" : ControlVisualDesc;
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, $"SAPCheckBox: {e}");
            }
        }

        /// <summary>
        /// Label first, then trimmed text, then "Check Box"; differs in order and wording from the
        /// description the constructor builds.
        /// </summary>
        private string GetVisualDescription()
        {
            if (!string.IsNullOrEmpty(LeftLabelText))
            {
                return LeftLabelText;
            }

            if (!string.IsNullOrEmpty(Text.Trim()))
            {
                return Text.Trim();
            }

            return "Check Box";
        }
    }
}
