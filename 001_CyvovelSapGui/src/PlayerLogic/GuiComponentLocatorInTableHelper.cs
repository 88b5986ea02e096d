using Newtonsoft.Json;
using NLog;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.RecorderLogic.SapGuiInstructions;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.Utils;
using SAPFEWSELib;

namespace Cyvovel.SapGui.PlayerLogic
{
    public class GuiComponentLocatorInTableHelper
    {
        private SapGuiHandler guiSessionHandler;
        private SapGuiGlobalFunctions sapGuiGlobalFunctions;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public GuiComponentLocatorInTableHelper(SapGuiHandler _sapGuiHandler, SapGuiGlobalFunctions _sapGuiGlobalFunctions)
        {
            guiSessionHandler = _sapGuiHandler;
            sapGuiGlobalFunctions = _sapGuiGlobalFunctions;
        }

        /// <summary>
        /// Resolves the target cell of a recorded table step. A missing column or an unmatched row
        /// gives a null component and a failure result. On success the result is null. Exceptions
        /// other than a row-not-found are logged and rethrown.
        /// </summary>
        internal async Task<(GuiComponent, InstructionExecutePluginResult)> GetGuiCell(List<CellData> tableRowData, TableData tableData, SAPTableControl tableControl, GuiTableControl guiTableControl, string sbVersion, bool isConvertedFromPlayer2 = false)
        {
            string GuiColumnNameForPlaying;
            try
            {
                var guiColumnIndex = GetGuiColumnIndexForGuiTable(tableRowData, tableData, tableControl, isConvertedFromPlayer2);
                if (guiColumnIndex == -1)
                {
                    return (null, InstructionExecutePluginResult.BuildResult(false, "Selected column not found", ErrorCodes.TargetInstructionObjectElementFindFailed));
                }

                GuiColumnNameForPlaying = GetGuiColumnNameForGuiTable(tableRowData, tableData, tableControl);
                int guiRowIndex = -1;
                bool rowFound = false;
                try
                {
                    guiRowIndex = GetGuiRowIndexForGuiTable(tableRowData, tableData, tableControl);
                    rowFound = true;
                }
                catch (TableRowNotFoundException ex)
                {
                    logger.Error(ex, LogCyvovelContext.guiExecute, "Table row not found with mismatch information");
                    // Look for the first mismatching row that differs in exactly one column.
                    Dictionary<string, ColumnMismatchInfo> mismatchColumnsForInference = null;
                    string inferredRowKey = null;
                    // A row qualifies only when exactly one column differs. The first such row in
                    // dictionary order is taken, and later candidates are ignored.
                    if (ex.MismatchColumnsByRow != null)
                    {
                        foreach (var row in ex.MismatchColumnsByRow)
                        {
                            if (row.Value.Count == 1)
                            {
                                mismatchColumnsForInference = row.Value;
                                inferredRowKey = row.Key;
                                break;
                            }
                        }
                    }
                    // This is true only when a row with exactly one differing column was found
                    // above.
                    bool singleMismatchWithSingleColumn = mismatchColumnsForInference != null && mismatchColumnsForInference.Count > 0;
                    // Player2 fallback: when the only mismatching column of that row is the selected target column,
                    // the inferred row is treated as the intended one.
                    if (isConvertedFromPlayer2 && singleMismatchWithSingleColumn && inferredRowKey != null)
                    {
                        string targetColumnTitle = tableRowData.FirstOrDefault(x => x.IsSelected)?.Header;
                        if (targetColumnTitle != null)
                        {
                            var inferredColumn = mismatchColumnsForInference.First();
                            if (inferredColumn.Key.Equals(targetColumnTitle, StringComparison.OrdinalIgnoreCase)
                                && int.TryParse(inferredRowKey, out int inferredRow))
                            {
                                // The mismatch keys are 1-based screen rows (scrollOffset +
                                // row.Key + 1), so one is subtracted to get back a 0-based index.
                                // For example, key "8" becomes row 7.
                                guiRowIndex = inferredRow - 1;
                                rowFound = true;
                                logger.Info(LogCyvovelContext.guiExecute, $"ConvertedFromPlayer2: mismatch only in target column '{targetColumnTitle}'; proceeding with row index {guiRowIndex}");
                            }
                        }
                    }
                    if (!rowFound)
                    {
                        // A known differing column gives a value-mismatch message and code. With
                        // no usable row, the generic not-found code is used instead.
                        string errorMsg = mismatchColumnsForInference != null && mismatchColumnsForInference.Count > 0
                            ? $"Value mismatch detected in the '{mismatchColumnsForInference.First().Value.ColumnName}' column"
                            : "Table found but cell not found";
                        var errorCode = mismatchColumnsForInference != null && mismatchColumnsForInference.Count > 0 ? ErrorCodes.RecordedApplicationNotFoundInHost : ErrorCodes.TargetInstructionObjectElementFindFailed;
                        var failResult = InstructionExecutePluginResult.BuildResult(false, errorMsg, errorCode);

                        // The full per-row mismatch map is attached so the caller can report every
                        // differing column, not just the one named in the message.
                        if (ex.MismatchColumnsByRow != null && ex.MismatchColumnsByRow.Count > 0)
                        {
                            failResult.MismatchColumns = ex.MismatchColumnsByRow;
                        }
                        return (null, failResult);
                    }
                }

                logger.Info(LogCyvovelContext.guiExecute, $"guiColumnIndex {guiColumnIndex} guiRowIndex {guiRowIndex} guiColumnNameForPlaying {GuiColumnNameForPlaying}");

                GuiComponent Cell = null;
                GuiTableControl currentGuiTableControl = guiTableControl;
                int CurrentPosition = 0;
                try
                {
                    // Below this version the table is scrolled to the target row before reading
                    // the cell. From this version on, GetCell is called directly and
                    // CurrentPosition stays 0.
                    if (CustomVersionComparer.Compare(sbVersion, "25.6.104") == VersionComparisonResult.Smaller)
                    {
                        (CurrentPosition, currentGuiTableControl) = CheckToScrollTableWithRetry(currentGuiTableControl, guiRowIndex);
                        await Task.Delay(200);
                    }
                    // GetCell takes a row relative to the visible page. For example, absolute row
                    // 37 with the scrollbar at 30 reads visible row 7.
                    Cell = currentGuiTableControl.GetCell(guiRowIndex - CurrentPosition, guiColumnIndex) as GuiComponent;
                }
                catch (System.Runtime.InteropServices.COMException comEx) when (comEx.ErrorCode == unchecked((int)0x80010105))
                {
                    logger.Warn(comEx, LogCyvovelContext.guiExecute, "COM fault during GetCell, attempting recovery. Error:");
                    try
                    {
                        await Task.Delay(500);
                        // After the fault, the old control reference is replaced by a fresh lookup
                        // of the table before scrolling and reading again.
                        currentGuiTableControl = GetGuiTableControlFromSAPTable(tableControl);
                        (CurrentPosition, currentGuiTableControl) = CheckToScrollTableWithRetry(currentGuiTableControl, guiRowIndex);
                        await Task.Delay(300);
                        Cell = currentGuiTableControl.GetCell(guiRowIndex - CurrentPosition, guiColumnIndex) as GuiComponent;
                    }
                    catch (Exception recoveryEx)
                    {
                        // When recovery fails, Cell stays null and the step ends with "Element not
                        // found" below.
                        logger.Error(recoveryEx, LogCyvovelContext.guiExecute, "Recovery attempt failed:");
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, LogCyvovelContext.guiExecute, "GetGuiCell:");
                    GuiTableRow Row;
                    try
                    {
                        (CurrentPosition, currentGuiTableControl) = CheckToScrollTableWithRetry(currentGuiTableControl, guiRowIndex);
                        await Task.Delay(200);
                        // The row is read with the same page-relative index as GetCell.
                        Row = currentGuiTableControl.GetAbsoluteRow(guiRowIndex - CurrentPosition);
                    }
                    catch (Exception rowEx)
                    {
                        logger.Error(rowEx, LogCyvovelContext.guiExecute, "GetAbsoluteRow:");
                        return (null, InstructionExecutePluginResult.BuildResult(false, "No such row number", ErrorCodes.RecordedDataNotFoundInHost));
                    }

                    try
                    {
                        Cell = (GuiComponent)Row.Item(guiColumnIndex);
                    }
                    catch (Exception innerEx)
                    {
                        logger.Error(innerEx, LogCyvovelContext.guiExecute, "TableRow.Item:");
                        // A column with zero Length and zero Count is reported as a disabled cell
                        // rather than a missing one.
                        dynamic gc = currentGuiTableControl.Columns.Item(guiColumnIndex);
                        GuiTableColumn column = gc;
                        if (column.Length == 0 && column.Count == 0)
                        {
                            return (null, InstructionExecutePluginResult.BuildResult(false, "Cell is not enabled", ErrorCodes.TargetInstructionObjectValueIsNull));
                        }

                        try
                        {
                            (CurrentPosition, currentGuiTableControl) = CheckToScrollTableWithRetry(currentGuiTableControl, guiRowIndex);
                            await Task.Delay(200);
                            // Column 1 is read in place of the requested column. The id rebuild
                            // below then moves the result to the recorded column name.
                            Cell = currentGuiTableControl.GetCell(guiRowIndex - CurrentPosition, 1) as GuiComponent;
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, LogCyvovelContext.guiExecute, "Find randomColumn Error");
                            return (null, InstructionExecutePluginResult.BuildResult(false, "Element not found", ErrorCodes.RecordedApplicationNotFoundInHost));
                        }
                    }

                }

                if (Cell == null)
                {
                    return (null, InstructionExecutePluginResult.BuildResult(false, "Element not found", ErrorCodes.RecordedApplicationNotFoundInHost));
                }

                string id = Cell.Id;
                // If the cell id already holds the target column's technical name, the cell is in
                // the right column and is returned as is.
                if (id.Contains(GuiColumnNameForPlaying))
                {
                    return (Cell, null);
                }

                string incorrectColumnNameByJSON = sapGuiGlobalFunctions.GetNameOfColumn(id, Cell.Name);
                logger.Info(LogCyvovelContext.guiExecute, "incorrectColumnNameByJSON " + incorrectColumnNameByJSON + " ");
                var cellDataFromRecording = tableRowData.Where(x => x.Id.Contains(GuiColumnNameForPlaying)).FirstOrDefault();

                if (cellDataFromRecording == null)
                {
                    logger.Error(LogCyvovelContext.guiExecute, "cellDataFromRecording is null");
                }

                string idFromRecording = cellDataFromRecording?.Id ?? "";
                logger.Debug(LogCyvovelContext.guiExecute, $"Before split: id='{id}', idFromRecording='{idFromRecording}'");
                
                // Without a recorded id containing '/', the id cannot be rebuilt. The cached cells
                // of the same page row are searched by column name instead.
                if (string.IsNullOrEmpty(idFromRecording) || idFromRecording.LastIndexOf('/') < 0)
                {
                    var cellsInRow = tableControl.CellsByRows.ContainsKey(guiRowIndex - CurrentPosition) ? tableControl.CellsByRows[guiRowIndex - CurrentPosition] : null;
                    if (cellsInRow != null)
                    {
                        var cellByName = cellsInRow.FirstOrDefault(c => sapGuiGlobalFunctions.GetNameOfColumn(c.properties.Id, c.properties.Name).Contains(GuiColumnNameForPlaying));
                        if (cellByName != null)
                        {
                            logger.Info(LogCyvovelContext.guiExecute, $"Found correct cell by name in row: id='{cellByName.properties.Id}'");
                            var correctCell = guiSessionHandler.GuiSession.ActiveWindow.FindById(cellByName.properties.Id, System.Type.Missing);
                            if (correctCell != null)
                            {
                                return (correctCell, null);
                            }
                        }
                    }
                    // If nothing matches by name, the cell from the requested index is returned
                    // unchanged.
                    logger.Warn(LogCyvovelContext.guiExecute, $"Could not find cell by name '{GuiColumnNameForPlaying}' in row {guiRowIndex}; returning cell as-is");
                    return (Cell, null);
                }

                // The new id keeps the live container path, which is everything before the last
                // '/', and takes the recorded cell segment up to its last comma, followed by the
                // page row. For example, ".../tbl/txtA[2,5]" with recorded "/txtB[3,12]" and page
                // row 7 gives ".../tbl/txtB[3,7]".
                string idnavigation = id.Substring(0, id.LastIndexOf('/'));
                string idPart2 = idFromRecording.Substring(idFromRecording.LastIndexOf('/'));
                
                logger.Debug(LogCyvovelContext.guiExecute, $"After split: idnavigation='{idnavigation}', idPart2='{idPart2}'");
                
                var startRow = idPart2.LastIndexOf(',');
                var part2 = idPart2.Substring(0, startRow + 1);
                var newid = idnavigation + part2 + (guiRowIndex - CurrentPosition) + "]";
                logger.Info(LogCyvovelContext.guiExecute, "new id " + newid + " ");

                // FindById can return null here, and that null is passed on as the cell.
                Cell = guiSessionHandler.GuiSession.ActiveWindow.FindById(newid, System.Type.Missing);

                return (Cell, null);
            }
            catch (Exception e)
            {
                logger.Error(e, LogCyvovelContext.guiExecute, "GetGuiCell error:");
                throw;
            }

        }

