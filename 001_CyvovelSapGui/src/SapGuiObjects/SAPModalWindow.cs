using System;
using SAPFEWSELib;
using NLog;
using Cyvovel.Infra.Log;

namespace Cyvovel.SapGui.SapGuiObjects
{
    class SAPModalWindow : SAPFrameWindow
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public string PopupDialogText { get; }

        /// <summary>
        /// The popup's own dialog text is preferred as description; the window title is used when
        /// that text is blank or whitespace.
        /// </summary>
        public SAPModalWindow(GuiModalWindow component, string componentType = null) : base(component, componentType)
        {
            try
            {
                PopupDialogText = component.PopupDialogText;
                // If Text is null this throws after PopupDialogText is set, leaving the
                // description unset.
                ComponentValue = Text.Trim();
                ControlVisualDesc = PopupDialogText;
                if (string.IsNullOrWhiteSpace(PopupDialogText))
                {
                    ControlVisualDesc = Text;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.User, $"SAPModalWindow:{ex.ToString()}");
            }
        }

    }
}
