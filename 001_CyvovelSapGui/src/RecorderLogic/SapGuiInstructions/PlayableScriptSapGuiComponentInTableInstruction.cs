using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using NLog;

using CyvovelCommon.Player.PlayableScript;

using Cyvovel.Infra.Log;

using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;

using SAPFEWSELib;

namespace Cyvovel.SapGui.RecorderLogic.SapGuiInstructions
{
    public class PlayableScriptSapGuiComponentInTableInstruction : PlayableScriptSapGuiInstruction
    {
        public TableData TableData { get; internal set; }
        public List<CellData> TableRowData { get; internal set; }
        public bool IsGuiTable { get; set; } = true;
        public const int SpacingRowIndexInternalWindow = 2;

        private SapGuiGlobalFunctions _sapGuiGlobalFunctions;

        public PlayableScriptSapGuiComponentInTableInstruction(PlayableScriptSapGuiInstruction instruction, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(instruction)
        {
            _sapGuiGlobalFunctions = sapGuiGlobalFunctions;
        }

        internal void FillTableInformation( string cellId, SAPTableControl sapParentTable, GuiTableControl guiTableControl, string cellName = null, int? scrollPositionOverride = null)
        {
            try
            {
                logger.Info(cyvovelContext, "FillTabelInformation: SAPTableControl");
                var location = _sapGuiGlobalFunctions.GetLocationNameInTable(cellId, cellName);
                var scrollPosition = 0;
                if (scrollPositionOverride.HasValue)
                {
                    scrollPosition = scrollPositionOverride.Value;
                }
                else
                {
                    try
                    {
                        scrollPosition = guiTableControl.VerticalScrollbar.Position;
                    }
                    catch
                    {
                        logger.Info(cyvovelContext, "guiTableControl.VerticalScrollbar = null");
                    }
                }
                // The parsed row number is relative to the visible part of the table. Adding the
                // scrollbar position makes it an absolute row. For example, visible row 3 with the
                // scrollbar at 40 gives row 43. If the scrollbar cannot be read, the offset stays
                // 0.
                location.RowNumber += scrollPosition;
                logger.Info(cyvovelContext, $"try to find matching column");
                // A column matches when the last '/' segment of its name occurs inside the clicked
                // cell's column name. The first such column wins, so a short name that is
                // contained in a longer one can match first.
                var matchingColumn = sapParentTable.Columns.FirstOrDefault(x => location.ColumnName.Contains(x.ColumnName.Split('/').Last()));
                // When nothing matches, FirstOrDefault yields an entry with null fields. The else
                // branch then leaves the visual description empty instead of failing.
                if (matchingColumn.SapTableColumn != null && matchingColumn.SapTableColumn.Title != null)
                {
                    ControlVisualDesc = matchingColumn.SapTableColumn.Title;
                }
                else
                {
                    logger.Error(cyvovelContext, "Could not find matching column for location.ColumnName: " + location.ColumnName);
                    ControlVisualDesc = string.Empty;
                }

                logger.Info(cyvovelContext, $"find matching columnID");
                // The key column is the last fixed column whose title does not contain "status" in
                // any letter case.
                var columnID = sapParentTable.Columns.LastOrDefault(x => x.SapTableColumn != null && x.SapTableColumn.Fixed && x.SapTableColumn.Title?.ToLower().Contains("status") != true);
                // Both fields null means LastOrDefault found no fixed column. In that case the
                // first column of the table becomes the key column.
                if (columnID.ColumnName == null && columnID.SapTableColumn == null)
                {
                    logger.Info(cyvovelContext, "columnID = first or default");
                    columnID = sapParentTable.Columns.FirstOrDefault();
                }

                logger.Info(cyvovelContext, $"FlagUpdatedContent = {sapParentTable.FlagUpdatedContent}");
                // Cells are built only if the table content was not refreshed already. They are
                // built from the same scroll offset, so CellsByRows keys match the absolute row
                // computed above.
                if (sapParentTable.FlagUpdatedContent == false)
                {
                    sapParentTable.InitCells(scrollPosition);
                }
                // Row data and table data are built from the same adjusted location and key
                // column. A later playback can then find this row again by its key cell.
                TableRowData = GetTableRowData(sapParentTable, location, columnID.ColumnName);
                TableData = GetTableData(sapParentTable, location, cellId, columnID.ColumnName);
            }
            catch (Exception ex)
            {
                logger.Error(ex, cyvovelContext);
            }
        }

        internal List<CellData> GetTableRowData(SAPTableControl sapTableControl, 
            (string ColumnName, int RowNumber) location, string columnIDName)
        {
            var cellsData = new List<CellData>();
            // Rows are keyed by absolute row number. This relies on InitCells having used the same
            // scroll offset.
            var selectedRow = sapTableControl.CellsByRows.FirstOrDefault(x => x.Key == location.RowNumber).Value;
            var idColumnCellIndex = selectedRow.IndexOf(selectedRow.FirstOrDefault(x => _sapGuiGlobalFunctions.GetNameOfColumn(x.properties.Id, x.properties.Name) == columnIDName));

            var columnDuplicateCounter = new Dictionary<string, int>();

            for (int i = 0; i < selectedRow.Count; i++)
            {
                Child cell = selectedRow[i];
                try
                {
                    var cellLocation = _sapGuiGlobalFunctions.GetLocationNameInTable(cell.properties.Id, cell.properties.Name);
                    // Several columns can match when one column name is a substring of another. In
                    // that case the one whose name equals the cell's Name is preferred. If none
                    // matches at all, First throws, and this cell is logged and skipped.
                    var matchingColumns = sapTableControl.Columns.Where(x => _sapGuiGlobalFunctions.GetNameOfColumn(cell.properties.Id, cell.properties.Name).Contains(x.ColumnName)).ToList();
                    SAPTableColumn tableColumn = null;
                    if (matchingColumns.Count > 1)
                    {
                        tableColumn = matchingColumns.FirstOrDefault(x => cell.properties.Name == x.ColumnName).SapTableColumn;
                    }

                    if (tableColumn == null)
                    {
                        tableColumn = matchingColumns.First().SapTableColumn;
                    }
                    var cellValue = cell.properties.Text;
                    // Checkboxes and radio buttons are read live so that the value reflects the
                    // selected state, not the snapshot text. If the live read fails, the snapshot
                    // text is kept.
                    if (cell.properties.Type == "GuiCheckBox" || cell.properties.Type == "GuiRadioButton")
                    {
                        try
                        {
                            var cellGuiComponent = _sapGuiGlobalFunctions.GetGuiComponent(cell.properties.Id, "", "");
                            if (cellGuiComponent is GuiCheckBox)
                            {
                                var cellCheckbox = cellGuiComponent as GuiCheckBox;
                                cellValue = cellCheckbox.Selected.ToString();
                            }
                            else if (cellGuiComponent is GuiRadioButton)
                            {
                                var cellRadioButton = cellGuiComponent as GuiRadioButton;
                                cellValue = cellRadioButton.Selected.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Fallback to GetTableRowData snapshot value - cell is not readable live now
                            logger.Info(cyvovelContext, "GetTableRowData: " + cell.properties.Type + " not readable live (table may be off screen), keeping snapshot text. " + ex.Message);
                        }
                    }

                    // Icon-only labels carry no text, so the icon name stands in as their value.
                    if (cell.properties.Type == "GuiLabel" && string.IsNullOrEmpty(cellValue))
                    {
                        cellValue = cell.properties.IconName;
                    }

                    // Header fallback order for an untitled column: icon name, then tooltip, then
                    // technical name. Each fallback is prefixed so it is not mistaken for a real
                    // title.
                    string headerTitle = tableColumn.Title;
                    if (string.IsNullOrEmpty(headerTitle))
                    {
                        if (!string.IsNullOrEmpty(tableColumn.IconName))
                            headerTitle = "ICON - " + tableColumn.IconName;
                        else if (!string.IsNullOrEmpty(tableColumn.Tooltip))
                            headerTitle = "TOOLTIP - " + tableColumn.Tooltip;
                        else if (!string.IsNullOrEmpty(tableColumn.Name))
                            headerTitle = "NAME - " + tableColumn.Name;
                    }

                    // This counts how often the header has been seen so far in this row, from left
                    // to right.
                    if (!columnDuplicateCounter.ContainsKey(headerTitle))
                        columnDuplicateCounter[headerTitle] = 1;
                    else
                        columnDuplicateCounter[headerTitle]++;

                    bool titleEmpty = string.IsNullOrEmpty(tableColumn.Title);
                    // All untitled columns count as one duplicate group, because their titles all
                    // compare as empty.
                    int totalDuplicateCount = titleEmpty
                        ? sapTableControl.Columns.Count(c => string.IsNullOrEmpty(c.SapTableColumn?.Title))
                        : sapTableControl.Columns.Count(c => c.SapTableColumn?.Title == tableColumn.Title);

                    // Example: three columns titled "Amount" get numbers 1, 2 and 3, and the
                    // second one shows "Amount [duplicate 2/3]". A title that occurs only once
                    // gets 0 and is shown unchanged.
                    int duplicateNumber = columnDuplicateCounter[headerTitle] > 1 ? columnDuplicateCounter[headerTitle] : 0;

                    if (columnDuplicateCounter[headerTitle] == 1 && totalDuplicateCount > 1)
                    {
                        duplicateNumber = 1;
                    }

                    // Values that parse as dates are disabled as match values, as are empty
                    // values. DateTime.TryParse uses the current culture, so what counts as a date
                    // depends on the machine's settings.
                    var currentValueIsDate = false;
                    if (!string.IsNullOrEmpty(cellValue))
                    {
                        currentValueIsDate = IsDateValue(cellValue);
                    }

                    var newCellData = new CellData
                    {
                        Value = cellValue,
                        Header = headerTitle,
                        DisplayHeader = duplicateNumber == 0 ? headerTitle : $"{headerTitle} [duplicate {duplicateNumber}/{totalDuplicateCount}]",
                        IsSelected = cellLocation.ColumnName == location.ColumnName || cellLocation.ColumnName.Contains(location.ColumnName),
                        IsEnabled = !string.IsNullOrEmpty(cellValue) && !currentValueIsDate,
                        IsIdCell = columnIDName == cellLocation.ColumnName ? true : false,
                        IsConfirmedExpression = false,
                        ElementInsideCellXpath = cell.properties.Name,
                        Id = cell.properties.Id,
                        DuplicateHeaderNumber = duplicateNumber
                    };
                    cellsData.Add(newCellData);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, cyvovelContext, "GetTableRowData cell error: " + cell.properties?.Id);
                }
            }

            // This guarantees that one cell is flagged as the id cell, falling back to the first
            // cell. First throws if every cell was skipped.
            var idCell = cellsData.FirstOrDefault(x => x.IsIdCell);
            if (idCell == null)
            {
                cellsData.First().IsIdCell = true;
            }

            return cellsData;
        }

        private bool IsDateValue(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return false;

            return DateTime.TryParse(val, out _);
        }

        internal TableData GetTableData(SAPTableControl sapTableControl, 
            (string ColumnName, int RowNumber) location, string cellId, string columnIDName)
        {
            // The key column's position in the table becomes the default id column order used for
            // playback.
            var columnOrder = sapTableControl.GetColumnIndexByName(columnIDName);
            return new TableData
            {
                TableName = sapTableControl.Name,
                TableXpath = sapTableControl.Id,
                DefaultIdColumnOrder = columnOrder,
                ShouldReturnFirstRow = true,
                FindRowStrategy = FindRowStrategy.SelectedCell,
                SelectedCellXPath = cellId,
                ShouldIncludeEmptyHeaders = false,
                FindRowNumber = location.RowNumber,
                KeyColumnMode = KeyColumnMode.Title,
                SapGuiTableType = SapGuiTableType.SAPTableControl
            };
        }


        /// <summary>
        /// Same as the cell-id overload, but the caller supplies the visible row and column
        /// directly. The scrollbar offset is always applied here; there is no override.
        /// </summary>
        internal void FillTableInformation( string cellId, SAPTableControl sapParentTable, GuiTableControl guiTableControl, int row, string columnName)
        {
            try
            {
                logger.Info(cyvovelContext, "FillTabelInformation (Row+Column): SAPTableControl");
                var location = (ColumnName: columnName, RowNumber: row);
                var scrollPosition = 0;
                try
                {
                    scrollPosition = guiTableControl.VerticalScrollbar.Position;
                }
                catch
                {
                    logger.Info(cyvovelContext, "guiTableControl.VerticalScrollbar = null");
                }
                location.RowNumber += scrollPosition;
                
                logger.Info(cyvovelContext, $"try to find matching column");
                var matchingColumn = sapParentTable.Columns.FirstOrDefault(x => location.ColumnName.Contains(x.ColumnName.Split('/').Last()));
                if (matchingColumn.SapTableColumn != null && matchingColumn.SapTableColumn.Title != null)
                {
                    ControlVisualDesc = matchingColumn.SapTableColumn.Title;
                }
                else
                {
                    logger.Error(cyvovelContext, "Could not find matching column for location.ColumnName: " + location.ColumnName);
                    ControlVisualDesc = string.Empty;
                }

                logger.Info(cyvovelContext, $"find matching columnID");
                var columnID = sapParentTable.Columns.LastOrDefault(x => x.SapTableColumn != null && x.SapTableColumn.Fixed && x.SapTableColumn.Title?.ToLower().Contains("status") != true);
                if (columnID.ColumnName == null && columnID.SapTableColumn == null)
                {
                    logger.Info(cyvovelContext, "columnID = first or default");
                    columnID = sapParentTable.Columns.FirstOrDefault();
                }

                logger.Info(cyvovelContext, $"FlagUpdatedContent = {sapParentTable.FlagUpdatedContent}");
                if (!sapParentTable.FlagUpdatedContent)
                {
                    sapParentTable.InitCells(scrollPosition);
                }
                TableRowData = GetTableRowData(sapParentTable, location, columnID.ColumnName);
                TableData = GetTableData(sapParentTable, location, cellId, columnID.ColumnName);
            }
            catch (Exception ex)
            {
                logger.Error(ex, cyvovelContext);
            }
        }

        internal void FillInternalWindowInformation(SAPVComponent sapComponent, Root internalWindowRoot)
        {
            try
            {
                var location = _sapGuiGlobalFunctions.GetLocationInTable(sapComponent.Id);
                // Cells are matched by Id substring: ",N]" selects every child in grid row N. The
                // header is taken from row 1, or from row 2 if row 1 has no children.
                var rowCells = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(internalWindowRoot.children.FirstOrDefault(), $",{location.RowNumber}]");
                var tableHeader = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(internalWindowRoot.children.FirstOrDefault(), ",1]");

                if (tableHeader.Count == 0)
                {
                    tableHeader = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(internalWindowRoot.children.FirstOrDefault(), ",2]");
                }
                var description = tableHeader.Where(x => _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber == location.ColumnNumber).FirstOrDefault();
                if (description != null)
                {
                    ControlVisualDesc = description.properties.Text;
                    if (string.IsNullOrEmpty(ControlVisualDesc))
                    {
                        // An empty header text is replaced by the next header entry, but only when
                        // at least two entries follow the matched one. For example, a match at
                        // index 2 moves to index 3 only if the list has more than 4 entries.
                        var index = tableHeader.IndexOf(description) + 1;
                        if (tableHeader.Count > index + 1)
                        {
                            description = tableHeader[index];
                            ControlVisualDesc = description.properties.Text;
                        }
                    }
                }
                TableRowData = GetTableRowDataForInternalWindow(location, tableHeader, rowCells);
                TableData = GetTableDataForInternalWindow(location, sapComponent);
            }
            catch (Exception ex)
            {
                logger.Error(ex, cyvovelContext);
            }
        }

        /// <summary>
        /// AI-driven variant of the method above. It takes the location from the AI result's id and
        /// does not fall back to header row 2.
        /// </summary>
        internal void FillInternalWindowInformation(AiInstructionResult aiResult, Root internalWindowRoot)
        {
            try
            {
                var location = _sapGuiGlobalFunctions.GetLocationInTable(aiResult.id);
                var rowCells = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(internalWindowRoot.children.FirstOrDefault(), $",{location.RowNumber}]");
                var tableHeader = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(internalWindowRoot.children.FirstOrDefault(), ",1]");
                var description = tableHeader.Where(x => _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber == location.ColumnNumber).FirstOrDefault();
                if (description != null)
                {
                    ControlVisualDesc = description.properties.Text;
                    if (string.IsNullOrEmpty(ControlVisualDesc))
                    {
                        var index = tableHeader.IndexOf(description) + 1;
                        if (tableHeader.Count > index + 1)
                        {
                            description = tableHeader[index];
                            ControlVisualDesc = description.properties.Text;
                        }
                    }
                }
                TableRowData = GetTableRowDataForInternalWindow(location, tableHeader, rowCells);
                TableData = GetTableDataForInternalWindow(location, aiResult);
            }
            catch (Exception ex)
            {
                logger.Error(ex, cyvovelContext);
            }
        }

        internal TableData GetTableDataForInternalWindow((int ColumnNumber, int RowNumber) location, SAPComponent sapComponent)
        {
            return new TableData
            {
                TableName = sapComponent.Name,
                TableXpath = sapComponent.Id,
                DefaultIdColumnOrder = 1,
                ShouldReturnFirstRow = true,
                FindRowStrategy = FindRowStrategy.SelectedCell,
                SelectedCellXPath = sapComponent.Type,
                ShouldIncludeEmptyHeaders = false,
                FindRowNumber = location.RowNumber - SpacingRowIndexInternalWindow,
                KeyColumnMode = KeyColumnMode.Number,
                SapGuiTableType = SapGuiTableType.InnerWindow
            };
        }

        internal TableData GetTableDataForInternalWindow((int ColumnNumber, int RowNumber) location, AiInstructionResult aiResult)
        {
            return new TableData
            {
                TableName = aiResult.name,
                TableXpath = aiResult.id,
                DefaultIdColumnOrder = 1,
                ShouldReturnFirstRow = true,
                FindRowStrategy = FindRowStrategy.SelectedCell,
                SelectedCellXPath = aiResult.type,
                ShouldIncludeEmptyHeaders = false,
                FindRowNumber = location.RowNumber - SpacingRowIndexInternalWindow,
                KeyColumnMode = KeyColumnMode.Number,
                SapGuiTableType = SapGuiTableType.InnerWindow
            };
        }

        /// <summary>
        /// Only cells that have a header in the same grid column are kept. Cells without a header
        /// are skipped.
        /// </summary>
        internal List<CellData> GetTableRowDataForInternalWindow((int ColumnNumber, int RowNumber) location, List<Child> resultHeaderRow, List<Child> resultSelectedRow)
        {
            logger.Info(cyvovelContext, $"GetTableRowDataForInternalWindow: resultSelctedRow count: {resultSelectedRow.Count}");
            var cellsData = new List<CellData>();
            for (int i = 0; i < resultSelectedRow.Count; i++)
            {
                var cell = resultSelectedRow[i];
                var cellLocation = _sapGuiGlobalFunctions.GetLocationInTable(cell.properties.Id);
                logger.Info(cyvovelContext, $"cellLocation : ({cellLocation.ColumnNumber},{cellLocation.RowNumber})");
                var header = resultHeaderRow.Where(x => _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber == cellLocation.ColumnNumber).FirstOrDefault();
                if (header == null)
                {
                    logger.Info(cyvovelContext, "header = null");
                    continue;
                }

                var cellValue = cell.properties.Text;
                try
                {
                    // If the live component is not of the expected type, the value becomes null.
                    if (cell.properties.Type == "GuiCheckBox")
                    {
                        var cellCheckbox = _sapGuiGlobalFunctions.GetGuiComponent(cell.properties.Id, "", "") as GuiCheckBox;
                        cellValue = cellCheckbox?.Selected.ToString();
                    }
                    if (cell.properties.Type == "GuiRadioButton")
                    {
                        var cellGuiComponent = _sapGuiGlobalFunctions.GetGuiComponent(cell.properties.Id, "", "") as GuiRadioButton;
                        cellValue = cellGuiComponent?.Selected.ToString();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(cyvovelContext, $"GetTableRowDataForInternalWindow exception: {ex}");
                }
                try
                {
                    var currentValueIsDate = false;
                    if (!string.IsNullOrEmpty(cellValue))
                    {
                        currentValueIsDate = IsDateValue(cellValue);
                    }

                    var newCellData = new CellData
                    {
                        Value = cellValue,
                        Header = header.properties.Text,
                        DisplayHeader = header.properties.Text,
                        IsSelected = cellLocation.ColumnNumber == location.ColumnNumber,
                        IsEnabled = !string.IsNullOrEmpty(cellValue) && !currentValueIsDate,
                        IsIdCell = i == 1,
                        IsConfirmedExpression = false,
                        Id = cell.properties.Id
                    };
                    cellsData.Add(newCellData);
                }
                catch (Exception ex)
                {
                    logger.Error(cyvovelContext, $"GetTableRowDataForInternalWindow failed to add celldata: {ex}");
                }
            }
            // A header that appears more than once cannot identify a single column. All cells
            // under such a header are disabled as match values.
            var duplicateHeaders = cellsData
                                        .GroupBy(c => c.Header)
                                        .Where(g => g.Count() > 1)
                                        .SelectMany(g => g)
                                        .ToList();

            duplicateHeaders.ForEach(c => c.IsEnabled = false);

            var idCell = cellsData.FirstOrDefault(x => x.IsIdCell);
            logger.Info(cyvovelContext, $"cellsData count: {cellsData.Count}");
            // Here the fallback is guarded, so an empty row returns an empty list.
            if (idCell == null && cellsData.Any())
            {
                cellsData.First().IsIdCell = true;
            }
            return cellsData;
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Handles tables drawn as labels and fields on the main window. Returns false when the
        /// root has no window or when an exception occurs, and true once the table data has been
        /// filled.
        /// </summary>
        internal bool FillMainWindowTableInformation(SAPVComponent sapComponent, Root mainWindowRoot)
        {
            try
            {
                var location = _sapGuiGlobalFunctions.GetLocationInTable(sapComponent.Id);
                logger.Info(cyvovelContext, $"MainWindowTable recording: id={sapComponent.Id} col={location.ColumnNumber} row={location.RowNumber}");

                var window = mainWindowRoot.children.FirstOrDefault();
                if (window == null)
                {
                    logger.Info(cyvovelContext, "MainWindowTable recording: no window child - not a table");
                    return false;
                }

                var rowCells = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(window, $",{location.RowNumber}]");

                // Key label: the leftmost text label in the clicked row ...
                var headerTextChild = rowCells
                    .Where(x => x.properties.Type == "GuiLabel" && !string.IsNullOrEmpty(x.properties.Text))
                    .OrderBy(x => _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber)
                    .FirstOrDefault();
                // The label-above layout is used only when the clicked row has no text label at
                // all.
                bool isLabelAbove = false;
                if (headerTextChild == null)
                {
                    // ... otherwise the nearest text label above in the same column (label-above
                    // form layout) - its text is the column header.
                    var columnChildren = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(window, $"[{location.ColumnNumber},");
                    headerTextChild = columnChildren
                        .Where(x => x.properties.Type == "GuiLabel" && !string.IsNullOrEmpty(x.properties.Text)
                            && _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).RowNumber < location.RowNumber)
                        .OrderByDescending(x => _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).RowNumber)
                        .FirstOrDefault();
                    isLabelAbove = (headerTextChild != null);
                }

                if (isLabelAbove)
                {
                    ControlVisualDesc = headerTextChild.properties.Text;
                    TableRowData = GetTableRowDataForLabelAbove(location, rowCells, headerTextChild.properties.Text);
                    var labelAboveRow = _sapGuiGlobalFunctions.GetLocationInTable(headerTextChild.properties.Id).RowNumber;
                    // In the label-above layout the data starts after the label's row.
                    var labelAboveFirstDataRow = FindFirstDataRowForMainWindow(window, labelAboveRow, location.ColumnNumber, sapComponent.Type, location.RowNumber);
                    // FindRowNumber is 1-based from the first data row. For example, clicked row 7
                    // with first data row 5 gives 3.
                    logger.Info(cyvovelContext, $"MainWindowTable recording: isLabelAbove=true labelAboveRow={labelAboveRow} firstDataRow={labelAboveFirstDataRow} FindRowNumber={location.RowNumber - labelAboveFirstDataRow + 1}");
                    // A label column of -1 means there is no key column, so playback locates the
                    // row by the selected cell.
                    TableData = GetTableDataForMainWindow(location, sapComponent, -1, labelAboveFirstDataRow);
                    ApplyByIndexColumnSelection();
                    return true;
                }

                // The key column is the column of the leftmost text label in the clicked row.
                int labelColumnNumber = headerTextChild != null ? _sapGuiGlobalFunctions.GetLocationInTable(headerTextChild.properties.Id).ColumnNumber : -1;
                // The header row is searched before the key column may be switched below. The
                // header search therefore uses the original leftmost label column.
                var headerRow = FindHeaderRowForMainWindow(window, location.RowNumber, labelColumnNumber, location.ColumnNumber);
                // When the key label's text repeats in its column, a FindRow keyed on it cannot tell
                // the rows apart - key on the clicked column instead.
                if (headerTextChild != null && labelColumnNumber != location.ColumnNumber
                    && CountRowsWithTextAtColumn(window, labelColumnNumber, headerTextChild.properties.Text) > 1)
                {
                    logger.Info(cyvovelContext, $"MainWindowTable recording: key column {labelColumnNumber} ('{headerTextChild.properties.Text}') repeats - using clicked column {location.ColumnNumber} as key");
                    labelColumnNumber = location.ColumnNumber;
                }

                var clickedHeaderCell = headerRow.FirstOrDefault(x => _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber == location.ColumnNumber);
                ControlVisualDesc = ResolveCoordinateColumnHeader(clickedHeaderCell, location.ColumnNumber);

                // Row 0 is used when no header row was found, so data is then searched from row 1.
                var headerRowNumber = headerRow.Any() ? _sapGuiGlobalFunctions.GetLocationInTable(headerRow.First().properties.Id).RowNumber : 0;
                var firstDataRow = FindFirstDataRowForMainWindow(window, headerRowNumber, location.ColumnNumber, sapComponent.Type, location.RowNumber);
                logger.Info(cyvovelContext, $"MainWindowTable recording: isLabelAbove=false labelColumn={labelColumnNumber} headerRowNumber={headerRowNumber} firstDataRow={firstDataRow} FindRowNumber={location.RowNumber - firstDataRow + 1}");

                TableRowData = GetTableRowDataForMainWindow(location, rowCells, headerRow, labelColumnNumber);
                TableData = GetTableDataForMainWindow(location, sapComponent, labelColumnNumber, firstDataRow);
                ApplyByIndexColumnSelection();
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, cyvovelContext);
            }

            return false;
        }

