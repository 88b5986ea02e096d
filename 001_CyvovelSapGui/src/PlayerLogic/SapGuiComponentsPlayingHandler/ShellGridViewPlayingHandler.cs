using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using SAPFEWSELib;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    /// <summary>
    /// Plays recorded grid view instructions (cell selection, clicks, edits, toolbar and context
    /// menu presses) and captures cell values for later verification.
    /// </summary>
    public class ShellGridViewPlayingHandler : BaseGuiComponentPlayingHandler
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public ShellGridViewPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions)
     
           : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        /// <summary>
        /// Accepts only a GuiShell of subtype GridView whose recorded command name parses as a grid
        /// view shell command.
        /// </summary>
        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            // Check if the component is a GuiGridView
            if (component.Type != "GuiShell")
                return false;
            var shell = (GuiShell)component;
            if (shell.SubType != "GridView")
                return false;

            return Enum.TryParse<SapGuiCommands.GridViewShellCommands>(instruction.SapGuiCommandType, out var _);
        }

        public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction,
            string selectedValue, CancellationToken token)
        {
            GuiShell guiShell = component as GuiShell;
            if (guiShell == null)
                throw new InvalidCastException("Component is not a guiShell");

            GuiGridView guiGridView = guiShell as GuiGridView;
            if (guiGridView == null)
                throw new InvalidCastException("Component is not a GuiGridView");
            SapGridView sapGuiObj = new SapGridView(guiGridView, null);
            // The toolbar button key is looked up for every command, even for commands that never
            // press a button.
            string buttonKey = SapGridView.FindToolBarButtonByToolTip(guiGridView, selectedValue);
            if (string.IsNullOrEmpty(buttonKey))
            {
                // if the button is captured in a context menu of cell the button key is located in the tool tip for the node user clicked and it would be a button node
                buttonKey = SapGridView.FindToolBarToolTipButtonByNodeKey(guiGridView, instruction.SapGuiNodeKey);
            }
            
            // Any failure below, including the parse and row or column lookups, is turned into a
            // failed result instead of being thrown to the caller.
            try
            {
                // Parse the command
                var command = (SapGuiCommands.GridViewShellCommands)Enum.Parse(
                    typeof(SapGuiCommands.GridViewShellCommands), instruction.SapGuiCommandType);

                logger.Debug(LogCyvovelContext.SapGui, "Parsed command: {0}", command);

                switch (command)
                {
                    case SapGuiCommands.GridViewShellCommands.currentCellRow:
                        {
                            int rowNumber = 0;
                            rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            // The stage is marked as executing only after the row lookup succeeds,
                            // so a failed lookup never reaches this point.
                            SetStageExecutingHandler();

                            guiGridView.CurrentCellRow = rowNumber;


                            logger.Debug(LogCyvovelContext.SapGui, "Set CurrentCellRow to {0}", rowNumber);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.setCurrentCell:
                        {
                            int rowNumber = 0;
                            rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            string columnName = "";
                            columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();

                            guiGridView.SetCurrentCell(rowNumber, columnName);


                            logger.Debug(LogCyvovelContext.SapGui, "Set CurrentCell to row: {0}, column: {1}", rowNumber, columnName);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.selectedRows:
                        {
                            string rowNumbers = "";
                            // Only one row index is resolved, so the selection string always names
                            // a single row, for example "4".
                            rowNumbers = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj).ToString();
                            SetStageExecutingHandler();

                            guiGridView.SelectedRows = rowNumbers;


                            logger.Debug(LogCyvovelContext.SapGui, "Set SelectedRows to {0}", rowNumbers);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.doubleClickCurrentCell:
                        {
                            // Without recorded table data there is nothing to locate the cell by,
                            // so the cell that is already current is double clicked.
                            if (instruction.TableData == null)
                            {
                                SetStageExecutingHandler();
                                guiGridView.DoubleClickCurrentCell();
                                logger.Debug(LogCyvovelContext.SapGui, "Double clicked current cell (no table data)");
                                return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                            }
                            int rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();
                            // A failure to move the cursor fails the step, so the double click
                            // never runs on another cell, as with pressButtonCurrentCell.
                            try
                            {
                                guiGridView.SetCurrentCell(rowNumber, columnName);
                            }
                            catch (Exception setCurrCellEx)
                            {
                                logger.Error(LogCyvovelContext.SapGui, $"SetCurrentCell before double click failed, row {rowNumber} column {columnName}: {setCurrCellEx.Message}");
                                throw;
                            }

                            guiGridView.DoubleClickCurrentCell();


                            logger.Debug(LogCyvovelContext.SapGui, "Double clicked current cell at row {0}, column {1}", rowNumber, columnName);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.modifyCell:
                        {
                            int rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();

                            guiGridView.ModifyCell(rowNumber, columnName, selectedValue);


                            logger.Debug(LogCyvovelContext.SapGui, "Modified cell at row {0}, column {1} with value '{2}'", rowNumber, columnName, selectedValue);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.currentCellColumn:
                        {
                            // This case never marks the stage as executing, unlike the other cell
                            // commands.
                            string columnName = "";
                            columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);

                            guiGridView.CurrentCellColumn = columnName;


                            logger.Debug(LogCyvovelContext.SapGui, "Set CurrentCellColumn to {0}", columnName);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.pressEnter:
                        {
                            int rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();

                            // The cell has to be current first because PressEnter acts on the
                            // current cell.
                            guiGridView.SetCurrentCell(rowNumber, columnName);
                            guiGridView.PressEnter();


                            logger.Debug(LogCyvovelContext.SapGui, "Pressed Enter on row {0}, column {1}", rowNumber, columnName);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.modifyCheckbox:
                        {
                            int rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            // Text that does not parse as a boolean, such as "X" or an empty
                            // value, leaves the flag false and clears the checkbox.
                            bool.TryParse(selectedValue, out bool bselected);
                            SetStageExecutingHandler();

                            guiGridView.ModifyCheckBox(rowNumber, columnName, bselected);


                            logger.Debug(LogCyvovelContext.SapGui, "Modified checkbox at row {0}, column {1}, selected = {2}", rowNumber, columnName, bselected);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.modifyCheckboxUnset:
                        {
                            int rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();

                            guiGridView.ModifyCheckBox(rowNumber, columnName, false);


                            logger.Debug(LogCyvovelContext.SapGui, "Modified checkbox at row {0}, column {1}, selected = {2}", rowNumber, columnName, false);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.pressF4:
                        {
                            int rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();

                            // The cell has to be current first because PressF4 opens the value
                            // help for the current cell.
                            guiGridView.SetCurrentCell(rowNumber, columnName);
                            guiGridView.PressF4();


                            logger.Debug(LogCyvovelContext.SapGui, "Pressed F4 on cell row {0}, column {1}", rowNumber, columnName);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.clickCurrentCell:
                        {
                            // Without recorded table data the click goes to the cell that is
                            // already current.
                            if (instruction.TableData == null)
                            {
                                SetStageExecutingHandler();
                                guiGridView.ClickCurrentCell();
                                logger.Debug(LogCyvovelContext.SapGui, "Clicked current cell (no table data)");
                                return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                            }
                            int rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();
                            // Ensure the current cell is set before clicking (SAP may have changed it during playback)
                            try
                            {
                                guiGridView.SetCurrentCell(rowNumber, columnName);
                            }
                            catch (Exception setCurrCellEx)
                            {
                                logger.Error(LogCyvovelContext.SapGui, $"SetCurrentCell before click failed, row {rowNumber} column {columnName}: {setCurrCellEx.Message}");
                                throw;
                            }

                            guiGridView.ClickCurrentCell();


                            logger.Debug(LogCyvovelContext.SapGui, "Clicked current cell at row {0}, column {1}", rowNumber, columnName);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

            
                    case SapGuiCommands.GridViewShellCommands.selectAll:
                        {
                            SetStageExecutingHandler();
                            guiGridView.SelectAll();
                            logger.Debug(LogCyvovelContext.SapGui, "Selected all rows");
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.clearSelection:
                        {
                            SetStageExecutingHandler();
                            guiGridView.ClearSelection();
                            logger.Debug(LogCyvovelContext.SapGui, "Cleared selection");
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }
                    case SapGuiCommands.GridViewShellCommands.pressToolbarButton:
                        {
                            SetStageExecutingHandler();

                            // The key may be empty when neither the tooltip nor the node key
                            // lookup found a button.
                            guiGridView.PressToolbarButton(buttonKey);


                            logger.Debug(LogCyvovelContext.SapGui, "Pressed toolbar button with key: {0}", buttonKey);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    case SapGuiCommands.GridViewShellCommands.pressToolbarContextButton:
                        {
                            SetStageExecutingHandler();

                            guiGridView.PressToolbarContextButton(buttonKey);


                            logger.Debug(LogCyvovelContext.SapGui, "Pressed toolbar context button with key: {0}", buttonKey);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }
                    case SapGuiCommands.GridViewShellCommands.selectContextMenuItem:
                        {
                            // The recorded value may be a menu item name; when it maps to a node
                            // key, that key replaces it, otherwise the raw value is used as the
                            // item id.
                            string key = sapGuiObj.GetNodeKeyByName(selectedValue);
                            if (!string.IsNullOrEmpty(key))
                            {
                                selectedValue = key;
                            }
                            SetStageExecutingHandler();

                            guiGridView.SelectContextMenuItem(selectedValue);


                            logger.Debug(LogCyvovelContext.SapGui, "Selected context menu item: {0}", selectedValue);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }
                    case SapGuiCommands.GridViewShellCommands.contextMenu:
                        {
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();

                            // The column is selected first so that the context menu opens for that
                            // column.
                            guiGridView.SelectColumn(columnName);
                            guiGridView.ContextMenu();

                            logger.Debug("Context Menu");

                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }
                    case SapGuiCommands.GridViewShellCommands.pressButtonCurrentCell:
                        {
                            if (instruction.TableData == null)
                            {
                                SetStageExecutingHandler();
                                guiGridView.PressButtonCurrentCell();
                                logger.Debug(LogCyvovelContext.SapGui, "Pressed button in current cell (no table data)");
                                return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                            }

                            int rowNumber = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();

                            // Ensure the current cell is correct before pressing the button.
                            // If this fails, the cursor may be elsewhere and PressButtonCurrentCell would click
                            // the wrong cell, so the step fails here.
                            try
                            {
                                guiGridView.SetCurrentCell(rowNumber, columnName);
                            }
                            catch (Exception setEx)
                            {
                                logger.Error(LogCyvovelContext.SapGui, $"SetCurrentCell before press button failed, row {rowNumber} column {columnName}: {setEx.Message}");
                                return InstructionExecutePluginResult.BuildResult(
                                    false,
                                    $"Could not move the cursor to row {rowNumber}, column '{columnName}' before pressing the button: {setEx.Message}",
                                    ErrorCodes.ButtonNotFound);
                            }

                            guiGridView.PressButtonCurrentCell();

                            logger.Debug(LogCyvovelContext.SapGui, "Pressed button in current cell at row {0}, column {1}", rowNumber, columnName);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }
                    case SapGuiCommands.GridViewShellCommands.selectColumn:
                        {
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();

                            guiGridView.SelectColumn(columnName);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);

                        }
                    case SapGuiCommands.GridViewShellCommands.deselectColumn:
                        {
                            string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj);
                            SetStageExecutingHandler();

                            guiGridView.DeselectColumn(columnName);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);

                        }
                    case SapGuiCommands.GridViewShellCommands.deleteRows:
                        {
                            string rowNumbers = "";
                            // Only one row index is resolved, so at most one row is deleted per
                            // step.
                            rowNumbers = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGuiObj).ToString();
                            SetStageExecutingHandler();

                            guiGridView.DeleteRows(rowNumbers);
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);

                        }
                    // Runs without any row or column lookup and does not mark the stage as
                    // executing.
                    case SapGuiCommands.GridViewShellCommands.triggerModified:
                        {
                            guiGridView.TriggerModified();
                            return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                        }

                    default:
                        logger.Warn(LogCyvovelContext.SapGui, "Unsupported command: {0}", instruction.SapGuiCommandType);
                        return InstructionExecutePluginResult.BuildResult(false, $"Action {instruction.SapGuiCommandType} is not supported for GridView.", ErrorCodes.RunTimeError);
                }
            }
            catch (TableRowNotFoundException rowEx)
            {
                // The row could not be matched; the exception may carry per-row column mismatches
                // that decide the error code reported.
                logger.Error(rowEx, LogCyvovelContext.SapGui, "Table row not found with mismatch information");

                // Check if there's only one row with mismatch columns
                Dictionary<string, ColumnMismatchInfo> singleRowMismatchDetails = null;
                if (rowEx.MismatchColumnsByRow != null)
                {
                    // The first row with exactly one mismatching column wins, so one clear
                    // mismatch is named; several rows with one mismatch each report only the
                    // first.
                    foreach (var rowKeyValuePair in rowEx.MismatchColumnsByRow)
                    {
                        if (rowKeyValuePair.Value.Count == 1)
                        {
                            singleRowMismatchDetails = rowKeyValuePair.Value;
                            break;
                        }
                    }
                }

                // Build the result message based on single or multiple rows
                var hasMismatch = singleRowMismatchDetails != null && singleRowMismatchDetails.Count > 0;
                var resultText = hasMismatch
                    ? $"Value mismatch detected in the '{singleRowMismatchDetails.First().Value.ColumnName}' column"
                    : "Table found but cell not found";
                // Without a single-column mismatch the step is reported as a row that is beyond
                // the grid's row count.
                var errorCode = hasMismatch ? ErrorCodes.TableCellValueMismatch : ErrorCodes.GridGuiRowNumberIsBiggerThanAmountOfRows;

                var result = InstructionExecutePluginResult.BuildResult(
                    false,
                    resultText,
                    errorCode);

                // Always add all MismatchColumnsByRow (whether single or multiple)
                if (rowEx.MismatchColumnsByRow != null && rowEx.MismatchColumnsByRow.Count > 0)
                {
                    // All mismatch rows are attached even when the text names only one column, so
                    // every difference stays available to the report.
                    result.MismatchColumns = rowEx.MismatchColumnsByRow;
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, "Exception occurred while handling command: {0}", instruction.SapGuiCommandType);
                // Every other exception is reported with the ButtonNotFound code, whatever command
                // actually failed.
                return InstructionExecutePluginResult.BuildResult(
                    false,
                    $"Error executing command {instruction.SapGuiCommandType}: {ex.Message}",
                    ErrorCodes.ButtonNotFound);
            }
        }
        
        /// <summary>
        /// Any GridView shell uses custom capture, whatever command was recorded.
        /// </summary>
        public override bool CanHandleCustomCaptureLogic(SAPFEWSELib.GuiComponent component)
        {
            // Check if the component is a GuiGridView
            if (component.Type != "GuiShell")
                return false;
            var shell = (GuiShell)component;
            if (shell.SubType != "GridView")
                return false;

            return true;
        }

       
        
        /// <summary>
        /// Returns the captured text with a Pass status, or null when anything fails, so callers
        /// must handle a null result.
        /// </summary>
        public override global::PlayerLogic.WebPlayer.CaptureElementInstructionPlayerResult Capture(GuiComponent component, PlayableScriptWebInstruction instruction)
        {

            try
            {
                global::PlayerLogic.WebPlayer.CaptureElementInstructionPlayerResult result = new global::PlayerLogic.WebPlayer.CaptureElementInstructionPlayerResult(InstructionRunStatus.Pass);
                result.LocatorRunStatuses = new Dictionary<Guid, FindElementResultStatus>();
                GuiShell guiShell = component as GuiShell;
                if (guiShell == null)
                    throw new InvalidCastException("Component is not a guiShell");

                GuiGridView guiGridView = guiShell as GuiGridView;
                if (guiGridView == null)
                    throw new InvalidCastException("Component is not a GuiGridView");

                // Case 1: the captured node is not a cell (no table data), capture the text of all rows
                if(!SapGridView.IsCellKey(instruction.SapGuiNodeKey) && instruction.TableRowData == null)
                {
                    logger.Info(LogCyvovelContext.SapGui, "Capture gridview recorded without a cell, capturing all rows text");
                    result.CaptureValue = SapGridView.GetAllRowsText(guiGridView);
                    // Turning the highlight off and back on with no target marks the grid as a
                    // whole.
                    guiGridView.Visualize(false, Type.Missing);
                    guiGridView.Visualize(true, Type.Missing);
                    return result;
                }

                // Case 2: the captured node is a cell, will use it in playback to capture text
                SapGridView sapGridView = new SapGridView(guiGridView, null);
                // The row and column are resolved the same way as during playback, so capture
                // reads the cell a playback step would act on.
                string columnName = _sapGuiGlobalFunctions.GetGuiColumnIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGridView);
                int guiRowIndex = _sapGuiGlobalFunctions.GetGuiRowIndexForGuiGrid(instruction.TableRowData, instruction.TableData, guiGridView, sapGridView);
                result.CaptureValue = guiGridView.GetCellValue(guiRowIndex, columnName);
                
                // Failing to read the cell type only loses the checkbox conversion; the raw value
                // is still returned.
                try
                {
                    // Check if it's checkbox cell type
                    string cellType = guiGridView.GetCellType(guiRowIndex, columnName);
                    if (cellType == "CheckBox") 
                    {
                        // Convert X/blank back to checked/unchecked
                        result.CaptureValue = result.CaptureValue == "X" ? "checked" : "unchecked";
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(LogCyvovelContext.SapGui, "Error in get cell type" + ex.Message);
                }
                
                // getting the text of the cell wont highlight anything in the UI, so we need to visualize it
                
                // GridView row index for visualization may need to be shifted by one
                if (_sapGuiGlobalFunctions.ShouldAdjustGridViewRowIndex())
                {
                    logger.Info(LogCyvovelContext.SapGui, $"Fix row index for GridView: original row={guiRowIndex}, adjusted to={guiRowIndex + 1}");
                    // Only the highlight uses the shifted index; the value was already read with
                    // the unshifted one, for example row 4 is read but "Cell(5,...)" is
                    // highlighted.
                    guiRowIndex++;
                }
                
                // reset the visualization first
                guiGridView.Visualize(false, Type.Missing);
                // highlight the captured cell
                guiGridView.Visualize(true, "Cell(" + guiRowIndex.ToString() + "," + columnName + ")");
       

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Capture gridview " + ex.Message);
            }
            return null;
        }
    }
}