        /// <summary>
        /// Returns the scrollbar position after making rowToPlay visible, together with the control
        /// to use from then on. Callers subtract the position from the absolute row.
        /// </summary>
        private (int position, GuiTableControl guiTableControl) CheckToScrollTableWithRetry(GuiTableControl guiTableControl, int rowToPlay, int maxRetries = 3)
        {
            int position = 0;
            GuiComponent possibleNewGuiTableControl = null;

            for (int retry = 0; retry < maxRetries; retry++)
            {
                try
                {
                    position = guiTableControl.VerticalScrollbar.Position;
                    // The visible range is inclusive. For example, position 20 with page size 15
                    // covers rows 20 to 34.
                    int lastRowOnScreen = position + guiTableControl.VerticalScrollbar.PageSize - 1;
                    
                    if (rowToPlay >= position && rowToPlay <= lastRowOnScreen)
                    {
                        return (position, guiTableControl);
                    }

                    possibleNewGuiTableControl = ChangeScrollPositionWithRetry(guiTableControl, rowToPlay);
                    // The re-fetched component replaces the control only when it is a table
                    // control. Otherwise the old reference is kept.
                    if (possibleNewGuiTableControl?.Type == "GuiTableControl")
                        guiTableControl = (GuiTableControl)possibleNewGuiTableControl;
                    
                    position = guiTableControl.VerticalScrollbar.Position;
                    return (position, guiTableControl);
                }
                catch (System.Runtime.InteropServices.COMException comEx) when (comEx.ErrorCode == unchecked((int)0x80010105) && retry < maxRetries - 1)
                {
                    logger.Warn(LogCyvovelContext.guiExecute, $"COM fault during scroll check, retry {retry + 1}/{maxRetries}. Error: {comEx.Message}");
                    // The wait grows with each retry: 300 ms, then 600 ms.
                    System.Threading.Thread.Sleep(300 * (retry + 1));
                    try
                    {
                        // The control is looked up again, because the old reference may no longer
                        // respond after the fault.
                        guiTableControl = GetGuiTableControlFromSAPTable(guiSessionHandler.GetOrCreateTableControl(guiTableControl, ""));
                    }
                    catch (Exception refreshEx)
                    {
                        logger.Error(LogCyvovelContext.guiExecute, $"Failed to refresh table control: {refreshEx}");
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    logger.Error(LogCyvovelContext.guiExecute, $"Error during scroll check (attempt {retry + 1}): {ex}");
                    if (retry == maxRetries - 1)
                    {
                        return (position, guiTableControl);
                    }
                    continue;
                }
            }
            
            return (position, guiTableControl);
        }

        private GuiComponent ChangeScrollPositionWithRetry(GuiTableControl guiTableControl, int position, int maxRetries = 2)
        {
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    // Id, name and type are captured before scrolling so the control can be found
                    // again afterwards.
                    string id = guiTableControl.Id;
                    string name = guiTableControl.Name;
                    string type = guiTableControl.Type;

                    guiTableControl.VerticalScrollbar.Position = position;
                    logger.Info(LogCyvovelContext.guiExecute, $"ChangeScrollPosition {position} (attempt {attempt + 1})");
                    
                    // This wait lets the screen redraw before the table is looked up again.
                    System.Threading.Thread.Sleep(300);
                    
                    return sapGuiGlobalFunctions.GetGuiComponent(id, name, type);
                }
                catch (System.Runtime.InteropServices.COMException comEx) when (attempt < maxRetries - 1)
                {
                    logger.Warn(LogCyvovelContext.guiExecute, $"COM error during scroll position change, retry {attempt + 1}. Error: {comEx.Message}");
                    System.Threading.Thread.Sleep(500);
                    continue;
                }
                catch (Exception ex)
                {
                    logger.Error(LogCyvovelContext.guiExecute, $"Error while scrolling table (attempt {attempt + 1}): {ex}");
                    if (attempt == maxRetries - 1)
                    {
                        // If every attempt fails, the original control is returned so callers
                        // still have a table to read.
                        return guiTableControl;
                    }
                    continue;
                }
            }
            
