using NLog;
using CyvovelCommon.Player.PlayableScript;
using System.Linq;
using Cyvovel.Infra.IoC;
using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.Screenshot;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.RecorderLogic.SapGuiInstructions;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using System.Collections.Generic;
using Cyvovel.Infra.Log;
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Cyvovel.SapGui.RecorderLogic.Builders;

/// <summary>
/// Turns recorded SAP GUI events into playable instructions. Each public method builds a base
/// instruction and wraps it in a table instruction when the component belongs to a table, grid or
/// container. Evidence and variables are filled just before every return.
/// </summary>
public class SapGuiInstructionBuilder
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly SapGuiHandler _sapGuiHandler;
    private readonly SapGuiGlobalFunctions _sapGuiGlobalFunctions;
    private readonly SapGuiVariablesBuilder _VariablesBuilder;
    private readonly SapGuiSelectorBuilder _sapGuiSelectorBuilder;
    private readonly ScreenshotManagerForSapGui _screenshotManagerForSapGui;
    public List<string> CommandArray { get; private set; }
    public string Action { get; private set; }

    public SapGuiInstructionBuilder(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions,
        ScreenshotManagerForSapGui screenshotManagerForSapGui)
    {
        _VariablesBuilder = IocContainer.Resolve<SapGuiVariablesBuilder>();
        _sapGuiSelectorBuilder = IocContainer.Resolve<SapGuiSelectorBuilder>();
        _sapGuiHandler = sapGuiHandler;
        _sapGuiGlobalFunctions = sapGuiGlobalFunctions;
        _screenshotManagerForSapGui = screenshotManagerForSapGui;
    }

    /// <summary>
    /// Records a value picked in an opened selection window as text entry into the focused
    /// component.
    /// </summary>
    public PlayableScriptSapGuiInstruction CreateInstructionForOpenWindow(ComponentBaseModel currentFocusedComponent, string openedWindowSelectedValue, GuiVComponent guiComponent)
    {
        var sapGuiInstruction = new PlayableScriptSapGuiInstruction(_screenshotManagerForSapGui)
        {
            ComponentId = currentFocusedComponent.ComponentId,
            ComponentName = currentFocusedComponent.ComponentName,
            ComponentType = currentFocusedComponent.ComponentType,
            ControlVisualDesc = currentFocusedComponent.ControlVisualDesc,
            ComponentValue = openedWindowSelectedValue,
            LabelText = currentFocusedComponent.LabelText,
            IsToAddFindByLabelLocator = currentFocusedComponent.LeftLabelType switch { "GuiLabel" or "GuiTextField" => true, _ => false },
            HighlightRectangle = new System.Drawing.Rectangle(guiComponent.ScreenLeft, guiComponent.ScreenTop, guiComponent.Width, guiComponent.Height),
        };
        sapGuiInstruction.ElementLocationData = BuildLocationData(sapGuiInstruction.HighlightRectangle);
        FillSessionMetadata(sapGuiInstruction);
        sapGuiInstruction.Action = SapGuiCommands.GlobalSapGuiCommands.text.ToString();
        // "SP" is followed by the text action and the selected value. The step is marked
        // immediate, and the table branches below wrap it.
        sapGuiInstruction.CommandArray = ["SP", sapGuiInstruction.Action, sapGuiInstruction.ComponentValue];
        sapGuiInstruction.IsImmediatelyInstruction = true ;

        // The component is looked up again in the live session so its parent can be checked for a
        // table control, a grid or a simple container.
        var tableComponent = _sapGuiGlobalFunctions.GetGuiComponent(currentFocusedComponent.ComponentId, currentFocusedComponent.ComponentName, currentFocusedComponent.ComponentType);
        var guiTableControl = tableComponent.Parent as GuiTableControl;
        if (guiTableControl != null)
        {
            var sapTableControl = _sapGuiHandler.GetOrCreateTableControl(guiTableControl, "");
            var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(sapGuiInstruction, _sapGuiGlobalFunctions);
            playableInstruction.FillTableInformation(tableComponent.Id, sapTableControl, guiTableControl, tableComponent.Name);
            _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
            return playableInstruction;
        }

        var guiGridView = tableComponent as GuiGridView;
        if (guiGridView != null)
        {
            sapGuiInstruction.ComponentSubType = "GridView";
            sapGuiInstruction.Action = SapGuiCommands.GridViewShellCommands.modifyCell.ToString();
            var sapGridView = new SapGridView(guiGridView); 
            var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(sapGuiInstruction, _sapGuiGlobalFunctions);
            playableInstruction.FillTableInformation(guiGridView, sapGridView, guiGridView.CurrentCellRow); 
            _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
            return playableInstruction;
        }

        var simpleContainer = tableComponent.Parent as GuiSimpleContainer;
        // Only ids ending in ']' are cells of a simple container; other children of the container
        // stay plain instructions.
        if (simpleContainer != null && tableComponent.Id.EndsWith("]") == true)
        {
            var sapSimpleContainer = new SAPSimpleContainer(simpleContainer,initHeadersForFictitiousTable:true);
            var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(sapGuiInstruction, _sapGuiGlobalFunctions);
            playableInstruction.FillTableInformation(sapSimpleContainer, tableComponent.Id);
            if (String.IsNullOrEmpty(playableInstruction.ControlVisualDesc))
            {
                try
                {
                    // First throws when no cell is selected. The error is only logged, and the
                    // description stays empty.
                    playableInstruction.ControlVisualDesc = playableInstruction.TableRowData.First(x => x.IsSelected == true).Header;
                }
                catch (Exception e)
                {
                    Logger.Error(LogCyvovelContext.SapGui, $"SAPSimpleContainer ControlVisualDesc is null: {e}");
                }
            }
            _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
            return playableInstruction;
        }
        _VariablesBuilder.FillEvidenceAndVariables(sapGuiInstruction);

        return sapGuiInstruction;
    }

    private bool CheckIfCheckRowInTable(PlayableScriptSapGuiComponentInTableInstruction? instruction)
    {
        var cellData = instruction.TableRowData.FirstOrDefault(x => x.IsSelected == true);
        if(cellData !=null && cellData.ComponentType == CellComponentType.CheckBox)
        {
            // A checkbox counts as a row check only when its header is in the first or second
            // column of the row. FindIndex returns -1 when no header matches, so that case gives
            // false.
            int cellIndex =instruction.TableRowData.FindIndex(x => x.Header == instruction.ControlVisualDesc);
            if (cellIndex == 0 || cellIndex == 1)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Method that create instruction for cyvovel's internal actions 
    /// </summary>
    /// <param name="guiVComponent"> the gui component </param>
    /// <param name="alternativeText"> a param that hold the text to show to the user - if needed </param>
    /// <returns> PlayableScriptSapGuiInstruction </returns>
    public PlayableScriptSapGuiInstruction CreateInstructionForCaptureElement(GuiVComponent guiVComponent, string alternativeText, string nodeKey = "")
    {
        var capturedSapGuiComponent = _sapGuiGlobalFunctions.CreateSapComponent(guiVComponent as GuiComponent);
        var guiSessionInfo = _sapGuiHandler.GuiSession.Info;
        var solsaZaInstruction = new PlayableScriptSapGuiInstruction(_screenshotManagerForSapGui)
        {
            ComponentId = capturedSapGuiComponent.Id,
            ComponentInternalKey = nodeKey,
            ScreenNumber = guiSessionInfo.ScreenNumber,
            Program = guiSessionInfo.Program,
            Transaction = guiSessionInfo.Transaction,
            ComponentType = capturedSapGuiComponent.Type,
            ComponentName = capturedSapGuiComponent.Name,
            ContainerType = capturedSapGuiComponent.ContainerType,
            ComponentValue = String.IsNullOrEmpty(alternativeText) ? (String.IsNullOrEmpty(capturedSapGuiComponent.Text.Trim()) ? NormalizeSpaces(capturedSapGuiComponent.Tooltip.Trim()) : NormalizeSpaces(capturedSapGuiComponent.Text.Trim())) : NormalizeSpaces(alternativeText),
            ComponentSubType = capturedSapGuiComponent.SubType,
            ComponentContainerName = capturedSapGuiComponent.Parent?.Name ?? capturedSapGuiComponent.ParentId.Split('/').Last(),
            IsCaptureElement = true,
            Screenshot = _screenshotManagerForSapGui.Capture(_sapGuiHandler.GuiSession),
            HighlightRectangle = capturedSapGuiComponent.GetHighlightRectangle(nodeKey, guiVComponent)
        };

        solsaZaInstruction.ElementLocationData = BuildLocationData(solsaZaInstruction.HighlightRectangle);
        FillSessionMetadata(solsaZaInstruction);

        // Reading DefaultTooltip throws a COMException for components that have none. The
        // description is then set to null so playback does not fail on it.
        try
        {
            solsaZaInstruction.ControlVisualDesc = capturedSapGuiComponent.DefaultTooltip;
        }
        catch (COMException comEx)
        {
            // when the Gui component (checkbox , radio , switch) is without the  control visual desc we need to set it to null for not getting an error in playback
            solsaZaInstruction.ControlVisualDesc =null;
        }
        
        // Components without text, such as icon-only buttons, are recorded by their icon name.
        solsaZaInstruction.ComponentValue = 
            String.IsNullOrEmpty(solsaZaInstruction.ComponentValue) ? 
            capturedSapGuiComponent.IconName : NormalizeSpaces(solsaZaInstruction.ComponentValue);

        var tableControl = guiVComponent.Parent as GuiTableControl; 
        if (tableControl is not null)
        {
            var sapTableControl = _sapGuiHandler.GetOrCreateTableControl(tableControl, "");
            var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
            playableInstruction.FillTableInformation(capturedSapGuiComponent.Id, sapTableControl, tableControl, capturedSapGuiComponent.Name);
            _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
            return playableInstruction;
        }

        // A GridView can also be captured without a cell.
        // In that case we simply capture the whole grid, exactly like capturing any other element.
        if (guiVComponent is GuiGridView && !SapGridView.IsCellKey(nodeKey))
        {
            Logger.Info(LogCyvovelContext.SapGui, "CreateInstructionForCaptureElement: GuiGridView without a cell, capturing the whole grid");
            // For a whole-grid capture the value is only the alternative text, even when empty;
            // the text or tooltip worked out above is dropped.
            solsaZaInstruction.ComponentValue = alternativeText;
            // The rectangle is rebuilt from the grid's own bounds so the highlight covers the
            // whole grid and not a cell or node, and the location data is recomputed from it.
            solsaZaInstruction.HighlightRectangle = new System.Drawing.Rectangle(capturedSapGuiComponent.ScreenLeft, capturedSapGuiComponent.ScreenTop, capturedSapGuiComponent.Width, capturedSapGuiComponent.Height);
            solsaZaInstruction.ElementLocationData = BuildLocationData(solsaZaInstruction.HighlightRectangle);
            _VariablesBuilder.FillEvidenceAndVariables(solsaZaInstruction);
            return solsaZaInstruction;
        }

        if (guiVComponent is GuiGridView guiGridView)
        {
            Logger.Info(LogCyvovelContext.SapGui, "CreateInstructionForCaptureElement: guiComponent is GuiGridView");
            var sapGridView = new SapGridView(guiGridView);
            var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
            // A grid cell key has the form "Cell(<row>,<column>)", e.g. "Cell(5,MATNR)" gives row
            // 5 and column "MATNR". The earlier IsCellKey guard is what lets parts[1] be read
            // here; if the row text does not parse, row stays 0.
            string[] parts = nodeKey.Split(',');
            int.TryParse(parts[0].Replace("Cell(", ""), out int row);
            string columnName = parts[1].Replace(")", "");
            playableInstruction.ComponentValue = alternativeText;
            // Some sessions report the grid row one higher than the row used at playback, so it is
            // lowered by one: a captured row 5 is stored as 4.
            if (_sapGuiGlobalFunctions.ShouldAdjustGridViewRowIndex())
            {
                Logger.Info(LogCyvovelContext.SapGui, $"Fix row index for GridView: original row={row}, adjusted to={row - 1}");
                row--;
            }
            playableInstruction.FillTableInformation(guiGridView, sapGridView, row, null, columnName);
            _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
            return playableInstruction;
        }

        // APO grid: the captured cursor cell becomes a selectCell instruction.
        if (guiVComponent is GuiApoGrid guiApoGrid)
        {
            // A new wrapper is built only when CreateSapComponent did not already return an APO
            // grid. The cursor cell is read from that wrapper.
            var sapApoGrid = capturedSapGuiComponent as SapApoGrid
                             ?? new SapApoGrid(guiApoGrid, false);
            var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
            var cellValue = ApoGridCellReader.ReadCell(guiApoGrid, sapApoGrid.CurrentCellColumn, sapApoGrid.CurrentCellRow);
            // The step selects the grid cell with the column before the row, matching the cursor
            // cell read above.
            var commandList = new List<string>(4)
            {
                "M",
                "selectCell",
                sapApoGrid.CurrentCellColumn.ToString(),
                sapApoGrid.CurrentCellRow.ToString()
            };

            if (ApoGridTableInfoBuilder.TryFill(playableInstruction, guiApoGrid, sapApoGrid, commandList))
            {
                // An alternative text given by the caller takes precedence over the value read
                // from the cell.
                playableInstruction.ComponentValue = String.IsNullOrEmpty(alternativeText) ? cellValue : alternativeText;

                Logger.Info(LogCyvovelContext.SapGui, $"ApoGrid capture recorded: cursor cell (column {sapApoGrid.CurrentCellColumn}, " +
                            $"row {sapApoGrid.CurrentCellRow}), nodeKey '{nodeKey}', " +
                            $"alternativeText '{alternativeText}', value '{playableInstruction.ComponentValue}'");

                _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
                return playableInstruction;
            }

            Logger.Warn(LogCyvovelContext.SapGui, $"ApoGrid capture: fell back to a plain capture, cursor cell (column {sapApoGrid.CurrentCellColumn}, " +
                        $"row {sapApoGrid.CurrentCellRow}), nodeKey '{nodeKey}'.");
        }

        var simpleContainerParent = guiVComponent.Parent as GuiSimpleContainer;
        if (simpleContainerParent is not null && capturedSapGuiComponent.Id.EndsWith("]") == true)
        {
            var sapSimpleContainer = new SAPSimpleContainer(simpleContainerParent, initHeadersForFictitiousTable: true);
            var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
            playableInstruction.FillTableInformation(sapSimpleContainer, guiVComponent.Id);
            if (String.IsNullOrEmpty(playableInstruction.ControlVisualDesc))
            {
                try
                {
                    playableInstruction.ControlVisualDesc = playableInstruction.TableRowData.First(x => x.IsSelected == true).Header;
                }
                catch (Exception e)
                {
                    Logger.Error(LogCyvovelContext.SapGui, $"SAPSimpleContainer ControlVisualDesc is null: {e}");
                }
            }
            _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
            return playableInstruction;
        }

        // Fix SPA-9574: Main window coordinate-based components need table info for playback
        if (_sapGuiGlobalFunctions.IsMainWindowCoordinateComponent(capturedSapGuiComponent.Id, _sapGuiHandler.GuiSession.ActiveWindow.Id))
        {
            var mainWindowRoot = _sapGuiGlobalFunctions.GetObjectTreeStandardPropertiesSafely(_sapGuiHandler.GuiSession.ActiveWindow.Id);
            if (mainWindowRoot != null)
            {
                var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                playableInstruction.IsGuiTable = false;
                if (playableInstruction.FillMainWindowTableInformation(capturedSapGuiComponent, mainWindowRoot))
                {
                    _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
                    return playableInstruction;
                }
            }
        }

        _VariablesBuilder.FillEvidenceAndVariables(solsaZaInstruction);
        return solsaZaInstruction;
    }

    /// <summary>
    /// Record-time display of an element's location: the element rectangle minus the SAP window origin.
    /// Valid only at 96 DPI; elsewhere no location data is produced.
    /// </summary>
    private ElementLocationData? BuildLocationData(System.Drawing.Rectangle highlightRect)
    {
        // Location data is only produced at 96 DPI; at any other scale null is returned and
        // callers keep a null ElementLocationData.
        if (_sapGuiHandler.SapScreenDPI != 96)
        {
            return null;
        }

        // The origin starts at 0,0 so that, when the window cannot be read, the rectangle's screen
        // coordinates are stored unchanged.
        var windowLeft = 0;
        var windowTop = 0;
        try
        {
            var window = _sapGuiHandler.GuiSession?.ActiveWindow;
            if (window != null)
            {
                windowLeft = window.ScreenLeft;
                windowTop = window.ScreenTop;
            }
        }
        catch
        {
            // window not reachable - keep the 0 offset and use the absolute rectangle as-is
        }

        // The result is relative to the window: an element at screen (340, 260) in a window at
        // (100, 60) is stored at (240, 200). The zoom is always 1.0 because the DPI check above
        // rules out scaling.
        return new ElementLocationData
        {
            ElementX = highlightRect.X - windowLeft,
            ElementY = highlightRect.Y - windowTop,
            ElementWidth = highlightRect.Width,
            ElementHeight = highlightRect.Height,
            BrowserZoomLevel = 1.0f
        };
    }

    /// <summary>
    /// Populates the SAP session metadata (language, UI guideline, screen DPI) on an instruction.
    /// </summary>
    /// <param name="instruction">The instruction to populate.</param>
    private void FillSessionMetadata(PlayableScriptSapGuiInstruction instruction)
    {
        try
        {
            var sessionInfo = _sapGuiHandler.GuiSession.Info;
            instruction.SapLanguage = sessionInfo.Language;
            instruction.SapUiGuideline = sessionInfo.UI_GUIDELINE;
            instruction.SapScreenDpi = _sapGuiHandler.SapScreenDPI;
        }
        catch
        {
            // Session info not reachable - leave the metadata as is.
        }
    }

    /// <summary>
    /// Every run of whitespace, including tabs and line breaks, becomes one space, e.g. "Net\t\n
    /// value" gives "Net value". Leading and trailing space is kept unless trimmed beforehand.
    /// </summary>
    static string NormalizeSpaces(string input)
    {
        return Regex.Replace(input, @"\s+", " ");
    }

    /// <summary>
    /// Builds a step that checks a status bar message. It is flagged as added by the recorder
    /// rather than by the user, and its command list is empty.
    /// </summary>
    public PlayableScriptSapGuiInstruction CreateInstructionForValidateMessage(GuiStatusbar statusbar , SAPStatusbar sapStatusbar , string parameter = "")
    {
        var guiSessionInfo = _sapGuiHandler.GuiSession.Info;
        var solsaZaInstruction = new PlayableScriptSapGuiInstruction(_screenshotManagerForSapGui)
        {
            Action = SapGuiCommands.GuiStatusbarCommands.ShowStatusBar.ToString(),
            CommandArray = new List<string>(), 
            ComponentId = sapStatusbar.Id,
            ScreenNumber = guiSessionInfo.ScreenNumber,
            Program = guiSessionInfo.Program,
            Transaction = guiSessionInfo.Transaction,
            ComponentType = sapStatusbar.Type,
            ComponentName = sapStatusbar.Name,
            ContainerType = sapStatusbar.ContainerType,
            ControlVisualDesc = sapStatusbar.Text,
            Screenshot = _screenshotManagerForSapGui.Capture(_sapGuiHandler.GuiSession),
            AddedByCyvovel = true,
            HighlightRectangle = new System.Drawing.Rectangle(sapStatusbar.ScreenLeft, sapStatusbar.ScreenTop, sapStatusbar.Width, sapStatusbar.Height),
        };
        // The value is the message id joined directly to the message number, both trimmed, with no
        // separator (e.g. "V1" and "123" give "V1123").
        solsaZaInstruction.ComponentValue = statusbar.MessageId.Trim() + statusbar.MessageNumber.Trim();
        FillSessionMetadata(solsaZaInstruction);
        _VariablesBuilder.FillEvidenceAndVariables(solsaZaInstruction);
        return solsaZaInstruction;
    }
    
    /// <summary>
    /// Turns a recorded session change into an instruction. actionInTableType picks which source,
    /// if any, supplies table information for components that are not GUI tables.
    /// </summary>
    public PlayableScriptSapGuiInstruction CreateInstructionForSimpleAction(GuiSessionChangeEntity guiSessionChangeAndAction,
        SapGuiTableType actionInTableType =SapGuiTableType.Unknown)
    {
        // CommandList[1] is the action name and is read without a check, so every command list
        // must hold at least two entries. Later checks also read [2] and [4] for some actions.
        var action = guiSessionChangeAndAction.CommandList[1].ToString();
        var nodeKey = guiSessionChangeAndAction.SAPComponent is SapTree sapTreeComponent ? sapTreeComponent.NodeKey : ""; 
        var solsaZaInstruction = new PlayableScriptSapGuiInstruction(_screenshotManagerForSapGui)
        {
            CommandArray = guiSessionChangeAndAction.CommandList,
            ComponentId = guiSessionChangeAndAction.SAPComponent.Id,
            ComponentInternalKey = nodeKey,
            ItemDesc = (guiSessionChangeAndAction.SAPComponent as SapTree)?.ItemDesc ?? "",
            ScreenNumber = guiSessionChangeAndAction.SAPSession.ScreenNumber,
            Program = guiSessionChangeAndAction.SAPSession.Program,
            Transaction = guiSessionChangeAndAction.SAPSession.SapGuiTransaction,
            ComponentType = guiSessionChangeAndAction.SAPComponent.Type,
            ComponentName = guiSessionChangeAndAction.SAPComponent.Name,
            ContainerType = guiSessionChangeAndAction.SAPComponent.ContainerType,
            ControlVisualDesc = guiSessionChangeAndAction.SAPComponent.ControlVisualDesc,
            ComponentValue = guiSessionChangeAndAction.SAPComponent.ComponentValue,
            ComponentSubType = guiSessionChangeAndAction.SAPComponent.SubType,
            Action = action,
            ActionType = _sapGuiGlobalFunctions.GetActionType(action),
            ComponentContainerName = guiSessionChangeAndAction.SAPComponent.Parent?.Name ?? guiSessionChangeAndAction.SAPComponent.ParentId.Split('/').Last(),
            IsOtherDescription = guiSessionChangeAndAction.SAPComponent.IsOtherDescription,
            IconName = guiSessionChangeAndAction.SAPComponent != null ? guiSessionChangeAndAction.SAPComponent.IconName : "",
            LabelText = guiSessionChangeAndAction.SAPComponent != null ? guiSessionChangeAndAction.SAPComponent.LeftLabelText : "",
            IsToAddFindByLabelLocator = guiSessionChangeAndAction.SAPComponent != null
                && guiSessionChangeAndAction.SAPComponent.LeftLabelType is "GuiLabel" or "GuiTextField",
            HighlightRectangle = guiSessionChangeAndAction.SAPComponent.GetHighlightRectangle(nodeKey)
        };
        solsaZaInstruction.ElementLocationData = BuildLocationData(solsaZaInstruction.HighlightRectangle);
        FillSessionMetadata(solsaZaInstruction);

        if (guiSessionChangeAndAction.SAPComponent.IconName == "B_EXEC" ||
            (action == SapGuiCommands.WindowCommands.sendVKey.ToString() && guiSessionChangeAndAction.CommandList[2] == "8")) // Wait for system respond
        {
            solsaZaInstruction.TimeoutSeconds = 120;
        }
        solsaZaInstruction.Enabled = _sapGuiGlobalFunctions.GetIsEnable(guiSessionChangeAndAction.SAPComponent.Type, action, guiSessionChangeAndAction.SAPComponent.SubType);

        if (guiSessionChangeAndAction.SAPComponent is SAPCheckBox sapCheckBox)
        {
            // The recorded checkbox state arrives as text, so an unticked box is detected by
            // comparing with false.ToString() ("False"); any other value keeps the plain select
            // action.
            if (guiSessionChangeAndAction.CommandList[2] == false.ToString())
            {
                solsaZaInstruction.Action = SapGuiCommands.GuiCheckBoxCommands.Unselected.ToString();
            }
        }
        if (guiSessionChangeAndAction.SAPComponent is SapTree && IsTreeCheckboxUnset(guiSessionChangeAndAction.CommandList))
        {
            solsaZaInstruction.Action = SapGuiCommands.TreeShellCommands.changeCheckboxUnset.ToString();
        }

        if (guiSessionChangeAndAction.SAPComponent is SAPTableControl sapTableControl)
        {
            if (guiSessionChangeAndAction.CommandList[1] == SapGuiCommands.GuiTableControlCommands.getAbsoluteRow.ToString())
            {
                var guiComponentTable = _sapGuiGlobalFunctions.GetGuiComponent(sapTableControl.Id, sapTableControl.Name, sapTableControl.Type) as GuiTableControl;
                int rowNumber = -1;
                // rowNumber stays at -1 when CommandArray[2] is not a number, and the row handling
                // is skipped. TryParse also writes 0 on failure, so a non-numeric entry ends up
                // handled as row 0.
                int.TryParse(solsaZaInstruction.CommandArray[2], out rowNumber);
                if (rowNumber != -1)
                {
                    // The row's selection is read after the click, so a row that is now unselected
                    // means the click cleared it and the step is recorded as an unselect.
                    if (guiComponentTable.GetAbsoluteRow(rowNumber).Selected == false)
                    {
                        // mean that we need ot click it and its === unselect state
                        solsaZaInstruction.Action = SapGuiCommands.GuiTableControlCommands.getAbsoluteRowUnselect.ToString();
                    }
                    // When the scrollbar cannot be read the position stays 0, and the cells are
                    // built as if the table were scrolled to the top.
                    var ScrollPositions = 0;
                    try
                    {
                        ScrollPositions = guiComponentTable.VerticalScrollbar.Position;
                    }
                    catch
                    {
                        // ignored
                    }
                    sapTableControl.InitCells(ScrollPositions);
                    // CellsByRows is keyed by the row number from the command. A row that is
                    // missing gives a default pair, so tableCells comes back null and is handled
                    // below.
                    var tableCells = sapTableControl.CellsByRows?.FirstOrDefault(x => x.Key == rowNumber).Value;
                    var tableCell = tableCells?.FirstOrDefault(c => !string.IsNullOrEmpty(c.properties.Id));
                    if (tableCell == null)
                    {
                        // No selectable cell on this row: play the row itself.
                        Logger.Error(LogCyvovelContext.SapGui, $"getAbsoluteRow: no cell in CellsByRows for row={rowNumber}");
                        _VariablesBuilder.FillEvidenceAndVariables(solsaZaInstruction);
                        return solsaZaInstruction;
                    }
                    else
                    {
                        // need to return table info
                        var playableScriptInstructionTable = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                        playableScriptInstructionTable.FillTableInformation(tableCell.properties.Id, sapTableControl, guiComponentTable, tableCell.properties.Name);
                        _VariablesBuilder.FillEvidenceAndVariables(playableScriptInstructionTable);
                        // The recorded row is located by its index at playback, because a click on
                        // the row selector carries no cell value to match on.
                        playableScriptInstructionTable.TableData.FindRowStrategy = FindRowStrategy.Index;
                        return playableScriptInstructionTable;
                    }
                }
            }
        }

        // A component id ending in ']' is a cell inside the table (e.g. "...[2,5]"), not the table
        // itself. Only those cells get table information.
        var guiSessionParentSapTableControl = guiSessionChangeAndAction.SAPComponent.Parent as SAPTableControl;
        if (guiSessionParentSapTableControl != null && guiSessionChangeAndAction.SAPComponent.Id.EndsWith(']') == true)
        {
            var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
            var guiComponent = _sapGuiGlobalFunctions.GetGuiComponent(guiSessionParentSapTableControl.Id, guiSessionParentSapTableControl.Name, guiSessionParentSapTableControl.Type);
            var guiTableControl = guiComponent as GuiTableControl;
            playableInstruction.FillTableInformation(guiSessionChangeAndAction.SAPComponent.Id, guiSessionParentSapTableControl, guiTableControl, guiSessionChangeAndAction.SAPComponent.Name);
            _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
            return playableInstruction;
        }

        // APO grid cell/row actions get table information; otherwise they fall through to the plain instruction below.
        if (guiSessionChangeAndAction.SAPComponent is SapApoGrid sapApoGrid &&
            ApoGridTableInfoBuilder.IsRowOrCellAction(action))
        {
            var apoGridComponent = _sapGuiGlobalFunctions.GetGuiComponent(sapApoGrid.Id, sapApoGrid.Name, sapApoGrid.Type) as GuiApoGrid;
            if (apoGridComponent != null)
            {
                var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                if (ApoGridTableInfoBuilder.TryFill(playableInstruction, apoGridComponent, sapApoGrid, guiSessionChangeAndAction.CommandList))
                {
                    _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
                    return playableInstruction;
                }

                Logger.Warn(LogCyvovelContext.SapGui, $"ApoGrid record: action '{action}' on {sapApoGrid.Id} fell back to a plain instruction (see the ApoGrid record warning above).");
            }
        }

        if (guiSessionChangeAndAction.SAPComponent is SapGridView sapGridView)
        {
            // Toolbar and context-menu actions refer to the grid as a whole and stay plain
            // instructions. Every other grid action gets table information.
            if (action != SapGuiCommands.GridViewShellCommands.pressToolbarContextButton.ToString() &&
                action != SapGuiCommands.GridViewShellCommands.pressToolbarButton.ToString() &&
                action != SapGuiCommands.GridViewShellCommands.selectContextMenuItem.ToString())
            {
                // For modifyCell the typed value sits at CommandList[4], after the row and column.
                if (guiSessionChangeAndAction.CommandList[1] == SapGuiCommands.GridViewShellCommands.modifyCell.ToString())
                {
                    solsaZaInstruction.ComponentValue = guiSessionChangeAndAction.CommandList[4];
                }
                // For modifyCheckbox the new state sits at CommandList[4]; only "False" turns the
                // step into modifyCheckboxUnset.
                if (guiSessionChangeAndAction.CommandList[1] == "modifyCheckbox")
                {
                    if (guiSessionChangeAndAction.CommandList[4] == false.ToString())
                    {
                        solsaZaInstruction.Action = SapGuiCommands.GridViewShellCommands.modifyCheckboxUnset.ToString();
                    }
                }
                // -1 as the row is passed on unchanged to FillTableInformation together with the
                // command list.
                var parentGuiComponent = _sapGuiGlobalFunctions.GetGuiComponent(sapGridView.Id, sapGridView.Name, sapGridView.Type) as GuiGridView;
                
                // need to return table info
                var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                playableInstruction.FillTableInformation(parentGuiComponent, sapGridView, -1, guiSessionChangeAndAction.CommandList);
                _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
                return playableInstruction;
            }
        }

        var sapSimpleContainer = guiSessionChangeAndAction.SAPComponent.Parent as SAPSimpleContainer;
        if (sapSimpleContainer is not null && guiSessionChangeAndAction.SAPComponent.Id.EndsWith("]") == true)
        {
            var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
            playableInstruction.FillTableInformation(sapSimpleContainer, guiSessionChangeAndAction.SAPComponent.Id);
            if (String.IsNullOrEmpty(playableInstruction.ControlVisualDesc))
            {
                try
                {
                    playableInstruction.ControlVisualDesc = playableInstruction.TableRowData.First(x => x.IsSelected == true).Header;
                }
                catch (Exception e)
                {
                    Logger.Error(LogCyvovelContext.SapGui, $"SAPSimpleContainer ControlVisualDesc is null: {e}");
                }
            }
            _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
            return playableInstruction;
        }

        if (guiSessionChangeAndAction.SAPComponent is SAP_HTMLViewer sap_HTMLViewer)
        {
            if (action == SapGuiCommands.HTMLViewerShellCommands.sapEvent.ToString())
            {
                // Failing to read the HTML viewer is only logged; the sapEvent step is still
                // recorded as a plain instruction.
                try
                {
                    var guiHTMLViewerComponent = _sapGuiGlobalFunctions.GetGuiComponent(sap_HTMLViewer.Id, sap_HTMLViewer.Name, sap_HTMLViewer.Type) as GuiHTMLViewer;
                    string fieldId = "";
                    (solsaZaInstruction.ComponentValue, fieldId) = sap_HTMLViewer.GetComponentInfo(guiSessionChangeAndAction, guiHTMLViewerComponent);
                    solsaZaInstruction.ControlVisualDesc = String.IsNullOrEmpty(sap_HTMLViewer.ControlVisualDesc) ? sap_HTMLViewer.SubType.Trim() : sap_HTMLViewer.ControlVisualDesc;
                    
                    // A non-empty value means the event entered data into a field. The step
                    // becomes sapEventEnterValue and the field id is kept as the "fieldId"
                    // variable for playback.
                    if (!string.IsNullOrEmpty(solsaZaInstruction.ComponentValue))
                    {
                        solsaZaInstruction.Action = "sapEventEnterValue";
                        solsaZaInstruction.Variables.Add(new PlayableScriptVariable() { Name = "fieldId", Value = fieldId });
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, LogCyvovelContext.SapGui, "Error on change gui session");
                }
            }
        }

        // Table that is not a guiTace - TableInformation is in WindowRoot and not in guiVComponent
        if (actionInTableType == SapGuiTableType.MainWindowTable && guiSessionChangeAndAction.SAPComponent.Id.EndsWith("]") == true)
        {
            // A sendVKey acts on the window, not on a cell, so it skips main-window table lookup
            // even when the focused id ends in ']'.
            if (action != SapGuiCommands.WindowCommands.sendVKey.ToString())
            {
                var mainWindowRoot = _sapGuiGlobalFunctions.GetObjectTreeStandardPropertiesSafely(guiSessionChangeAndAction.SAPSession.ActiveWindow.Id);
                if (mainWindowRoot != null)
                {
                    var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                    playableInstruction.IsGuiTable = false;
                    // When the main-window tree cannot place the component, the code falls through
                    // and the plain instruction is returned.
                    if (playableInstruction.FillMainWindowTableInformation(guiSessionChangeAndAction.SAPComponent, mainWindowRoot))
                    {
                        var IsCheckRowInTable = CheckIfCheckRowInTable(playableInstruction);
                        _VariablesBuilder.FillEvidenceAndVariables(playableInstruction, IsCheckRowInTable);
                        return playableInstruction;
                    }
                }
            }
        }

        // Table that is not a guiTace - TableInformation is in internalWindowTreeJson and not in guiVComponent
        if (actionInTableType == SapGuiTableType.InternalWindowJsonTree && guiSessionChangeAndAction.SAPComponent.Id.EndsWith("]") == true)
        {
            if (action != SapGuiCommands.WindowCommands.sendVKey.ToString())
            {
                var internalWindowRoot = _sapGuiGlobalFunctions.DeserializeWithLog(guiSessionChangeAndAction.InternalWindowJsonTree);
                if (internalWindowRoot != null)
                {
                    var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                    playableInstruction.IsGuiTable = false;
                    // Unlike the main-window case, the result of filling from the internal window
                    // tree is not checked, so the table instruction is always returned once the
                    // tree deserializes.
                    playableInstruction.FillInternalWindowInformation(guiSessionChangeAndAction.SAPComponent, internalWindowRoot);
                    bool IsCheckRowInTable = CheckIfCheckRowInTable(playableInstruction);
                    _VariablesBuilder.FillEvidenceAndVariables(playableInstruction, IsCheckRowInTable);
                    return playableInstruction;
                }
            }
        }

        // Components marked IsOtherDescription pass true to FillEvidenceAndVariables, the same
        // flag used for row checks in tables.
        if (solsaZaInstruction.IsOtherDescription)
        {
            _VariablesBuilder.FillEvidenceAndVariables(solsaZaInstruction, true);
        }
        else
        {
            _VariablesBuilder.FillEvidenceAndVariables(solsaZaInstruction);
        }

        return solsaZaInstruction;
    }

    private static bool IsTreeCheckboxUnset(List<string> commandList)
    {
        // The Count check comes after commandList[1] is read, so it only protects index 4: a tree
        // changeCheckbox with four or fewer entries yields false instead of throwing.
        return commandList[1] == SapGuiCommands.TreeShellCommands.changeCheckbox.ToString()
            && commandList.Count > 4
            && commandList[4] == false.ToString();
    }

    /// <summary>
    /// Builds a systemFocus warning step for a component that received focus without a recorded
    /// action. When the component sits in a table, the step carries table information.
    /// </summary>
    public PlayableScriptSapGuiInstruction CreateInstructionForSystemFocus(SAPVComponent sapVComponent, Root? mainWindowRoot = null,
        int? tableScrollPositionBeforeNavigation = null)
    {
        var guiSessionInfo = _sapGuiHandler.GuiSession.Info;
        var solsaZaInstruction = new PlayableScriptSapGuiInstruction(_screenshotManagerForSapGui)
        {
            CommandArray = [],
            ComponentId = sapVComponent.Id,
            ScreenNumber = guiSessionInfo.ScreenNumber,
            Program = guiSessionInfo.Program,
            Transaction = guiSessionInfo.Transaction,
            ComponentType = sapVComponent.Type,
            ComponentName = sapVComponent.Name,
            ContainerType = sapVComponent.ContainerType,
            LabelText = sapVComponent.LeftLabelText,
            IsToAddFindByLabelLocator = sapVComponent.LeftLabelType is "GuiLabel" or "GuiTextField",
            ControlVisualDesc = sapVComponent.ControlVisualDesc,
            ComponentValue = sapVComponent.ComponentValue,
            Action = SapGuiCommands.GlobalSapGuiCommands.systemFocus.ToString(),
            IsWarning = true
        };
        FillSessionMetadata(solsaZaInstruction);
        try
        {
            if (sapVComponent.Parent is SAPTableControl sapTableControl)
            {
                GuiTableControl? guiComponentTable = null;
                try
                {
                    guiComponentTable = _sapGuiGlobalFunctions.GetGuiComponent(sapTableControl.Id, sapTableControl.Name, sapTableControl.Type) as GuiTableControl;
                }
                catch (Exception compEx)
                {
                    Logger.Warn(LogCyvovelContext.SapGui, "CreateInstructionForSystemFocus: GetGuiComponent failed (window may be closed): " + compEx.Message);
                }
                // Table window is closed, so use the details we captured at instruction start.
                // But first make sure the snapshot produces real table data - an empty
                // instruction is worse than the plain step we keep otherwise.
                if (guiComponentTable == null && tableScrollPositionBeforeNavigation != null)
                {
                    Logger.Info(LogCyvovelContext.SapGui, "CreateInstructionForSystemFocus: table not on screen, using state captured at StartRequest");
                    var snapshotInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                    snapshotInstruction.FillTableInformation(sapVComponent.Id, sapTableControl, null, sapVComponent.Name, tableScrollPositionBeforeNavigation);
                    if (snapshotInstruction.TableData != null && snapshotInstruction.TableRowData?.Count > 0)
                    {
                        _VariablesBuilder.FillEvidenceAndVariables(snapshotInstruction);
                        return snapshotInstruction;
                    }
                    Logger.Warn(LogCyvovelContext.SapGui, "CreateInstructionForSystemFocus: snapshot produced no table data, falling back to plain systemFocus");
                }
                if (guiComponentTable == null)
                {
                    string columnName = _sapGuiGlobalFunctions.GetNameOfColumn(sapVComponent.Id, sapVComponent.Name);
                    // The column is matched when the column name contains the table column's key.
                    // If nothing matches, FirstOrDefault returns a default tuple whose Item2 is
                    // null, and the description is left as it was.
                    var sapColumn = sapTableControl.Columns.FirstOrDefault(c => columnName.Contains(c.Item1));
                    if (sapColumn.Item2 != null)
                        solsaZaInstruction.ControlVisualDesc = sapColumn.Item2.Title;
                    _VariablesBuilder.FillEvidenceAndVariables(solsaZaInstruction);
                    return solsaZaInstruction;
                }
                // Window still open - reset the updated content flag
                if (tableScrollPositionBeforeNavigation != null)
                {
                    sapTableControl.FlagUpdatedContent = false;
                }
                var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                playableInstruction.FillTableInformation(sapVComponent.Id, sapTableControl, guiComponentTable, sapVComponent.Name);
                _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
                return playableInstruction;
            }

            var sapSimpleContainer = sapVComponent.Parent as SAPSimpleContainer;
            if(sapSimpleContainer is not  null && sapVComponent.Id.EndsWith("]") == true)
            {
                var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                playableInstruction.FillTableInformation(sapSimpleContainer, sapVComponent.Id);
                if (String.IsNullOrEmpty(playableInstruction.ControlVisualDesc))
                {
                    try
                    {
                        playableInstruction.ControlVisualDesc = playableInstruction.TableRowData.First(x => x.IsSelected == true).Header;
                    }
                    catch (Exception e)
                    {
                        Logger.Error(LogCyvovelContext.SapGui, $"SAPSimpleContainer ControlVisualDesc is null: {e}");
                    }
                }
                _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
                return playableInstruction;
            }

            // Table that is not a guiTace - TableInformation is in WindowRoot and not in guiVComponent
            if (mainWindowRoot != null && sapVComponent.Id.EndsWith("]") == true)
            {
                var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
                playableInstruction.IsGuiTable = false;
                if (playableInstruction.FillMainWindowTableInformation(sapVComponent, mainWindowRoot))
                {
                    bool IsCheckRowInTable = CheckIfCheckRowInTable(playableInstruction);
                    _VariablesBuilder.FillEvidenceAndVariables(playableInstruction, IsCheckRowInTable); 
                    return playableInstruction;
                }
            }
        }
        catch (Exception e)
        { 
            Logger.Error(e, LogCyvovelContext.SapGui, "Create Instruction For System Focus - Fill table information");
        }

        _VariablesBuilder.FillEvidenceAndVariables(solsaZaInstruction);
        return solsaZaInstruction;
    }

    /// <summary>
    /// Always returns a table instruction built from the internal window tree. The session values
    /// come from the given SAPSession, not from the live session.
    /// </summary>
    public PlayableScriptSapGuiInstruction CreateInstructionForSystemFocusInInternalWindow(SAPVComponent sapVComponent, Root internalWindowRoot, SAPSession sapSession)
    {
        var solsaZaInstruction = new PlayableScriptSapGuiInstruction(_screenshotManagerForSapGui)
        {
            CommandArray = [],
            ComponentId = sapVComponent.Id,
            ScreenNumber = sapSession.ScreenNumber,
            Program = sapSession.Program,
            Transaction = sapSession.SapGuiTransaction,
            ComponentType = sapVComponent.Type,
            ComponentName = sapVComponent.Name,
            ContainerType = sapVComponent.ContainerType,
            ControlVisualDesc = sapVComponent.ControlVisualDesc,
            ComponentValue = sapVComponent.ComponentValue,
            LabelText = sapVComponent.LeftLabelText,
            IsToAddFindByLabelLocator = sapVComponent.LeftLabelType is "GuiLabel" or "GuiTextField",
            Action = SapGuiCommands.GlobalSapGuiCommands.systemFocus.ToString(),
            HighlightRectangle = sapVComponent.GetHighlightRectangle(""),
            IsWarning = true
        };
        FillSessionMetadata(solsaZaInstruction);
        var playableInstruction = new PlayableScriptSapGuiComponentInTableInstruction(solsaZaInstruction, _sapGuiGlobalFunctions);
        playableInstruction.IsGuiTable = false;
        playableInstruction.FillInternalWindowInformation(sapVComponent, internalWindowRoot);
        _VariablesBuilder.FillEvidenceAndVariables(playableInstruction);
        return playableInstruction;
    }
}
