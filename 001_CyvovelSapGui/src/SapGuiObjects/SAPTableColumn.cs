using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Snapshot of a table column's properties, taken once when constructed.
    /// </summary>
    public class SAPTableColumn
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public bool Fixed { get; }
        public string Title { get; }
        public string IconName { get; }
        public string Tooltip { get; }
        public string DefaultTooltip { get; }
        public long Count { get; }
        public long Length { get; }
        public string Name { get; set; }
        public SAPTableColumn(GuiTableColumn column)
        {
            // A COM failure part way leaves the remaining properties at their defaults; the error
            // is logged with its stack trace.
            try
            {
                Title = column.Title;
                Fixed = column.Fixed;
                Length = column.Length;
                Count = column.Count;
                IconName = column.IconName;
                Tooltip = column.Tooltip;
                DefaultTooltip = column.DefaultTooltip;
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Message:" + ex.Message + " StackTrace" + ex.StackTrace);
            }
        }
    }
}