        /// <summary>
        /// Selects the column by the index of the cell flagged IsSelected in the row data.
        /// </summary>
        private void ApplyByIndexColumnSelection()
        {
            if (TableData == null || TableRowData == null) return;
            var selectedDataIndex = TableRowData.FindIndex(x => x.IsSelected);
            if (selectedDataIndex < 0) return;

            TableData.ColumnSelectionMode = ColumnSelectionMode.ByIndex;
            TableData.SelectedColumnIndex = selectedDataIndex;
        }


        /// <summary>
        /// Counts the text labels at the given grid column (the [<column>,<row>] Id coordinate)
        /// whose text equals the given text.
        /// </summary>
        private int CountRowsWithTextAtColumn(Child windowChild, int column, string text)
        {
            // Text is compared after trimming both sides.
            return _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(windowChild, $"[{column},")
                .Count(x => x.properties.Type == "GuiLabel" && x.properties.Text?.Trim() == text?.Trim());
        }

        private List<CellData> GetTableRowDataForLabelAbove(
            (int ColumnNumber, int RowNumber) location,
            List<Child> selectedRow,
            string columnHeader)
        {
            // Only a non-label cell in the clicked column is recorded. If there is none, the
            // result is empty.
            var cellChild = selectedRow.FirstOrDefault(x =>
                _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber == location.ColumnNumber
                && x.properties.Type != "GuiLabel");

            if (cellChild == null) return new List<CellData>();

            return new List<CellData>
            {
                new CellData
                {
                    Value = cellChild.properties.Text,
                    Header = columnHeader,
                    DisplayHeader = columnHeader,
                    IsSelected = true,
                    IsEnabled = false,
                    IsIdCell = false,
                    IsConfirmedExpression = false,
                    Id = cellChild.properties.Id
                }
            };
        }

