namespace Cyvovel.SapGui.PlayerLogic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using NLog;
    using Cyvovel.Infra.Log;
    using Cyvovel.SapGui.SapGuiObjects;
    using CyvovelCommon.Player.PlayableScript;
    using SAPFEWSELib;

    /// <summary>
    /// Resolves the live cell of a <see cref="GuiApoGrid"/> from the step's recorded data, tolerating
    /// the grid changing between recording and playing: rows re-ordered by a new sort or filter, and
    /// columns added, removed or moved.
    /// </summary>
    public static class ApoGridCellFinder
    {
        /// <summary>
        /// One logger for the whole class; every message goes to the execution-and-user-messages
        /// context, so users see the locate trace as well.
        /// </summary>
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>True when the step carries the recorded row of an ApoGrid table.</summary>
        public static bool HasRecordedRow(PlayableScriptWebInstruction instruction)
        {
            // TryResolve reads TableRowData and TableData without null checks, so callers should
            // gate on this first.
            return instruction.TableRowData != null
                && instruction.TableRowData.Count > 0
                && instruction.TableData?.SapGuiTableType == SapGuiTableType.ApoGrid;
        }

        /// <summary>
        /// Resolves the cell of the step: the row by the recorded row locator and, when
        /// <paramref name="needColumn"/> is set, the column by the recorded title.
        /// </summary>
        public static bool TryResolve(
            GuiApoGrid grid,
            PlayableScriptWebInstruction instruction,
            int recordedColumn,
            int recordedRow,
            bool needColumn,
            out int column,
            out int row,
            out string error)
        {
            // With needColumn false the recorded column is returned unchanged; only the row is
            // re-resolved.
            column = recordedColumn;
            error = null;

            CellData idCell = instruction.TableRowData.FirstOrDefault(c => c.IsIdCell);
            CellData selectedCell = instruction.TableRowData.FirstOrDefault(c => c.IsSelected);
            logger.Info(LogCyvovelContext.ExecutionAndUserMessages,
                $"ApoGrid locate: recorded (column {recordedColumn}, row {recordedRow}), needColumn={needColumn}; " +
                $"strategy {instruction.TableData.FindRowStrategy}, " +
                $"findRowNumber {instruction.TableData.FindRowNumber}; row key = '{idCell?.Value}' in column {idCell?.Id}; " +
                $"target column = '{selectedCell?.Header}' (id {selectedCell?.Id}, duplicate {selectedCell?.DuplicateHeaderNumber}); " +
                $"recorded row has {instruction.TableRowData.Count} cells; grid: {ApoGridCellReader.Describe(grid)}");

            // The row is resolved before the column. ResolveRow reports failure by throwing (no
            // match, or several matches), not by returning false, so the false result of
            // TryResolve only ever comes from the column.
            row = ResolveRow(grid, instruction, recordedRow);

            if (needColumn && !TryResolveColumn(grid, instruction, recordedColumn, out column, out error))
            {
                return false;
            }

            // The message says "MOVED" when either coordinate differs from the recording. The
            // column counts only when it was resolved.
            logger.Info(LogCyvovelContext.ExecutionAndUserMessages,
                row == recordedRow && (!needColumn || column == recordedColumn)
                    ? $"ApoGrid locate: using the recorded position (column {column}, row {row})"
                    : $"ApoGrid locate: cell MOVED since recording - recorded (column {recordedColumn}, row {recordedRow}), using (column {column}, row {row})");
            return true;
        }

        /// <summary>
        /// The row of the recorded cell, by the step's row locator: the recorded row number, the value
        /// of the key column, or every enabled cell of the recorded row.
        /// </summary>
        private static int ResolveRow(
            GuiApoGrid grid,
            PlayableScriptWebInstruction instruction,
            int recordedRow)
        {
            TableData tableData = instruction.TableData;
            List<CellData> cells = instruction.TableRowData;
            switch (tableData.FindRowStrategy)
            {
                // The row number is used as recorded even when the key check below fails.
                // LogRowCheck only logs and never changes the result.
                case FindRowStrategy.RowNumber:
                    LogRowCheck(grid, cells, tableData.FindRowNumber);
                    return tableData.FindRowNumber;

                case FindRowStrategy.ByIdColumnValue:
                    {
                        // The recorded key cell is compared in the resolved key column, which may
                        // have moved since recording. In IndexBased mode, or without a key cell,
                        // the recorded cell whose Id equals the resolved column is compared.
                        int idColumn = ResolveIdColumn(grid, tableData, cells);
                        CellData keyCell = cells.FirstOrDefault(x => x.IsIdCell);
                        List<CellData> comparables = tableData.KeyColumnMode != KeyColumnMode.IndexBased && keyCell != null
                            ? new List<CellData> { new CellData { Id = idColumn.ToString(), Header = keyCell.Header, Value = keyCell.Value, MatchOperator = keyCell.MatchOperator } }
                            : cells.Where(x => x.Id == idColumn.ToString()).ToList();
                        return FindRowByValues(grid, tableData.ShouldReturnFirstRow, comparables);
                    }

                case FindRowStrategy.ByValues:
                    {
                        // Disabled cells are left out of the comparison, so a row can match while
                        // those columns differ.
                        List<CellData> comparables = cells
                            .Where(x => x.IsEnabled).ToList();
                        return FindRowByValues(grid, tableData.ShouldReturnFirstRow, comparables);
                    }

                // Any other strategy keeps the recorded row number.
                default:
                    return recordedRow;
            }
        }

        /// <summary>Logs whether the recorded key is still present at the chosen (RowNumber) row, and if not,
        /// the keys around that row.</summary>
        private static void LogRowCheck(GuiApoGrid grid, List<CellData> cells, int row)
        {
            CellData keyCell = cells.FirstOrDefault(c => c.IsIdCell);
            // The check is skipped when there is no key cell, no key value or a non-numeric column
            // id. Nothing is logged in that case.
            if (keyCell == null || string.IsNullOrWhiteSpace(keyCell.Value)
                || !int.TryParse(keyCell.Id, out int keyColumn))
            {
                return;
            }

            // An out-of-range row is reported as a mismatch instead of reading the grid.
            string atRow = row >= 0 && row < grid.RowCount
                ? ApoGridCellReader.ReadCell(grid, keyColumn, row)
                : "<row out of range>";
            if (Same(atRow, keyCell.Value))
            {
                logger.Info(LogCyvovelContext.ExecutionAndUserMessages,
                    $"ApoGrid row: row {row} still holds the recorded key '{keyCell.Value}'.");
                return;
            }

            logger.Warn(LogCyvovelContext.ExecutionAndUserMessages,
                $"ApoGrid row: row {row} (RowNumber strategy) now holds '{atRow}' in column {keyCell.Id}, " +
                $"but the key recorded was '{keyCell.Value}'. " +
                "If rows were re-numbered (drill-down, different selection), switch the step's row strategy to the key column or row values. Keys around that row: " +
                ApoGridCellReader.DumpRowLabels(grid, keyColumn, row, 15));
        }

        /// <summary>
        /// Column of the row key. IndexBased mode trusts the configured order, 0 if unset.
        /// Otherwise it uses the first column whose title matches the key cell's header, then the
        /// key cell's recorded Id, then the configured order.
        /// </summary>
        private static int ResolveIdColumn(
            GuiApoGrid grid,
            TableData tableData,
            List<CellData> cells)
        {
            if (tableData.KeyColumnMode == KeyColumnMode.IndexBased)
            {
                return tableData.DefaultIdColumnOrder ?? 0;
            }

            CellData idCell = cells.FirstOrDefault(x => x.IsIdCell);
            if (idCell != null && !string.IsNullOrWhiteSpace(idCell.Header))
            {
                bool titlesReadable = ApoGridCellReader.IsTitleRowReadable(grid);

                // When several columns carry the key title, the leftmost one wins.
                for (int column = 0; column < grid.ColumnCount; column++)
                {
                    if (HasTitle(grid, column, idCell.Header, titlesReadable))
                    {
                        return column;
                    }
                }
            }

            // idCell may be null here, so idCell?.Id is null, parsing fails and the default order
            // is used.
            if (!int.TryParse(idCell?.Id, out int idColumnOrder))
            {
                return tableData.DefaultIdColumnOrder ?? 0;
            }

            return idColumnOrder;
        }

        /// <summary>
        /// Returns a 0-based row. With isStopWhenFound set, the first matching row wins. Otherwise
        /// exactly one row must match: a second match throws at once, and no match throws
        /// TableRowNotFoundException.
        /// </summary>
        private static int FindRowByValues(GuiApoGrid grid, bool isStopWhenFound, List<CellData> cellsToCompare)
        {
            List<int> matched_rows = new List<int>();
            // Keyed by 1-based row number as a string, while rows everywhere else are 0-based. For
            // example, grid row 4 is stored under "5".
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> mismatches = new Dictionary<string, Dictionary<string, ColumnMismatchInfo>>();

            logger.Info(LogCyvovelContext.ExecutionAndUserMessages,
                $"ApoGrid FindRowByValues: scanning {grid.RowCount} rows for {cellsToCompare.Count} cell(s): " +
                string.Join(" | ", cellsToCompare.Select(c => $"column {c.Id} '{c.Header}' {c.MatchOperator} '{Unquote(c)}'")));
            // An empty list matches every row. Without isStopWhenFound, a grid with two or more
            // rows then throws "Multiple elements found".
            if (cellsToCompare.Count == 0)
            {
                logger.Warn(LogCyvovelContext.ExecutionAndUserMessages, "ApoGrid FindRowByValues: nothing to compare, so the first row will match.");
            }

            for (int row = 0; row < grid.RowCount; row++)
            {
                bool do_match = true;
                Dictionary<string, ColumnMismatchInfo> rowMismatches = new Dictionary<string, ColumnMismatchInfo>();

                foreach (CellData cell in cellsToCompare)
                {
                    // A skipped cell constrains nothing. If every cell is skipped, every row
                    // matches, as with an empty list.
                    if (!int.TryParse(cell.Id, out int columnIndex))
                    {
                        logger.Warn(LogCyvovelContext.ExecutionAndUserMessages, $"ApoGrid FindRowByValues: cell '{cell.Header}' has no column index ('{cell.Id}') and is skipped.");
                        continue;
                    }

                    string cellValue = ApoGridCellReader.ReadCell(grid, columnIndex, row);
                    if (!MatchOperatorHelper.MatchValues(Unquote(cell), cellValue, cell.MatchOperator))
                    {
                        do_match = false;
                        logger.Debug(LogCyvovelContext.ExecutionAndUserMessages,
                            $"ApoGrid row {row} mismatch: column={columnIndex}, cellValue='{cellValue}', searching='{Unquote(cell)}', op={cell.MatchOperator}");

                        // Two mismatching cells with the same header, or with no header and the
                        // same column, share one entry; the later one overwrites the earlier.
                        string displayName = string.IsNullOrWhiteSpace(cell.Header) ? $"Column {columnIndex}" : cell.Header;
                        rowMismatches[displayName] = new ColumnMismatchInfo
                        {
                            ColumnName = displayName,
                            RecordedValue = Unquote(cell),
                            CurrentValue = cellValue
                        };
                    }
                }

                // A row that fails to match always has at least one entry, so this records every
                // failed row.
                if (!do_match && rowMismatches.Count > 0)
                {
                    mismatches[(row + 1).ToString()] = rowMismatches;
                }

                if (do_match)
                {
                    if (isStopWhenFound)
                    {
                        logger.Info(LogCyvovelContext.ExecutionAndUserMessages, $"ApoGrid FindRowByValues: first match at row {row}.");
                        return row;
                    }

                    matched_rows.Add(row);
                    // The scan stops at the second match. The error lists only those two rows, not
                    // every matching row.
                    if (matched_rows.Count > 1)
                    {
                        logger.Error(LogCyvovelContext.ExecutionAndUserMessages, $"ApoGrid FindRowByValues: rows {string.Join(", ", matched_rows)} all match.");
                        throw new Exception("Multiple elements found");
                    }
                }
            }

            if (matched_rows.Count == 0)
            {
                logger.Error(
                    LogCyvovelContext.ExecutionAndUserMessages,
                    $"ApoGrid FindRowByValues: no matching row in {grid.RowCount} rows; {mismatches.Count} rows had mismatches. Grid: {ApoGridCellReader.Describe(grid)}");
                throw new TableRowNotFoundException("Element not found", mismatches);
            }

            logger.Info(LogCyvovelContext.ExecutionAndUserMessages, $"ApoGrid FindRowByValues: single match at row {matched_rows[0]}.");
            return matched_rows[0];
        }

        /// <summary>
        /// The column whose TITLE matches the selected cell's recorded title, with the
        /// duplicated-title handling: non-duplicated titles match anywhere, duplicated
        /// ones (e.g. two "Date" columns) only at the recorded cell's column.  Robust to the grid
        /// having different columns between recording and playing.  The recorded cell's column is the
        /// fallback when no title matches and that column has no readable title.
        /// </summary>
        public static bool TryResolveColumn(
            GuiApoGrid grid,
            PlayableScriptWebInstruction instruction,
            int recordedColumn,
            out int column,
            out string error)
        {
            column = recordedColumn;
            error = null;
            TableData tableData = instruction.TableData;

            // ByIndex maps a position in the recorded row to that cell's column id. For example,
            // SelectedColumnIndex 2 with cells[2].Id "7" gives column 7. A position out of range
            // or a non-numeric id is used as the column itself.
            if (tableData.ColumnSelectionMode == ColumnSelectionMode.ByIndex)
            {
                // the recorded position is the display column among the recorded row's cells
                int index = tableData.SelectedColumnIndex ?? 0;
                List<CellData> cells = instruction.TableRowData;
                column = index >= 0 && index < cells.Count && int.TryParse(cells[index].Id, out int cellColumn)
                    ? cellColumn
                    : index;
                logger.Info(LogCyvovelContext.ExecutionAndUserMessages, $"ApoGrid column: ByIndex mode, position {index} in the recorded row -> column {column}.");
                return true;
            }

            bool titlesReadable = ApoGridCellReader.IsTitleRowReadable(grid);
            CellData selectedCell = instruction.TableRowData.FirstOrDefault(c => c.IsSelected);

            // Without a recorded title there is nothing to search by, so the recorded column is
            // kept and the result still succeeds.
            if (selectedCell == null || string.IsNullOrWhiteSpace(selectedCell.Header))
            {
                logger.Warn(LogCyvovelContext.ExecutionAndUserMessages,
                    $"ApoGrid column: the recorded column has no title (selected cell {(selectedCell == null ? "missing" : "id " + selectedCell.Id)}) - using the recorded column index {recordedColumn}.");
                return true;
            }

            string header = selectedCell.Header;
            // When Id does not parse, recordedIdColumn stays 0. A duplicated title can then only
            // match column 0, and the fallback below tests column 0.
            int.TryParse(selectedCell.Id, out int recordedIdColumn);
            bool duplicated = selectedCell?.DuplicateHeaderNumber.GetValueOrDefault() > 0;

            // The recorded column is checked first, so a title that appears in several columns
            // still resolves to the recorded one when it is there.
            if (recordedColumn >= 0 && recordedColumn < grid.ColumnCount && HasTitle(grid, recordedColumn, header, titlesReadable))
            {
                logger.Info(LogCyvovelContext.ExecutionAndUserMessages,
                    $"ApoGrid column: title '{header}' is still at recorded column {recordedColumn}.");
                return true;
            }

            logger.Info(LogCyvovelContext.ExecutionAndUserMessages,
                $"ApoGrid column: recorded column {recordedColumn} now has titles [{(recordedColumn >= 0 && recordedColumn < grid.ColumnCount ? ApoGridCellReader.DescribeHeaders(grid, recordedColumn) : "<column out of range>")}], " +
                $"not '{header}' (duplicated: {duplicated}) - scanning all {grid.ColumnCount} columns.");

            for (int candidate = 0; candidate < grid.ColumnCount; candidate++)
            {
                // A duplicated title is accepted only at the recorded cell's own column; a title
                // that appears once is accepted anywhere, leftmost first.
                if (HasTitle(grid, candidate, header, titlesReadable) && (!duplicated || candidate == recordedIdColumn))
                {
                    column = candidate;
                    logger.Info(LogCyvovelContext.ExecutionAndUserMessages,
                        $"ApoGrid column: title '{header}' found at column {candidate} (recorded {recordedColumn}).");
                    return true;
                }
            }

            // The fallback applies only when the recorded column has no readable title. A column
            // that now shows a different title is treated as not found.
            if (recordedIdColumn >= 0 && recordedIdColumn < grid.ColumnCount &&
                string.IsNullOrWhiteSpace(ApoGridCellReader.ReadHeader(grid, recordedIdColumn, titlesReadable)))
            {
                column = recordedIdColumn;
                logger.Warn(LogCyvovelContext.ExecutionAndUserMessages,
                    $"ApoGrid column: no column titled '{header}' and column {recordedIdColumn} has no readable title; falling back to the recorded index {recordedIdColumn}. " +
                    $"First titles in the grid: {ApoGridCellReader.DumpHeaders(grid, 40)}");
                return true;
            }

            error = $"No column titled '{header}' in the APO grid. Searched {grid.ColumnCount} columns. " +
                    "If the title is a date, check that the grid shows the same period as when the step was recorded.";
            logger.Error(LogCyvovelContext.ExecutionAndUserMessages,
                $"ApoGrid column NOT FOUND: '{header}' (recorded column {recordedColumn}). Grid: {ApoGridCellReader.Describe(grid)}. " +
                $"First titles in the grid: {ApoGridCellReader.DumpHeaders(grid, 40)}");
            return false;
        }

        private static bool HasTitle(GuiApoGrid grid, int column, string title, bool titlesReadable)
        {
            foreach (string candidate in ApoGridCellReader.ReadHeaders(grid, column, titlesReadable))
            {
                if (Same(candidate, title)) return true;
            }

            return false;
        }

        /// <summary>
        /// Null counts as empty. Comparison ignores surrounding whitespace and case, so " date"
        /// equals "Date".
        /// </summary>
        private static bool Same(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        internal static string Unquote(CellData cell)
        {
            // Values shorter than two characters are returned as they are, so a lone "'" stays as
            // it is. The value "''" becomes empty.
            if (cell.Value == null || cell.Value.Length < 2 || !cell.Value.StartsWith("'") || !cell.Value.EndsWith("'"))
            {
                return cell.Value;
            }

            // Remove exactly one leading and one trailing apostrophe.
            // Trim('\'') would strip apostrophes of the value too (e.g. 'O'Brien' -> O'Brien).
            return cell.Value.Substring(1, cell.Value.Length - 2);
        }
    }
}
