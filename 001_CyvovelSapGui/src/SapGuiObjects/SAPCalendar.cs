using System;
using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects
{
    internal class SapCalendar : SapShell
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public string FocusDate { get; set; }

        public SapCalendar(GuiCalendar guiCalendar) : base(guiCalendar)
        {
            try
            {
                // A failure here is logged, leaving ComponentValue and ControlVisualDesc unset.
                FocusDate = guiCalendar.FocusDate;
                ComponentValue = FocusDate.Trim();
                // The calendar is described by its shell subtype, not by a text.
                ControlVisualDesc = SubType;
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, $"GuiCalendar {e}");
            }
        }
    }
}