        /// <summary>
        /// First walks upward from the clicked row while each row still has a label in the clicked
        /// column. This walk must stop at a separator or blank row. Then the first non-blank row
        /// above that separator becomes the header, provided it has text at the key column (unless
        /// there is none) and a label at the clicked column. Every other outcome returns an empty
        /// list.
        /// </summary>
        private List<Child> FindHeaderRowForMainWindow(Child windowChild, int dataRow, int labelColumn, int valueColumn)
        {
            var candidateRow = dataRow;
            int separatorRow = -1;
            for (int checkRow = dataRow - 1; checkRow >= 0; checkRow--)
            {
                var children = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(windowChild, $",{checkRow}]");
                if (IsSeparatorOrBlankRow(children))
                {
                    separatorRow = checkRow;
                    break;
                }
                if (!HasLabelAtColumn(children, valueColumn)) break;
                candidateRow = checkRow;
            }

            // No separator, or a separator directly above the clicked row, means no header can be
            // identified.
            if (separatorRow < 0 || candidateRow == dataRow)
            {
                return new List<Child>();
            }

            for (int headerRow = separatorRow - 1; headerRow >= 0; headerRow--)
            {
                var rowChildren = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(windowChild, $",{headerRow}]");
                if (IsSeparatorOrBlankRow(rowChildren)) continue;

                bool hasTextAtLabelColumn = labelColumn < 0
                    || rowChildren.Any(x =>
                        x.properties.Type == "GuiLabel" &&
                        _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber == labelColumn &&
                        !string.IsNullOrEmpty(x.properties.Text));

                if (!hasTextAtLabelColumn) break;
                if (!HasLabelAtColumn(rowChildren, valueColumn)) break;

                return rowChildren;
            }

            return new List<Child>();
        }

