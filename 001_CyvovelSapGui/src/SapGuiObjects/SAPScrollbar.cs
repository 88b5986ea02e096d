using System;
using SAPFEWSELib;
using NLog;
using Cyvovel.Infra.Log;
namespace Cyvovel.SapGui.SapGuiObjects
{
    class SAPScrollbar
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public long Maximum { get; }
        public long Minimum { get; }
        public long PageSize { get; }
        public long Position { get; }
        public long Range { get; }

        /// <summary>
        /// A failed read leaves every later property at 0, so zero values may mean the scrollbar
        /// could not be read.
        /// </summary>
        public SAPScrollbar(GuiScrollbar scrollbar)
        {
            try
            {
                Maximum = scrollbar.Maximum;
                Minimum = scrollbar.Minimum;
                PageSize = scrollbar.PageSize;
                Position = scrollbar.Position;
                Range = scrollbar.Range;
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.User, $"SAPScrollbar:{ex.ToString()}");
            }
        }
    }
}
