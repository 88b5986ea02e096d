using NLog;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using Cyvovel.SapGui.Screenshot;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.Utils;
using PlayerLogic.WebPlayer.WebSelectors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvovel.SapGui.PlayerLogic
{
    public class GuiComponentLocatorHelper
    {
        private SapGuiHandler _sapGuiHandler;
        private SapGuiGlobalFunctions _sapGuiGlobalFunctions;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private GuiComponentLocatorInTableHelper _guiComponentLocatorInTableHelper;
        private SapGuiSelectorBuilder _sapGuiSelectorBuilder;
        private SapGuiAIPlayer _sapGuiAIPlayer;
        private ScreenshotManagerForSapGui _screenshotManagerForSapGui;
        public Dictionary<Guid, string> LastLocatorMessages { get; private set; }
        public GuiComponentLocatorHelper(SapGuiHandler _sapGuiHandler, SapGuiGlobalFunctions _sapGuiGlobalFunctions, GuiComponentLocatorInTableHelper _guiComponentLocatorInTableHelper, SapGuiSelectorBuilder _sapGuiSelectorBuilder, SapGuiAIPlayer sapGuiAIPlayer, ScreenshotManagerForSapGui _screenshotManagerForSapGui)
        {
            this._sapGuiHandler = _sapGuiHandler;
            this._sapGuiGlobalFunctions = _sapGuiGlobalFunctions;
            this._guiComponentLocatorInTableHelper = _guiComponentLocatorInTableHelper;
            this._sapGuiSelectorBuilder = _sapGuiSelectorBuilder;
            this._sapGuiAIPlayer = sapGuiAIPlayer;
            this._screenshotManagerForSapGui = _screenshotManagerForSapGui;
            this.LastLocatorMessages = new Dictionary<Guid, string>();
        }
        public async Task<(SAPFEWSELib.GuiComponent?, InstructionExecutePluginResult?)> GetComponentForInstruction(PlayableScriptWebInstruction sapInstruction, CancellationToken token, InstructionConfiguration? instructionConfig = null)
        {
            // AI fields from a previous execution of this instruction are cleared before any
            // lookup. This keeps a stale AiSapGuiTableType from affecting this run.
            ResetAiFields(sapInstruction);
            // Messages are per call. A new dictionary replaces the old one, so references taken by
            // callers earlier keep the previous run's messages.
            this.LastLocatorMessages = new Dictionary<Guid, string>();
            SAPFEWSELib.GuiComponent? guiComponent = null;
            // Enabled selectors are tried in list order. The first one that resolves wins, and
            // table processing runs on it even if that later yields null.
            foreach (var sapComponent in sapInstruction.Selectors.Where(x => x.IsEnabled == true))
            {

                guiComponent = GetGuiComponentBySelector(sapComponent, sapInstruction);
                if (guiComponent != null)
                {
                    return await ProcessComponentForTable(guiComponent, sapInstruction);
                }
            }
            //if user edited the main locator, we need to find the component by the main locator
            if (string.IsNullOrEmpty(sapInstruction.scriptBuilderVersion))
            {
                WebSelector sapComponent = new WebSelector();
                sapComponent.Type = SelectorType.StandardPropertiesSelector;
                sapComponent.ComponentName = sapInstruction.SapGuiComponentName;
                sapComponent.ComponentType = sapInstruction.SapGuiComponentType;
                guiComponent = GetGuiComponentBySelector(sapComponent, sapInstruction);
            }

            if (guiComponent != null)
            {
                return await ProcessComponentForTable(guiComponent, sapInstruction);
            }

            // The AI fallback needs both the run configuration and the instruction to allow it.
            // Without a configuration it never runs.
            if (guiComponent == null && instructionConfig != null && instructionConfig.UseAiFallback && sapInstruction.UseAiPlaybackSelfHealing)
            {
                return await CreateSAPSelectorsAndFindComponentDuringPlay(sapInstruction, token);
            }
            else
            {
                return (guiComponent, null);
            }
        }

        public async Task<(SAPFEWSELib.GuiComponent?, InstructionExecutePluginResult?)> CreateSAPSelectorsAndFindComponentDuringPlay(PlayableScriptWebInstruction sapInstruction, CancellationToken token)
        {
            try
            {

                var scrStr = this.GetCurrentSapScreenshot();
                var jsonStr = this.GetCurrentSapJson();
                sapInstruction = await _sapGuiAIPlayer.CreateSAPLocatorsWithAI(sapInstruction, jsonStr, scrStr, token);

                if (sapInstruction != null && sapInstruction.Selectors != null)
                {
                    foreach (var sapComponent in sapInstruction.Selectors.Where(x => x.IsEnabled == true))
                    {
                        SAPFEWSELib.GuiComponent? guiComponent = GetGuiComponentBySelector(sapComponent, sapInstruction);
                        if (guiComponent != null)
                        {
                            SapGuiTableType? tmpAiTableType = null;
                            if (sapInstruction.TableData != null && sapInstruction.AiSapGuiTableType != null)
                            {
                                // The AI may classify the table differently from the recording.
                                // Its table type is swapped in for the table lookup only.
                                tmpAiTableType = sapInstruction.TableData.SapGuiTableType;
                                sapInstruction.TableData.SapGuiTableType = sapInstruction.AiSapGuiTableType.Value;
                            }
                            //if need to perform GetGuiComponentForTable after AI locator
                            (SAPFEWSELib.GuiComponent?, InstructionExecutePluginResult?) result;
                            try
                            {
                                result = await ProcessComponentForTable(guiComponent, sapInstruction);
                            }
                            finally
                            {
                                // Restores the recorded table type, also when the table lookup
                                // throws, so the instruction is left as it was for later runs. The
                                // restore happens only if a swap was made.
                                if (tmpAiTableType != null)
                                {
                                    sapInstruction.TableData.SapGuiTableType = tmpAiTableType.Value;
                                }
                            }
                            guiComponent = result.Item1;
                            if (guiComponent != null)
                            {
                                return (guiComponent, new InstructionExecutePluginResult(InstructionRunStatus.Success));
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, "CreateSAPSelectorsAndFindComponentDuringPlay:");
                // A cancelled token is reported as a timeout with APP_STOP_PLAY. Any other
                // exception falls through to the plain not-found result.
                if (token.IsCancellationRequested)
                {
                    return (null, InstructionExecutePluginResult.BuildResult(false, "Play instruction timed out", ErrorCodes.APP_STOP_PLAY));
                }
            }

            // On any failure path the AI-written fields are cleared, so a failed attempt leaves no
            // AI locator data on the instruction.
            ResetAiFields(sapInstruction);
            return (null, null);
        }

        private void ResetAiFields(PlayableScriptWebInstruction sapInstruction)
        {
            // Clear AI-generated fields added by CreateSAPLocatorsWithAI during the execution 
            if (sapInstruction == null)
                return;

            sapInstruction.AiSapGuiComponentName = null;
            sapInstruction.AiSapGuiComponentType = null;
            sapInstruction.AiSapGuiComponentSubType = null;
            sapInstruction.AiSapGuiCommandType = null;

            sapInstruction.AiSapGuiTableType = null;
        }

        public string GetCurrentSapJson()
        {

            string[] attributes = { "Id", "Type", "Name", "IconName", "Text", "Tooltip", "subType" };
            // Without a session the window id is "", and the tree is requested for that id.
            string window = this._sapGuiHandler?.GuiSession?.ActiveWindow.Id ?? "";
            return _sapGuiGlobalFunctions.GetObjectTreeStringSafely(attributes, window);
        }

        public string GetCurrentSapScreenshot()
        {
            if (_sapGuiHandler.GuiSession != null)
            {
                var screenShotInfo = _screenshotManagerForSapGui.Capture(_sapGuiHandler.GuiSession);
              
                if (screenShotInfo != null)
                {
                    // The screenshot is returned as the Bitmap string. Any missing session or
                    // capture gives "".
                    return screenShotInfo?.Bitmap ?? "";
                }
            }

            return string.Empty;
        }

        private async Task<(SAPFEWSELib.GuiComponent?, InstructionExecutePluginResult?)> ProcessComponentForTable(SAPFEWSELib.GuiComponent guiComponent, PlayableScriptWebInstruction sapInstruction)
        {
            if (sapInstruction.TableData != null)
                return await GetGuiComponentInTable(guiComponent, sapInstruction);
            else
                return (guiComponent, null);
        }

        private (SAPFEWSELib.GuiComponent?, InstructionExecutePluginResult?) GetGuiComponentForMainWindowTable(List<CellData> tableRowData, TableData tableData, PlayableScriptWebInstruction sapInstruction)
        {
            try
            {
                // Without a key cell the recorded TableXpath is used as a direct id. An empty
                // TableXpath means not found.
                var idCell = tableRowData?.FirstOrDefault(x => x.IsIdCell);
                if (idCell == null)
                {
                    // No key cell - fall back to the cell XPath recorded for the table, if any
                    var fallbackXPath = tableData?.TableXpath;
                    if (string.IsNullOrEmpty(fallbackXPath))
                        return (null, null);
                    return (GetGuiComponentBySelector(new WebSelector()
                    {
                        Type = SelectorType.XPath,
                        Value = fallbackXPath
                    }, sapInstruction), null);
                }

                var window = _sapGuiGlobalFunctions.GetObjectTreeStandardPropertiesSafely(_sapGuiHandler.GuiSession!.ActiveWindow.Id);
                var windowChild = window?.children?.FirstOrDefault();
                // The first child of the window tree is the container whose children are grouped
                // into lines. A missing child means there is nothing to search.
                if (windowChild == null)
                    return (null, null);

                var childrenByRow = _sapGuiGlobalFunctions.GroupChildrenByLineNumber(windowChild);
                int columnNumber = GetColumnNumberForMainWindowTable(tableRowData!, tableData!, childrenByRow);
                if (columnNumber < 0)
                {
                    logger.Info(LogCyvovelContext.SapGui, "MainWindowTable: could not resolve target column");
                    return (null, null);
                }

                int labelColumn = tableData!.DefaultIdColumnOrder ?? 0;
                int rowNumber = GetRowNumberForMainWindowTable(tableRowData!, tableData!, childrenByRow, labelColumn, windowChild, columnNumber);
                if (rowNumber < 0)
                {
                    logger.Info(LogCyvovelContext.SapGui, $"MainWindowTable: could not resolve target row (strategy={tableData.FindRowStrategy})");
                    return (null, null);
                }

                // Cells are matched by the "[column,row]" fragment in their id. The first id
                // containing it is used.
                var child = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(windowChild, $"[{columnNumber},{rowNumber}]").FirstOrDefault();
                if (child == null)
                {
                    logger.Info(LogCyvovelContext.SapGui, $"MainWindowTable: no component found at [{columnNumber},{rowNumber}]");
                    return (null, null);
                }

                var guiComponent = GetGuiComponentBySelector(new WebSelector()
                {
                    Type = SelectorType.XPath,
                    Value = child.properties.Id
                }, sapInstruction);
                // The live id is tried first. If the component cannot be fetched by it, the name
                // and type read from the tree are tried.
                if (guiComponent == null)
                {
                    guiComponent = GetGuiComponentBySelector(new WebSelector()
                    {
                        Type = SelectorType.StandardPropertiesSelector,
                        ComponentName = child.properties.Name,
                        ComponentType = child.properties.Type
                    }, sapInstruction);
                }

                return (guiComponent, null);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, "Error in GetGuiComponentForMainWindowTable");
                return (null, null);
            }
        }

        private int GetColumnNumberForMainWindowTable(List<CellData> tableRowData, TableData tableData, Dictionary<int, List<Child>> childrenByRow)
        {
            if (tableData.ColumnSelectionMode == ColumnSelectionMode.ByIndex)
            {
                // Positional target: zero-based column index - no header text involved
                int columnIndex = tableData.SelectedColumnIndex ?? 0;
                var cell = tableRowData?.ElementAtOrDefault(columnIndex);
                if (!string.IsNullOrEmpty(cell?.Id))
                    return _sapGuiGlobalFunctions.GetLocationInTable(cell.Id).Item1;
                logger.Info(LogCyvovelContext.SapGui, $"MainWindowTable: ByIndex idx={columnIndex} not found in tableRowData (count={tableRowData?.Count})");
                return -1;
            }

            // Preferred: a generic "Col. N" header of the selected cell names the column directly
            var selectedCell = tableRowData?.FirstOrDefault(x => x.IsSelected);
            var header = selectedCell?.Header ?? string.Empty;
            // A generic header such as "Col. 7" encodes the column directly: Substring(5) drops
            // "Col. " and yields 7. Non-numeric text after the prefix falls through to the
            // header-text search.
            if (header.StartsWith("Col. ") && int.TryParse(header.Substring(5), out int colIndexFromHeader))
                return colIndexFromHeader;

            // Recovery: resolve the column by its header text
            if (!string.IsNullOrEmpty(header))
            {
                foreach (var row in childrenByRow.OrderBy(r => r.Key))
                {
                    var label = row.Value.FirstOrDefault(x => x.properties.Text == header);
                    if (label != null)
                        return _sapGuiGlobalFunctions.GetLocationInTable(label.properties.Id).Item1;
                }
                logger.Info(LogCyvovelContext.SapGui, $"MainWindowTable: header '{header}' not found in any row. All GuiLabel texts: [{string.Join("|", childrenByRow.OrderBy(r => r.Key).SelectMany(r => r.Value).Select(x => $"row{_sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).Item2}:'{x.properties.Text}'"))}]");
            }

            // Final fallback: the column recorded in the table's cell xpath
            if (!string.IsNullOrEmpty(tableData?.TableXpath))
            {
                // The column part of the recorded TableXpath is the last resort. It may point at a
                // column that has moved since recording.
                int fallbackColumn = _sapGuiGlobalFunctions.GetLocationInTable(tableData.TableXpath!).Item1;
                logger.Info(LogCyvovelContext.SapGui, $"MainWindowTable: falling back to recorded column={fallbackColumn} from TableXpath");
                return fallbackColumn;
            }
            return -1;
        }

        private int GetRowNumberForMainWindowTable(List<CellData> tableRowData, TableData tableData, Dictionary<int, List<Child>> childrenByRow, int labelColumn, Child windowChild, int targetColumn)
        {
            if (tableData.FindRowStrategy == FindRowStrategy.ByRowNumber)
            {
                int headerRow = FindHeaderRowNumber(tableRowData, childrenByRow);
                int firstDataRow = FindFirstDataRowForMainWindow(windowChild, headerRow, targetColumn, tableData.SelectedCellXPath);
                // FindRowNumber is one-based and counted from the first data line, not from the
                // header. Example: header on line 3, first data line 5, FindRowNumber 2 gives line
                // 6.
                return firstDataRow + tableData.FindRowNumber - 1;
            }

            if (tableData.FindRowStrategy == FindRowStrategy.ByKeyColumnValue)
            {
                var keyCell = tableRowData?.FirstOrDefault(x => x.IsIdCell);
                if (keyCell == null)
                    return -1;

                int keyColumn = ResolveKeyColumnForMainWindowTable(keyCell, tableData, childrenByRow);
                if (keyColumn < 0)
                    return -1;

                var savedHeader = keyCell.Header?.Trim() ?? string.Empty;
                foreach (var row in childrenByRow.OrderBy(r => r.Key))
                {
                    // Lines are visited in ascending line number, so the first matching line is
                    // returned even if later lines also match.
                    var cellInColumn = row.Value.FirstOrDefault(x => _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).Item1 == keyColumn);
                    if (cellInColumn == null)
                        continue;

                    // Skip the header line itself: its key-column cell shows the saved header text
                    var liveHeader = cellInColumn.properties.Text?.Trim() ?? string.Empty;
                    // A line whose key-column text equals the saved header is the header line and
                    // is skipped. With no saved header, every line is a candidate.
                    bool notHeaderRow = string.IsNullOrEmpty(savedHeader) || liveHeader != savedHeader;
                    if (notHeaderRow && MatchOperatorHelper.MatchValues(
                        MatchOperatorHelper.StripSurroundingSingleQuotes(keyCell.Value?.Trim()),
                        liveHeader,
                        keyCell.MatchOperator))
                        return row.Key;
                }
                logger.Info(LogCyvovelContext.SapGui, $"MainWindowTable: no row found for key '{keyCell.Header}' {keyCell.MatchOperator} '{MatchOperatorHelper.StripSurroundingSingleQuotes(keyCell.Value?.Trim())}' in column {keyColumn}");
                return -1;
            }

            // AllValuesInRow: a row matches only if ALL enabled cells match (operator per cell)
            var cellsToMatch = tableRowData?.Where(x => x.IsEnabled && !string.IsNullOrEmpty(x.Id)).ToList() ?? new List<CellData>();
            if (cellsToMatch.Count == 0)
            {
                // No enabled cell to match - fall back to the key cell
                var idCell = tableRowData?.FirstOrDefault(x => x.IsIdCell && !string.IsNullOrEmpty(x.Id));
                if (idCell == null)
                    return -1;
                cellsToMatch.Add(idCell);
            }

            foreach (var row in childrenByRow.OrderBy(r => r.Key))
            {
                // Every enabled cell must match on the same line. A line without a cell in a
                // required column passes null to MatchValues for that column.
                bool rowMatches = cellsToMatch.All(cellData =>
                {
                    int column = _sapGuiGlobalFunctions.GetLocationInTable(cellData.Id).Item1;
                    var cellInColumn = row.Value.FirstOrDefault(x => _sapGuiGlobalFunctions.GetLocationInTable(x.properties.Id).Item1 == column);
                    return MatchOperatorHelper.MatchValues(
                        MatchOperatorHelper.StripSurroundingSingleQuotes(cellData.Value?.Trim()),
                        cellInColumn?.properties.Text?.Trim(), cellData.MatchOperator);
                });

                if (rowMatches)
                    return row.Key;
            }
            logger.Info(LogCyvovelContext.SapGui, "MainWindowTable: no row matched [" + string.Join(", ", cellsToMatch.Select(c => $"{c.Header} {c.MatchOperator} '{MatchOperatorHelper.StripSurroundingSingleQuotes(c.Value?.Trim())}'")) + "]");
            return -1;
        }

        private int ResolveKeyColumnForMainWindowTable(CellData keyCell, TableData tableData, Dictionary<int, List<Child>> childrenByRow)
        {
            if (keyCell != null)
            {
                // Resolve the key column by its header text when configured so, otherwise by the key cell id
                var keyHeader = keyCell.Header?.Trim() ?? string.Empty;
                // Header-based key lookup is skipped for generic "Col. N" headers, since their
                // text says nothing about the content. The key cell's recorded id is used instead.
                if (tableData.KeyColumnMode == KeyColumnMode.ByHeader && !string.IsNullOrEmpty(keyHeader) && !keyHeader.StartsWith("Col. "))
                {
                    foreach (var row in childrenByRow.OrderBy(r => r.Key))
                    {
                        var label = row.Value.FirstOrDefault(x => x.properties.Text?.Trim() == keyHeader);
                        if (label != null)
                            return _sapGuiGlobalFunctions.GetLocationInTable(label.properties.Id).Item1;
                    }
                    logger.Info(LogCyvovelContext.SapGui, $"MainWindowTable: key column header '{keyHeader}' not found on screen, falling back to the key cell id");
                }
                if (!string.IsNullOrEmpty(keyCell.Id))
                    return _sapGuiGlobalFunctions.GetLocationInTable(keyCell.Id).Item1;
            }
            // Without a key cell, or with a key cell lacking an id, the table's default id column
            // is used. If that is unset, -1 signals failure.
            return tableData.DefaultIdColumnOrder ?? -1;
        }

        private int FindHeaderRowNumber(List<CellData> tableRowData, Dictionary<int, List<Child>> childrenByRow)
        {
            // Generic "Col. N" headers are excluded because they never appear as on-screen text.
            var knownHeaders = tableRowData?.Where(x => !string.IsNullOrEmpty(x.Header) && !x.Header.StartsWith("Col. ")).Select(x => x.Header) ?? Enumerable.Empty<string>();
            foreach (var row in childrenByRow.OrderBy(r => r.Key))
            {
                if (row.Value.Any(x => knownHeaders.Contains(x.properties.Text)))
                    return row.Key;
            }
            // If no line carries a known header, the lowest line number is taken as the header
            // line. An empty grouping yields 0.
            return childrenByRow.Keys.OrderBy(k => k).FirstOrDefault();
        }

        private int FindFirstDataRowForMainWindow(Child windowChild, int afterRow, int column, string componentType)
        {
            // The first grid line below the column headers may just be blank spacing - search a few
            // lines deep for the first line with a cell of the target column
            for (int candidateRow = afterRow + 1; candidateRow <= afterRow + 20; candidateRow++)
            {
                var cells = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(windowChild, $"[{column},{candidateRow}]");
                if (cells.Any(x => x.properties.Type == componentType))
                    return candidateRow;
            }
            return afterRow + 1;
        }

        /// <summary>
        /// Find GUI component by selector with structured logic for different selector types and UI scenarios
        /// </summary>
        /// <param name="selector">Selector containing component identification data</param>
        /// <param name="sapInstruction">SAP instruction with tab information and table data</param>
        /// <returns>GUI component if found, null otherwise</returns>
        public SAPFEWSELib.GuiComponent? GetGuiComponentBySelector(WebSelector selector, PlayableScriptWebInstruction sapInstruction)
        {
            SAPFEWSELib.GuiComponent? guiComponent = null;
            bool isInGuiTable = sapInstruction.TableData != null;
            guiComponent = GetComponentBySelector(sapInstruction, selector, isInGuiTable);
            if (guiComponent == null)
            {
                if (sapInstruction.ConvertedFromPlayer2)
                    guiComponent = SearchComponentOnCollapsedSectionsTabAware(sapInstruction, selector, isInGuiTable);
                else
                    guiComponent = SearchComponentOnCollapsedSections(sapInstruction, selector, isInGuiTable);
                if (guiComponent == null && !sapInstruction.ConvertedFromPlayer2)
                {
                    //move to find tab
                    string currentTabId = MoveTab(selector.SapTabId != null ? selector.SapTabId : _sapGuiSelectorBuilder.GetTabIdByComponentId(selector.Value), selector.SapTabName != null ? selector.SapTabName : (sapInstruction.SapGuiTabName != null ? sapInstruction.SapGuiTabName : sapInstruction.SapGuiControlVisualDesc));
                    if (!string.IsNullOrEmpty(currentTabId))
                    {
                        // Only the three MustBeRunWith modes are retried after switching tabs. Any
                        // other mode leaves the component null.
                        if (selector.MustBeRunWith == MustBeRunWith.ByIdSelector)
                        {
                            guiComponent = GetGuiComponentForPlayingById(selector.Value);
                        }
                        else if (selector.MustBeRunWith == MustBeRunWith.ByTypeAndNameSelector)
                        {
                            guiComponent = GetGuiComponentForPlayingByTypeAndName(selector.ComponentName, selector.ComponentType, selector?.ComponentSubType ?? string.Empty, selector?.ComponentContainerName ?? string.Empty, isInGuiTable);
                        }
                        else if (selector.MustBeRunWith == MustBeRunWith.ByLabelSelector)
                        {
                            guiComponent = GetGuiComponentForPlayingByLabel(GetLabelTextForPlaying(selector, sapInstruction), selector.ComponentType);
                        }

                        if (guiComponent == null)
                        {
                            // Nothing was found on the other tab, so the tab that was current
                            // before the move is reselected to leave the screen as it was.
                            BackToTab(currentTabId);
                        }
                    }
                }

            }

            // A lookup by name can return a different tab of the same strip. The tab is
            // re-resolved by its visible title, with precedence: selector tab name, then
            // instruction tab name, then visual description.
            if (guiComponent != null && guiComponent.Type == "GuiTab")
            {
                string sapGuiTabTitleText;
                if (!string.IsNullOrEmpty(selector.SapTabName))
                {
                    sapGuiTabTitleText = selector.SapTabName;
                }
                else
                {
                    sapGuiTabTitleText = string.IsNullOrEmpty(sapInstruction.SapGuiTabName)
                       ? sapInstruction.SapGuiControlVisualDesc : sapInstruction.SapGuiTabName;
                }
                guiComponent = getCorrectTabComponent(guiComponent as SAPFEWSELib.GuiTab, sapGuiTabTitleText);
            }

            try
            {
                if (sapInstruction.ConvertedFromPlayer2 && guiComponent != null && selector.MustBeRunWith == MustBeRunWith.ByTypeAndNameSelector
                    && !string.IsNullOrEmpty(selector.ComponentLabel))
                {

                    var foundComponentLabel = GetLeftLabel(guiComponent);
                    var controlTextDesc = GetComponentTextDesc(guiComponent);

                    // Only converted instructions are checked. The component is rejected when it
                    // has a non-empty left label that matches neither the recorded label nor its
                    // own text. Components with no left label are never rejected here.
                    if (foundComponentLabel != "" && selector.ComponentLabel != foundComponentLabel && selector.ComponentLabel != controlTextDesc)
                    {
                        logger.Warn("converted instruction - gui component " + guiComponent.Id + " found but left label is not equals to component label");
                        guiComponent = null;
                    }
                }
            }
            catch
            {
                return guiComponent;
            }

            return guiComponent;
        }

        private string GetLeftLabel(object guiComponent)
        {
            switch (guiComponent)
            {
                case SAPFEWSELib.GuiPasswordField guipass: return guipass.LeftLabel.Text;
                case SAPFEWSELib.GuiCheckBox checkbox: return checkbox.LeftLabel.Text;
                case SAPFEWSELib.GuiCTextField ctextfield: return ctextfield.LeftLabel.Text;
                case SAPFEWSELib.GuiTextField textfield: return textfield.LeftLabel.Text;
                case SAPFEWSELib.GuiRadioButton radiobutton: return radiobutton.LeftLabel.Text;
                case SAPFEWSELib.GuiComboBox combobox: return combobox.LeftLabel.Text;
                case SAPFEWSELib.GuiButton button: return button.LeftLabel.Text;
            }
            return "";
        }

        private string GetComponentTextDesc(object guiComponent)
        {
            switch (guiComponent)
            {
                case SAPFEWSELib.GuiCheckBox checkbox: return checkbox.Text;
                case SAPFEWSELib.GuiRadioButton radiobutton: return radiobutton.Text;
                case SAPFEWSELib.GuiButton button: return button.Text;
            }
            return "";
        }

        private SAPFEWSELib.GuiComponent? getCorrectTabComponent(SAPFEWSELib.GuiTab gui, string sapGuiTabTitleText)
        {
            // Tabs without text are compared by their trimmed tooltip.
            string currentTabText = string.IsNullOrEmpty(gui.Text) ? gui.Tooltip?.Trim() : gui.Text;

            if (sapGuiTabTitleText == currentTabText)
            {
                return gui as SAPFEWSELib.GuiComponent;
            }

            // Use tabstrip context to get all tabs directly
            try
            {
                var tabStripIdResult = _sapGuiGlobalFunctions.GetObjectTreeSafely(new[] { "Id", "Type", "Name", "Text", "Tooltip" }, (string)gui.Parent.Id);
                var tabStripChildren = _sapGuiGlobalFunctions.GetAllChildrenWithType(tabStripIdResult.children.FirstOrDefault(), "GuiTab");

                foreach (var child in tabStripChildren)
                {
                    string childTabText = string.IsNullOrEmpty(child.properties.Text) ? child.properties.Tooltip?.Trim() : child.properties.Text;
                    if (childTabText == sapGuiTabTitleText)
                    {
                        return _sapGuiHandler.GuiSession.FindById(child.properties.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, ex.Message);
            }

            // Null means no tab in the strip carries the wanted title, even though some GuiTab was
            // found.
            return null;
        }

        /// <summary>
        /// Get GUI component by selector (without structural logic)
        /// </summary>
        private SAPFEWSELib.GuiComponent? GetComponentBySelector(PlayableScriptWebInstruction sapInstruction, WebSelector selector, bool isInGuiTable)
        {
            SAPFEWSELib.GuiComponent? guiComponent;

            if (selector.Type == SelectorType.SapGuiComponentSelector || selector.Type == SelectorType.GridStandardPropertiesSelector || selector.Type == SelectorType.ColumnCollectionIndex)
            {
                guiComponent = ResolveByRunWith(selector, isInGuiTable);
            }
            else
            {
                switch (selector.Type)
                {
                    case SelectorType.XPath:
                        guiComponent = GetGuiComponentForPlayingById(selector.Value);
                        break;
                    case SelectorType.StandardPropertiesSelector:
                        guiComponent = GetGuiComponentForPlayingByTypeAndName(selector.ComponentName, selector.ComponentType, selector.ComponentSubType,
                            selector.ComponentContainerName, isInGuiTable);
                        break;
                    case SelectorType.LabelSelector:
                        guiComponent = GetGuiComponentForPlayingByLabel(selector.ComponentLabel, selector.ComponentType);
                        break;
                    case SelectorType.None:
                        guiComponent = null;
                        break;
                    case SelectorType.LocationSelector:
                        guiComponent = GetGuiComponentByPosition(selector);
                        break;
                    default:
                        throw new Exception($"Selector type {selector.Type} not supported");
                }
            }
            return guiComponent;
        }

        private SAPFEWSELib.GuiComponent? ResolveByRunWith(WebSelector selector, bool isInGuiTable)
        {
            switch (selector.MustBeRunWith)
            {
                case MustBeRunWith.ByIdSelector: return GetGuiComponentForPlayingById(selector.Value);
                case MustBeRunWith.ByTypeAndNameSelector: return GetGuiComponentForPlayingByTypeAndName(selector.ComponentName, selector.ComponentType, selector.ComponentSubType, selector.ComponentContainerName, isInGuiTable);
                case MustBeRunWith.ByLabelSelector: return GetGuiComponentForPlayingByLabel(selector.ComponentLabel, selector.ComponentType);
                case MustBeRunWith.ByCurrentFocus: return GetGuiComponentForPlayingByCurrentFocus(selector.ComponentInternalKey);
                default: return null;
            }
        }

        /// <summary>
        /// Search for component on collapsed sections
        /// </summary>
        private SAPFEWSELib.GuiComponent? SearchComponentOnCollapsedSections(PlayableScriptWebInstruction sapInstruction, WebSelector selector, bool isInGuiTable)
        {
            try
            {
                SAPFEWSELib.GuiComponent? guiComponent = null;

                // The callback runs the full selector lookup after each expansion. Returning true
                // reports that the component was found.
                _sapGuiGlobalFunctions.IterateExpandButtons(() =>
                {
                    guiComponent = GetComponentBySelector(sapInstruction, selector, isInGuiTable);
                    return guiComponent != null;
                });

                return guiComponent;
            }
            catch (Exception ex)
            {
                logger.Error($"SearchComponentOnCollapsedSections{ex}");
                return null;
            }
        }

        /// <summary>
        /// Search for component on collapsed sections with tab-aware expansion.
        /// Used for converted instructions (ConvertedFromPlayer2 == true).
        /// </summary>
        private SAPFEWSELib.GuiComponent? SearchComponentOnCollapsedSectionsTabAware(PlayableScriptWebInstruction sapInstruction, WebSelector selector, bool isInGuiTable)
        {
            try
            {
                // Pre-expand loop: first pass, try to find component without any expansion
                // TryFindAndSelectTab selects a matching tab before the search
                var potentialTabNames = GetPotentialTabNames(selector);
                // A matching tab is selected before any section is expanded. This finds components
                // that are only hidden behind a tab.
                if (TryFindAndSelectTab(potentialTabNames))
                {
                    var preExpandComponent = GetComponentBySelector(sapInstruction, selector, isInGuiTable);
                    if (preExpandComponent != null)
                        return preExpandComponent;
                }

                // Post-expand loop: iterate through expand buttons with tab awareness
                // After each expand, re-filter tabs to find the target tab that might be hidden
                // until its parent section expands
                SAPFEWSELib.GuiComponent? guiComponent = null;
                _sapGuiGlobalFunctions.IterateExpandButtons(() =>
                {
                    guiComponent = GetComponentBySelector(sapInstruction, selector, isInGuiTable);
                    if (guiComponent != null)
                        return true;

                    // After expansion, re-run tab discovery - the target tab may have become visible
                    if (TryFindAndSelectTab(potentialTabNames))
                    {
                        guiComponent = GetComponentBySelector(sapInstruction, selector, isInGuiTable);
                        return guiComponent != null;
                    }
                    return false;
                });

                return guiComponent;
            }
            catch (Exception ex)
            {
                logger.Error($"[TabAware] Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Collects candidate tab names from selector properties in priority order
        /// </summary>
        private List<string> GetPotentialTabNames(WebSelector selector)
        {
            var names = new List<string>();
            if (!string.IsNullOrEmpty(selector.SapTabId))
                names.Add(selector.SapTabId);
            if (!string.IsNullOrEmpty(selector.SapTabName))
            {
                // Split comma-separated tab names: "Dates & Versions,Organization" → ["Dates & Versions","Organization"]
                var splitNames = selector.SapTabName.Split(',')
                    .Select(n => n.Trim())
                    .Where(n => !string.IsNullOrEmpty(n));
                names.AddRange(splitNames);
            }
            // If no tab info in selector, try the locator ID
            if (!names.Any())
            {
                string? locatorTabId = _sapGuiSelectorBuilder.GetTabIdByComponentId(selector.Value);
                if (!string.IsNullOrEmpty(locatorTabId))
                    names.Add(locatorTabId);
            }
            return names;
        }

        /// <summary>
        /// Scans active window JSON for GuiTab components, filters by name/text matching,
        /// and SELECTS the first matching tab (finds by text, not just name).
        /// </summary>
        private bool TryFindAndSelectTab(List<string> potentialTabNames)
        {
            if (!potentialTabNames.Any())
                return false;

            string? jsonStr = _sapGuiGlobalFunctions.GetActiveWindowJson();
            if (string.IsNullOrEmpty(jsonStr))
                return false;

            var root = Newtonsoft.Json.Linq.JToken.Parse(jsonStr);
            var tabTokens = root.SelectTokens("$..[?(@.Type == 'GuiTab')]");

            foreach (var tabToken in tabTokens)
            {
                string? name = tabToken["Name"]?.ToString();
                string? text = tabToken["Text"]?.ToString();
                string? id = tabToken["Id"]?.ToString();

                // Match by name or text (case-insensitive)
                if (potentialTabNames.Any(p =>
                    string.Equals(p, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p, text, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        var tab = (SAPFEWSELib.GuiTab)_sapGuiHandler.GuiSession.ActiveWindow.FindById(id);
                        tab.Select();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        logger.Debug($"[TabAware] Failed to select tab {id}: {ex.Message}");
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Get GUI component by ID
        /// </summary>
        private SAPFEWSELib.GuiComponent? GetGuiComponentForPlayingById(string componentId)
        {
            try
            {
                SAPFEWSELib.GuiComponent? guiComponent;
                try
                {
                    // A first FindById failure is retried with the id remapped to the current
                    // connection and session.
                    guiComponent = _sapGuiHandler.GuiSession.FindById(componentId);
                }
                catch (Exception)
                {
                    string newComponentId = GetComponentIdByUpdateConnectionAndSession(componentId);
                    guiComponent = _sapGuiHandler.GuiSession.FindById(newComponentId);
                }
                if (guiComponent != null)
                    return guiComponent;
                // Also covers a FindById that returns null without throwing: the remapped id is
                // tried once more.
                componentId = GetComponentIdByUpdateConnectionAndSession(componentId);
                guiComponent = _sapGuiHandler.GuiSession.FindById(componentId);
                if (guiComponent != null)
                    return guiComponent;
            }
            catch (Exception ex)
            {
                logger.Info(LogCyvovelContext.SapGui, "failed to get component by id " + componentId + " Message:" + ex.Message);
            }

            return null;
        }

        private static string GetLabelTextForPlaying(WebSelector selector, PlayableScriptWebInstruction sapInstruction)
        {
            //if instruction converted from player 2. 
            if (!string.IsNullOrEmpty(selector.ComponentLabel))
            {
                return selector.ComponentLabel;
            }

            return sapInstruction.SapGuiLabelText;
        }

        /// <summary>
        /// Get GUI component by label
        /// </summary>
        private SAPFEWSELib.GuiComponent? GetGuiComponentForPlayingByLabel(string labelText, string componentType)
        {
            try
            {
                var frameWindow = _sapGuiHandler.GuiSession.ActiveWindow;


                // GuiLabel targets are looked up by text in the window tree, because FindByLabel
                // addresses the field next to a label rather than the label itself.
                if (componentType == "GuiLabel")
                {
                    var result = _sapGuiGlobalFunctions.GetObjectTreeStandardPropertiesSafely(frameWindow.Id);

                    string labelId = result?.children?.Any() == true
                        ? FindLabelIdInJson(result.children[0], labelText)
                        : null;
                    if (!string.IsNullOrEmpty(labelId))
                    {
                        logger.Info(LogCyvovelContext.SapGui, $"GuiLabel with text '{labelText}' found: {labelId}");
                        return GetGuiComponentForPlayingById(labelId);
                    }
                    else
                    {
                        logger.Info(LogCyvovelContext.SapGui, $"GuiLabel with text '{labelText}' not found in the active window");
                    }
                }

                // Iterate through the GuiUserArea to find the component by label
                logger.Info(LogCyvovelContext.SapGui, $"Child type: {frameWindow.Type} Id: {frameWindow.Id} Name: {frameWindow.Name}");
                foreach (SAPFEWSELib.GuiComponent child in frameWindow.Children)
                {
                    logger.Info(LogCyvovelContext.SapGui, $"Child type: {child.Type} Id: {child.Id} Name: {child.Name}");
                    if (child is SAPFEWSELib.GuiUserArea userArea)
                    {
                        try
                        {
                            // FindByLabel is tried in each user area. The manual left-label search
                            // runs only when it throws, not when it returns null.
                            var component = userArea.FindByLabel(labelText, componentType);
                            if (component != null)
                            {
                                return component;
                            }
                        }
                        catch (Exception)
                        {
                            var manualComponent = FindByLabelManualSearch(userArea, labelText, componentType);
                            if (manualComponent != null)
                            {
                                return manualComponent;
                            }
                        }
                    }

                }

                logger.Info(LogCyvovelContext.SapGui, "GuiUserArea not found in active window.");
            }
            catch (Exception ex)
            {
                logger.Info(LogCyvovelContext.SapGui, $"Failed to get component by label '{labelText}' of type '{componentType}'. Message: {ex.Message}");
            }

            return null;
        }

        private SAPFEWSELib.GuiComponent? FindByLabelManualSearch(SAPFEWSELib.GuiUserArea userArea, string labelText, string componentType)
        {
            try
            {
                var result = _sapGuiGlobalFunctions.GetObjectTreeStandardPropertiesSafely(_sapGuiHandler.GuiSession.ActiveWindow.Id);
                if (result?.children == null || !result.children.Any())
                    return null;

                string labelId = FindLabelIdInJson(result.children[0], labelText);
                if (string.IsNullOrEmpty(labelId))
                    return null;

                return FindComponentByLeftLabelId(userArea.Children, labelId, componentType);
            }
            catch (Exception ex)
            {
                logger.Info(LogCyvovelContext.SapGui, "FindByLabelManualSearch failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Get the GUI component that currently has the focus in the active window.
        /// </summary>
        private SAPFEWSELib.GuiComponent? GetGuiComponentForPlayingByCurrentFocus(string? internalKey)
        {
            try
            {
                var frameWindow = _sapGuiHandler.GuiSession.ActiveWindow;
                // SystemFocus is preferred. GuiFocus is used only when SystemFocus is null.
                var focusedComponent = frameWindow.SystemFocus ?? frameWindow.GuiFocus;
                if (focusedComponent == null)
                {
                    logger.Info(LogCyvovelContext.SapGui, "Current focus: no component has the focus in the active window");
                    return null;
                }
                logger.Info(LogCyvovelContext.SapGui, "Current focus: " + focusedComponent.Id);

                // An "Offset[horizontal,vertical]" key re-targets the focused component by relative grid
                // position (cells, positive = right/down)
                var result = _sapGuiGlobalFunctions.GetObjectTreeStandardPropertiesSafely(frameWindow.Id);
                string componentId = result?.children?.Any() == true
                    ? ApplyLabelOffset(result.children[0], focusedComponent.Id, internalKey)
                    : focusedComponent.Id;

                // An offset that cannot be resolved yields null, so there is no fallback to the
                // focused component itself.
                return string.IsNullOrEmpty(componentId) ? null : GetGuiComponentForPlayingById(componentId);
            }
            catch (Exception ex)
            {
                logger.Info(LogCyvovelContext.SapGui, "failed to get component by current focus. Message:" + ex.Message);
                return null;
            }
        }

        private string? ApplyLabelOffset(Child windowChild, string anchorId, string? internalKey)
        {
            // "Offset[horizontal,vertical]" - cells from the anchor
            var match = Regex.Match(internalKey ?? string.Empty, @"^Offset\[(-?\d+),(-?\d+)\]$");
            // A key that does not match the "Offset[h,v]" form returns the focused component
            // unchanged.
            if (!match.Success)
                return anchorId;

            int horizontalOffset = int.Parse(match.Groups[1].Value);
            int verticalOffset = int.Parse(match.Groups[2].Value);
            int anchorColumn = _sapGuiGlobalFunctions.GetLocationInTable(anchorId).Item1;

            // Lines are ordered by line number, and cells within a line by column. Offsets
            // therefore count visible cells, not raw column numbers.
            var lines = _sapGuiGlobalFunctions.GroupChildrenByLineNumber(windowChild)
                .OrderBy(line => line.Key)
                .Select(line => line.Value.OrderBy(cell => _sapGuiGlobalFunctions.GetLocationInTable(cell.properties.Id).Item1).ToList())
                .ToList();
            int anchorLine = lines.FindIndex(line => line.Any(cell => cell.properties.Id == anchorId));
            // The vertical offset must stay inside the grouped lines. Example: the anchor is on
            // the first line and the offset is -1, so there is no target.
            if (anchorLine < 0 || anchorLine + verticalOffset < 0 || anchorLine + verticalOffset >= lines.Count)
            {
                logger.Info(LogCyvovelContext.SapGui, $"Label offset {internalKey} from {anchorId}: no line {verticalOffset} lines away");
                return null;
            }

            var targetLine = lines[anchorLine + verticalOffset];
            // With no vertical offset the anchor's own position in its line is the start point.
            // Otherwise the start is the cell on the target line whose column is closest to the
            // anchor's column. Example: anchor column 10, target line cells at columns 2, 9 and
            // 20: the start is index 1 (column 9), and a horizontal offset of +1 lands on the
            // column-20 cell.
            int anchorIndex = verticalOffset == 0
                ? targetLine.FindIndex(cell => cell.properties.Id == anchorId)
                : targetLine.IndexOf(targetLine.OrderBy(cell => Math.Abs(_sapGuiGlobalFunctions.GetLocationInTable(cell.properties.Id).Item1 - anchorColumn)).First());
            // A horizontal offset past either end of the line yields no cell, and so null.
            var targetCell = targetLine.ElementAtOrDefault(anchorIndex + horizontalOffset);
            logger.Info(LogCyvovelContext.SapGui, $"Label offset {internalKey} from {anchorId}: {targetCell?.properties.Id ?? "no label at that offset"}");
            return targetCell?.properties.Id;
        }

        private string? FindLabelIdInJson(Child node, string labelText)
        {
            if (node?.children == null) return null;

            foreach (var child in node.children)
            {
                // Depth-first search. The first GuiLabel or GuiTextField whose trimmed text equals
                // labelText wins, and the search text itself is not trimmed.
                if ((child.properties?.Type == "GuiLabel" || child.properties?.Type == "GuiTextField") 
                    && child.properties?.Text?.Trim() == labelText)
                {
                    return child.properties.Id;
                }
                string result = FindLabelIdInJson(child, labelText);
                if (result != null)
                    return result;
            }

            return null;
        }


        private SAPFEWSELib.GuiComponent? FindComponentByLeftLabelId(SAPFEWSELib.GuiComponentCollection children, string labelId, string componentType)
        {
            foreach (SAPFEWSELib.GuiComponent component in children)
            {
                if (component.Type == componentType)
                {
                    try
                    {
                        // The component is matched when its LeftLabel id equals the id of the
                        // label found by text. Components whose label cannot be read are skipped.
                        if (GetLeftLabelId(component) == labelId)
                            return component;
                    }
                    catch { }
                }

                try
                {
                    // Children are read through dynamic, because only container types expose them.
                    // Leaves throw and are ignored.
                    SAPFEWSELib.GuiComponentCollection nestedChildren = ((dynamic)component).Children;
                    var nested = FindComponentByLeftLabelId(nestedChildren, labelId, componentType);
                    if (nested != null)
                        return nested;
                }
                catch { }
            }
            return null;
        }
        private string GetLeftLabelId(SAPFEWSELib.GuiComponent component)
        {
            switch (component)
            {
                case SAPFEWSELib.GuiPasswordField gui: return gui.LeftLabel?.Id ?? "";
                case SAPFEWSELib.GuiCheckBox gui: return gui.LeftLabel?.Id ?? "";
                case SAPFEWSELib.GuiCTextField gui: return gui.LeftLabel?.Id ?? "";
                case SAPFEWSELib.GuiTextField gui: return gui.LeftLabel?.Id ?? "";
                case SAPFEWSELib.GuiRadioButton gui: return gui.LeftLabel?.Id ?? "";
                case SAPFEWSELib.GuiComboBox gui: return gui.LeftLabel?.Id ?? "";
                case SAPFEWSELib.GuiButton gui: return gui.LeftLabel?.Id ?? "";
            }
            return "";
        }

        private SAPFEWSELib.GuiComponent? GetGuiComponentByPosition(WebSelector selector)
        {
            ElementLocationData? locationData = selector.LocationData;
            if (locationData == null)
                return null;

            // The locator is expressed in 96 DPI physical units
            if (_sapGuiHandler.SapScreenDPI != 96)
            {
                LastLocatorMessages[selector.Id.Value] = "Location locator works only at 100% display scale (96 DPI). At a different scale, this locator will not be used.";
                return null;
            }

            // The locator is window-relative - map the center of the recorded rectangle into the
            // active window's current screen region before hit testing
            int windowLeft = 0;
            int windowTop = 0;
            try
            {
                var activeWindow = _sapGuiHandler.GuiSession?.ActiveWindow;
                if (activeWindow != null)
                {
                    windowLeft = activeWindow.ScreenLeft;
                    windowTop = activeWindow.ScreenTop;
                }
            }
            catch
            {
            }

            // Hit-tests the centre of the recorded rectangle, shifted by the active window's
            // screen origin. Example: window left 100, ElementX 40, ElementWidth 30 gives x = 100
            // + 40 + 15 = 155. Integer division drops the half pixel for odd widths.
            int x = windowLeft + locationData.ElementX + locationData.ElementWidth / 2;
            int y = windowTop + locationData.ElementY + locationData.ElementHeight / 2;
            try
            {
                var components = _sapGuiHandler.GuiSession!.FindByPosition(x, y, false);
                if (components == null || components.Count == 0)
                    return null;

                // Only the first id returned by FindByPosition is used.
                string? componentId = components.ElementAt(0) as string;
                if (string.IsNullOrEmpty(componentId))
                    return null;

                logger.Info(LogCyvovelContext.SapGui, $"[LocationSelector] found {componentId}");
                return _sapGuiHandler.GuiSession.FindById(componentId);
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, $"[LocationSelector] FindByPosition failed: {ex.Message}");
                return null;
            }
        }

        private SAPFEWSELib.GuiComponent? GetGuiComponentForPlayingByTypeAndName(string componentName, string componentType, string componentSubType, string componentContainerName, bool isInGuiTable)
        {
            var guiComponent = GetComponentByTypeAndName(componentName, componentType, componentSubType, componentContainerName, isInGuiTable);
            if (guiComponent != null)
            {
                logger.Info(LogCyvovelContext.SapGui, $"found component by type {componentType} and name {componentName}: {guiComponent.Id}");
                return guiComponent;
            }

            logger.Info(LogCyvovelContext.SapGui, "failed to get component by type " + componentType + " and name " + componentName);

            return null;
        }

        private string GetComponentIdByUpdateConnectionAndSession(string componentId)
        {
            try
            {
                (int conComponentId, int sesComponentId) = this.ExtractConAndSesNumbers(componentId);
                (int connectionNum, int sesNum) = this.ExtractConAndSesNumbers(_sapGuiHandler.GuiSession!.Id);

                // Recorded ids carry the connection and session numbers of the recording run. When
                // they differ from the live session, the numbers are rewritten. Example:
                // "/app/con[0]/ses[1]/wnd[0]/usr/txtA" with live session "/app/con[1]/ses[0]"
                // becomes "/app/con[1]/ses[0]/wnd[0]/usr/txtA".
                if (conComponentId != connectionNum || sesComponentId != sesNum)
                {
                    logger.Info(LogCyvovelContext.SapGui, $"TryGetComponentByUpdateConAndSes -  connectionNum: {connectionNum} sesNum {sesNum} not equals to componentId - conComponentId: {conComponentId}  sesComponentId :{sesComponentId}");
                    componentId = this.UpdateIdByCurrentConnection(componentId, connectionNum, sesNum);
                    logger.Info(LogCyvovelContext.SapGui, "TryGetComponentByUpdateConAndSes -  update componentId by connection and session  newComponentId :" + componentId);
                    return componentId;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, ex.Message);
            }
            // Returns "" when the numbers already match or parsing fails. Callers must treat "" as
            // "no alternative id".
            return "";
        }


        public string UpdateIdByCurrentConnection(string componentId, int conNumConnection, int sesNumConnection)
        {
            // Replaces every con[n] occurrence, not only the first. The same applies to ses[n]
            // below.
            Regex conRegex = new Regex(@"con\[(\d+)\]");
            // Replace the matched values with the new values
            componentId = conRegex.Replace(componentId, $"con[{conNumConnection}]");

            // Define a regex to match the second name and its value (ses)
            Regex sesRegex = new Regex(@"ses\[(\d+)\]");
            // Replace the matched values with the new values
            componentId = sesRegex.Replace(componentId, $"ses[{sesNumConnection}]");
            return componentId;
        }

        public (int, int) ExtractConAndSesNumbers(string id)
        {
            Regex conRegex = new Regex(@"con\[(\d+)\]");
            Regex sesRegex = new Regex(@"ses\[(\d+)\]");

            Match conMatch = conRegex.Match(id);
            Match sesMatch = sesRegex.Match(id);

            // A missing con[...] or ses[...] segment yields -1, so an id without one compares
            // unequal to any live session number.
            int conNum = conMatch.Success ? int.Parse(conMatch.Groups[1].Value) : -1;
            int sesNum = sesMatch.Success ? int.Parse(sesMatch.Groups[1].Value) : -1;

            return (conNum, sesNum);
        }

        private SAPFEWSELib.GuiComponent? GetComponentByTypeAndName(string componentName, string componentType, string componentSubType, string componentContainerName, bool isInGuiTable)
        {
            if (string.IsNullOrEmpty(componentType))
            {
                logger.Warn(LogCyvovelContext.SapGui, "componentType is empty");
                // A missing type defaults to GuiCTextField, so untyped selectors only ever match
                // that type.
                componentType = "GuiCTextField";
            }

            var components = _sapGuiHandler.GuiSession.ActiveWindow.FindAllByName(componentName, componentType);


            if (components.Count == 0)
                return null;

            // The collection includes every descendant of each match regardless of name.
            // Candidates below therefore include children of the matched components.
            var allComponents = FindAllByNameRecursive(components, componentName, componentType, componentSubType, componentContainerName);

            // Shells must match the recorded subtype, and the parent name when one is recorded.
            // There is no first-candidate fallback for shells.
            if (componentType == "GuiShell")
            {
                foreach (var guiComponentInfo in allComponents)
                {
                    if (guiComponentInfo.ComponentType == "GuiShell" &&
                        guiComponentInfo.ComponentSubType == componentSubType)
                    {
                        if (!string.IsNullOrEmpty(componentContainerName))
                        {
                            if (!(guiComponentInfo.GuiComponent.Parent.Name == componentContainerName))
                                continue;
                        }
 
                        return guiComponentInfo.GuiComponent;
                    }
                }
                return null;
            }

            // A single candidate is returned without any container check.
            if (allComponents.Count == 1)
            {
                return allComponents.First().GuiComponent;
            }

            foreach (var guiComponentInfo in allComponents)
            {
                string parentId = guiComponentInfo.GuiComponent.Parent.Id;
                // The container is the last segment of the parent id. Example:
                // ".../wnd[0]/usr/tblSAPX" gives "tblSAPX".
                string containerName = parentId.Split('/').Last();
                logger.Debug(LogCyvovelContext.SapGui, $"Extracted container name from ParentID '{parentId}': '{containerName}'");
                if (!string.IsNullOrEmpty(componentContainerName)) 
                {
                    if (containerName == componentContainerName)
                    {
                        return guiComponentInfo.GuiComponent;
                    }
                }
                else
                {
                    // Without a recorded container name, "tbl" in the container name decides
                    // whether a candidate counts as a table cell. It must agree with the
                    // instruction having table data.
                    if (isInGuiTable && containerName.Contains("tbl"))
                    {
                        return guiComponentInfo.GuiComponent;
                    }
                    else if (!isInGuiTable && !containerName.Contains("tbl"))
                    {
                        return guiComponentInfo.GuiComponent;
                    }
                }
            }
            // When no candidate fits the container rules, the first one found is returned.
            return allComponents.First().GuiComponent;
        }

        private SAPFEWSELib.GuiComponent? GetComponentByTypeAndName(string componentName, string componentType)
        {
            try
            {
                if (string.IsNullOrEmpty(componentType))
                {
                    logger.Warn(LogCyvovelContext.SapGui, "componentType is empty");
                    componentType = "GuiCTextField";
                }

                var comp = _sapGuiHandler.GuiSession.ActiveWindow.FindByName(componentName, componentType);
                var sapComponent = new SAPComponent(comp);

                if (comp != null)
                {
                    return comp;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        private List<ComponentBaseModel> FindAllByNameRecursive(SAPFEWSELib.GuiComponentCollection components, string componentName
            , string componentType, string componentSubType, string componentContainerName)
        {
            List<ComponentBaseModel> result = new List<ComponentBaseModel>();
            FindAllByNameRecursiveHelper(components, componentName, componentType, componentSubType, componentContainerName, result);
            return result;
        }

        private void FindAllByNameRecursiveHelper(SAPFEWSELib.GuiComponentCollection components, string componentName
            , string componentType, string componentSubType, string componentContainerName, List<ComponentBaseModel> result)
        {
            for (int j = 0; j < components.Length; j++)
            {
                SAPFEWSELib.GuiComponent comp = components.Item(j);
                result.Add(new ComponentBaseModel()
                {
                    ComponentId = comp.Id,
                    ComponentType = comp.Type,
                    ComponentName = comp.Name,
                    ComponentSubType = (comp as SAPFEWSELib.GuiShell)?.SubType ?? "",
                    GuiComponent = comp
                });

                if (comp is SAPFEWSELib.GuiShell subShell)
                {
                    FindAllByNameRecursiveHelper(subShell.Children, componentName, componentType, componentSubType, componentContainerName, result);
                }
                else if (comp is SAPFEWSELib.GuiContainer container)
                {
                    FindAllByNameRecursiveHelper(container.Children, componentName, componentType, componentSubType, componentContainerName, result);
                }
                else if (comp is SAPFEWSELib.GuiContainerShell shellContainer)
                {
                    FindAllByNameRecursiveHelper(shellContainer.Children, componentName, componentType, componentSubType, componentContainerName, result);
                }
            }
        }

        public async Task<(SAPFEWSELib.GuiComponent?, InstructionExecutePluginResult?)> GetGuiComponentInTable(SAPFEWSELib.GuiComponent tableComponent, PlayableScriptWebInstruction sapInstruction)
        {
            var tableRowData = sapInstruction.TableRowData;
            var tableData = sapInstruction.TableData;
            logger.Info(LogCyvovelContext.SapGui, $"TableType {tableData.SapGuiTableType} id {tableData.TableXpath} name {tableData.TableName}");

            //grid view shell or converted Player2 grid view: the component itself is the target (the grid handler finds the row)
            if (sapInstruction.TableData.SapGuiTableType == SapGuiTableType.GridView
                && (sapInstruction.ConvertedFromPlayer2 || tableComponent is SAPFEWSELib.GuiGridView))
            {
                return (tableComponent, null);
            }

            if (sapInstruction.TableData.SapGuiTableType == SapGuiTableType.ThinGridViewDesc)
            {
                return (tableComponent, null);
            }

            // An APO grid is the target as well: its handler finds the cell from the recorded row.
            if (sapInstruction.TableData.SapGuiTableType == SapGuiTableType.SimpleGridView || sapInstruction.TableData.SapGuiTableType == SapGuiTableType.ApoGrid)
            {
                return (tableComponent, null);
            }

            if (sapInstruction.TableData.SapGuiTableType == SapGuiTableType.TableSample)
            {
                // A table cell is resolved only when the component's parent is a GuiTableControl.
                // Otherwise the component is returned as found.
                if (tableComponent?.Parent is SAPFEWSELib.GuiTableControl tbl)
                {
                    var table = _sapGuiHandler.GetOrCreateTableControl(tbl);
                    return await _guiComponentLocatorInTableHelper.GetGuiCell(tableRowData, tableData, table, tbl, sapInstruction.scriptBuilderVersion, sapInstruction.ConvertedFromPlayer2);
                }
                return (tableComponent, null);
            }

            //main window table fallback (grid view in the main window)
            if (tableData.SapGuiTableType == SapGuiTableType.GridView && _sapGuiHandler.GuiSession.ActiveWindow.Id.Contains("wnd[0]"))
            {
                return GetGuiComponentForMainWindowTable(tableRowData, tableData, sapInstruction);
            }

            if (tableData.SapGuiTableType == SapGuiTableType.ModalWindows)
            {
                try
                {
                    var activeWindow = new SAPModalWindow(
                        _sapGuiHandler.GuiSession.ActiveWindow as SAPFEWSELib.GuiModalWindow);

                    var result = _sapGuiGlobalFunctions.GetObjectTreeStandardPropertiesSafely(activeWindow.Id);

                    var childrenByRow = _sapGuiGlobalFunctions.GroupChildrenByLineNumber(result.children.FirstOrDefault());
                    int guiColumnIndex = _guiComponentLocatorInTableHelper.GetGuiColumnIndexForInternalWindow(tableRowData, tableData, childrenByRow);
                    int guiRowIndex = _guiComponentLocatorInTableHelper.GetGuiRowIndexForInternalWindow(tableRowData, tableData, childrenByRow);
                    logger.Info(LogCyvovelContext.SapGui, $"guiCoulmnIndex {guiColumnIndex} guiRowIndex {guiRowIndex}");

                    var child = _sapGuiGlobalFunctions.GetAllChildrenWithIdContaining(result.children.FirstOrDefault(), $"[{guiColumnIndex},{guiRowIndex}]").FirstOrDefault();
                    // When no cell is found at the computed position, control falls through to the
                    // final not-found result.
                    if (child != null)
                    {
                        //the modal dialog has changed. we can't use the saved path. need to find the component by type
                        var selector = new WebSelector()
                        {
                            Type = SelectorType.XPath,
                            Value = child.properties.Id
                        };
                        var guiComponent = GetGuiComponentBySelector(selector, sapInstruction);
                        if (guiComponent == null)
                        {

                            var selector1 = new WebSelector()
                            {
                                Type = SelectorType.StandardPropertiesSelector,
                                ComponentName = child.properties.Name,
                                ComponentType = child.properties.Type
                            };
                            guiComponent = GetGuiComponentBySelector(selector1, sapInstruction);
                        }
                        logger.Info(LogCyvovelContext.SapGui, "id " + child.properties.Id + " name " + child.properties.Name);
                        return (guiComponent, null);
                    }
                }
                catch (TableRowNotFoundException ex)
                {
                    logger.Error(ex, LogCyvovelContext.SapGui, "Table row not found with mismatch information");
                    
                    // Extract single column mismatch
                    Dictionary<string, ColumnMismatchInfo>? singleMismatch = null;
                    if (ex.MismatchColumnsByRow != null)
                    {
                        // Look for rows with exactly 1 mismatch
                        foreach (var rowMismatch in ex.MismatchColumnsByRow)
                        {
                            // Only a row that differs in exactly one column gives a
                            // column-specific message. Rows are taken in dictionary order and the
                            // first such row is used.
                            if (rowMismatch.Value.Count == 1)
                            {
                                singleMismatch = rowMismatch.Value;
                                break; // Use first single mismatch found                                                             
                            }
                        }
                    }
                    
                    // Create meaningful error message
                    string errorMessage;
                    ErrorCodes errorCode;
                    
                    if (singleMismatch != null && singleMismatch.Count > 0)
                    {
                        string columnName = singleMismatch.First().Value.ColumnName;
                        errorMessage = $"Value mismatch detected in the '{columnName}' column";
                        errorCode = ErrorCodes.TABLE_CELL_MISMATCH;
                    }
                    else
                    {
                        // With no single-column mismatch, the failure is reported as row not
                        // found. Any mismatch details are still attached.
                        errorMessage = "Table found but cell not found";
                        errorCode = ErrorCodes.TABLE_ROW_NOT_FOUND;
                    }
                    
                    var result = InstructionExecutePluginResult.BuildResult(false, errorMessage, errorCode);
                    if (ex.MismatchColumnsByRow != null && ex.MismatchColumnsByRow.Count > 0)
                    {
                        result.MismatchColumns = ex.MismatchColumnsByRow;
                    }
                    return (null, result);
                }
            }
            else if (tableData.SapGuiTableType == SapGuiTableType.SimpleContainer)
            {
                try
                {
                    SAPFEWSELib.GuiSimpleContainer simpContainer;
                    if (tableComponent?.Parent is SAPFEWSELib.GuiSimpleContainer)
                    {
                        simpContainer = (SAPFEWSELib.GuiSimpleContainer)tableComponent.Parent;
                    }
                    else
                    {
                        // A component not inside a GuiSimpleContainer is returned as found,
                        // without cell lookup.
                        return (tableComponent, null);
                    }
                    bool useLastBracketPair = false;
                    // These two version checks choose how the container parses cell ids and where
                    // rows start. Only exact version matches change the behaviour.
                    if (CustomVersionComparer.Compare(sapInstruction.scriptBuilderVersion, "26.2.000") == VersionComparisonResult.VersionsAreEqual)
                    {
                        useLastBracketPair = true;
                    }

                    bool firstRow = (CustomVersionComparer.Compare(sapInstruction.scriptBuilderVersion, "26.11.105") != VersionComparisonResult.VersionsAreEqual);
                    var sapSimpleContainer = new SAPSimpleContainer(simpContainer, useLastBracketPair: useLastBracketPair, initHeadersForFictitiousTable: firstRow);
                    var columnInfo = _guiComponentLocatorInTableHelper.GetGuiColumnIndexForSimpleContainer(tableRowData, tableData, sapSimpleContainer);
                    var guiRowIndex = _guiComponentLocatorInTableHelper.GetGuiRowIndexForSimpleContainer(tableRowData, tableData, sapSimpleContainer);
                    logger.Info(LogCyvovelContext.SapGui, $"ColumnIDIndex {columnInfo.ColumnIDIndex} ColumnIndex {columnInfo.ColumnIndex} guiRowIndex {guiRowIndex}");
                    
                    // The cell must carry both the key column index and the resolved row in its
                    // id. Ids that cannot be parsed are skipped.
                    var component = sapSimpleContainer.Children
                    .Where(x => _sapGuiGlobalFunctions.TryGetRowColumnForSimpleContainer(x.Id, out int row, out int column, sapSimpleContainer.UseLastBracketPair) 
                    && column == columnInfo.ColumnIDIndex && row == guiRowIndex).FirstOrDefault();
                    if (component != null)
                    {
                        //the container has changed. we can't use the saved path. need to find the component by type
                        var selector = new WebSelector()
                        {
                            Type = SelectorType.XPath,
                            Value = component.Id
                        };
                        var guiComponent = GetGuiComponentBySelector(selector, sapInstruction);
                        if (guiComponent == null)
                        {

                            var selector1 = new WebSelector()
                            {
                                Type = SelectorType.StandardPropertiesSelector,
                                ComponentName = component.Name,
                                ComponentType = component.Type
                            };
                            guiComponent = GetGuiComponentBySelector(selector1, sapInstruction);
                        }
                        logger.Info(LogCyvovelContext.SapGui, "id " + component.Id + " name " + component.Name);
                        return (guiComponent, null);
                    }


                }
                catch (TableRowNotFoundException ex)
                {
                    logger.Error(ex, LogCyvovelContext.SapGui, "Table row not found with mismatch information");
                    
                    // Extract single column mismatch
                    Dictionary<string, ColumnMismatchInfo>? singleMismatch = null;
                    if (ex.MismatchColumnsByRow != null)
                    {
                        // Look for rows with exactly 1 mismatch
                        foreach (var rowMismatch in ex.MismatchColumnsByRow)
                        {
                            if (rowMismatch.Value.Count == 1)
                            {
                                singleMismatch = rowMismatch.Value;
                                break; // Use first single mismatch found                                                             
                            }
                        }
                    }
                    
                    // Create meaningful error message
                    string errorMessage;
                    ErrorCodes errorCode;
                    
                    if (singleMismatch != null && singleMismatch.Count > 0)
                    {
                        string columnName = singleMismatch.First().Value.ColumnName;
                        errorMessage = $"Value mismatch detected in the '{columnName}' column";
                        errorCode = ErrorCodes.TABLE_CELL_MISMATCH;
                    }
                    else
                    {
                        errorMessage = "Table found but cell not found";
                        errorCode = ErrorCodes.TABLE_ROW_NOT_FOUND;
                    }
                    
                    var result = InstructionExecutePluginResult.BuildResult(false, errorMessage, errorCode);
                    if (ex.MismatchColumnsByRow != null && ex.MismatchColumnsByRow.Count > 0)
                    {
                        result.MismatchColumns = ex.MismatchColumnsByRow;
                    }
                    return (null, result);
                }

            }
            else
            {
                // Table types without a branch here fail the lookup with an exception instead of
                // returning null.
                throw new Exception("Unknown table type");
            }

            // Reached when a modal-window or simple-container lookup finds no cell at the computed
            // position.
            return (null, null);
        }

        private string MoveTab(string tabValue, string sapGuiTabTitleText)
        {
            try
            {
                if (!string.IsNullOrEmpty(tabValue))
                {
                    SAPFEWSELib.GuiComponent comp = _sapGuiHandler.GuiSession.ActiveWindow.FindByName(tabValue, "GuiTab");
                    var tab = comp as SAPFEWSELib.GuiTab;
                    if (tab != null)
                    {
                        var tabStripResult = _sapGuiGlobalFunctions.GetObjectTreeStringSafely(new[] { "Id", "Type", "Name" }, (string)tab.Parent.Id);
                        var parsedTabStripResult = Newtonsoft.Json.Linq.JToken.Parse(tabStripResult);
                        var currentTabId = _sapGuiGlobalFunctions.FindFirstGuiTabWithChildrenId(parsedTabStripResult);
                        // currentTabId is read before Select(), so it names the tab that was
                        // showing. BackToTab uses it to restore that tab. The tab is selected only
                        // when its trimmed text equals the expected title.
                        if (tab.Text.Trim() == sapGuiTabTitleText.Trim())
                        {
                            tab.Select();
                            logger.Info(LogCyvovelContext.SapGui, "Select Tab  " + sapGuiTabTitleText + "  Current tab " + currentTabId);
                            return currentTabId;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, ex.Message);
            }
            // "" means no tab switch happened, and the caller skips both the retry and the
            // restore.
            return "";
        }

        private void BackToTab(string currentTabId)
        {
            try
            {
                var component = _sapGuiHandler.GuiSession.ActiveWindow.FindById(currentTabId);
                // A component that is not a GuiTab makes the cast throw. The exception is logged
                // and no tab is selected.
                var currentTab = (SAPFEWSELib.GuiTab)component;
                if(currentTab != null)
                {
                    currentTab.Select();
                }
            }
            catch (Exception ex) 
            {
                logger.Error(LogCyvovelContext.SapGui, ex.Message);
            }
        }

    }
}