        private bool HasLabelAtColumn(List<Child> row, int column)
        {
            return row.Any(x => x.properties.Type == "GuiLabel" && _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber == column);
        }

        /// <summary>
        /// A row counts as a separator when it has no labels, or when every label is blank or made
        /// only of -, =, _, |, + or box-drawing characters (U+2500 to U+257F).
        /// </summary>
        private static bool IsSeparatorOrBlankRow(List<Child> row)
        {
            var labels = row.Where(x => x.properties.Type == "GuiLabel").ToList();
            if (labels.Count == 0) return true;
            return labels.All(x =>
            {
                var text = x.properties.Text?.Trim() ?? string.Empty;
                return text.Length == 0 || text.All(c => c == '-' || c == '=' || c == '_' || c == '|' || c == '+'
                                                   || (c >= '\u2500' && c <= '\u257F'));
            });
        }

        /// <summary>
        /// Returns the first row after afterRow, up to the clicked row, that holds a component of
        /// the clicked type in the given column. If none does, it returns afterRow + 1.
        /// </summary>
        private int FindFirstDataRowForMainWindow(Child windowChild, int afterRow, int column, string componentType, int upToRow)
        {
            for (int checkRow = afterRow + 1; checkRow <= upToRow; checkRow++)
            {
                var children = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(windowChild, $"[{column},{checkRow}]");
                if (children.Any(x => x.properties.Type == componentType))
                {
                    return checkRow;
                }
            }
            return afterRow + 1;
        }

