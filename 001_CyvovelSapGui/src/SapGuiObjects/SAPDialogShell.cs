using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SAPDialogShell : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public string Title { get; }
        public SAPDialogShell(GuiDialogShell guiDialogShell) : base(guiDialogShell, true)
        {
            try
            {
                // The window title describes the dialog; the value comes from its text. Errors are
                // logged, leaving these unset.
                Title = guiDialogShell.Title;
                ControlVisualDesc = Title;
                ComponentValue = Text?.Trim();
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, $"SAPDialogShell:{e}");
            }
        }
    }
}
