/*
 * Holds a table instruction's lookup settings, where each mode enum decides which numeric field
 * playback reads: FindRowNumber when FindRowStrategy finds the row by number, DefaultIdColumnOrder
 * when KeyColumnMode finds the key column by position, and SelectedColumnIndex when
 * ColumnSelectionMode finds the column by index.
 */
namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>How a table instruction finds its table, row and column at playback.</summary>
    public class TableData
    {
        public string TableName { get; set; }
        /// <summary>Id of the table component.</summary>
        public string TableXpath { get; set; }
        public string SelectedCellXPath { get; set; }
        public SapGuiTableType SapGuiTableType { get; set; }
        public FindRowStrategy FindRowStrategy { get; set; }
        public int FindRowNumber { get; set; }
        public KeyColumnMode KeyColumnMode { get; set; }
        public int? DefaultIdColumnOrder { get; set; }
        public ColumnSelectionMode ColumnSelectionMode { get; set; }
        public int? SelectedColumnIndex { get; set; }
        public bool ShouldReturnFirstRow { get; set; }
        public bool ShouldIncludeEmptyHeaders { get; set; }
        public CellData FilterCell { get; set; }
    }
}