        private List<CellData> GetTableRowDataForMainWindow(
            (int ColumnNumber, int RowNumber) location,
            List<Child> selectedRow,
            List<Child> headerRow,
            int labelColumn)
        {
            var cellsData = new List<CellData>();
            foreach (var cell in selectedRow)
            {
                var cellLocation = _sapGuiGlobalFunctions.GetLocationInTable(cell.properties.Id);
                bool isLabelColumn = cellLocation.ColumnNumber == labelColumn;
                bool isClickedColumn = cellLocation.ColumnNumber == location.ColumnNumber;

                var header = headerRow.FirstOrDefault(x => _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber == cellLocation.ColumnNumber);
                var headerText = ResolveCoordinateColumnHeader(header, cellLocation.ColumnNumber);
                if (string.IsNullOrEmpty(headerText) && !isLabelColumn && !isClickedColumn) continue;

                // "Col. N" marks a column without a real header. Empty labels under such a header
                // are decorative and are skipped, unless they are in the key or clicked column.
                bool isCoordinateHeader    = headerText.StartsWith("Col. ");
                bool isEmptyDecorativeCell = cell.properties.Type == "GuiLabel" && string.IsNullOrEmpty(cell.properties.Text);
                if (isCoordinateHeader && isEmptyDecorativeCell && !isLabelColumn && !isClickedColumn) continue;

                var newCellData = new CellData
                {
                    Value = cell.properties.Text,
                    Header = headerText,
                    DisplayHeader = headerText,
                    IsSelected = isClickedColumn,
                    IsEnabled = (isLabelColumn || !isClickedColumn) && !string.IsNullOrEmpty(cell.properties.Text),
                    IsIdCell = isLabelColumn,
                    IsConfirmedExpression = false,
                    Id = cell.properties.Id
                };
                cellsData.Add(newCellData);
            }
            return cellsData;
        }