            return guiTableControl;
        }

        /// <summary>
        /// This is a single-attempt version of CheckToScrollTableWithRetry. It is used by the
        /// full-table search, and on failure it returns the position read so far.
        /// </summary>
        private (int position, GuiTableControl guiTableControl) CheckToScrollTable(GuiTableControl guiTableControl, int rowToPlay)
        {
            int position = 0;
            GuiComponent possibleNewGuiTableControl = null;

            try
            {
                position = guiTableControl.VerticalScrollbar.Position;
                int lastRowOnScreen = position + guiTableControl.VerticalScrollbar.PageSize - 1;
                if (rowToPlay >= position && rowToPlay <= lastRowOnScreen)
                {
                    return (position, guiTableControl);
                }
                
                possibleNewGuiTableControl = ChangeScrollPosition(guiTableControl, rowToPlay);
                if (possibleNewGuiTableControl?.Type == "GuiTableControl")
                    guiTableControl = (GuiTableControl)possibleNewGuiTableControl;
                
                position = guiTableControl.VerticalScrollbar.Position;
                return (position, guiTableControl);
            }
            catch (Exception e)
            {
                logger.Error(e, LogCyvovelContext.guiExecute, "Error While Check if need to scrool in table");
                return (position, guiTableControl);
            }
        }

        /// <summary>
        /// On failure the original control is returned instead of null.
        /// </summary>
        private GuiComponent ChangeScrollPosition(GuiTableControl guiTableControl, int position)
        {
            try
            {
                string id = guiTableControl.Id;
                string name = guiTableControl.Name;
                string type = guiTableControl.Type;
                guiTableControl.VerticalScrollbar.Position = position;
                logger.Info(LogCyvovelContext.guiExecute, $"ChangeScrollPosition {position} ");
                return sapGuiGlobalFunctions.GetGuiComponent(id, name, type);
            }
            catch (Exception e)
            {
                logger.Error(e, LogCyvovelContext.guiExecute, "Error while scrool in table");
                return guiTableControl;
            }
        }

        /// <summary>
        /// Find Gui row index by tableRowData
        /// </summary>
        /// <param name="tableRowData">Excel row data</param>
        /// <param name="tableData">Data for find row</param>
        /// <param name="sapTable">Cell children</param>
        /// <returns></returns>
        public int GetGuiRowIndexForGuiTable(List<CellData> tableRowData, TableData tableData, Cyvovel.SapGui.SapGuiObjects.SAPTableControl sapTable)
        {

            // With this strategy the number is returned as given. No cells are read and no row is
            // checked.
            if (tableData.FindRowStrategy == FindRowStrategy.FindByNumber)
                return tableData.FindRowNumber;

            // Cells are loaded from the top only when the table's cached content is not yet
            // current.
            if (!sapTable.FlagUpdatedContent)
                sapTable.InitCells(0);

            if (tableData.FindRowStrategy == FindRowStrategy.FindByKeyColumn)
            {
                int idColumnIndex = 0;
                if (tableData.KeyColumnMode == KeyColumnMode.FirstColumn)
                {
                    // DefaultIdColumnOrder is an index into tableRowData, checked against its
                    // bounds below.
                    idColumnIndex = Convert.ToInt32(tableData.DefaultIdColumnOrder);
                }

                if (tableData.KeyColumnMode == KeyColumnMode.SelectedCellDefaultIDColumn)
                {
                    var columnTitleOfIdColumn = tableRowData.FirstOrDefault(x => x.IsIdCell)?.Header ?? string.Empty;
                    // When no column title matches, the default tuple gives a null name to
                    // GetColumnIndexByName. The bounds check below handles a negative result.
                    var idColumnName = sapTable.Columns.FirstOrDefault(x => x.Item2?.Title?.ToUpper() == columnTitleOfIdColumn.ToUpper()).Item1;
                    idColumnIndex = sapTable.GetColumnIndexByName(idColumnName);
                }

                // An out-of-range key index would break the tableRowData lookup. The search then
                // falls back to comparing all enabled cells.
                if (idColumnIndex < 0 || idColumnIndex >= tableRowData.Count)
                {                   
                    logger.Warn(LogCyvovelContext.guiExecute, $"IdColumn strategy: idCoulmnIndex={idColumnIndex} is invalid (tableRowData.Count={tableRowData.Count}), falling back to RowValues strategy");
                    return FindRowByValuesForGuiTable(tableData.ShouldReturnFirstRow, sapTable.CellsByRows, tableRowData.Where(x => x.IsEnabled).ToList(), sapTable);
                }
                return FindRowByValuesForGuiTable(tableData.ShouldReturnFirstRow, sapTable.CellsByRows, [tableRowData[idColumnIndex]], sapTable);
            }

            if (tableData.FindRowStrategy == FindRowStrategy.FindByRowValues)
            {
                return FindRowByValuesForGuiTable(tableData.ShouldReturnFirstRow, sapTable.CellsByRows, tableRowData.Where(x => x.IsEnabled).ToList(), sapTable);
            }


            return 0;
        }


        /// <summary>
        /// Returns the absolute row of the matching table row. The visible page is searched first.
        /// After that the whole table is paged from the top, and the original scroll position is
        /// restored when nothing matches. A failed search throws TableRowNotFoundException carrying
        /// per-row mismatches.
        /// </summary>
        private int FindRowByValuesForGuiTable(bool isStopWhenFound, Dictionary<int, List<Child>> childrenByRow, List<CellData> cellsToCompare, Cyvovel.SapGui.SapGuiObjects.SAPTableControl sapTable)
        {
            bool isColumnWrittenToLog = false;
            List<int> matchingRowIndex = new();
            
            // Track mismatch information
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> rowMismatchInfo = new();
            // Clean leading and ending appostrophe from cell data values
            foreach (var cell in cellsToCompare)
            {
                // Values wrapped in single quotes lose their outer quotes. This changes the
                // caller's CellData objects, so later uses see the stripped value.
                if (cell.Value != null && cell.Value.Length >= 2 &&
                cell.Value.StartsWith("'") && cell.Value.EndsWith("'"))
                {
                    cell.Value = cell.Value.Substring(1, cell.Value.Length - 2);
                }
            }

            logger.Info(LogCyvovelContext.guiExecute, $"Starting search for values: {string.Join(", ", cellsToCompare.Select(c => $"{c.Header}={c.Value}"))}");
            
            // SEARCH CURRENT VIEWPORT ONLY - Don't scroll, just search what's visible
            // The cached keys are page rows, or absolute rows when read at the scroll position, so
            // the offset of the first key to the scroll position gives mismatches absolute rows.
            var (currentViewportMatch, updatedIsColWritten, currentViewportMismatches) = SearchInCurrentViewport(childrenByRow, cellsToCompare, isColumnWrittenToLog, sapTable, isStopWhenFound, matchingRowIndex,
                scrollOffset: GetGuiTableControlFromSAPTable(sapTable).VerticalScrollbar.Position - childrenByRow.Keys.FirstOrDefault());
            isColumnWrittenToLog = updatedIsColWritten;
            foreach (var kvp in currentViewportMismatches)
            {
                rowMismatchInfo[kvp.Key] = kvp.Value;
            }
            
            if (currentViewportMatch != null)
            {
                // **Convert relative row in viewport to absolute row in current screen**
                try
                {
                    var guiTableControl = GetGuiTableControlFromSAPTable(sapTable);
                    int scrollPosition = guiTableControl.VerticalScrollbar.Position;
                    
                    // The cached row keys may not start at 0. The offset is taken from the first
                    // key before the scroll position is added. For example, key 12, first key 10
                    // and scroll 40 give row 42.
                    int firstKey = sapTable.CellsByRows.Keys.First();
                    int rowOffsetInViewport = currentViewportMatch.Value - firstKey;
                    int absoluteRowInScreen = scrollPosition + rowOffsetInViewport;
                    
                    logger.Info(LogCyvovelContext.guiExecute, $"Found row in current viewport: key={currentViewportMatch.Value}, firstKey={firstKey}, scroll={scrollPosition}, absolute={absoluteRowInScreen}");
                    return absoluteRowInScreen;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.guiExecute, "Error getting scroll position, returning relative row");
                    // If the scroll position cannot be read, the raw key is returned as a best
                    // effort.
                    return currentViewportMatch.Value;
                }
            }
            
            // NOT FOUND IN CURRENT VIEWPORT - Start full table search from position 0
            logger.Info(LogCyvovelContext.guiExecute, "Row not found in current viewport, starting full table search from beginning");
            
            // This starts at 0 so the error path below can still restore a position if reading it
            // fails.
            int originalScrollPosition = 0;
            
            try
            {
                var guiTableControl = GetGuiTableControlFromSAPTable(sapTable);
                
                // **CRITICAL: Save original scroll position BEFORE starting the search**
                originalScrollPosition = guiTableControl.VerticalScrollbar.Position;
                logger.Info(LogCyvovelContext.guiExecute, $"Saved original scroll position: {originalScrollPosition}");
                
                // Get total rows and page size
                int totalRows = guiTableControl.RowCount;
                int pageSize = guiTableControl.VerticalScrollbar.PageSize;
                
                logger.Info(LogCyvovelContext.guiExecute, $"Full table search - Total rows: {totalRows}, Page size: {pageSize}");
                
                // **RESET TO BEGINNING ONCE at start of full search**
                logger.Info(LogCyvovelContext.guiExecute, "Resetting table to beginning (position 0)");
                // The full search always starts at the top of the table, whatever page was
                // visible.
                var (_, resetGuiTableControl) = CheckToScrollTable(guiTableControl, 0);
                guiTableControl = resetGuiTableControl;
                Thread.Sleep(500);
                
                // Start from scroll position 0 and go downwards
                int startScrollPosition = 0;
                
                // Continue scrolling down until we find the match or reach the end of the table
                while (startScrollPosition < totalRows)
                {
                    logger.Info(LogCyvovelContext.guiExecute, $"Searching at scroll position: {startScrollPosition}");
                    
                    // Check current position first
                    int checkPosition = guiTableControl.VerticalScrollbar.Position;
                    if (checkPosition != startScrollPosition)
                    {
                        logger.Info(LogCyvovelContext.guiExecute, $"Scrolling from {checkPosition} to position: {startScrollPosition}");
                        var (_, scrolledGuiTableControl) = CheckToScrollTable(guiTableControl, startScrollPosition);
                        guiTableControl = scrolledGuiTableControl;
                        Thread.Sleep(500);
                    }
                    
                    // Initialize cells before searching
                    sapTable.InitCells(0);
                    var currentRows = sapTable.CellsByRows;
                    // Matches from the previous page are cleared so the duplicate check counts
                    // each page on its own.
                    matchingRowIndex.Clear();
                    
                    // Try to find the row in current view
                    var (rowFound, updatedIsColWrittenInLoop, mismatches) = SearchInCurrentViewport(currentRows, cellsToCompare, isColumnWrittenToLog, sapTable, isStopWhenFound, matchingRowIndex, startScrollPosition);
                    isColumnWrittenToLog = updatedIsColWrittenInLoop;
                    foreach (var kvp in mismatches)
                    {
                        // For each row key, the first mismatch recorded is kept.
                        if (!rowMismatchInfo.ContainsKey(kvp.Key)) rowMismatchInfo[kvp.Key] = kvp.Value;
                    }
                    
                    if (rowFound != null)
                    {
                        // Found! Calculate the ACTUAL row in the current screen
                        int scrollPosition = guiTableControl.VerticalScrollbar.Position;
                        // rowFound is the row key on this page, so the actual scroll position is
                        // added to it.
                        int absoluteRowInScreen = scrollPosition + rowFound.Value;
                        logger.Info(LogCyvovelContext.guiExecute, $"Found matching row after scroll! Row in viewport: {rowFound.Value}, Scroll position: {scrollPosition}, Absolute row: {absoluteRowInScreen}");
                        return absoluteRowInScreen;
                    }
                    
                    // Move to next page for next iteration
                    startScrollPosition += pageSize;
                }
                
                // If we've searched the entire table and didn't find a match
                logger.Error(LogCyvovelContext.guiExecute, "No matching row found in entire table after complete scan");
                logger.Info(LogCyvovelContext.guiExecute, $"Found {rowMismatchInfo.Count} rows with mismatches");
                
                // **CRITICAL: Restore original scroll position before returning to target window**
                try
                {
                    logger.Info(LogCyvovelContext.guiExecute, $"Restoring original scroll position: {originalScrollPosition}");
                    // The original position is restored so that a failed search leaves the screen
                    // as it was.
                    CheckToScrollTable(guiTableControl, originalScrollPosition);
                    Thread.Sleep(500);
                    
                    // Re-initialize cells at restored position
                    sapTable.InitCells(0);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.guiExecute, "Failed to restore original scroll position");
                }
                
                // This exception is rethrown by the handler below without the restore step running
                // a second time.
                throw new TableRowNotFoundException("Table found but cell not found", rowMismatchInfo);
            }
            catch (TableRowNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.guiExecute, "Error during table scrolling search");
                
                // **CRITICAL: Ensure original scroll position is restored even on exception**
                try
                {
                    var guiTableControl = GetGuiTableControlFromSAPTable(sapTable);
                    logger.Info(LogCyvovelContext.guiExecute, $"Restoring original scroll position after error: {originalScrollPosition}");
                    CheckToScrollTable(guiTableControl, originalScrollPosition);
                    Thread.Sleep(500);
                    sapTable.InitCells(0);
                }
                catch (Exception restoreEx)
                {
                    logger.Error(restoreEx, LogCyvovelContext.guiExecute, "Failed to restore original scroll position after error");
                }
                
                throw;
            }
        }

        /// <summary>
        /// Search for matching row in current viewport
        /// </summary>
        private (int? matchRow, bool isColumnWrittenToLog, Dictionary<string, Dictionary<string, ColumnMismatchInfo>> mismatchInfo) SearchInCurrentViewport(
            Dictionary<int, List<Child>> childrenByRow,
            List<CellData> cellsToCompare,
            bool isColumnWrittenToLog,
            SAPTableControl sapTable,
            bool isStopWhenFound,
            List<int> matchingRowIndex,
            int scrollOffset)
        {
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> rowMismatchInfo = new();
            
            // Mismatch keys use 1-based absolute rows. A match is returned as the raw row key on
            // the page.
            foreach (KeyValuePair<int, List<Child>> row in childrenByRow)
            {
                bool rowIsMatch = true;
                Dictionary<string, ColumnMismatchInfo> mismatchInfo = new Dictionary<string, ColumnMismatchInfo>();
                
                foreach (var cellData in cellsToCompare)
                {
                    Child foundCell = row.Value.FirstOrDefault(child =>
                    {
                        var columnName = sapGuiGlobalFunctions.GetNameOfColumn(child.properties.Id, child.properties.Name);
                        // The longest matching technical name wins, so a column whose name is
                        // contained in another's does not take its cells.
                        var matchingColumn = sapTable.Columns.Where(x => !string.IsNullOrEmpty(x.ColumnName) && columnName.Contains(x.ColumnName)).OrderByDescending(x => x.ColumnName.Length).FirstOrDefault();
                        // A default tuple means no known column matched this child. Its title then
                        // resolves to empty and can only match an empty header.
                        if (matchingColumn.Equals(default))
                        {
                            if (!isColumnWrittenToLog)
                            {
                                isColumnWrittenToLog = true;
                                foreach (var column in sapTable.Columns)
                                {
                                    logger.Info(LogCyvovelContext.guiExecute, column.ColumnName + " " + column.SapTableColumn?.Title);
                                }
                            }
                            logger.Error(LogCyvovelContext.guiExecute, "col not contain name: " + columnName);
                        }
                        var columnTitle = matchingColumn.SapTableColumn?.Title;
                        if (string.IsNullOrEmpty(columnTitle))
                        {
                            // Untitled columns get a title built from icon, tooltip or name.
                            // Recorded headers for such columns must use the same prefixed form.
                            columnTitle = !string.IsNullOrEmpty(matchingColumn.SapTableColumn?.IconName) ? "ICON - " + matchingColumn.SapTableColumn.IconName :
                                          !string.IsNullOrEmpty(matchingColumn.SapTableColumn?.Tooltip) ? "TOOLTIP - " + matchingColumn.SapTableColumn.Tooltip :
                                          !string.IsNullOrEmpty(matchingColumn.SapTableColumn?.Name) ? "NAME - " + child.properties.Name :
                                          string.Empty;
                        }
                        
                        // With duplicate headers, the cell's column name must also contain the
                        // recorded element name to tell the columns apart.
                        if (cellData.DuplicateHeaderNumber > 0)
                            return cellData.Header == columnTitle && columnName.Contains(cellData.ElementInsideCellXpath ?? "");

                        return cellData.Header == columnTitle;
                    });

                    // A cell missing from this row is not counted as a mismatch here. Only cells
                    // that are found are compared.
                    if (foundCell != null)
                    {
                        string cellText = foundCell?.properties.Text;
                        // Checkbox cells are compared by their selected state, read live from the
                        // screen.
                        if (foundCell.properties.Type == "GuiCheckBox")
                            cellText = (sapGuiGlobalFunctions.GetGuiComponent(foundCell.properties.Id) as GuiCheckBox)?.Selected.ToString();
                            if (foundCell.properties.Type == "GuiLabel" && string.IsNullOrEmpty(cellText)) cellText = foundCell.properties.IconName;
                        bool isMatch = MatchOperatorHelper.MatchValues(cellData.Value, cellText, cellData.MatchOperator);
                        if (!isMatch)
                        {
                            rowIsMatch = false;
                            logger.Info(LogCyvovelContext.guiExecute, $"Row: {row.Key} Cell: {cellData.Header} value {cellData.Value} is not match to: {cellText}");
                            mismatchInfo[cellData.Header] = new ColumnMismatchInfo
                            {
                                ColumnName = cellData.Header,
                                RecordedValue = cellData.Value,
                                CurrentValue = cellText ?? string.Empty
                            };
                        }
                    }
                }
                
                // Only rows with at least one differing value are reported.
                if (!rowIsMatch && mismatchInfo.Count > 0)
                {
                    // **ADD OFFSET: row.Key is 0-based relative to viewport, add scrollOffset for absolute screen row**
                    int absoluteRowKey = scrollOffset + row.Key + 1;
                    rowMismatchInfo[absoluteRowKey.ToString()] = mismatchInfo;
                }
                
                if (rowIsMatch)
                {
                    if (isStopWhenFound)
                    {
                        // Once a match is found, the mismatches collected so far are dropped.
                        return (row.Key, isColumnWrittenToLog, new Dictionary<string, Dictionary<string, ColumnMismatchInfo>>());
                    }
                    else
                    {
                        matchingRowIndex.Add(row.Key);
                        // Without stop-on-first, a second matching row is an error instead of a
                        // choice.
                        if (matchingRowIndex.Count > 1)
                        {
                            throw new Exception("Multiple elements found");

                        }
                    }
                }
            }
            
            if (matchingRowIndex.Count > 0)
            {
                // With stop-on-first turned off, a single match is returned only after every row
                // has been checked.
                return (matchingRowIndex.First(), isColumnWrittenToLog, new Dictionary<string, Dictionary<string, ColumnMismatchInfo>>());
            }
            
            return (null, isColumnWrittenToLog, rowMismatchInfo);
        }
        
        private SAPFEWSELib.GuiTableControl GetGuiTableControlFromSAPTable(Cyvovel.SapGui.SapGuiObjects.SAPTableControl sapTable)
        {
            return (SAPFEWSELib.GuiTableControl)sapGuiGlobalFunctions.GetGuiComponent(sapTable.Id, sapTable.Name, "GuiTableControl");
        }
        private int GetGuiColumnIndexForGuiTable(List<CellData> tableRowData, TableData tableData, SAPTableControl tableControl, bool isConvertedFromPlayer2 = false)
        {
            if (tableData.ColumnSelectionMode == ColumnSelectionMode.Index)
            {
                // A null index selects column 0.
                return tableData.SelectedColumnIndex ?? 0;
            }
            var selectedColumn = tableRowData.FirstOrDefault(x => x.IsSelected);
            if (selectedColumn == null)
            {
                logger.Error(LogCyvovelContext.guiExecute, "Not found selectedColumn");
                return -1;
            }

            var foundByTitle = tableControl.Columns.Where(x => x.SapTableColumn?.Title != null && x.SapTableColumn.Title.Equals(selectedColumn.Header, StringComparison.OrdinalIgnoreCase)).ToList();
            // The title is used only when it identifies exactly one column. Otherwise the recorded
            // element name decides.
            if (foundByTitle.Count == 1)
            {
                return tableControl.GetColumnIndexByName(foundByTitle[0].ColumnName);
            }

            return tableControl.GetColumnIndexByName(selectedColumn.ElementInsideCellXpath);
        }

        private string GetGuiColumnNameForGuiTable(List<CellData> tableRowData, TableData tableData, SAPTableControl tableControl)
        {
            (string columnTechnicalName, SAPTableColumn SAPTableColumn) column;
            if (tableData.ColumnSelectionMode == ColumnSelectionMode.Index)
            {
                column = tableControl.Columns[tableData.SelectedColumnIndex ?? 0];
                return column.columnTechnicalName;
            }

            var selectedColumn = tableRowData.FirstOrDefault(x => x.IsSelected);
            if (selectedColumn?.DuplicateHeaderNumber > 0)
                column = tableControl.Columns.FirstOrDefault(x => x.SapTableColumn?.Title?.ToUpper() == selectedColumn.Header.ToUpper() && x.ColumnName == selectedColumn.ElementInsideCellXpath);
            else
                column = tableControl.Columns.FirstOrDefault(x => x.SapTableColumn?.Title?.ToUpper() == selectedColumn?.Header.ToUpper());

            // A default tuple means no column matched. The recorded element name is then returned
            // as the technical name.
            if (column.columnTechnicalName == null && column.SAPTableColumn == null)
            {
                return selectedColumn?.ElementInsideCellXpath ?? string.Empty;
            }

            return column.columnTechnicalName;
        }




        /// <summary>
        /// Find row GUI number by value from tableRowData dictionary
        /// </summary>
        /// <param name="tableRowData">Excel row data</param>
        /// <param name="tableData">Data for the query</param>
        /// <returns></returns>




        public int GetGuiRowIndexForInternalWindow(List<CellData> tableRowData, TableData tableData, Dictionary<int, List<Child>> childrenByRow)
        {

            // In an internal window the returned index is the recorded number plus 2. For example,
            // 3 becomes 5.
            if (tableData.FindRowStrategy == FindRowStrategy.FindByNumber)
                return tableData.FindRowNumber + PlayableScriptSapGuiComponentInTableInstruction.SpacingRowIndexInternalWindow;

            if (tableData.FindRowStrategy == FindRowStrategy.FindByKeyColumn)
            {
                int idColumnIndex = 0;
                if (tableData.KeyColumnMode == KeyColumnMode.FirstColumn)
                {
                    idColumnIndex = Convert.ToInt32(tableData.DefaultIdColumnOrder);
                }

                if (tableData.KeyColumnMode == KeyColumnMode.SelectedCellDefaultIDColumn)
                {
                    var idCell = tableRowData.FirstOrDefault(x => x.IsIdCell);
                    if (idCell != null)
                    {
                        // Row key 1 serves as the header row, and its cell texts are the column
                        // titles. A dictionary without key 1 throws.
                        var child = childrenByRow[1].Where(x => x.properties.Text == idCell.Header).FirstOrDefault();
                        if (child != null)
                            idColumnIndex = sapGuiGlobalFunctions.GetLocationInTable(child.properties.Id).ColumnNumber;
                    }
                }

                // When no recorded cell lies in the key column, there is no key to find the row by.
                var keyCell = tableRowData.Where(x => sapGuiGlobalFunctions.GetLocationInTable(x.Id).ColumnNumber == idColumnIndex).FirstOrDefault()
                    ?? throw new TableRowNotFoundException("Table found but cell not found", new());
                return FindRowByValuesInternalWindow(tableData.ShouldReturnFirstRow, childrenByRow, [keyCell]);
            }

            if (tableData.FindRowStrategy == FindRowStrategy.FindByRowValues)
            {
                return FindRowByValuesInternalWindow(tableData.ShouldReturnFirstRow, childrenByRow, tableRowData.Where(x => x.IsEnabled).ToList());
            }


            return 0;
        }


        private int FindRowByValuesInternalWindow(bool isStopWhenFound, Dictionary<int, List<Child>> childrenByRow, List<CellData> cellsToCompare)
        {
            List<int> matchingRowIndex = new();
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> rowMismatchInfo = new();
            // Clean leading and ending appostrophe from cell data values
            foreach (var cell in cellsToCompare)
            {
                if (cell.Value != null && cell.Value.Length >= 2 &&
                    cell.Value.StartsWith("'") && cell.Value.EndsWith("'"))
                {
                    cell.Value = cell.Value.Substring(1, cell.Value.Length - 2);
                }
            }
            // Unlike the GuiTable search, a missing cell is compared as a null text here, so it
            // can count as a mismatch.
            foreach (KeyValuePair<int, List<Child>> row in childrenByRow)
            {
                bool rowIsMatch = true;
                Dictionary<string, ColumnMismatchInfo> mismatchInfo = new Dictionary<string, ColumnMismatchInfo>();
                
                foreach (var cellData in cellsToCompare)
                {
                    Child foundCell = row.Value.FirstOrDefault(child =>
                    {
                        var colChild = sapGuiGlobalFunctions.GetLocationInTable(child.properties.Id).ColumnNumber;
                        // A cell's column title is the header-row text at the same X location.
                        return cellData.Header == childrenByRow[1].Where(x => sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).ColumnNumber == colChild).FirstOrDefault()?.properties.Text;
                    });
                    var shouldMatch = MatchOperatorHelper.MatchValues(cellData.Value, foundCell?.properties.Text, cellData.MatchOperator);
                    if (!shouldMatch)
                    {
                        rowIsMatch = false;
                        mismatchInfo[cellData.Header] = new ColumnMismatchInfo
                        {
                            ColumnName = cellData.Header,
                            RecordedValue = cellData.Value,
                            CurrentValue = foundCell?.properties.Text ?? string.Empty
                        };
                    }
                }
                
                if (!rowIsMatch && mismatchInfo.Count > 0)
                {
                    // Mismatch keys here are the raw row keys, with no offset added.
                    rowMismatchInfo[$"{row.Key}"] = mismatchInfo;
                }
                
                if (rowIsMatch)
                {
                    if (isStopWhenFound)
                    {
                        return row.Key;
                    }
                    else
                    {
                        matchingRowIndex.Add(row.Key);
                        if (matchingRowIndex.Count > 1)
                        {
                            throw new Exception("Multiple elements found");

                        }

                    }
                }
            }
            if (matchingRowIndex.Count == 0)
            {
                logger.Error(LogCyvovelContext.guiExecute, "No matching row found in InternalWindow");
                logger.Info(LogCyvovelContext.guiExecute, $"Found {rowMismatchInfo.Count} rows with mismatches");
                // Throw exception with mismatch information
                throw new TableRowNotFoundException("Table found but cell not found", rowMismatchInfo);
            }
            return matchingRowIndex.FirstOrDefault();
        }


        /// <summary>
        /// Find the id of the column to search i table header
        /// </summary>
        /// <param name="tableRowData">Excel row data</param>
        /// <param name="tableData">Data for the query</param>
        /// <returns></returns>
        public int GetGuiColumnIndexForInternalWindow(List<CellData> tableRowData, TableData tableData, Dictionary<int, List<Child>> childrenByRow)
        {
            if (tableData.ColumnSelectionMode == ColumnSelectionMode.Index)
            {
                return tableData.SelectedColumnIndex ?? 0;
            }
            var selectedColumn = tableRowData.FirstOrDefault(x => x.IsSelected);
            // Returns column 0 when the selected header is not found in header row 1.
            var item = childrenByRow[1].Where(x => x.properties.Text == selectedColumn?.Header).FirstOrDefault();
            if (item != null)
            {
                return sapGuiGlobalFunctions.GetLocationInTable(item.properties.Id).ColumnNumber;
            }
            return 0;

        }



        public int GetGuiRowIndexForSimpleContainer(List<CellData> tableRowData, TableData tableData, SAPSimpleContainer sapSimpleContainer)
        {
            if (tableData.FindRowStrategy == FindRowStrategy.FindByNumber)
                return tableData.FindRowNumber;

            if (tableData.FindRowStrategy == FindRowStrategy.FindByKeyColumn)
            {
                int idColumnIndex = 0;
                if (tableData.KeyColumnMode == KeyColumnMode.FirstColumn)
                {
                    idColumnIndex = Convert.ToInt32(tableData.DefaultIdColumnOrder);
                }

                if (tableData.KeyColumnMode == KeyColumnMode.SelectedCellDefaultIDColumn)
                {
                    var idCell = tableRowData.FirstOrDefault(x => x.IsIdCell);
                    var column = sapSimpleContainer.Columns.Where(x => x.ColumnTitle == idCell?.Header).FirstOrDefault();
                    idColumnIndex = column?.ColumnIndex ?? 0;
                }

                // When no recorded cell is in the key column, an empty CellData is searched for
                // instead.
                List<CellData> tableRowForFind = new() { tableRowData.Where(x => sapGuiGlobalFunctions.TryGetRowColumnForSimpleContainer(x.Id, out int row, out int col, sapSimpleContainer.UseLastBracketPair) && col == idColumnIndex).FirstOrDefault() ?? new() };
                return FindRowByValuesSimpleContainer(tableData.ShouldReturnFirstRow, sapSimpleContainer, tableRowForFind);
            }

            if (tableData.FindRowStrategy == FindRowStrategy.FindByRowValues)
            {
                return FindRowByValuesSimpleContainer(tableData.ShouldReturnFirstRow, sapSimpleContainer, tableRowData.Where(x => x.IsEnabled).ToList());
            }


            return 0;
        }


        private int FindRowByValuesSimpleContainer(bool isStopWhenFound, SAPSimpleContainer sapSimpleContainer, List<CellData> cellsToCompare)
        {
            List<int> matchingRowIndex = new();
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> rowMismatchInfo = new();
            // Clean leading and ending appostrophe from cell data values
            foreach (var cell in cellsToCompare)
            {
                if (cell.Value != null && cell.Value.Length >= 2 &&
                cell.Value.StartsWith("'") && cell.Value.EndsWith("'"))
                {
                    cell.Value = cell.Value.Substring(1, cell.Value.Length - 2);
                }
            }
            // Children whose id yields no row or column are given -1, and so form a row -1 of
            // their own.
            var dynamicRows = sapSimpleContainer.Children.Select(c =>
                {
                    return new { Component = c, RowIndex = sapGuiGlobalFunctions.TryGetRowColumnForSimpleContainer(c.Id, out int row1, out int col1, sapSimpleContainer.UseLastBracketPair) ? row1 : -1, ColumnIndex = sapGuiGlobalFunctions.TryGetRowColumnForSimpleContainer(c.Id, out int row2, out int col2, sapSimpleContainer.UseLastBracketPair) ? col2 : -1 };
                })
                .GroupBy(c => c.RowIndex)
                .OrderBy(y => y.Key)
                .Select((g, index) =>
                {
                    var cellsRow = g.Select(c =>
                    {
                        var column = sapSimpleContainer.Columns.FirstOrDefault(col => col.ColumnIndex == c.ColumnIndex);
                        string columnTitle = column?.ColumnTitle ?? string.Empty;
                        return new
                        {
                            RowIndex = c.RowIndex,
                            ColumnIndex = c.ColumnIndex,
                            ColumnTitle = columnTitle,
                            Component = c.Component
                        };
                    }).ToList();
                    return new { RowIndex = g.Key, Cells = cellsRow };
                })
                .ToList();

            foreach (var row in dynamicRows)
            {
                bool rowIsMatch = true;
                Dictionary<string, ColumnMismatchInfo> mismatchInfo = new Dictionary<string, ColumnMismatchInfo>();
                
                foreach (var cellData in cellsToCompare)
                {
                    var foundCell = row.Cells.FirstOrDefault(x => cellData.Header == x.ColumnTitle);
                    // An empty header means the cell is matched by component name instead of by
                    // column title.
                    if (String.IsNullOrEmpty(cellData.Header))
                    {
                        foundCell = row.Cells.FirstOrDefault(x => cellData.ElementInsideCellXpath == x.Component.Name);
                    }
                    if (foundCell != null)
                    {
                        var shouldMatch = MatchOperatorHelper.MatchValues(cellData.Value, foundCell.Component.ComponentValue, cellData.MatchOperator);
                        if (!shouldMatch)
                        {
                            rowIsMatch = false;
                            mismatchInfo[cellData.Header] = new ColumnMismatchInfo
                            {
                                ColumnName = cellData.Header,
                                RecordedValue = cellData.Value,
                                CurrentValue = foundCell.Component.ComponentValue ?? string.Empty
                            };
                        }
                    }
                    else{
                        // In a simple container, a cell missing from the row counts as a mismatch
                        // with an empty current value.
                        rowIsMatch = false;
                        mismatchInfo[cellData.Header] = new ColumnMismatchInfo
                        {
                            ColumnName = cellData.Header,
                            RecordedValue = cellData.Value,
                            CurrentValue = string.Empty
                        };
                    }
                }
                
                if (!rowIsMatch && mismatchInfo.Count > 0)
                {
                    rowMismatchInfo[$"{row.RowIndex}"] = mismatchInfo;
                }
                
                if (rowIsMatch)
                {
                    if (isStopWhenFound)
                    {
                        return row.RowIndex;
                    }
                    else
                    {
                        matchingRowIndex.Add(row.RowIndex);
                        if (matchingRowIndex.Count > 1)
                        {
                            throw new Exception("Multiple elements found");

                        }

                    }
                }
            }
            if (matchingRowIndex.Count == 0)
            {
                logger.Error(LogCyvovelContext.guiExecute, "No matching row found in SimpleContainer");
                logger.Info(LogCyvovelContext.guiExecute, $"Found {rowMismatchInfo.Count} rows with mismatches");
                throw new TableRowNotFoundException("Table found but cell not found", rowMismatchInfo);
            }
            return matchingRowIndex.FirstOrDefault();
        }
        public SimpleContainerColumnInfo GetGuiColumnIndexForSimpleContainer(List<CellData> tableRowData, TableData tableData, SAPSimpleContainer sapSimpleContainer)
        {
            if (tableData.ColumnSelectionMode == ColumnSelectionMode.Index)
            {
                return sapSimpleContainer.Columns[tableData.SelectedColumnIndex ?? 0];
            }
            var selectedColumn = tableRowData.FirstOrDefault(x => x.IsSelected);
            if (string.IsNullOrEmpty(selectedColumn?.Header))
            {
                // Without a selected header, the second column is preferred over the first when
                // there is one.
                return sapSimpleContainer.Columns.Count > 1 ? sapSimpleContainer.Columns[1] : sapSimpleContainer.Columns[0];
            }


            var possibleColumns = sapSimpleContainer.Columns.Where(x=> x.ColumnTitle == selectedColumn?.Header).ToList();
            // Duplicate titles are resolved by the column number parsed from the recorded id. If
            // that fails, the first column with the title is used.
            if(possibleColumns.Count > 1)
            {
                sapGuiGlobalFunctions.TryGetRowColumnForSimpleContainer(selectedColumn.Id, out int row, out int col, sapSimpleContainer.UseLastBracketPair);
                var column = possibleColumns.FirstOrDefault(x => x.ColumnTitle == selectedColumn?.Header && x.ColumnIDIndex == col);
                return column ?? possibleColumns.First();
            }
            // First() throws when no column has the selected title.
            return possibleColumns.First();
        }


    }//END CLASS
}//END NAMESPACE
