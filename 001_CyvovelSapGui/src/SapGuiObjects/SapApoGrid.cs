using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Wraps an APO planning grid: the cursor cell, and its value as the component value, so a
    /// recorded step can name the cell it acted on.
    /// </summary>
    public class SapApoGrid : SapShell
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Column index of the cursor cell (column first, as the grid's own methods take it).
        /// </summary>
        public int CurrentCellColumn { get; set; }

        /// <summary>
        /// Row index of the cursor cell.
        /// </summary>
        public int CurrentCellRow { get; set; }

        public int RowCount { get; }
        public int ColumnCount { get; }

        public SapApoGrid(GuiApoGrid apoGrid) : this(apoGrid, true)
        {
        }

        /// <summary>
        /// initParent is accepted for the callers that build the wrapper only to read the cursor
        /// cell; the shell base always wraps its parent.
        /// </summary>
        public SapApoGrid(GuiApoGrid apoGrid, bool initParent) : base(apoGrid as GuiShell, null)
        {
            try
            {
                CurrentCellColumn = apoGrid.CurrentCellColumn;
                CurrentCellRow = apoGrid.CurrentCellRow;
                RowCount = apoGrid.RowCount;
                ColumnCount = apoGrid.ColumnCount;
                ControlVisualDesc = SubType;
                ComponentValue = ApoGridCellReader.ReadCell(apoGrid, CurrentCellColumn, CurrentCellRow);
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, $"SapApoGrid:{e}");
            }
        }
    }
}