        private TableData GetTableDataForMainWindow((int ColumnNumber, int RowNumber) location, SAPComponent sapComponent, int labelColumn, int firstDataRow = 1)
        {
            // A non-negative label column keys playback on that column. Otherwise playback falls
            // back to the selected cell.
            bool isKeyedIndex = labelColumn >= 0;
            return new TableData
            {
                TableName = sapComponent.Name,
                TableXpath = sapComponent.Id,
                DefaultIdColumnOrder = isKeyedIndex ? labelColumn : (int?)null,
                ShouldReturnFirstRow = false,
                FindRowStrategy = isKeyedIndex ? FindRowStrategy.KeyedIndex : FindRowStrategy.SelectedCell,
                SelectedCellXPath = sapComponent.Type,
                ShouldIncludeEmptyHeaders = false,
                FindRowNumber = location.RowNumber - firstDataRow + 1,
                KeyColumnMode = KeyColumnMode.Number,
                SapGuiTableType = SapGuiTableType.MainWindowDOM
            };
        }

        /// <summary>
        /// Header fallback order: text, then "ICON - " plus the icon name, then the tooltip, then
        /// "Col. N". The result is never empty.
        /// </summary>
        private string ResolveCoordinateColumnHeader(Child headerCell, int columnNumber)
        {
            if (!string.IsNullOrEmpty(headerCell?.properties.Text))       return headerCell.properties.Text;
            if (!string.IsNullOrEmpty(headerCell?.properties.IconName))   return "ICON - " + headerCell.properties.IconName;
            if (!string.IsNullOrEmpty(headerCell?.properties.DefaultTooltip)) return headerCell.properties.DefaultTooltip;
            return $"Col. {columnNumber}";
        }

        internal void FillTableInformation(GuiGridView guiGridView, SapGridView sapGridView, int rowOverride = -1, List<string> commandList = null, string currentCellColumnName = "")
        {
            try
            {
                // Row and column come from the grid's current cell. commandList[2] overrides the
                // row if it is numeric, otherwise the column. commandList[3] overrides the column.
                // Without a command list, rowOverride becomes the row.
                var row = (int)sapGridView.CurrentCellRow;
                var focusedCellColumn = sapGridView.CurrentCellColumn;
                if(currentCellColumnName != "")
                {
                    focusedCellColumn = currentCellColumnName;
                }
                if (commandList != null)
                {
                    if (commandList.Count > 2)
                    {
                        var isnumber = int.TryParse(commandList[2], out var curRow);
                        if (isnumber)
                        {
                            row = curRow;
                        }
                        else
                        {
                            focusedCellColumn = commandList[2];
                        }
                    }
                    if (commandList.Count > 3)
                    {
                        focusedCellColumn = commandList[3];
                    }
                }
                else
                {
                    row = rowOverride; //overload for scrolling the data table
                }

                if (commandList != null)
                {
                    // For a selectedRows command the focused column is the first visible one.
                    if(commandList[1].ToString() == EnumsAndConst.SapGuiCommands.GridViewShellCommands.selectedRows.ToString())
                    {
                        focusedCellColumn = sapGridView.FirstVisibleColumn;
                    }
                }
                
                // The key column is the first column marked IsKey. If there is none, the first
                // visible column is used.
                var columnid = sapGridView.Data.FirstOrDefault(x => x.IsKey).Header;
                if(columnid == null)
                {
                    columnid = sapGridView.FirstVisibleColumn;
                }
                var columnIndex = sapGridView.Data.IndexOf(sapGridView.Data.FirstOrDefault(x => x.Header == columnid));
                ControlVisualDesc = sapGridView.Data.FirstOrDefault(x => x.Header == focusedCellColumn).DisplayName;
                TableData = GetTableData(sapGridView, row, columnIndex);
                TableRowData = GetTableRowData(sapGridView, guiGridView, focusedCellColumn, row, columnid);
                HighlightRectangle = sapGridView.GetHighlightRectangle(guiGridView, row, focusedCellColumn);
            }
            catch (Exception ex)
            {
                logger.Error(cyvovelContext, $"FillTabelInformation {ex}");
            }
        }

