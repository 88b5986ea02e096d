using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Cyvovel.Infra.Log;
using CyvovelCommon.Player.PlayableScript;
using Cyvovel.SapGui.RecorderLogic.SapGuiInstructions;
using Cyvovel.SapGui.SapGuiObjects;
using SAPFEWSELib;

namespace Cyvovel.SapGui.RecorderLogic.Builders;

/// <summary>
/// Fills the row, cell and title data of GuiApoGrid scripting steps: the cells of the addressed row, the
/// table data that lets playback find the row by the value of its key column, and ControlVisualDesc = the
/// title of the selected column.
/// </summary>
public static class ApoGridTableInfoBuilder
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Ordinal comparison means action names must match case exactly.
    /// </summary>
    private static readonly HashSet<string> CellActions = new(StringComparer.Ordinal)
    {
        "setCellValue", "selectCell", "deselectCell", "doubleClickCell", "contextMenu",
    };

    private static readonly HashSet<string> RowActions = new(StringComparer.Ordinal)
    {
        "selectRow", "deselectRow",
    };

    private static readonly HashSet<string> ColumnActions = new(StringComparer.Ordinal)
    {
        "selectColumn", "deselectColumn",
    };

    private const int MaxColumns = 100;

    public static bool IsRowOrCellAction(string action) =>
        action != null && (CellActions.Contains(action) || RowActions.Contains(action) || ColumnActions.Contains(action));

    /// <summary>
    /// Fills target's TableData, TableRowData and ControlVisualDesc from the grid's current contents.
    /// commandList[1] is the action; commandList[2] is the row of a row action or the column of a column or
    /// cell action; commandList[3] is the row of a cell action; commandList[4] is the value of setCellValue.
    /// Returns false when the step has no usable grid coordinates or the grid cannot be read; the step is then
    /// recorded as a plain instruction.
    /// </summary>
    public static bool TryFill(PlayableScriptSapGuiComponentInTableInstruction target, GuiApoGrid grid, SapApoGrid sapGrid, List<string> commandList)
    {
        // Any failure while reading the grid is caught, so a grid problem never stops recording;
        // the step is kept as a plain instruction.
        try
        {
            logger.Info(LogCyvovelContext.Recorder, "ApoGrid record: command [" + string.Join(", ", commandList ?? new List<string>()) + "]; grid: " + ApoGridCellReader.Describe(grid));
            // Fewer than 3 entries means there is no coordinate at index 2 to parse.
            if (commandList == null || commandList.Count < 3)
            {
                return Skip("the command array has fewer than 3 entries, so it carries no coordinates");
            }
            string action = commandList[1];
            if (ColumnActions.Contains(action))
            {
                return FillColumn(target, grid, sapGrid, commandList);
            }
            bool isRow = RowActions.Contains(action);
            int labelColumns = ApoGridCellReader.LabelColumnCount(grid);
            int column = 0;
            int row;
            if (isRow)
            {
                if (!int.TryParse(commandList[2], out row))
                {
                    return Skip($"the row '{commandList[2]}' is not a number");
                }
            }
            else
            {
                if (commandList.Count < 4)
                {
                    return Skip("a cell action needs a column and a row but the command array has fewer than 4 entries");
                }
                if (!int.TryParse(commandList[2], out column) || !int.TryParse(commandList[3], out row))
                {
                    return Skip($"the coordinates '{commandList[2]}', '{commandList[3]}' are not numbers");
                }
            }
            // TryParse accepts negative numbers, so they are rejected here explicitly.
            if (row < 0 || column < 0)
            {
                return Skip($"negative coordinates (column {column}, row {row})");
            }
            // Columns are read before the row key is chosen, because the key depends on which
            // label column holds a value in this row.
            List<int> columns = ColumnsToRead(grid, labelColumns, column);
            // The row key is the first label column that holds a value.
            bool titleRow = ApoGridCellReader.IsTitleRowReadable(grid);
            // Each entry keeps its grid column index, so the column stays known after sorting and
            // filtering.
            var cells = columns.Select(c => (Column: c, Title: ApoGridCellReader.ReadHeader(grid, c, titleRow), Value: ApoGridCellReader.ReadCell(grid, c, row))).ToList();
            // The row key is the lowest-numbered label column with a non-blank value in this row;
            // with no such value it falls back to column 0, which may be blank, and a later
            // warning reports that.
            int idColumn = cells.Where(c => c.Column < labelColumns && !string.IsNullOrWhiteSpace(c.Value)).Select(c => c.Column).DefaultIfEmpty(0).First();
            // A row action addresses no column, so its row key column stands in as the selected
            // one.
            int selectedColumn = isRow ? idColumn : column;
            var duplicateCounter = new Dictionary<string, int>();
            List<CellData> cellData = new();
            foreach (var cell in cells)
            {
                // titleCount counts how many read columns share this title; untitled cells get 0 so they
                // are never numbered as duplicates.
                int titleCount = string.IsNullOrEmpty(cell.Title) ? 0 : cells.Count(c => c.Title == cell.Title);
                int number = 0;
                if (titleCount > 1)
                {
                    // Duplicates are numbered 1, 2, ... in ascending column order, so three
                    // columns titled "Qty" become "Qty [duplicate 1/3]" through "Qty [duplicate
                    // 3/3]" and playback can tell them apart.
                    duplicateCounter[cell.Title] = duplicateCounter.GetValueOrDefault(cell.Title) + 1;
                    number = duplicateCounter[cell.Title];
                }
                cellData.Add(new CellData()
                {
                    Value = cell.Value,
                    Header = cell.Title,
                    DisplayHeader = number == 0 ? cell.Title : $"{cell.Title} [duplicate {number}/{titleCount}]",
                    IsSelected = cell.Column == selectedColumn,
                    IsEnabled = !string.IsNullOrEmpty(cell.Value),
                    IsIdCell = cell.Column == idColumn,
                    IsConfirmedExpression = false,
                    Id = cell.Column.ToString(),
                    DuplicateHeaderNumber = number,
                });
            }
            target.TableRowData = cellData;
            target.TableData = new TableData()
            {
                TableName = sapGrid.Name,
                TableXpath = sapGrid.Id,
                DefaultIdColumnOrder = idColumn,
                ShouldReturnFirstRow = true,
                FindRowStrategy = FindRowStrategy.SecondColumnValue,
                SelectedCellXPath = sapGrid.Id,
                ShouldIncludeEmptyHeaders = false,
                FindRowNumber = row,
                KeyColumnMode = KeyColumnMode.KeyColumnByValueKeyColumnByTitle,
                SapGuiTableType = SapGuiTableType.ApoGrid,
            };
            // First cannot fail here: selectedColumn is either a column from the row key search,
            // which comes from cells or is 0, or the targeted column, which ColumnsToRead adds
            // when it is below ColumnCount. A column at or past ColumnCount is not added, so First
            // throws and the catch records a plain instruction.
            var selected = cells.First(c => c.Column == selectedColumn);
            target.ControlVisualDesc = string.IsNullOrEmpty(selected.Title) ? $"Column {selectedColumn}" : selected.Title;
            // Only setCellValue carries a value, and only when the command has a fifth entry;
            // otherwise ComponentValue stays as it was.
            if (string.Equals(action, "setCellValue", StringComparison.Ordinal) && commandList.Count > 4)
            {
                target.ComponentValue = commandList[4];
            }
            // Exactly one cell is marked as the id cell, unless idColumn fell back to 0 and column
            // 0 was not read; then First throws and the step falls back to a plain instruction.
            var idCell = cellData.First(c => c.IsIdCell);
            var selectedCell = cellData.First(c => c.IsSelected);
            logger.Info(LogCyvovelContext.Recorder, $"ApoGrid record: {action} at (column {selectedColumn}, row {row}); row key '{idCell.Value}' (column {idCell.Id}); " +
                        $"column title '{selectedCell.Header}' (duplicate {selectedCell.DuplicateHeaderNumber}); cell value '{selectedCell.Value}'; " +
                        $"{cellData.Count} cells kept of {grid.ColumnCount} columns; label columns {labelColumns}; ComponentValue '{target.ComponentValue}'");
            logger.Debug(LogCyvovelContext.Recorder, $"ApoGrid record: title candidates of the target column: [{ApoGridCellReader.DescribeHeaders(grid, selectedColumn)}]; " +
                         $"row cells: {string.Join(" | ", cellData.Select(c => $"{c.Id}:'{c.Header}'='{c.Value}'"))}");
            if (string.IsNullOrWhiteSpace(idCell.Value))
            {
                logger.Warn(LogCyvovelContext.Recorder, $"ApoGrid record: row {row} has no label in the {labelColumns} label column(s) - playback cannot find this row by label and will use row index {row}.");
            }
            if (string.IsNullOrWhiteSpace(selectedCell.Header))
            {
                logger.Warn(LogCyvovelContext.Recorder, $"ApoGrid record: column {selectedColumn} has no title ([{ApoGridCellReader.DescribeHeaders(grid, selectedColumn)}]) - playback will use column index {selectedColumn}. Check which row holds the titles.");
            }
            return true;
        }
        catch (Exception e)
        {
            logger.Error(LogCyvovelContext.Recorder, $"ApoGridTableInfoBuilder.TryFill failed, the step is recorded as a plain instruction: {e}");
            return false;
        }
    }

    private static bool Skip(string reason)
    {
        logger.Warn(LogCyvovelContext.Recorder, $"ApoGrid record: recorded as a plain instruction without row/column data because {reason}.");
        return false;
    }

    /// <summary>
    /// selectColumn/deselectColumn name a column: the step is recorded with that column's title.
    /// </summary>
    private static bool FillColumn(PlayableScriptSapGuiComponentInTableInstruction target, GuiApoGrid grid, SapApoGrid sapGrid, List<string> commandList)
    {
        // A column step reads only the title, so it needs no row and no label columns.
        if (!int.TryParse(commandList[2], out int column) || column < 0)
        {
            return Skip($"the column '{commandList[2]}' is not a non-negative number");
        }
        string title = ApoGridCellReader.ReadHeader(grid, column, ApoGridCellReader.IsTitleRowReadable(grid));
        logger.Info(LogCyvovelContext.Recorder, $"ApoGrid record: {commandList[1]} column {column}, title '{title}' (candidates: [{ApoGridCellReader.DescribeHeaders(grid, column)}])");
        if (string.IsNullOrWhiteSpace(title))
        {
            logger.Warn(LogCyvovelContext.Recorder, $"ApoGrid record: column {column} has no title - playback will use column index {column}. Check which row holds the titles.");
        }
        // The single cell serves as the value, the key and the selected cell, all keyed by the
        // column title.
        target.TableRowData = new List<CellData>()
        {
            new CellData()
            {
                Value = title,
                Header = title,
                DisplayHeader = title,
                IsSelected = true,
                IsEnabled = !string.IsNullOrEmpty(title),
                IsIdCell = true,
                Id = column.ToString(),
                DuplicateHeaderNumber = 0,
            },
        };
        target.TableData = new TableData()
        {
            TableName = sapGrid.Name,
            TableXpath = sapGrid.Id,
            DefaultIdColumnOrder = column,
            ShouldReturnFirstRow = true,
            FindRowStrategy = FindRowStrategy.SecondColumnValue,
            SelectedCellXPath = sapGrid.Id,
            ShouldIncludeEmptyHeaders = false,
            FindRowNumber = -1,
            KeyColumnMode = KeyColumnMode.KeyColumnByValueKeyColumnByTitle,
            SapGuiTableType = SapGuiTableType.ApoGrid,
        };
        target.ControlVisualDesc = string.IsNullOrEmpty(title) ? $"Column {column}" : title;
        return true;
    }

    /// <summary>
    /// The 0-based columns to read: every label column from column 0 upwards, then every column from the
    /// first visible column (past the label columns) while fewer than MaxColumns are collected, plus the
    /// targeted column.
    /// </summary>
    private static List<int> ColumnsToRead(GuiApoGrid grid, int labelColumns, int column)
    {
        var columns = new List<int>();
        // Label columns are always read from 0, even when scrolled out of view, because they hold
        // the row key.
        for (int c = 0; c < labelColumns && c < grid.ColumnCount; c++)
        {
            columns.Add(c);
        }
        // Starting at labelColumns keeps label columns from being added twice; MaxColumns caps the
        // total, label columns included, so a wide grid is cut after 100.
        for (int c = Math.Max(grid.FirstVisibleColumn, labelColumns); c < grid.ColumnCount && columns.Count < MaxColumns; c++)
        {
            columns.Add(c);
        }
        // The targeted column is always part of the data, even outside the collected range.
        if (column < grid.ColumnCount && !columns.Contains(column))
        {
            columns.Add(column);
        }
        // Sorting restores column order after the targeted column may have been appended, which
        // keeps the duplicate numbering left-to-right.
        columns.Sort();
        return columns;
    }
}
