using System;
using System.Collections.Generic;
using System.Linq;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using NLog;
using SAPFEWSELib;

namespace Cyvovel.SapGui.PlayerLogic
{
    /// <summary>
    /// After a failed table step: compares the columns recorded with the step with the columns the
    /// table shows now (a table control, grid or APO grid) and reports columns that are gone or
    /// moved.
    /// </summary>
    public static class SapTableMismatchChecker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public const string WarningCode = "SapTableColumnMismatch";

        /// <summary>
        /// A warning naming the missing and moved columns; null when the columns still match or
        /// the table cannot be read. hasColumnMismatch (the expected message names a table cell)
        /// gives a warning even when the columns cannot be compared.
        /// </summary>
        public static InstructionWarning Check(PlayableScriptWebInstruction instruction, SapGuiGlobalFunctions sapGuiGlobalFunctions, bool hasColumnMismatch)
        {
            try
            {
                var recorded = instruction.TableRowData?
                    .Select(c => (c.Header ?? "").Trim())
                    .ToList() ?? new List<string>();
                var liveHeaders = ReadLiveHeaders(instruction.TableData, sapGuiGlobalFunctions);

                if (recorded.Count == 0 || liveHeaders == null)
                {
                    return hasColumnMismatch ? new InstructionWarning
                    {
                        Code = WarningCode,
                        Message = "The expected message refers to a table cell; the table's columns may have changed since recording",
                        Details = instruction.TableData?.TableName
                    } : null;
                }

                var live = liveHeaders.Select(h => (h ?? "").Trim()).ToList();
                var missing = recorded.Where(h => h != "" && !live.Any(l => Same(l, h))).Distinct().ToList();
                // A recorded column is moved when the columns before it are no longer the same.
                var moved = recorded
                    .Select((h, index) => (h, index))
                    .Where(x => x.h != "" && !missing.Contains(x.h) && x.index < live.Count && !Same(live[x.index], x.h))
                    .Select(x => x.h)
                    .Distinct()
                    .ToList();

                if (missing.Count == 0 && moved.Count == 0 && !hasColumnMismatch)
                {
                    return null;
                }
                var details = new List<string>();
                if (missing.Count > 0)
                {
                    details.Add("missing or renamed: " + string.Join(", ", missing.Select(h => $"'{h}'")));
                }
                if (moved.Count > 0)
                {
                    details.Add("moved: " + string.Join(", ", moved.Select(h => $"'{h}'")));
                }
                if (details.Count == 0)
                {
                    return new InstructionWarning
                    {
                        Code = WarningCode,
                        Message = "The expected message refers to a table cell; the table's columns are unchanged",
                        Details = "current columns: " + string.Join(", ", live.Select(h => $"'{h}'"))
                    };
                }
                return new InstructionWarning
                {
                    Code = WarningCode,
                    Message = $"The columns of table '{instruction.TableData?.TableName}' differ from the recording",
                    Details = string.Join("; ", details) + ". Current columns: " + string.Join(", ", live.Select(h => $"'{h}'"))
                };
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, "Table column check skipped: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Column titles of the recorded table in screen order; null when it cannot be found or
        /// is not a table kind with readable titles.
        /// </summary>
        private static List<string> ReadLiveHeaders(TableData tableData, SapGuiGlobalFunctions sapGuiGlobalFunctions)
        {
            if (tableData == null || string.IsNullOrEmpty(tableData.TableXpath))
            {
                return null;
            }
            var component = sapGuiGlobalFunctions.GetGuiComponent(tableData.TableXpath, tableData.TableName);
            switch (component)
            {
                case GuiTableControl tableControl:
                    var titles = new List<string>();
                    for (int i = 0; i < tableControl.Columns.Count; i++)
                    {
                        titles.Add((tableControl.Columns.ElementAt(i) as GuiTableColumn)?.Title ?? "");
                    }
                    return titles;
                case GuiGridView gridView:
                    var gridTitles = new List<string>();
                    for (int i = 0; i < gridView.ColumnOrder.Count; i++)
                    {
                        string columnId = gridView.ColumnOrder.ElementAt(i);
                        gridTitles.Add(gridView.GetDisplayedColumnTitle(columnId));
                    }
                    return gridTitles;
                case GuiApoGrid apoGrid:
                    bool titleRowReadable = ApoGridCellReader.IsTitleRowReadable(apoGrid);
                    return Enumerable.Range(0, apoGrid.ColumnCount).Select(c => ApoGridCellReader.ReadHeader(apoGrid, c, titleRowReadable)).ToList();
                default:
                    return null;
            }
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
