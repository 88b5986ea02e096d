using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using PlayerLogic.WebPlayer;
using SAPFEWSELib;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    /// <summary>
    /// Handles GuiApoGrid replay: the GuiApoGridCommands for rows, columns, cells and the
    /// context menu, and the clickCurrentCell / modifyCell names the converter injects.
    /// </summary>
    public class ShellApoGridPlayingHandler : BaseGuiComponentPlayingHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Names added by SapGuiRecordScriptConverter for GuiShell steps. They are accepted here
        /// and translated below.
        /// </summary>
        private static readonly HashSet<string> ConverterCommandNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "clickCurrentCell",
            "modifyCell"
        };

        // The first coordinate in the command array sits at index 2.
        private const int FirstArgIndex = 2;

        public ShellApoGridPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        { }

        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != nameof(GuiComponentType.GuiShell))
            {
                return false;
            }
            // This cast is only reached after the type check, so it cannot fail on other component
            // types.
            GuiShell shell = (GuiShell)component;
            if (shell.SubType != nameof(GuiSubType.ApoGrid))
            {
                return false;
            }

            return IsSupportedCommandName(instruction.SapGuiCommandType);
        }

        /// <summary>
        /// Recognises both the converter-injected names and the GuiApoGridCommands enum names.
        /// </summary>
        public static bool IsSupportedCommandName(string commandType)
        {
            // Null is mapped to empty for the set lookup. Enum.TryParse is case-sensitive here and
            // also accepts numeric strings.
            return ConverterCommandNames.Contains(commandType ?? string.Empty) ||
                Enum.TryParse(commandType, out SapGuiCommands.GuiApoGridCommands _);
        }

        /// <summary>
        /// Maps a script step to the grid command it replays.
        /// </summary>
        /// <param name="commandType">The SapGuiCommandType of the step.</param>
        /// <param name="selectedValue">The step's argument, used for the click kind.</param>
        /// <returns>False with an error when the step cannot be replayed.</returns>
        public static bool TryResolveCommand(string commandType, string selectedValue, out SapGuiCommands.GuiApoGridCommands command, out string error)
        {
            // This placeholder is meaningless whenever false is returned.
            command = SapGuiCommands.GuiApoGridCommands.pressEnter;
            error = null;

            // modifyCell passes CanHandle so that it reaches this point and fails with an
            // explanatory message instead of being treated as unhandled.
            if (string.Equals(commandType, "modifyCell", StringComparison.OrdinalIgnoreCase))
            {
                error = "modifyCell is a GuiGridView command and does not exist on the APO grid. "
                    + "The step needs to be converted to setCellValue with a Column and a Row.";
                return false;
            }

            if (string.Equals(commandType, "clickCurrentCell", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryResolveClickKind(selectedValue, out bool doubleClick, out error))
                {
                    return false;
                }
                command = doubleClick
                    ? SapGuiCommands.GuiApoGridCommands.doubleClickCell
                    : SapGuiCommands.GuiApoGridCommands.selectCell;
                return true;
            }

            if (Enum.TryParse(commandType, out command))
            {
                return true;
            }

            error = $"Action {commandType} is not supported for ApoGrid.";
            return false;
        }

        public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            try
            {
                return await HandleCommand(component, instruction, selectedValue, token);
            }
            catch (TableRowNotFoundException rowEx)
            {
                logger.Error(rowEx, LogCyvovelContext.ReplayingTest, "ApoGrid: table row not found with mismatch information");
                // The first recorded row that differs in exactly one column is used to name that
                // column in the message.
                Dictionary<string, ColumnMismatchInfo> singleRowMismatch = rowEx.MismatchColumnsByRow
                    ?.Values.FirstOrDefault(r => r.Count == 1);

                bool hasSingleMismatch = singleRowMismatch != null && singleRowMismatch.Count > 0;
                InstructionExecutePluginResult result = InstructionExecutePluginResult.BuildResult(
                    false,
                    hasSingleMismatch ? $"Value mismatch detected in the '{singleRowMismatch.First().Value.ColumnName}' column" : "Table found but cell not found",
                    hasSingleMismatch ? ErrorCodes.RowValuesMismatch : ErrorCodes.ReplayingFailed);

                // Mismatch details are attached only when at least one row was reported.
                if (rowEx.MismatchColumnsByRow != null && rowEx.MismatchColumnsByRow.Count > 0)
                {
                    result.MismatchColumns = rowEx.MismatchColumnsByRow;
                }
                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.ReplayingTest, "ApoGrid: exception while handling command: {0}", instruction.SapGuiCommandType);
                return InstructionExecutePluginResult.BuildResult(false, $"Error executing command {instruction.SapGuiCommandType}: {ex.Message}", ErrorCodes.GeneralErrorSearchingForElement);
            }
        }

        private async Task<InstructionExecutePluginResult> HandleCommand(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            GuiApoGrid grid = (GuiApoGrid)component;
            logger.Info(LogCyvovelContext.ReplayingTest,
                $"ApoGrid play: command '{instruction.SapGuiCommandType}', array [{string.Join(", ", instruction.SapGuiCommandValue ?? new List<string>())}], " +
                $"selectedValue '{selectedValue}', recorded row data: {(ApoGridCellFinder.HasRecordedRow(instruction) ? $"yes ({instruction.TableRowData.Count} cells)" : "no - replaying the recorded indices")}; " +
                $"grid: {ApoGridCellReader.Describe(grid)}");

            if (!TryResolveCommand(instruction.SapGuiCommandType, selectedValue, out SapGuiCommands.GuiApoGridCommands command, out string error))
            {
                return Fail(error, ErrorCodes.CommandNotSupported);
            }
            logger.Debug(LogCyvovelContext.ReplayingTest, "Resolved '{0}' to {1}", instruction.SapGuiCommandType, command);

            switch (command)
            {
                case SapGuiCommands.GuiApoGridCommands.pressEnter:
                    SetStageExecutingHandler();
                    grid.PressEnter();
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.setCellValue:
                    {
                        if (!TryGetArgs(instruction, 2, out int[] set, out error))
                        {
                            return Fail(error, ErrorCodes.ReplayingFailed);
                        }
                        // Column is array[2], Row is array[3].
                        if (!Relocate(grid, instruction, set, needColumn: true, out error))
                        {
                            return Fail(error, ErrorCodes.ReplayingFailed);
                        }
                        if (!InGrid(grid, set[0], set[1], out error))
                        {
                            return Fail(error, ErrorCodes.ReplayingFailed);
                        }
                        SetStageExecutingHandler();
                        // The selected value is the text written to the cell. Its position comes
                        // from the relocated coordinates.
                        string returned = grid.SetCellValue(set[0], set[1], selectedValue);
                        logger.Debug(LogCyvovelContext.ReplayingTest, "Set cell at column {0}, row {1} to '{2}', SAP returned '{3}'", set[0], set[1], selectedValue, returned);
                        return Done();
                    }

                case SapGuiCommands.GuiApoGridCommands.selectCell:
                case SapGuiCommands.GuiApoGridCommands.deselectCell:
                case SapGuiCommands.GuiApoGridCommands.doubleClickCell:
                case SapGuiCommands.GuiApoGridCommands.contextMenu:
                    return CellAction(grid, instruction, command);

                case SapGuiCommands.GuiApoGridCommands.findRowByCells:
                case SapGuiCommands.GuiApoGridCommands.findColumnByCells:
                    return FindByCells(grid, instruction, selectedValue, command);

                case SapGuiCommands.GuiApoGridCommands.selectRow:
                case SapGuiCommands.GuiApoGridCommands.deselectRow:
                case SapGuiCommands.GuiApoGridCommands.selectColumn:
                case SapGuiCommands.GuiApoGridCommands.deselectColumn:
                    return LineAction(grid, instruction, selectedValue, command);

                case SapGuiCommands.GuiApoGridCommands.selectAll:
                    SetStageExecutingHandler();
                    grid.SelectAll();
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.clearSelection:
                    SetStageExecutingHandler();
                    grid.ClearSelection();
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.cut:
                    SetStageExecutingHandler();
                    grid.Cut();
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.cancelCut:
                    SetStageExecutingHandler();
                    grid.CancelCut();
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.firstVisibleRow:
                    if (!TryGetScrollTarget(instruction, selectedValue, out int row, out error))
                    {
                        return Fail(error, ErrorCodes.ReplayingFailed);
                    }
                    SetStageExecutingHandler();
                    grid.FirstVisibleRow = row;
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.firstVisibleColumn:
                    if (!TryGetScrollTarget(instruction, selectedValue, out int column, out error))
                    {
                        return Fail(error, ErrorCodes.ReplayingFailed);
                    }
                    SetStageExecutingHandler();
                    grid.FirstVisibleColumn = column;
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.showContextMenu:
                    SetStageExecutingHandler();
                    grid.ShowContextMenu();
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.selectContextMenuItem:
                    SetStageExecutingHandler();
                    grid.SelectContextMenuItem(selectedValue);
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.selectContextMenuItemByText:
                    SetStageExecutingHandler();
                    grid.SelectContextMenuItemByText(selectedValue);
                    return Done();

                case SapGuiCommands.GuiApoGridCommands.selectContextMenuItemByPosition:
                    SetStageExecutingHandler();
                    grid.SelectContextMenuItemByPosition(selectedValue);
                    return Done();

                default:
                    logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
                    return Fail($"Action {instruction.SapGuiCommandType} is not supported for ApoGrid.", ErrorCodes.CommandNotSupported);
            }
        }

        /// <summary>
        /// The selectedValue is the search text, not an index.
        /// Replays both modes: Find returns the row or column number in the command's
        /// parameter, Select finds and selects.
        /// </summary>
        private InstructionExecutePluginResult FindByCells(GuiApoGrid grid, PlayableScriptWebInstruction instruction,
            string selectedValue, SapGuiCommands.GuiApoGridCommands command)
        {
            List<string> array = instruction.SapGuiCommandValue;
            string purpose = array != null && array.Count > 2 ? array[2] : string.Empty;
            // Any purpose other than "Select", including a missing one, only finds the index and
            // selects nothing.
            bool goTo = string.Equals(purpose, "Select", StringComparison.OrdinalIgnoreCase);

            // Index 2 is the purpose, 4 the criterion for the search value, and 5 onwards pairs
            // Cell Text/Data with its criterion.
            List<(string text, string criteria)> criteria = new List<(string, string)>();
            if (!string.IsNullOrWhiteSpace(selectedValue))
            {
                criteria.Add((selectedValue, CriteriaAt(array, 4)));
            }
            // Slots from 5 onwards are read in text/criterion pairs. With 9 entries, pairs start
            // at 5 and 7. With 8 entries the text at 7 has no criterion and is ignored.
            for (int i = 5; array != null && i + 1 < array.Count; i += 2)
            {
                // Pairs whose text is blank are skipped, so an empty text never reaches Matches,
                // where it would match every cell under Contains.
                if (!string.IsNullOrWhiteSpace(array[i]))
                {
                    criteria.Add((array[i], array[i + 1]));
                }
            }
            if (criteria.Count == 0)
            {
                return Fail($"{command}: no search text - every Cell Text slot is empty.", ErrorCodes.ReplayingFailed);
            }

            bool byRow = command == SapGuiCommands.GuiApoGridCommands.findRowByCells;
            if (!TryFindIndex(grid, byRow, criteria, out int index, out string error))
            {
                return Fail(error, ErrorCodes.ReplayingFailed);
            }

            if (goTo)
            {
                SetStageExecutingHandler();
                // Selection happens only in Select mode, but the index is assigned to the
                // parameter in both modes.
                if (byRow) grid.SelectRow(index); else grid.SelectColumn(index);
            }

            logger.Debug(LogCyvovelContext.ReplayingTest, "{0}: matched {1} {2}, assigning to parameter '{3}'",
                command, byRow ? "row" : "column", index, instruction.ParameterName);
            // The zero-based index is handed back as text, so a later step can use it as a row or
            // column argument.
            return new InstructionExecutePluginResult(InstructionRunStatus.Success)
            {
                AssignParameterValue = index.ToString(),
                ActualValue = index.ToString()
            };
        }

        private static string CriteriaAt(List<string> array, int i)
        {
            return array == null || i >= array.Count ? string.Empty : array[i];
        }

        /// <summary>
        /// Walks the searched axis and asks SAP for the cells at each step. Rows are matched
        /// against their row-label columns, columns against every header band.
        /// </summary>
        private static bool TryFindIndex(GuiApoGrid grid, bool byRow, List<(string text, string criteria)> criteria,
            out int index, out string error)
        {
            index = -1;
            // Column headers can span several lines, so every band is read - but only where the
            // grid actually shows headers, see ApoGridCellReader.IsTitleRowReadable.
            bool titleRowReadable = byRow || ApoGridCellReader.IsTitleRowReadable(grid);
            int count = byRow ? grid.RowCount : grid.ColumnCount;

            // Rows are labelled by their fixed left columns, at least one.
            int fixedColumns = byRow ? Math.Min(Math.Max(grid.FixedColumnsLeft, 1), grid.ColumnCount) : 0;

            // The first candidate that satisfies every criterion wins, so duplicate labels always
            // resolve to the lowest index.
            for (int candidate = 0; candidate < count; candidate++)
            {
                // Every criterion must match, so several search values narrow the search.
                bool matchesAll = true;
                foreach ((string text, string criteriaKind) in criteria)
                {
                    bool matchesCriterion = byRow
                        ? Enumerable.Range(0, fixedColumns).Any(c => Matches(ApoGridCellReader.ReadCell(grid, c, candidate), text, criteriaKind))
                        : ApoGridCellReader.ReadHeaders(grid, candidate, titleRowReadable).Any(h => Matches(h, text, criteriaKind));
                    if (!matchesCriterion)
                    {
                        matchesAll = false;
                        break;
                    }
                }
                if (matchesAll)
                {
                    index = candidate;
                    error = null;
                    return true;
                }
            }
            string described = string.Join(", ", criteria.Select(c => $"'{c.text}' ({c.criteria})"));
            error = $"No {(byRow ? "row" : "column")} in the APO grid matches {described}. "
                + $"Searched {count} {(byRow ? $"rows over the {fixedColumns} row-label column(s)" : "column headers")}. "
                + "If the text is a date, check that its format matches what the grid actually holds - the headers carry the grid's own format, not the script parameter's.";
            return false;
        }

        private static bool Matches(string cell, string text, string criteria)
        {
            // Every criterion other than "Contains" is treated as an exact match: case-insensitive
            // and trimmed on both sides. Contains does not trim.
            if (!string.Equals(criteria, "Contains", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals((cell ?? string.Empty).Trim(), (text ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            }
            return (cell ?? string.Empty).Contains(text ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When the step carries its row's recorded cells, resolve the indices from them
        /// rather than replaying the recorded ones.
        /// Without that data the indices are used as recorded.
        /// </summary>
        private static bool Relocate(GuiApoGrid grid, PlayableScriptWebInstruction instruction, int[] args, bool needColumn, out string error)
        {
            error = null;
            if (!ApoGridCellFinder.HasRecordedRow(instruction))
            {
                return true;
            }
            // For cell steps args holds column then row; for row steps args[0] is the row, so the
            // column passed on is a placeholder 0.
            int column = needColumn ? args[0] : 0;
            int row = needColumn ? args[1] : args[0];
            if (!ApoGridCellFinder.TryResolve(grid, instruction, column, row, needColumn, out int newColumn, out int newRow, out error))
            {
                return false;
            }
            // Results are written back into the caller's array, so later bounds checks and SAP
            // calls use the relocated indices.
            if (needColumn)
            {
                args[0] = newColumn;
                args[1] = newRow;
            }
            else
            {
                args[0] = newRow;
            }
            return true;
        }

        public override bool CanHandleCustomCaptureLogic(GuiComponent component)
        {
            // Unlike CanHandle, this does not look at the command name: every APO grid uses this
            // capture logic.
            return component.Type == nameof(GuiComponentType.GuiShell)
                && ((GuiShell)component).SubType == nameof(GuiSubType.ApoGrid);
        }

        /// <summary>
        /// Reads the cell under the cursor - or, when the step carries its row's recorded
        /// cells, the recorded column on the row that holds those cells now.
        /// </summary>
        public override CaptureElementInstructionPlayerResult Capture(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            try
            {
                GuiApoGrid grid = (GuiApoGrid)component;
                int column = grid.CurrentCellColumn;
                int row = grid.CurrentCellRow;
                logger.Info(LogCyvovelContext.ReplayingTest, "ApoGrid capture: recorded row data: " +
                    (ApoGridCellFinder.HasRecordedRow(instruction) ? "yes" : "no - using the cursor cell") +
                    "; grid: " + ApoGridCellReader.Describe(grid));

                if (ApoGridCellFinder.HasRecordedRow(instruction))
                {
                    // The selected cell of the recorded row marks the target. Its Id must parse as
                    // the column number, otherwise capture fails.
                    CellData cursorCell = instruction.TableRowData.FirstOrDefault(c => c.IsSelected);
                    if (cursorCell == null || !int.TryParse(cursorCell.Id, out int recordedColumn))
                    {
                        string missingCell = "The recorded row data has no usable target cell (selected cell " +
                            (cursorCell == null ? "missing" : $"id '{cursorCell.Id}'") + ").";
                        logger.Error(LogCyvovelContext.ReplayingTest, "ApoGrid capture: " + missingCell +
                            " Cells: " + string.Join(" | ", instruction.TableRowData.Select(c => $"{c.Id}:'{c.Header}' selected={c.IsSelected}")));
                        throw new Exception(missingCell);
                    }
                    // The recorded column is the stable part; the row is the line that carries
                    // the recorded cells now.
                    if (!ApoGridCellFinder.TryResolve(grid, instruction, recordedColumn, instruction.TableData.FindRowNumber, needColumn: true, out column, out row, out string error))
                    {
                        logger.Error(LogCyvovelContext.ReplayingTest, error);
                        throw new Exception(error);
                    }
                }
                // This check also covers the cursor-cell path, so a cursor outside the grid fails
                // instead of reading a cell.
                if (!InGrid(grid, column, row, out string gridError))
                {
                    logger.Error(LogCyvovelContext.ReplayingTest, "ApoGrid capture: nothing captured - " + gridError);
                    throw new Exception("Nothing to capture: " + gridError);
                }
                string value = ApoGridCellReader.ReadCell(grid, column, row);
                logger.Info(LogCyvovelContext.ReplayingTest, $"ApoGrid capture: cell (column {column}, row {row}) holds '{value}'");

                return new CaptureElementInstructionPlayerResult(InstructionRunStatus.Success)
                {
                    LocatorRunStatuses = new Dictionary<Guid, FindElementResultStatus>(),
                    CaptureValue = value
                };
            }
            catch (TableRowNotFoundException rowEx)
            {
                logger.Error(rowEx, LogCyvovelContext.ReplayingTest, "ApoGrid capture: row not found");
                throw new Exception("Table found but cell not found");
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.ReplayingTest, "ApoGrid capture failed");
                throw;
            }
        }

        /// <summary>
        /// Carries out a cell action on the recorded cell, or on the current cell when the
        /// step carries no coordinates.
        /// </summary>
        private InstructionExecutePluginResult CellAction(GuiApoGrid grid, PlayableScriptWebInstruction instruction, SapGuiCommands.GuiApoGridCommands command)
        {
            // A missing or unusable coordinate pair is not an error here; the action falls back to
            // the current cell.
            if (!TryGetArgs(instruction, 2, out int[] args, out string error))
            {
                // Without coordinates the cursor stays where it is.
                logger.Debug(LogCyvovelContext.ReplayingTest,
                    "{0}: {1} Using the current cell (column {2}, row {3}).", command, error, grid.CurrentCellColumn, grid.CurrentCellRow);
                args = new[] { grid.CurrentCellColumn, grid.CurrentCellRow };
            }
            else if (!Relocate(grid, instruction, args, needColumn: true, out error))
            {
                // Column is array[2], Row is array[3].
                return Fail(error, ErrorCodes.ReplayingFailed);
            }

            int column = args[0];
            int row = args[1];
            if (!InGrid(grid, column, row, out error))
            {
                return Fail(error, ErrorCodes.ReplayingFailed);
            }

            // The stage is set only after every check has passed, so failures above return before
            // it is set.
            SetStageExecutingHandler();

            switch (command)
            {
                case SapGuiCommands.GuiApoGridCommands.deselectCell:
                    grid.DeselectCell(column, row);
                    break;

                case SapGuiCommands.GuiApoGridCommands.contextMenu:
                    grid.ContextMenu(column, row);
                    break;

                case SapGuiCommands.GuiApoGridCommands.doubleClickCell:
                    grid.DoubleClickCell(column, row);
                    break;

                // selectCell, including a single click resolved from clickCurrentCell, ends up
                // here.
                default:
                    grid.SelectCell(column, row);
                    break;
            }

            logger.Debug(LogCyvovelContext.ReplayingTest, "{0} at column {1}, row {2}", command, column, row);
            return Done();
        }

        /// <summary>
        /// Row and column actions replay one index. With recorded row data a row index is
        /// relocated from the recorded cells, and a column index resolved against them.
        /// </summary>
        private InstructionExecutePluginResult LineAction(GuiApoGrid grid, PlayableScriptWebInstruction instruction,
            string selectedValue, SapGuiCommands.GuiApoGridCommands command)
        {
            // TryGetArgs always allocates args with count slots, even when it fails, so the
            // SelectedValue fallback can parse into args[0]. A negative SelectedValue passes this
            // parse and is rejected by the range check further down.
            if (!TryGetArgs(instruction, 1, out int[] args, out string error) && !int.TryParse(selectedValue, out args[0]))
            {
                // The row and column actions may carry their index in SelectedValue, so the
                // instruction may legitimately hold no array at all.
                return Fail($"{command}: {error} The instruction carries no row/column index.", ErrorCodes.ReplayingFailed);
            }

            bool handlesColumns = command == SapGuiCommands.GuiApoGridCommands.selectColumn
                || command == SapGuiCommands.GuiApoGridCommands.deselectColumn;

            // Rows are relocated from the recorded cells. Without recorded row data Relocate
            // leaves the index as recorded.
            if (!handlesColumns && !Relocate(grid, instruction, args, needColumn: false, out error))
            {
                return Fail(error, ErrorCodes.ReplayingFailed);
            }
            // Columns are resolved only when recorded row data exists. Otherwise the recorded
            // column index is replayed unchanged.
            if (handlesColumns && ApoGridCellFinder.HasRecordedRow(instruction) && !ApoGridCellFinder.TryResolveColumn(grid, instruction, args[0], out args[0], out error))
            {
                return Fail(error, ErrorCodes.ReplayingFailed);
            }

            int index = args[0];
            int limit = handlesColumns ? grid.ColumnCount : grid.RowCount;
            // The index is checked against the axis the command acts on, so a row index is never
            // compared with ColumnCount.
            if (index < 0 || index >= limit)
            {
                return Fail($"{command}: index {index} is outside the grid, which has {limit} {(handlesColumns ? "columns" : "rows")}.", ErrorCodes.ReplayingFailed);
            }

            SetStageExecutingHandler();

            switch (command)
            {
                case SapGuiCommands.GuiApoGridCommands.selectRow:
                    grid.SelectRow(index);
                    break;

                case SapGuiCommands.GuiApoGridCommands.deselectRow:
                    grid.DeselectRow(index);
                    break;

                case SapGuiCommands.GuiApoGridCommands.selectColumn:
                    grid.SelectColumn(index);
                    break;

                // Only deselectColumn reaches this branch.
                default:
                    grid.DeselectColumn(index);
                    break;
            }

            logger.Debug(LogCyvovelContext.ReplayingTest, "{0} at index {1}", command, index);
            return Done();
        }

        /// <summary>
        /// Reads the column and row a step carries.
        /// </summary>
        /// <param name="count">How many coordinates to read, starting at index 2 of the command array.</param>
        /// <param name="args">The coordinates as recorded, column first. Left at zero when none are usable.</param>
        /// <param name="error">The reason the coordinates could not be read.</param>
        public static bool TryGetArgs(PlayableScriptWebInstruction instruction, int count, out int[] args, out string error)
        {
            args = new int[count];
            List<string> values = instruction.SapGuiCommandValue;
            int required = FirstArgIndex + count;
            // Index 2 is the first coordinate, so two coordinates need at least 4 entries and one
            // needs at least 3.
            if (values == null || values.Count < required)
            {
                error = $"The instruction carries no cell coordinates - expected at least {required} command array entries, got {values?.Count ?? 0}.";
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (!int.TryParse(values[FirstArgIndex + i], out args[i]))
                {
                    error = $"Cell coordinates are not numeric: '{values[FirstArgIndex + i]}'.";
                    return false;
                }
                // Negative coordinates are rejected here, so callers never see values below zero
                // on success.
                if (args[i] < 0)
                {
                    error = $"Cell coordinates are negative: {args[i]}.";
                    return false;
                }
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Tells a double click from a single one by the click kind text.
        /// Only the letters are compared, case-insensitively.
        /// </summary>
        public static bool TryResolveClickKind(string selectedValue, out bool doubleClick, out string error)
        {
            doubleClick = false;
            // Only letters are kept before comparing, so "Double Click", "double-click" and
            // "DoubleClick" all become "doubleclick". A null value becomes empty and falls to the
            // error.
            switch (new string((selectedValue ?? string.Empty).Where(char.IsLetter).ToArray()).ToLowerInvariant())
            {
                case "doubleclick":
                    doubleClick = true;
                    error = null;
                    return true;
                case "press":
                case "click":
                case "singleclick":
                    error = null;
                    return true;
                default:
                    error = $"Unrecognised click kind '{selectedValue}' - expected \"Press\" or \"Double Click\".";
                    return false;
            }
        }

        /// <summary>
        /// The scroll value is read from the command array, or else from the selected value.
        /// </summary>
        private static bool TryGetScrollTarget(PlayableScriptWebInstruction instruction, string selectedValue, out int target, out string error)
        {
            // The command array takes precedence. If it is missing, non-numeric or negative,
            // SelectedValue is tried instead.
            if (TryGetArgs(instruction, 1, out int[] args, out error))
            {
                target = args[0];
                return true;
            }
            if (int.TryParse(selectedValue, out target) && target >= 0)
            {
                error = null;
                return true;
            }
            error = $"Scroll target '{selectedValue}' is not a non-negative row/column index.";
            return false;
        }

        /// <summary>
        /// Rejects coordinates outside the grid.
        /// </summary>
        private static bool InGrid(GuiApoGrid grid, int column, int row, out string error)
        {
            // Both axes are zero-based: valid indices run from 0 to count minus one.
            if (row < 0 || column < 0 || row >= grid.RowCount || column >= grid.ColumnCount)
            {
                error = $"Cell (column {column}, row {row}) is outside the grid, which has {grid.ColumnCount} columns and {grid.RowCount} rows.";
                return false;
            }
            error = null;
            return true;
        }

        private static InstructionExecutePluginResult Done()
        {
            return new InstructionExecutePluginResult(InstructionRunStatus.Success);
        }

        private static InstructionExecutePluginResult Fail(string message, ErrorCodes code = ErrorCodes.ReplayingFailed)
        {
            // Every failure is logged here, so callers do not log it again.
            logger.Error(LogCyvovelContext.ReplayingTest, message);
            return InstructionExecutePluginResult.BuildResult(false, message, code);
        }
    }
}
