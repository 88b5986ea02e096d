using NLog;
using Cyvovel.Infra.IoC;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Wraps a screen table: gives it a visible description, groups its cells by absolute row
    /// number and lists its visible columns under the names used to find them again.
    /// </summary>
    public class SAPTableControl : SAPVComponent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private SapGuiHandler _sapGuiHandler;
        private SapGuiGlobalFunctions _sapGuiGlobalFunctions;

        public bool FlagUpdatedContent { get; set; }

        public List<(string ColumnName, SAPTableColumn SapTableColumn)> Columns { get; }
        public Dictionary<int, List<Child>> CellsByRows { get; set; }

        /// <summary>
        /// Use SapGuiHandler.GetOrCreateTableControl for performance reasons.
        /// </summary>
        [Obsolete("Use SapGuiHandler.GetOrCreateTableControl for performance reasons.")]
        internal SAPTableControl(GuiTableControl control, SapGuiHandler sapGuiHandler) : base(control as GuiVComponent)
        {
            _sapGuiHandler = sapGuiHandler;
            _sapGuiGlobalFunctions = IocContainer.Resolve<SapGuiGlobalFunctions>();
            // A tab name parameter for this table takes precedence over its own name as the
            // description, and IsOtherDescription marks that it came from elsewhere.
            var tabNameParam = _sapGuiGlobalFunctions.GetTabNameParam(this.Type, this.Id);
            if (string.IsNullOrEmpty(tabNameParam))
            {
                this.ControlVisualDesc = Name;
            }
            else
            {
                this.ControlVisualDesc = tabNameParam;
                this.IsOtherDescription = true;
            }
            try
            {
                var verticalScrollPosition = 0;
                try
                {
                    // If the scroll position cannot be read it stays 0, so row keys are taken as
                    // if the table were scrolled to the top.
                    verticalScrollPosition = control.VerticalScrollbar!.Position;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.SapGui, $"failed get vertical position:");
                }
                InitCells(verticalScrollPosition);
                // InitCells logs and swallows its own errors and leaves CellsByRows unset, so a
                // failed read is turned into an exception here and logged by the outer catch.
                if (CellsByRows == null) throw new InvalidOperationException("CellsByRows is null or missing row 0");
                Columns = [];
                // First() throws on an empty dictionary, which the outer catch also only logs,
                // leaving Columns empty.
                var firstRow = CellsByRows.First().Value;

                for (int i = 0; i < control.Columns.Count; i++)
                {
                    GuiTableColumn? guiColumn = control.Columns.ElementAt(i) as GuiTableColumn;
                    SAPTableColumn column = new SAPTableColumn(guiColumn!);
                    // A column reporting zero count or zero length is left out of Columns, so
                    // indexes in Columns can fall behind the control's own column indexes.
                    if (column.Count == 0 || column.Length == 0)
                    {
                        // Hidden column.
                        continue;
                    }
                    string columnName = column.Title;
                    try
                    {
                        // The cell name in row 0 is preferred over the column title because column
                        // lookups match technical names.
                        var headerCell = control.GetCell(0, i) as GuiComponent;
                        if (headerCell != null)
                        {
                            columnName = headerCell.Name;
                        }

                    }
                    catch
                    {
                        // If row 0 has no readable cell, the first readable cell further down in
                        // the same column supplies the name; if none is found the title is kept.
                        for (int r = 0;r<control.Rows.Length;r++)
                        {
                            try
                            {
                                var cell = control.GetCell(r, i) as GuiComponent;
                                if (cell != null)
                                {
                                    columnName = cell.Name;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }

                    Columns.Add((columnName, column));

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui);
            }
        }

        /// <summary>
        /// Вычисляет signature колонок таблицы (количество колонок).
        /// Используется для стабильного ключа кэша при совпадении транзакции и имени таблицы.
        /// </summary>
        internal static string GetColumnsSignature(GuiTableControl control)
        {
            try
            {
                return control.Columns.Count.ToString();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, LogCyvovelContext.SapGui,
                    "Failed to compute table columns signature; caching by transaction and table name only");
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds CellsByRows from the object tree: the key is the row index parsed from each cell
        /// id plus the scroll offset, so keys are absolute row numbers.
        /// </summary>
        public void InitCells(int verticalScrollPosition = 0)
        {
            try
            {
                FlagUpdatedContent = true;
                var children = _sapGuiGlobalFunctions.GetObjectTreeStandardPropertiesSafely(Id, Name, Type).children[0].children;
                this.CellsByRows = children
                    .GroupBy(x => {
                            var Id = x.properties.Id;
                            // The row index is the text between the last comma and the last
                            // closing bracket, e.g. "...[3,12]" gives 12; with an offset of 40
                            // that row is stored under key 52.
                            var rowStart = Id.LastIndexOf(',') + 1;
                            var rowEnd = Id.LastIndexOf(']');
                            var length = rowEnd - rowStart;
                            // A cell id without that shape makes int.Parse or Substring throw, and
                            // the whole dictionary is then left as it was before.
                            return int.Parse(Id.Substring(rowStart, length));
                        }
                        )
                    .ToDictionary(
                        group => group.Key + verticalScrollPosition,
                        group => group.ToList()
                    );

            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, ex.Message);
            }
        }

        /// <summary>
        /// Get index Column By Name.
        /// Searches both lastRow and the header row, then cross-validates indexes.
        /// Falls back to the Columns list if ordering is inconsistent.
        /// </summary>
        internal int GetColumnIndexByName(string columnName)
        {
            // Cells are read only when no read has been made yet; after the first call the cached
            // rows are reused until InitCells is called again.
            if (!FlagUpdatedContent)
            {
                InitCells();
            }
            Func<Child, string> getColumnName = x => _sapGuiGlobalFunctions.GetNameOfColumn(x.properties.Id, x.properties.Name);
            try
            {
                var firstRowCell = SapGuiGlobalFunctions.FindByColumnName(CellsByRows.First().Value, getColumnName, columnName);
                var lastRowCell = SapGuiGlobalFunctions.FindByColumnName(CellsByRows.Last().Value, getColumnName, columnName);
                // Positions in the first and last rows are compared because a column can be
                // missing from one of them; IndexOf on null gives -1.
                int lastInd = CellsByRows.Last().Value.IndexOf(lastRowCell);
                int headerInd = CellsByRows.First().Value.IndexOf(firstRowCell);
                if (lastInd != headerInd)
                {
                    logger.Debug(LogCyvovelContext.SapGui, $"Search columnName {columnName} lastInd {lastInd}  headerInd {headerInd} ");
                    if (firstRowCell != null) logger.Debug(LogCyvovelContext.SapGui, "headerCellValue " + firstRowCell.properties.Value);
                    if (lastRowCell != null) logger.Debug(LogCyvovelContext.SapGui, "lastCellValue " + lastRowCell.properties.Value);
                }
                if (headerInd != -1)
                {
                    // If column is the first one in the header row (index 0), use the lastRow index
                    // when the lastRow has the column
                    if (headerInd == 0 && lastInd != -1) return lastInd;
                    // lastRow missing the column or agreeing with the header — use the header index
                    if (lastInd == -1 || lastInd == headerInd) return headerInd;
                    logger.Debug(LogCyvovelContext.SapGui, $"Header/lastRow index mismatch for '{columnName}' — falling back to Columns list");
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, LogCyvovelContext.SapGui, $"Fallback to Columns method for column '{columnName}'");
            }
            // Fallback: use Columns list built in constructor (static order)
            try
            {
                // The fallback index counts only the columns kept in the constructor, so after a
                // skipped hidden column it may not equal the control's column index.
                if (Columns != null && Columns.Count > 0)
                {
                    var indexed = Columns.Select((c, index) => new { c, index }).ToList();
                    var match = SapGuiGlobalFunctions.FindByColumnName(indexed, x => x.c.ColumnName, columnName);
                    if (match != null) { logger.Debug(LogCyvovelContext.SapGui, $"Found column '{columnName}' via Columns list at index {match.index}"); return match.index; }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, $"Both header and Columns methods failed for column '{columnName}'");
            }
            logger.Warn(LogCyvovelContext.SapGui, $"Column '{columnName}' not found in table");
            // -1 means the name was found neither in the rows nor in the Columns list.
            return -1;
        }

    }
}
