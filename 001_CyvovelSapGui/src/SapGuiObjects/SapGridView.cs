using System.Drawing;
using System.Text.RegularExpressions;
using Cyvovel.Infra.IoC;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;


using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Wraps a grid control so a recorded step can name the grid, the focused toolbar button or a
    /// context menu entry, and highlight the focused cell.
    /// </summary>
    public class SapGridView : SapShell
    {
        #region Fields

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly SapGuiGlobalFunctions _sapGuiGlobalFunctions;

        /// <summary>
        /// Separator placed between the texts of the captured cells of a grid,
        /// so the concatenated text of a grid recording remains readable.
        /// </summary>
        public const string RowCellSeparator = " | ";

        /// <summary>
        /// Upper bound of captured rows, so a very large result does not slow the recording down.
        /// </summary>
        public const int MaxCapturedRows = 500;

        /// <summary>
        /// Strips the icon markup embedded in SAP text - for example <c>@0Q@</c> or <c>@06\QInformation@</c>.
        /// </summary>
        private static readonly Regex IconCodePattern =
            new Regex(@"@[0-9A-Z]{2,3}(\\Q[^@]*)?@", RegexOptions.Compiled);

        #endregion

        #region Properties


        /// <summary>
        /// An instance of SAPFEWSELib.GuiCollection which enumerates the IDs of the columns in the grid view
        /// </summary>
        public GuiCollection ColumnOrder { get; set; }

        /// <summary>
        /// ID of the column of the cell that has focus in this grid
        /// </summary>
        public string CurrentCellColumn { get; set; }

        /// <summary>
        /// Index of the row, in this grid, of the cell that has focus
        /// </summary>
        public long CurrentCellRow { get; set; }

        /// <summary>
        /// ID of the clumn that is currently visible for scrolling.
        /// </summary>
        public string FirstVisibleColumn { get; set; }

        /// <summary>
        /// Number of rows in the Grid 
        /// </summary>
        public long RowCount { get; }

        /// <summary>
        /// Subtype of this component. For example ALVGridView or TableView.
        /// </summary>
        public string GridSubType { get; set; }

        /// <summary>
        /// Data of Header columns
        /// </summary>        
        public List<(string Header, string DisplayName, bool IsKey, string Tooltip)> Data { get; set; } = new List<(string, string, bool, string)>();


        #endregion

         /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="guiGridView"></param>
        /// <param name="nodeKey"></param>
        /// <param name="commandType"></param>
        /// <param name="loadColumnData"></param>
        public SapGridView(GuiGridView guiGridView, string nodeKey = null, string commandType = "", bool loadColumnData = true) : base(guiGridView, null)
        {
            // Resolved before any grid property is read, so highlighting can later look the grid
            // up again by Id when no live component is passed in.
            _sapGuiGlobalFunctions = IocContainer.Resolve<SapGuiGlobalFunctions>();
            CurrentCellColumn = guiGridView.CurrentCellColumn;
            CurrentCellRow = guiGridView.CurrentCellRow;
            FirstVisibleColumn = guiGridView.FirstVisibleColumn;
            RowCount = guiGridView.RowCount;
            ColumnOrder = guiGridView.ColumnOrder;
            GridSubType = guiGridView.SubType;
            Data = new List<(string, string, bool, string)>();
            int index;
            if (loadColumnData)
            {

                // Only the first key column is detected; once one is found, IsColumnKey is no
                // longer called and every later column records false.
                bool keyColumnFound = false;
                for (int i = 0; i < ColumnOrder.Count; i++)
                {

                    string columnToDetect = ColumnOrder.ElementAt(i);
                    string columnTitle = "";
                    try
                    {
                        // Only the first title is kept; if reading fails, the column is recorded
                        // as "no name" so the remaining columns are still loaded.
                        columnTitle = guiGridView.GetColumnTitles(columnToDetect)[0];

                    }
                    catch (Exception ex)
                    {
                        columnTitle = "no name";
                        logger.Error(ex, LogCyvovelContext.User, "ColumnTitle");
                    }

                    string displayColumnTitle = "";
                    try
                    {
                        displayColumnTitle = guiGridView.GetDisplayedColumnTitle(columnToDetect);
                    }
                    catch (Exception ex)
                    {
                        displayColumnTitle = "no name";
                        logger.Error(ex, LogCyvovelContext.User, "DisplayCoulmnTitle");
                    }

                    bool colKey = false;
                    if (keyColumnFound == false)
                    {
                        try
                        {
                            colKey = guiGridView.IsColumnKey(columnToDetect);

                            if (colKey)
                            {
                                keyColumnFound = colKey;
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, LogCyvovelContext.User);
                        }
                    }


                    // Each tuple holds column ID, first title, key flag and displayed title, in
                    // on-screen column order.
                    Data.Add((columnToDetect, columnTitle, colKey, displayColumnTitle ?? ""));
                }
            }
            ControlVisualDesc = GridSubType;

            // A focused toolbar button wins over nodeKey, but the command type checks below
            // override both.
            index = guiGridView.GetToolbarFocusButton();
            if (index != -1)
            {
                ComponentValue = guiGridView.GetToolbarButtonTooltip(index);
            }
            else
            {
                ComponentValue = nodeKey;
            }

            // For toolbar presses the tooltip is looked up by button ID, so a button without a
            // tooltip falls back to nodeKey itself.
            if (commandType == "pressToolbarContextButton" ||
                commandType == "pressToolbarButton")
            {
                ComponentValue = FindToolBarToolTipButtonByNodeKey(guiGridView, nodeKey);
            }
            if (commandType == "selectContextMenuItem")
            {
                // The node name replaces the value only when it is non-empty; otherwise the
                // earlier value stays.
                string nodeName = GetNodeNameByKey(guiGridView, nodeKey);
                if (!string.IsNullOrEmpty(nodeName))
                {
                    ComponentValue = nodeName;
                }
            }
        }

        /// <summary>
        /// Whether a 2d-style row selection key addresses a single cell
        /// of a grid - for example <c>Cell(3,SFIRN)</c>.
        /// </summary>
        public static bool IsCellKey(string nodeKey)
        {
            // Checks the shape only, without parsing it: "Cell(,)" also passes, while null and ""
            // return false.
            return !string.IsNullOrEmpty(nodeKey)
                && nodeKey.StartsWith("Cell(", StringComparison.Ordinal)
                && nodeKey.Contains(',');
        }

        /// <summary>
        /// The text of all visible rows of the grid, joined into a single value.
        /// A grid exposes no single node - its cells are only reachable through
        /// scripting - so the whole grid is captured as one value.
        ///
        /// The texts of all cells are joined with <see cref="RowCellSeparator"/>.
        /// The icon markup embedded in SAP text (for example <c>@0Q@</c>) is
        /// stripped, as is any whitespace padding a cell's text was rendered with.
        ///
        /// Capture is bounded by <see cref="MaxCapturedRows"/>.
        /// </summary>
        public static string GetAllRowsText(GuiGridView guiGridView)
        {
            List<List<string>> gridRows = new List<List<string>>();
            try
            {
                List<string> columns = GetColumnIds(guiGridView);
                int rowCount = guiGridView.RowCount;
                // A grid with 1200 rows captures rows 0 to 499 only, and a warning records that
                // the rest were dropped.
                int capturedRows = Math.Min(rowCount, MaxCapturedRows);
                if (rowCount > MaxCapturedRows)
                {
                    logger.Warn(LogCyvovelContext.User, $"GetAllRowsText: grid has {rowCount} rows, only the first {MaxCapturedRows} are captured");
                }

                // Column types are read from row 0, so an empty grid skips that lookup entirely.
                HashSet<string> checkboxColumns = capturedRows > 0
                    ? GetCheckboxColumns(guiGridView, columns)
                    : new HashSet<string>();

                for (int row = 0; row < capturedRows; row++)
                {
                    List<string> cells = new List<string>();
                    foreach (string column in columns)
                    {
                        cells.Add(ReadCellText(guiGridView, row, column, checkboxColumns.Contains(column)));
                    }
                    gridRows.Add(cells);
                }
                logger.Info(LogCyvovelContext.User,
                    $"GetAllRowsText: {rowCount} rows x {columns.Count} columns ({string.Join(",", columns)}), first row: '{string.Join(RowCellSeparator, gridRows.FirstOrDefault() ?? new List<string>())}'");
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.User, "GetAllRowsText");
            }
            return JoinRows(gridRows);
        }

        /// <summary>
        /// Joins the cell texts of all rows into one value, separated by
        /// <see cref="RowCellSeparator"/>. Empty cells are dropped.
        /// </summary>
        public static string JoinRows(IReadOnlyList<IReadOnlyList<string>> rows)
        {
            // Empty cells are left out, so {"a","","b"} becomes "a | b" and a cell's position
            // can't be recovered from the joined text.
            return string.Join(RowCellSeparator, rows.SelectMany(r => r.Where(cell => !string.IsNullOrEmpty(cell))));
        }

        /// <summary>
        /// IDs of the columns of the grid, in on-screen order.
        /// </summary>
        private static List<string> GetColumnIds(GuiGridView guiGridView)
        {
            List<string> columns = new List<string>();
            GuiCollection columnOrder = guiGridView.ColumnOrder;
            for (int i = 0; i < columnOrder.Count; i++)
            {
                columns.Add(columnOrder.ElementAt(i));
            }
            return columns;
        }

        /// <summary>
        /// IDs of the columns whose cells are checkboxes, so a checkbox value is reported
        /// as 'checked' / 'unchecked'.
        /// </summary>
        private static HashSet<string> GetCheckboxColumns(GuiGridView guiGridView, List<string> columns)
        {
            HashSet<string> checkboxColumns = new HashSet<string>();
            foreach (string column in columns)
            {
                try
                {
                    // The type is taken from row 0 and applied to every row of that column.
                    if (guiGridView.GetCellType(0, column) == "CheckBox")
                    {
                        checkboxColumns.Add(column);
                    }
                }
                catch (Exception ex)
                {
                    // The column can stay text - only the way a checkbox value is reported cannot be adapted
                    logger.Warn(ex, LogCyvovelContext.User, $"GetAllRowsText: type of column '{column}' could not be read");
                }
            }
            return checkboxColumns;
        }

        /// <summary>
        /// Text of a single cell. A checkbox cell whose value is 'X' is reported
        /// as 'checked', any other checkbox value as 'unchecked'.
        /// </summary>
        private static string ReadCellText(GuiGridView guiGridView, int row, string column, bool isCheckbox)
        {
            string value = string.Empty;
            try
            {
                value = guiGridView.GetCellValue(row, column) ?? string.Empty;
                if (isCheckbox)
                {
                    // Only an exact, case-sensitive "X" counts as checked; an empty value reports
                    // "unchecked".
                    value = value == "X" ? "checked" : "unchecked";
                }
            }
            catch (Exception ex)
            {
                // One unreadable cell leaves its text empty instead of failing the whole grid
                logger.Warn(ex, LogCyvovelContext.User, $"GetAllRowsText: cell {row},'{column}' could not be read");
            }
            return CleanCellText(value);
        }

        /// <summary>
        /// Removes the icon markup and the whitespace padding a cell's text was
        /// rendered with, so the captured text matches the visible one.
        /// </summary>
        public static string CleanCellText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Icons are replaced by a space rather than removed, so text on either side stays
            // apart; "@0Q@Open" becomes "Open" after trimming.
            string withoutIcons = IconCodePattern.Replace(value, " ");
            return Regex.Replace(withoutIcons, @"\s+", " ").Trim();
        }

        /// <summary>
        /// If the wanted value is a row selection toolbar button (like + - G) locate the button and return the id of the button (like &amp;MB_INSERT_ROW)
        /// </summary>
        /// <param name="guiGridView"></param>
        /// <param name="selectedValue"></param>
        /// <returns></returns>
        public static string FindToolBarButtonByToolTip(GuiGridView guiGridView, string selectedValue)
        {
            int countButtons = guiGridView.ToolbarButtonCount;
            for (int i = 0; i < countButtons; i++)
            {
                string tooltip = guiGridView.GetToolbarButtonTooltip(i);
                // An exact tooltip match is tried across all buttons first, so a case-insensitive
                // match can never shadow it.
                if (tooltip == selectedValue)
                {
                    return guiGridView.GetToolbarButtonId(i);
                }
            }

            // Fall back to a case-insensitive match of the trimmed tooltip.
            string needle = selectedValue?.Trim() ?? string.Empty;
            if (needle.Length > 0)
            {
                for (int i = 0; i < countButtons; i++)
                {
                    string tooltip = guiGridView.GetToolbarButtonTooltip(i)?.Trim() ?? string.Empty;
                    if (string.Equals(tooltip, needle, StringComparison.OrdinalIgnoreCase))
                    {
                        return guiGridView.GetToolbarButtonId(i);
                    }
                }
            }

            // With no match the input is returned unchanged, so a caller can't tell a matched ID
            // from an unmatched tooltip.
            return selectedValue;
        }

        /// <summary>
        /// If the wanted value is a toolbar tooltip (like Refresh) locate the button and return a references the value that the tooltip is showing. For example (selectedValue=35,GetToolbarButtonId=anb_info_v)
        /// If tooltip is empty, return the nodeKey parameter (anb_info_v)
        /// </summary>       
        public static string FindToolBarToolTipButtonByNodeKey(GuiGridView guiGridView, string nodeKey)
        {
            int countButtons = guiGridView.ToolbarButtonCount;
            for (int i = 0; i < countButtons; i++)
            {
                string id = guiGridView.GetToolbarButtonId(i);
                if (id == nodeKey)
                {
                    string tooltip = guiGridView.GetToolbarButtonTooltip(i);
                    if (!string.IsNullOrEmpty(tooltip))
                    {
                        return tooltip;
                    }
                    else
                    {
                        return nodeKey;
                    }
                }
            }
            // An unknown ID also returns nodeKey, so this never returns null unless nodeKey is
            // null.
            return nodeKey;
        }

        /// <summary>
        /// Returns the screen rectangle of one cell, or the whole grid when the grid can't be found
        /// or the cell has no visible size.
        /// </summary>
        public Rectangle GetHighlightRectangle(GuiGridView guiGridView, int row, string col)
        {
            // The row is shifted before any other step, so both the grid lookup and the logged
            // value use the adjusted index.
            if (_sapGuiGlobalFunctions.ShouldAdjustGridViewRowIndex())
            {
                row++;
            }
            if (guiGridView == null)
            {
                guiGridView = _sapGuiGlobalFunctions.GetGuiComponent(Id) as GuiGridView;
            }
            if (guiGridView == null)
            {
                return base.GetHighlightRectangle();
            }
            // Cell offsets are relative to the grid, so the grid's screen origin is added to get
            // screen coordinates.
            Rectangle r = new Rectangle(
                ScreenLeft + guiGridView.GetCellLeft(row, col),
                ScreenTop + guiGridView.GetCellTop(row, col),
                guiGridView.GetCellWidth(row, col),
                guiGridView.GetCellHeight(row, col));
            logger.Info(LogCyvovelContext.User, $"SapGridView.GetHighlightRectangle: row={row} col='{col}' rect X:{r.X} Y:{r.Y} W:{r.Width} H:{r.Height}");
            if (r.Width <= 0 || r.Height <= 0)
            {
                // Off screen cell - highlight the whole grid as a fallback
                logger.Warn(LogCyvovelContext.User, $"SapGridView.GetHighlightRectangle: cell {row},'{col}' has no on-screen size, highlighting the whole grid");
                return base.GetHighlightRectangle();
            }
            return r;
        }

        public override Rectangle GetHighlightRectangle(string node = "", GuiVComponent guiVComponent = null)
        {
            if (string.IsNullOrEmpty(CurrentCellColumn))
            {
                return base.GetHighlightRectangle(node, guiVComponent);
            }
            // Without a focused column there is no cell to size, so the whole shell is highlighted
            // instead.
            return GetHighlightRectangle(guiVComponent as GuiGridView, (int)CurrentCellRow, CurrentCellColumn);
        }
    }
}
