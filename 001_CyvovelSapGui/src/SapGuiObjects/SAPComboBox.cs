using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPComboBox : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public string Value { get; }

        public SAPComboBox(GuiComboBox b) : base(b, true)
        {
            try
            {
                // A left label with empty text is skipped; errors reading it are logged and
                // construction continues.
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
                        logger.Error(LogCyvovelContext.SapGui, $"SAPComboBox LeftLabel) {ex}");
                    }
                }

                // The value read from the box wins; its text is used only when the value is null
                // or empty.
                Value = b.Value;
                // Described by the left label, falling back to the default tooltip.
                ControlVisualDesc = string.IsNullOrEmpty(LeftLabelText) ? DefaultTooltip : LeftLabelText;
                ComponentValue = string.IsNullOrEmpty(Value) ? Text : Value;
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, $"SAPComboBox:{e}");
            }
        }
    }
}
