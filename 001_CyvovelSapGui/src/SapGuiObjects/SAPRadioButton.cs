using System;
using SAPFEWSELib;
using Cyvovel.Infra.Log;
using NLog;

namespace Cyvovel.SapGui.SapGuiObjects
{
    class SAPRadioButton : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public long CharHeight { get; }
        public long CharLeft { get; }
        public long CharTop { get; }
        public long CharWidth { get; }
        public bool Flushing { get; }
        public long GroupCount { get; }
        public GuiComponentCollection GroupMembers { get; }
        public long GroupPos { get; }
        public bool IsLeftLabel { get; }
        public SAPVComponent LeftLabel { get; }
        public bool Selected { get; }

        /// <summary>
        /// Properties are read in order inside one try, so a failure leaves everything after it,
        /// including Selected and the description, at defaults.
        /// </summary>
        public SAPRadioButton(GuiRadioButton b) : base(b)
        {
            try
            {
                CharHeight = b.CharHeight;
                CharLeft = b.CharLeft;
                CharTop = b.CharTop;
                CharWidth = b.CharWidth;
                Flushing = b.Flushing;
                GroupCount = b.GroupCount;
                GroupMembers = b.GroupMembers;
                GroupPos = b.GroupPos;
                IsLeftLabel = b.IsLeftLabel;
                // Left label text and type are kept only when the text is non-empty; a failing
                // left label is logged on its own and doesn't stop the outer read.
                if (b.LeftLabel != null)
                {
                    try
                    {
                        string text = b.LeftLabel.Text;
                        if (!string.IsNullOrEmpty(text))
                        {
                            LeftLabelText = text;
                            LeftLabelType = b.LeftLabel.Type;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogCyvovelContext.User, $"GuiTextField LeftLabel) {ex.ToString()}");
                    }
                }
                Selected = b.Selected;
                ControlVisualDesc = Text.Trim();
                // The recorded value is the selection state as "True" or "False", not the button's
                // text.
                ComponentValue = b.Selected.ToString();
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.User, $"SAPRadioButton:{ex.ToString()}");
            }
        }
    }
}