        internal void FillTableInformationForAI(SapGridView sapGridView, GuiGridView guiGridView, AiInstructionResult aiResult, PlayableScriptWebInstruction instruction, string columnId = "")
        {
            try
            {
                var row = (int)sapGridView.CurrentCellRow;
                var focusedCellColumn = sapGridView.CurrentCellColumn;
                if (!string.IsNullOrEmpty(columnId))
                {
                    focusedCellColumn = columnId;
                }
                
                var columnid = sapGridView.Data.FirstOrDefault(x => x.IsKey).Header;
                if(columnid == null)
                {
                    columnid = sapGridView.FirstVisibleColumn;
                }
                var columnIndex = sapGridView.Data.IndexOf(sapGridView.Data.FirstOrDefault(x => x.Header == columnid));
                ControlVisualDesc = sapGridView.Data.FirstOrDefault(x => x.Header == focusedCellColumn).DisplayName;
                
                // The AI can request an explicit row number. If that number is not numeric, the
                // row is taken from the AI result's location, and 0 if that also fails.
                if (GetVariableValue(instruction, "rowSelectionMethod") == "RowNumber")
                {
                    if (int.TryParse(GetVariableValue(instruction, "rowNumber"), out int aiRow))
                    {
                        row = aiRow;
                    }
                    else
                    {
                        try
                        {
                            row = _sapGuiGlobalFunctions.GetLocationNameInTable(aiResult.id, aiResult.name).RowNumber;
                        }
                        catch
                        {
                            row = 0;
                        }
                    }
                }
                TableData = GetTableData(sapGridView, row, columnIndex);
                TableRowData = GetTableRowData(sapGridView, guiGridView, focusedCellColumn, row, columnid);

                if (GetVariableValue(instruction, "rowSelectionMethod") == "KeyColumnUniqueValue")
                {
                    TableData.FindRowStrategy = FindRowStrategy.FindRow;

                    string columnData = GetVariableValue(instruction, "keyColumn");
                    var column = sapGridView.Data.FirstOrDefault(d => 
                        d.DisplayName.ToUpper() == columnData.ToUpper() ||
                        d.DisplayName.ToUpper().Contains(columnData.ToUpper())
                    );
                    // An empty Header means no display name matched. "DocumentNo" and "Doc. no."
                    // are then retried as "Document".
                    if (string.IsNullOrEmpty(column.Header))
                    {
                        if (columnData == "DocumentNo" || columnData == "Doc. no.")
                        {
                            columnData = "Document";
                            column = sapGridView.Data.FirstOrDefault(d =>
                                d.DisplayName.ToUpper() == columnData.ToUpper() ||
                                d.DisplayName.ToUpper().Contains(columnData.ToUpper())
                            );
                        }
                    }

                    if (GetVariableValue(instruction, "keyColumnType") == "number")
                    {
                        TableData.KeyColumnMode = KeyColumnMode.Number;
                        // Header must parse as an integer here. Otherwise the exception is caught
                        // by the outer handler and the rest of this block is skipped.
                        TableData.DefaultIdColumnOrder = System.Convert.ToInt32(column.Header);
                    }

                    if (GetVariableValue(instruction, "keyColumnType") == "title")
                    {
                        TableData.KeyColumnMode = KeyColumnMode.Title;
                    
                        // The key column's header is written back to the grid's current column
                        // before the row data is rebuilt keyed on it.
                        sapGridView.CurrentCellColumn = sapGridView.Data.FirstOrDefault(x => x.DisplayName.ToUpper() == column.DisplayName.ToUpper()).Header;
                    
                        TableRowData = GetTableRowData(sapGridView, guiGridView, focusedCellColumn, row, column.Header);
                        var keyColumnVariable = instruction.Variables?.FirstOrDefault(v => 
                            v.Name.Equals("keyColumn", StringComparison.OrdinalIgnoreCase));
                    
                        if (keyColumnVariable != null)
                        {
                            keyColumnVariable.Value = column.DisplayName;
                        }
                        
                        var keyColumnValue = GetVariableValue(instruction, "keyValue");
                        if (!string.IsNullOrEmpty(keyColumnValue))
                        {
                            var idCell = TableRowData.FirstOrDefault(x => x.IsIdCell);
                            if (idCell != null)
                            {
                                // The recorded key cell takes the AI-supplied key value instead of
                                // the live cell value.
                                idCell.Value = keyColumnValue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(cyvovelContext, $"FillTabelInformation {ex}");
            }
        }

        internal List<CellData> GetTableRowData(SapGridView sapGridView, GuiGridView guiGridView, string focusedCellColumn, int row, string idColumnHeader)
        {
            var cellsData = new List<CellData>();
            var columnDuplicateCounter = new Dictionary<string, int>();

            foreach (var col in sapGridView.Data)
            {
                // An empty cell can come back as null; it is read as an empty string.
                string cellValue = guiGridView.GetCellValue(row, col.Header) ?? string.Empty;
                // Shows a checked checkbox cell as true
                if (cellValue.ToUpper() == "X")
                {
                    string cellTypeValue = guiGridView.GetCellType(row, col.Header);
                    if (cellTypeValue == "CheckBox")
                    {
                        cellValue = cellValue == "X" ? "true" : "false";
                    }
                }

                if (!columnDuplicateCounter.ContainsKey(col.DisplayName))
                    columnDuplicateCounter[col.DisplayName] = 1;
                else
                    columnDuplicateCounter[col.DisplayName]++;

                // Duplicates are counted by display name across all grid columns. The same
                // numbering as the table-control row applies.
                int totalDuplicateCount = sapGridView.Data.Count(c => c.DisplayName == col.DisplayName);
                int duplicateNumber = columnDuplicateCounter[col.DisplayName] > 1 ? columnDuplicateCounter[col.DisplayName] : 0;

                if (columnDuplicateCounter[col.DisplayName] == 1 && totalDuplicateCount > 1)
                    duplicateNumber = 1;

                var currentValueIsDate = false;
                if (!string.IsNullOrEmpty(cellValue))
                {
                    currentValueIsDate = IsDateValue(cellValue);
                }

                var newCellData = new CellData
                {
                    Value = cellValue,
                    Header = col.DisplayName,
                    DisplayHeader = duplicateNumber == 0 ? col.DisplayName : $"{col.DisplayName} [duplicate {duplicateNumber}/{totalDuplicateCount}]",
                    IsSelected = focusedCellColumn == col.Header,
                    IsEnabled = !string.IsNullOrEmpty(cellValue) && !currentValueIsDate,
                    IsIdCell = idColumnHeader == col.Header ? true: false,
                    IsConfirmedExpression = false,
                    Id = col.Header,
                    DuplicateHeaderNumber = duplicateNumber
                };
                cellsData.Add(newCellData);
            }

            var idCell = cellsData.FirstOrDefault(x => x.IsIdCell);
            if (idCell == null)
            {
                cellsData.First().IsIdCell = true;
            }
            return cellsData;
        }

        internal TableData GetTableData(SapGridView sapGridView, int cellRow, int columnIDIndex)
        {
            return new TableData
            {
                TableName = sapGridView.Name,
                TableXpath = sapGridView.Id,
                DefaultIdColumnOrder = columnIDIndex,
                ShouldReturnFirstRow = true,
                FindRowStrategy = FindRowStrategy.SelectedCell,
                SelectedCellXPath = sapGridView.Id,
                ShouldIncludeEmptyHeaders = false,
                FindRowNumber = cellRow,
                KeyColumnMode = KeyColumnMode.Title,
                SapGuiTableType = SapGuiTableType.GridView
            };
        }

        public void FillTableInformation(SAPSimpleContainer sapSimpleContainer, string cellId)
        {
            try
            {
                var firstColumn = sapSimpleContainer.Columns.OrderBy(x=>x.ColumnIndex).FirstOrDefault();
                _sapGuiGlobalFunctions.TryGetRowColumnForSimpleContainer(cellId, out int rowIndex, out int seqIndex, sapSimpleContainer.UseLastBracketPair);
                TableData = GetTableData(sapSimpleContainer, rowIndex, seqIndex, firstColumn.ColumnIndex);
                TableRowData = GetTableRowData(sapSimpleContainer, rowIndex, seqIndex, firstColumn.ColumnIDIndex);
            }
            catch (Exception ex)
            {
                logger.Error(ex, cyvovelContext);
            }
        }

        public List<CellData> GetTableRowData(SAPSimpleContainer sapSimpleContainer, int row, int column, int idColumnIndexByID)
        {
            var cellsData = new List<CellData>();
            foreach (var col in sapSimpleContainer.Columns)
            {
                var cell = col.Cells.Where(x=> x.RowIndex == row).FirstOrDefault();
                // Avoid matching date values
                var currentValueIsDate = false;
                if (!string.IsNullOrEmpty(cell?.Component?.ComponentValue))
                {
                    currentValueIsDate = IsDateValue(cell.Component.ComponentValue);
                }

                var newCellData = new CellData
                {
                    Value = cell?.Component?.ComponentValue ?? string.Empty,
                    Header = col.ColumnTitle,
                    IsSelected = column == col.ColumnIDIndex,
                    IsEnabled = cell?.Component != null && !string.IsNullOrEmpty(cell.Component.ComponentValue) && !currentValueIsDate,
                    IsIdCell = idColumnIndexByID == col.ColumnIDIndex,
                    Id = cell?.Component?.Id ?? string.Empty,
                    ElementInsideCellXpath = cell?.Component?.Name ?? string.Empty
                };
                cellsData.Add(newCellData);
            }
            var idCell = cellsData.FirstOrDefault(x => x.IsIdCell);
            if (idCell == null)
            {
                cellsData.First().IsIdCell = true;
            }
            return cellsData;
        }

        public TableData GetTableData(SAPSimpleContainer sapSimpleContainer, int cellRow, int cellColumnIndex, int columnIDIndex)
        {
            var tableData = new TableData
            {
                TableName = sapSimpleContainer.Name,
                TableXpath = sapSimpleContainer.Id,
                DefaultIdColumnOrder = columnIDIndex,
                ShouldReturnFirstRow = true,
                FindRowStrategy = FindRowStrategy.FindRow,
                SelectedCellXPath = sapSimpleContainer.Id,
                ShouldIncludeEmptyHeaders = false,
                FindRowNumber = cellRow,
                KeyColumnMode = KeyColumnMode.Number,
                SapGuiTableType = SapGuiTableType.SimpleContainer
            };
            // A FindRow lookup is kept only when the first column looks like a key: either a
            // label, or a text field whose text differs from its value. Otherwise playback uses
            // the selected cell.
            if (!IsFirstColumnGuiLabel(sapSimpleContainer, tableData))
            {
                tableData.FindRowStrategy = FindRowStrategy.SelectedCell;
            }
            // Without meaningful headers the column is chosen by its position. The position
            // defaults to 0 when no column matches.
            if (!sapSimpleContainer.HasMeaningfulColumnHeaders)
            {
                var colInfo = sapSimpleContainer.Columns.FirstOrDefault(x => x.ColumnIDIndex == cellColumnIndex);
                tableData.ColumnSelectionMode = ColumnSelectionMode.ByIndex;
                tableData.SelectedColumnIndex = colInfo?.ColumnIndex ?? 0;            
            }
            return tableData;
        }

        private bool IsFirstColumnGuiLabel(SAPSimpleContainer sapSimpleContainer, TableData tableData)
        {
            var firstColumn = sapSimpleContainer?.Columns?.OrderBy(c => c.ColumnIndex).FirstOrDefault();; 
            var firstCell = firstColumn?.Cells?.FirstOrDefault()?.Component;
            if (firstCell == null)
                return false;
            
            try
            {
                if (firstCell.Type == "GuiTextField")
                {
                    if (!string.IsNullOrEmpty(firstCell.Text) && firstCell.Text != firstCell.ComponentValue)
                    {
                        return true;
                    }
                    return false;
                }
                if (firstCell.Type == "GuiLabel")
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private string GetVariableValue(PlayableScriptWebInstruction instruction, string name)
        {
            var variable = instruction.Variables?.FirstOrDefault(v => 
                v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return variable?.Value;
            
        }

        /// <summary>
        /// Exports every row of the grid as {"result":[{label: value, ...}, ...]}.
        /// </summary>
        public static string BuildGuiShellFullJson(GuiGridView guiGridView, SapGridView sapGridView)
        {
            var rowCount = guiGridView.RowCount;
            var resultRows = new List<Dictionary<string, string>>();

            var usedLabels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var columnIdsWithLabels = new List<(string columnId, string label)>();
            foreach (var header in sapGridView.Data)
            {
                // Column label precedence: Tooltip, then DisplayName, then the raw
                // column id. A "no name" value counts as missing. If a label is already taken, the
                // column id is appended so that JSON keys stay unique. For example, two columns
                // both shown as "Amount" with ids A1 and A2 become "Amount" and "Amount (A2)". The
                // dictionary compares case-insensitively, so "amount" and "Amount" also collide.
                var baseLabel = !string.IsNullOrWhiteSpace(header.Tooltip) && header.Tooltip != "no name"
                    ? header.Tooltip
                    : (!string.IsNullOrWhiteSpace(header.DisplayName) && header.DisplayName != "no name" ? header.DisplayName : header.Header);
                var label = baseLabel;
                if (usedLabels.ContainsKey(label))
                {
                    label = baseLabel + " (" + header.Header + ")";
                }
                usedLabels[label] = 1;
                columnIdsWithLabels.Add((header.Header, label));
            }

            for (var r = 0; r < rowCount; r++)
            {
                var rowDict = new Dictionary<string, string>();
                foreach (var pair in columnIdsWithLabels)
                {
                    var columnId = pair.columnId;
                    var label = pair.label;
                    var value = string.Empty;
                    try
                    {
                        // An unreadable or null cell is exported as an empty string, so every row
                        // has the same keys.
                        value = guiGridView.GetCellValue(r, columnId) ?? string.Empty;
                    }
                    catch
                    {
                    }
                    rowDict[label] = value;
                }
                resultRows.Add(rowDict);
            }

            var wrapper = new { result = resultRows };
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = false };
            return System.Text.Json.JsonSerializer.Serialize(wrapper, options);
        }
    }
}
