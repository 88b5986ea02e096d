using NLog;
using Cyvovel.SapGui.EnumsAndConst;
using static Cyvovel.SapGui.EnumsAndConst.SapGuiCommands;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.Infra.Data.Enums;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler;

/// <summary>
/// Replays steps on a SAP GUI table control: reading a cell, selecting or deselecting an absolute
/// row or a column, selecting or deselecting all columns and opening the layout dialog.
/// </summary>
public class GuiTableControlPlayingHandler : BaseGuiComponentPlayingHandler
{
    protected readonly GuiComponentLocatorHelper _guiComponentLocatorHelper;
    protected readonly GuiComponentLocatorInTableHelper _guiComponentLocatorInTableHelper;

    public GuiTableControlPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions,
        GuiComponentLocatorInTableHelper guiComponentLocatorInTableHelper,
        GuiComponentLocatorHelper guiComponentLocatorHelper
    ) : base(
        sapGuiHandler,
        sapGuiGlobalFunctions)
    {
        _guiComponentLocatorHelper = guiComponentLocatorHelper;
        _guiComponentLocatorInTableHelper = guiComponentLocatorInTableHelper;
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiTableControl")
            return false;

        return Enum.TryParse(instruction.SapGuiCommandType, out GuiTableControlCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction,
        string selectedValue, CancellationToken token)
    {
        if (component is not GuiTableControl guiTableControl)
            throw new InvalidCastException("Component is not a GuiTableControl");
        if (Enum.Parse(typeof(GuiTableControlCommands), instruction.SapGuiCommandType) is
            GuiTableControlCommands commandType)
            switch (commandType)
            {
                case GuiTableControlCommands.getCell:
                    // A value that is not a number targets row 0; the cell is always taken from
                    // column 0.
                    _ = int.TryParse(selectedValue, out int rowIndex);
                    SetStageExecutingHandler();
                    guiTableControl.GetCell(rowIndex, 0);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiTableControlCommands.getAbsoluteRow:
                    try
                    {
                        int gui_rowIndex = 0;
                        bool isValid = int.TryParse(selectedValue, out gui_rowIndex);
                        // When the step carries TableRowData, the row is found from the recorded
                        // row data and overrides the number in selectedValue.
                        if (instruction.TableRowData != null)
                        {
                            SAPTableControl sAPTableControl =
                                _sapGuiHandler.GetOrCreateTableControl(guiTableControl, "");
                            gui_rowIndex = _guiComponentLocatorInTableHelper
                                .GetGuiRowIndexForGuiTable(instruction.TableRowData, instruction.TableData,
                                    sAPTableControl);
                        }

                        // The table is looked up again through the locator and the row is selected
                        // on that result; if the locator finds nothing, the step ends as Failed.
                        var (foundComponent, actionResult) =
                            await _guiComponentLocatorHelper.GetComponentForInstruction(instruction, token);
                        if (foundComponent is not null)
                        {
                            GuiTableControl foundTableControl = foundComponent as GuiTableControl;
                            try
                            {
                                SetStageExecutingHandler();
                                GuiTableRow guiTableRow = foundTableControl.GetAbsoluteRow(gui_rowIndex);
                                // A null row means the index does not exist in the table.
                                if (guiTableRow is not null)
                                {
                                    guiTableRow.Selected = true;
                                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                                }
                                else
                                {
                                    return InstructionExecutePluginResult.BuildResult(false, "No such row number",
                                        ErrorCodes.PlatformActionFailed);
                                }
                            }
                            catch (COMException)
                            {
                                // One retry after a COM error: the stage goes back to
                                // before-execution, waits 300 ms and tries again; any failure on
                                // the second try ends the step with the row number in the message.
                                SetStageBeforeExecution();
                                await Task.Delay(300);
                                try
                                {
                                    SetStageExecutingHandler();
                                    GuiTableRow retriedRow = foundTableControl.GetAbsoluteRow(gui_rowIndex);

                                    retriedRow.Selected = true;
                                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                                }
                                catch
                                {
                                    return InstructionExecutePluginResult.BuildResult(false,
                                        $"Row selection failed for absolute row {gui_rowIndex}",
                                        ErrorCodes.PlatformActionFailed);
                                }
                            }
                        }
                    }
                    catch (COMException e)
                    {
                        // Only COM error code 613 gets the "No such row number" message; other COM
                        // errors fall through to a plain Failed result. Non-COM exceptions
                        // propagate.
                        if (e.ErrorCode == (int)SapGuiErrorCodes.InvalidArgument)
                        {
                            return InstructionExecutePluginResult.BuildResult(false, "No such row number",
                                ErrorCodes.PlatformActionFailed);
                        }
                    }

                    return new InstructionExecutePluginResult(InstructionRunStatus.Failed);
                case GuiTableControlCommands.getAbsoluteRowUnselect:
                    try
                    {
                        bool isValid = int.TryParse(selectedValue, out int gui_rowIndex);
                        if (instruction.TableRowData != null)
                        {
                            SAPTableControl sAPTableControl =
                                _sapGuiHandler.GetOrCreateTableControl(guiTableControl, "");
                            gui_rowIndex = _guiComponentLocatorInTableHelper
                                .GetGuiRowIndexForGuiTable(instruction.TableRowData, instruction.TableData,
                                    sAPTableControl);
                        }

                        // Scroll position is derived from the target row and the control's row
                        // count. Example: row 25 with 10 rows gives 15, so Position becomes 16;
                        // row 8 gives -2, so Position resets to 0.
                        int scrollSetPosition = gui_rowIndex - guiTableControl.Rows.Count;
                        if (scrollSetPosition <= 0)
                        {
                            guiTableControl.VerticalScrollbar.Position = 0;
                        }
                        else
                        {
                            guiTableControl.VerticalScrollbar.Position = scrollSetPosition + 1;
                        }

                        // Looked up again after scrolling; the row is deselected on the found
                        // table, not on the component passed in. If nothing is found, the step is
                        // Failed.
                        var (foundComponent, actionResult) =
                            await _guiComponentLocatorHelper.GetComponentForInstruction(instruction, token);
                        if (foundComponent is not null)
                        {
                            GuiTableControl foundTableControl = foundComponent as GuiTableControl;
                            SetStageExecutingHandler();
                            foundTableControl.GetAbsoluteRow(gui_rowIndex).Selected = false;
                            return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                        }
                    }
                    catch (COMException e)
                    {
                        // Same error mapping as the select path: code 613 gives "No such row
                        // number", any other COM error a plain Failed.
                        if (e.ErrorCode == (int)SapGuiErrorCodes.InvalidArgument)
                        {
                            return InstructionExecutePluginResult.BuildResult(false, "No such row number",
                                ErrorCodes.PlatformActionFailed);
                        }
                    }

                    return new InstructionExecutePluginResult(InstructionRunStatus.Failed);
                // These three act on the component passed in and pass whenever the COM call does
                // not throw.
                case GuiTableControlCommands.deselectAllColumns:
                    SetStageExecutingHandler();
                    guiTableControl.DeselectAllColumns();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiTableControlCommands.configureLayout:
                    SetStageExecutingHandler();
                    guiTableControl.ConfigureLayout();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiTableControlCommands.selectAllColumns:
                    SetStageExecutingHandler();
                    guiTableControl.SelectAllColumns();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiTableControlCommands.selectCulomn:
                    try
                    {
                        // A non-numeric value targets column 0, and the index is zero-based for
                        // ElementAt. Example: column 12 with 5 columns gives 7, so the horizontal
                        // Position becomes 8; any index up to the column count resets it to 0.
                        bool isValid = int.TryParse(selectedValue, out int columnIndex);
                        int scrollSetPosition = columnIndex - guiTableControl.Columns.Count;
                        if (scrollSetPosition <= 0)
                        {
                            guiTableControl.HorizontalScrollbar.Position = 0;
                        }
                        else
                        {
                            guiTableControl.HorizontalScrollbar.Position = scrollSetPosition + 1;
                        }

                        var (foundComponent, actionResult) =
                            await _guiComponentLocatorHelper.GetComponentForInstruction(instruction, token);
                        if (foundComponent is not null)
                        {
                            GuiTableControl foundTableControl = foundComponent as GuiTableControl;
                            SetStageExecutingHandler();
                            // ElementAt walks the Columns of the freshly located table; an index
                            // past its end throws ArgumentOutOfRangeException, which this catch
                            // does not handle.
                            foundTableControl.Columns.ElementAt(columnIndex).Selected = true;
                            return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                        }
                    }
                    catch (COMException e)
                    {
                        // Column errors reuse the row message: code 613 reports "No such row
                        // number".
                        if (e.ErrorCode == (int)SapGuiErrorCodes.InvalidArgument)
                        {
                            return InstructionExecutePluginResult.BuildResult(false, "No such row number",
                                ErrorCodes.PlatformActionFailed);
                        }
                    }

                    return new InstructionExecutePluginResult(InstructionRunStatus.Failed);
                case GuiTableControlCommands.unselectCulomn:
                    try
                    {
                        // Same parsing and scroll arithmetic as selectCulomn; a non-numeric value
                        // targets column 0.
                        bool isValid = int.TryParse(selectedValue, out int columnIndex);
                        int scrollSetPosition = columnIndex - guiTableControl.Columns.Count;
                        if (scrollSetPosition <= 0)
                        {
                            guiTableControl.HorizontalScrollbar.Position = 0;
                        }
                        else
                        {
                            guiTableControl.HorizontalScrollbar.Position = scrollSetPosition + 1;
                        }

                        var (foundComponent, actionResult) =
                            await _guiComponentLocatorHelper.GetComponentForInstruction(instruction, token);
                        if (foundComponent is not null)
                        {
                            GuiTableControl foundTableControl = foundComponent as GuiTableControl;
                            SetStageExecutingHandler();
                            foundTableControl.Columns.ElementAt(columnIndex).Selected = false;
                            return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                        }
                    }
                    catch (COMException e)
                    {
                        // Same mapping as above; other COM errors fall through to a plain Failed
                        // result.
                        if (e.ErrorCode == (int)SapGuiErrorCodes.InvalidArgument)
                        {
                            return InstructionExecutePluginResult.BuildResult(false, "No such row number",
                                ErrorCodes.PlatformActionFailed);
                        }
                    }

                    return new InstructionExecutePluginResult(InstructionRunStatus.Failed);
            }

        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiTableControl.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
