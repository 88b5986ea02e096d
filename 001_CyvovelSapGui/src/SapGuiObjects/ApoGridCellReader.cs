using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Reads cell and title texts of an APO grid. Cells are addressed column first, like the
    /// grid's own methods. Column titles sit in title rows above the data: row -1 is the title
    /// line next to the data, row -2 the line above it (e.g. a period over a date), and so on.
    /// Grids without readable title rows give no titles.
    /// </summary>
    public static class ApoGridCellReader
    {
        /// <summary>
        /// Title lines read per column at most.
        /// </summary>
        private const int MaxTitleRows = 5;

        /// <summary>
        /// Text of a data cell; "" when the cell cannot be read.
        /// </summary>
        public static string ReadCell(GuiApoGrid grid, int column, int row)
        {
            try
            {
                return grid.GetCellValue(column, row) ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// The title of a column: the first non-empty title line, starting next to the data.
        /// </summary>
        public static string ReadHeader(GuiApoGrid grid, int column, bool titleRowReadable)
        {
            return ReadHeaders(grid, column, titleRowReadable).FirstOrDefault(h => !string.IsNullOrWhiteSpace(h)) ?? "";
        }

        /// <summary>
        /// All title lines of a column, starting next to the data, until a line cannot be read.
        /// </summary>
        public static IEnumerable<string> ReadHeaders(GuiApoGrid grid, int column, bool titleRowReadable)
        {
            var headers = new List<string>();
            if (!titleRowReadable)
            {
                return headers;
            }
            for (int titleRow = -1; titleRow >= -MaxTitleRows; titleRow--)
            {
                try
                {
                    headers.Add((grid.GetCellValue(column, titleRow) ?? "").Trim());
                }
                catch (Exception)
                {
                    break;
                }
            }
            return headers;
        }

        /// <summary>
        /// True when the grid shows a title row, i.e. the title line of the first column can be
        /// read.
        /// </summary>
        public static bool IsTitleRowReadable(GuiApoGrid grid)
        {
            try
            {
                grid.GetCellValue(0, -1);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Number of leading label columns that name a row: the fixed columns on the left, at least
        /// one and at most all columns.
        /// </summary>
        public static int LabelColumnCount(GuiApoGrid grid)
        {
            return Math.Min(Math.Max(grid.FixedColumnsLeft, 1), grid.ColumnCount);
        }

        /// <summary>
        /// Size, fixed columns and cursor cell of the grid, for logs.
        /// </summary>
        public static string Describe(GuiApoGrid grid)
        {
            try
            {
                return $"{grid.Id} ({grid.RowCount} rows x {grid.ColumnCount} columns, {grid.FixedColumnsLeft} fixed left, " +
                       $"cursor column {grid.CurrentCellColumn} row {grid.CurrentCellRow}, title row readable {IsTitleRowReadable(grid)})";
            }
            catch (Exception e)
            {
                return "<grid not readable: " + e.Message + ">";
            }
        }

        /// <summary>
        /// The title lines of one column, quoted and separated, for logs.
        /// </summary>
        public static string DescribeHeaders(GuiApoGrid grid, int column)
        {
            return string.Join(", ", ReadHeaders(grid, column, IsTitleRowReadable(grid)).Select(h => $"'{h}'"));
        }

        /// <summary>
        /// The title of each of the first columns (at most maxColumns), for logs.
        /// </summary>
        public static string DumpHeaders(GuiApoGrid grid, int maxColumns)
        {
            bool titleRowReadable = IsTitleRowReadable(grid);
            int count = Math.Min(grid.ColumnCount, maxColumns);
            return string.Join(" | ", Enumerable.Range(0, count).Select(c => $"{c}:'{ReadHeader(grid, c, titleRowReadable)}'"));
        }

        /// <summary>
        /// The label-column values of the rows around a row (at most maxRows rows), for logs.
        /// </summary>
        public static string DumpRowLabels(GuiApoGrid grid, int labelColumn, int row, int maxRows)
        {
            int first = Math.Max(0, row - maxRows / 2);
            int last = Math.Min(grid.RowCount, first + maxRows);
            return string.Join(" | ", Enumerable.Range(first, Math.Max(0, last - first)).Select(r => $"{r}:'{ReadCell(grid, labelColumn, r)}'"));
        }
    }
}
