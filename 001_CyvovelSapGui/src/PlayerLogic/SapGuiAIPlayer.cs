using CyvovelCommon.Player.PlayableScript;
using PlayerLogic.WebPlayer.WebSelectors;
using PlayerLogic.WebPlayer;
using NLog;
using CyvovelCommon.Player;
using Cyvovel.Infra.IoC;
using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.DataModels.SapTableObjects;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.RecorderLogic.SapGuiInstructions;
using Cyvovel.SapGui.Screenshot;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using System.Collections.Generic;
using System.Text.Json;
using CyvovelCommon.Utils;
using Cyvovel.Infra.Log;
using BririTia.Models;
using BririTia.Interfaces;
using CyvovelCommon.Player.PlayableScript;
using System.Linq;
using PlayerLogic;
using Cyvovel.Infra.Interfaces;
using System.Threading;
using CyvovelCommon.Utils;
using Cyvovel.SapGui.SapGuiObjects;

namespace Cyvovel.SapGui.PlayerLogic
{
    public class SapGuiAIPlayer : InstructionAIPlayer
    {
        protected const string USE_ASSISTANT_FILE_NAME = "UseAssistant.txt";
        private readonly IAiService _aiService;
        private readonly SapGuiSelectorBuilder _sapGuiSelectorBuilder;
        private readonly SapGuiVariablesBuilder _VariablesBuilder;
        private readonly SapGuiGlobalFunctions _sapGuiGlobalFunctions;
        private bool isUseAssistant = false;
        public bool LastResultWasWarning { get; private set; } = false;
        public string? LastAiFailureMessage { get; private set; } = null;

        public SapGuiAIPlayer(IAiService aiService,
                              IAiPromptService aiPromptService,
                              SapGuiSelectorBuilder sapGuiSelectorBuilder,
                              IInstructionExecuteManager instructionExecuteManager,
                              IInstructionVariableHelper instructionVariableHelper,
                              SapGuiGlobalFunctions sapGuiGlobalFunctions,
                              IVariablesStringFormatter variablesStringFormatter)
            : base(instructionVariableHelper, aiService, aiPromptService, instructionExecuteManager, variablesStringFormatter)
        {
            _aiService = aiService;
            _sapGuiSelectorBuilder = sapGuiSelectorBuilder;

            InstructionIndicationQueue = new WebEntityQueue<global::PlayerLogic.WebPlayer.InstructionIndication>();
            // The queue starts consuming as soon as the object is built. The finalizer stops it.
            InstructionIndicationQueue.ConsumeAsync();
            _VariablesBuilder = IocContainer.Resolve<SapGuiVariablesBuilder>();
            _sapGuiGlobalFunctions = sapGuiGlobalFunctions;
            CheckUseAssistant();
        }

        /// <summary>
        /// When the file is present, UseAssistant mode is turned on for the life of this instance.
        /// Any error while checking the file system leaves the mode off.
        /// </summary>
        private void CheckUseAssistant()
        {
            try
            {
                // Get Desktop folder path
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string filePath = Path.Combine(desktop, USE_ASSISTANT_FILE_NAME);

                // Check if file exists
                if (File.Exists(filePath))
                {
                    isUseAssistant = true;
                }
            }
            catch
            {
                // If any error occurs, assume file doesn't exist
            }

        }

        public WebEntityQueue<InstructionIndication> InstructionIndicationQueue { get; set; }

        /// <summary>
        /// Creates a playable script web instruction based on the provided SAP instruction.
        /// </summary>
        /// <param name="sapInstruction">The SAP instruction containing the action and text.</param>
        ///<param name="sapJson"> sap json of the screen </param>
        ///<param name="screenshot">Base64-encoded image of the screenshot.</param>
        /// <returns>
        /// A PlayableScriptWebInstruction object with populated fields based on the analysis result.
        /// </returns>
        public async Task<PlayableScriptWebInstruction?> CreateSAPLocatorsWithAI(PlayableScriptWebInstruction sapInstruction, string sapJson, string screenshot, CancellationToken token)
        {
            try
            {
                // Shows the SAP AI indication while the request runs. The finally block always
                // sends an empty indication with the same Uid to clear it, even when an exception
                // occurs.
                InstructionIndicationQueue.Enqueue(new global::PlayerLogic.WebPlayer.InstructionIndication(sapInstruction.Uid, "AI.INDICATION.SAP"));
                var text = sapInstruction.DisplayText;

                var isTable = sapInstruction.TableData != null;

                if (isTable)
                {
                    // The row number is appended so the AI can tell rows apart. For example, "Set
                    // qty - row number 4".
                    text += $" - row number {sapInstruction.TableData?.FindRowNumber}";
                }
                var aiResultLocator = await GetAiLocatorsResult(text, sapJson, screenshot, token);

                if (aiResultLocator == null) return null;

                if (isTable)
                {
                    sapInstruction.AiSapGuiComponentName = aiResultLocator.name;
                    sapInstruction.AiSapGuiComponentType = aiResultLocator.type;
                    sapInstruction.AiSapGuiComponentSubType = aiResultLocator.subType;
                    sapInstruction.AiSapGuiCommandType = aiResultLocator.action;
                    // GuiShell is taken to be a grid view, GuiLabel a table control cell, and any
                    // other type is left undefined.
                    if (aiResultLocator.type == "GuiShell")
                    {
                        sapInstruction.AiSapGuiTableType = SapGuiTableType.GridView;
                    }
                    else if (aiResultLocator.type == "GuiLabel")
                    {
                        sapInstruction.AiSapGuiTableType = SapGuiTableType.TableControl;
                    }
                    else
                    {
                        sapInstruction.AiSapGuiTableType = SapGuiTableType.Undefined;
                    }
                }

                sapInstruction.Selectors.AddRange(BuildSapSelectors(aiResultLocator));
                return sapInstruction;
            }
            catch (Exception ex)
            {
                logger.Info(LogCyvovelContext.PlaybackAi, "Could not find SAP selectors", ex);
                return null;
            }
            finally
            {
                InstructionIndicationQueue.Enqueue(new global::PlayerLogic.WebPlayer.InstructionIndication(sapInstruction.Uid, string.Empty));
            }
        }

        private async Task<AiInstructionResult> GetAiLocatorsResult(string displayText, string sapJson, string screenshot, CancellationToken token)
        {
            try
            {
                // Clean the JSON to remove spaces after colons (AI-friendly format)
                var cleanedJson = SpaceRemover.CleanJson(sapJson);
                var aiResponse = await GetResponseFromAI(cleanedJson, displayText, AiRequestType.SapCreateAiSelectorAsFallback, screenshot, token);
                // A response starting with "**" is rejected before parsing, so it never reaches
                // JsonSerializer.
                if (aiResponse == null || aiResponse.Response == null || aiResponse.Response.StartsWith("**"))
                {
                    logger.Error(LogCyvovelContext.PlaybackAi, "Invalid AI response: " + aiResponse?.Response);
                    return null;
                }

                logger.Info(LogCyvovelContext.PlaybackAi, " AI response: " + aiResponse?.Response);

                var cleanedResponse = ShouldStripMarkdownCodeBlocks(aiResponse.Response)
                    ? StripMarkdownCodeBlocks(aiResponse.Response)
                    : aiResponse.Response;
                var result = JsonSerializer.Deserialize<AiInstructionResult>(cleanedResponse);

                if (!string.IsNullOrEmpty(result?.error))
                {
                    // "State mismatch" sets LastResultWasWarning so callers can report a warning
                    // instead of an error. Every other outcome resets the flag to false.
                    if (result.error == "State mismatch")
                    {
                        logger.Warn(LogCyvovelContext.PlaybackAi, "AI Warning: " + result.error + " - Component exists but requested state action is not available. This will be treated as a warning, not an error.");
                        LastResultWasWarning = true;
                        return null;
                    }
                    else
                    {
                        logger.Error(LogCyvovelContext.PlaybackAi, "AI Error: " + result.error);
                        LastResultWasWarning = false;
                        return null;
                    }
                }

                LastResultWasWarning = false;
                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.PlaybackAi, "Error during AI analysis");
                LastResultWasWarning = false;
                return null;
            }
        }

        /// <summary>
        /// Determines the SAP command type using AI analysis, which retrieves the SAP UI automation type based on the provided SAP instruction.
        /// </summary>
        /// <param name="instruction">
        /// The SAP instruction containing the action and text.
        /// </param>
        /// <param name="sapJson">
        /// The serialized SAP UI object tree as a JSON string.
        /// The preferred source is the JSON result of a SAP Recorder Dump "ETR_CREATE_AI_OBJECT_TREE_JSON".
        /// Alternatively, the full output of SAP Recorder Dump "OUTER_HTML" may be used.
        /// </param>
        /// <param name="screenshot">
        /// Base64-encoded image of the screenshot.
        /// </param>
        /// <returns>
        /// A <see cref="PlayableScriptWebInstruction"/> populated with:
        /// <list type="bullet">
        /// <item>Selectors</item>
        /// <item>Component name</item>
        /// <item>Label (SAP Dump "tooltip" element)</item>
        /// <item>SAP command type as exposed by the SAP GUI Scripting API "CommandType" property</item>
        /// <item>SAP component type as exposed by the SAP GUI Scripting API "Type" property</item>
        /// <item>Icon name</item>
        /// </list>
        /// </returns>
        /// <remarks>
        /// Note: It is highly recommended to provide a full Recorder Dump with each call to improve accuracy.
        /// </remarks>
        public async Task<PlayableScriptWebInstruction?> GetSapCommandTypeUsingAI(PlayableScriptWebInstruction instruction, string sapJson, string screenshot, CancellationToken token)
        {
            // The fallbacks below run in a fixed order: first the original JSON, then each expand
            // button with the window JSON reread, then the shell/grid prompt on the original JSON.
            // Each step runs only while the previous ones have produced no result.
            AiInstructionResult aiResult;
            LastAiFailureMessage = null;
            try
            {
                InstructionIndicationQueue.Enqueue(new global::PlayerLogic.WebPlayer.InstructionIndication(instruction.Uid, "AI.INDICATION.SAP"));

                aiResult = await AnalyzeInstructionAsync(instruction, sapJson, screenshot, token, isCapture: false);

                if (aiResult == null)
                {
                    // The callback returns true once the AI finds the component. The aiResult
                    // captured in the closure is then the result used from here on.
                    await _sapGuiGlobalFunctions.IterateExpandButtonsAsync(async () =>
                    {
                        var updatedJson = _sapGuiGlobalFunctions.GetActiveWindowJson();
                        aiResult = await AnalyzeInstructionAsync(instruction, updatedJson, screenshot, token, isCapture: false);
                        return aiResult != null;
                    });
                }

                if (aiResult == null && ShouldUseShellPrompt(GetInstructionText(instruction), sapJson))
                {
                    aiResult = await AnalyzeInstructionAsync(instruction, sapJson, screenshot, token, isCapture: false, isShellFallback: true);
                }

                if (aiResult == null)
                {
                    return null;
                }

                if (aiResult?.error == "SHOULD SCROLLING")
                {
                    aiResult = await HandleScrollingAsync(instruction, aiResult, screenshot, token);
                    if (aiResult == null) return null;
                }

                if (IsTreeInstruction(aiResult))
                {
                    return CreateStandardSapInstruction(instruction, aiResult);
                }

                // A step counts as a table step when the isTable variable is "true" or TableData
                // exists. An InTableExecutionType step also counts when the AI points at a table
                // control, an id ending in brackets, or a GuiShell.
                var isTableInstruction = GetVariableValue(instruction, "isTable") == "true" ||
                                         (instruction.TableData != null ||
                                         (instruction.SubType == PlayableScriptInstructionSubType.InTableExecutionType &&
                                         (IsTableInstruction(aiResult) || aiResult.type == "GuiShell")));

                if (isTableInstruction)
                {
                    if (IsTableInstruction(aiResult))
                    {
                        return CreateInstructionForSapTable(instruction, aiResult, sapJson);
                    }
                    else if (aiResult.type == "GuiShell") // grid view
                    {
                        // Toolbar, context-menu and selection actions work on the whole grid, so
                        // the AI row lookup is skipped for them.
                        var rowResolutionIsRequired =
                            instruction.SubType == PlayableScriptInstructionSubType.InTableExecutionType &&
                            !IsRowIndependentGridViewAction(aiResult.action);
                        if (rowResolutionIsRequired && !await ResolveGuiShellRowAsync(instruction, aiResult, token))
                        {
                            logger.Error(LogCyvovelContext.PlaybackAi, $"AI could not determine the grid row for '{GetInstructionText(instruction)}'");
                            LastResultWasWarning = false;
                            // This message is set only on the row-not-found path. It is cleared at
                            // the start of each call, so callers see it only for the most recent
                            // call.
                            LastAiFailureMessage = $"Row not found – AI could not find a row matching the instruction in the '{aiResult.field}' column";
                            return null;
                        }
                        return CreateInstructionForGridView(instruction, aiResult);
                    }
                    return CreateStandardSapInstruction(instruction, aiResult);
                }
                else
                {
                    return CreateStandardSapInstruction(instruction, aiResult);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.PlaybackAi, "Could not create SAP instruction");
                LastResultWasWarning = false;
                return null;
            }
            finally
            {
                InstructionIndicationQueue.Enqueue(new global::PlayerLogic.WebPlayer.InstructionIndication(instruction.Uid, string.Empty));
            }
        }

        private GuiScrollbar TryGetScrollbar(string componentId)
        {
            try
            {
                var comp = _sapGuiGlobalFunctions.GetGuiComponent(componentId);
                if (comp == null) return null;

                // Direct scrollbar case
                if (comp is GuiScrollbar sb) return sb;

                // Container / table case
                if (comp is GuiTableControl table) return table.VerticalScrollbar;

                // Dynamic property access — null if the property is not available
                dynamic dyn = comp;
                try
                {
                    return dyn.VerticalScrollbar;
                }
                catch
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.PlaybackAi, "Could not get scrollbar for component: " + componentId + ", " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Compared without regard to case. IsRowIndependentGridViewAction trims the action first,
        /// so " selectAll " also matches.
        /// </summary>
        private static readonly HashSet<string> RowIndependentGridViewActions = new(StringComparer.OrdinalIgnoreCase)
        {
            "pressToolbarButton",
            "pressToolbarContextButton",
            "selectContextMenuItem",
            "selectAll",
            "clearSelection",
            "triggerModified"
        };

        public static bool IsRowIndependentGridViewAction(string action)
            => !string.IsNullOrWhiteSpace(action) && RowIndependentGridViewActions.Contains(action.Trim());

        /// <summary>
        /// Trees are GuiShell components too, so this check must run before the table and grid
        /// branches. Otherwise a tree would be handled as a grid view.
        /// </summary>
        private bool IsTreeInstruction(AiInstructionResult aiResult) =>
            aiResult?.type == "GuiShell" && string.Equals(aiResult.subType, "Tree", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Treats a component as a table when the last segment of its id contains both '[' and ']',
        /// for example "txtFIELD[1,3]", or when its type is GuiTableControl. A null id throws a
        /// NullReferenceException here.
        /// </summary>
        private bool IsTableInstruction(AiInstructionResult aiResult)
        {
            var idPortion = aiResult.id?.Split('/').Last();
            return (idPortion.Contains('[') && idPortion.Contains(']')) || aiResult.type == "GuiTableControl";
        }

        /// <summary>
        /// Creates a SAP instruction for table-related elements (e.g., GuiTableControl).
        /// Parses the AI result to extract row, column, and location information,
        /// constructs a PlayableScriptSapGuiComponentInTableInstruction, and fills its table details.
        /// Also applies SAP GUI selectors and command type to the instruction.
        /// </summary>
        /// <param name="instruction">The base instruction to enrich with table data.</param>
        /// <param name="aiResult">AI-generated result containing ID, type, action, and location info.</param>
        /// <param name="sapJson">SAP JSON structure used to locate and validate the table control.</param>
        /// <returns>
        /// A populated <see cref="PlayableScriptWebInstruction"/> with SAP GUI table context,
        /// including selectors, evidence, variables, and table metadata.
        /// </returns>
        private PlayableScriptWebInstruction CreateInstructionForSapTable(PlayableScriptWebInstruction instruction, AiInstructionResult aiResult, string sapJson)
        {
            var sapScriptInstruction = new PlayableScriptSapGuiComponentInTableInstruction(ConvertToSapGuiInstruction(instruction, null), _sapGuiGlobalFunctions);
            // For a table cell id such as ".../tblX/txtF[1,3]", the path is cut at the last '/' to
            // get the table container. A GuiTableControl id is already the control itself. An id
            // with no '/' gives an empty path, so no table control is found.
            var lastSlash = aiResult.id.LastIndexOf('/');
            var fullPath = aiResult.type == "GuiTableControl" ? aiResult.id : (lastSlash > 0 ? aiResult.id.Substring(0, lastSlash) : string.Empty);

            if (_sapGuiGlobalFunctions.GetGuiComponent(fullPath, "GuiTableControl", "") is not GuiTableControl tableControl)
            {
                // If the path is not a GuiTableControl, a GuiSimpleContainer is tried next. If it
                // is neither, the step falls back to a standard instruction.
                if (_sapGuiGlobalFunctions.GetGuiComponent(fullPath, "GuiSimpleContainer", "") is GuiSimpleContainer simpleContainer)
                {
                    var sapSimp = new SAPSimpleContainer(simpleContainer, true, null, false, true);
                    sapScriptInstruction.FillTableInformation(sapSimp, aiResult.id);
                    if (string.IsNullOrEmpty(sapScriptInstruction.ControlVisualDesc))
                    {
                        try
                        {
                            // Uses the header of the selected row data when no visual description
                            // was filled. If no row is selected, First throws, the exception is
                            // swallowed, and the description stays empty.
                            sapScriptInstruction.ControlVisualDesc = sapScriptInstruction.TableRowData.First(x => x.IsSelected).Header;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    var scriptInstruction = ConvertToWebInstruction(sapScriptInstruction);
                    _VariablesBuilder.FillEvidenceAndVariables(sapScriptInstruction, false);
                    scriptInstruction.Variables = instruction.Variables;
                    scriptInstruction.DisplayText = instruction.DisplayText;
                    FillSapInstructionFields(scriptInstruction, aiResult, false);
                    _VariablesBuilder.FillEvidenceAndVariables(scriptInstruction, false);
                    scriptInstruction.Selectors = BuildSapSelectors(aiResult);
                    scriptInstruction.CommandType = instruction.CommandType;
                    scriptInstruction.Type = PlayableScriptInstructionType.SapGuiExecution;
                    scriptInstruction.Uid = instruction.Uid;
                    scriptInstruction.Number = instruction.Number;
                    return scriptInstruction;
                }
                return CreateStandardSapInstruction(instruction, aiResult);
            }

            var sapControl = new SAPTableControl(tableControl, null);

            // Fill row/column metadata
            int row = 0;
            int col = 0;
            string valueColumnName = "";
            if (!string.IsNullOrEmpty(aiResult.location))
            {
                // The location is expected as "row,col,columnName", for example "2,4,Material"
                // gives row 2, col 4 and column name "Material". Fewer than three parts, or
                // non-numeric row or column values, throw here and are caught by the calling
                // method.
                var parts = aiResult.location.Split(',');
                row = int.Parse(parts[0]);
                col = int.Parse(parts[1]);
                valueColumnName = parts[2];
            }
            if (!string.IsNullOrEmpty(aiResult.location))
            {
                row = row;
            }
            else if (!int.TryParse(GetVariableValue(instruction, "rowNumber"), out row))
            {
                try
                {
                    row = _sapGuiGlobalFunctions.GetLocationNameInTable(aiResult.id, aiResult.name).Item2;
                }
                catch
                {
                    row = 0;
                }
            }

            sapScriptInstruction.FillTableInformation(instruction.Uid, sapControl, tableControl, row, aiResult.name);

            // Convert to script instruction
            var scriptInstructionTable = ConvertToWebInstruction(sapScriptInstruction);
            scriptInstructionTable.Variables = instruction.Variables;
            scriptInstructionTable.DisplayText = instruction.DisplayText;

            // The column name from the location is used only for a GuiTableControl with a
            // non-empty location. Otherwise it is looked up from the cell id and name.
            var columnName = aiResult.type == "GuiTableControl" && !string.IsNullOrEmpty(aiResult.location) ? valueColumnName : _sapGuiGlobalFunctions.GetNameOfColumn(aiResult.id, aiResult.name);
            FillSapInstructionFields(scriptInstructionTable, aiResult, false);

            // Picks the first column whose key appears in columnName. When nothing matches,
            // FirstOrDefault returns the default tuple, and the null-conditional leaves the
            // description null.
            scriptInstructionTable.SapGuiControlVisualDesc = sapControl.Columns.FirstOrDefault(x => columnName.Contains(x.Item1)).Item2?.Title;
            // The row has already been resolved to a number above, so playback locates the row by
            // that number and not by a key column.
            scriptInstructionTable.TableData.FindRowStrategy = FindRowStrategy.ByNumber;
            _VariablesBuilder.FillEvidenceAndVariables(scriptInstructionTable, false);
            scriptInstructionTable.Selectors = BuildSapSelectors(aiResult);
            scriptInstructionTable.CommandType = instruction.CommandType;
            scriptInstructionTable.Type = PlayableScriptInstructionType.SapGuiExecution;
            scriptInstructionTable.Uid = instruction.Uid;
            scriptInstructionTable.TimeoutSeconds = instruction.TimeoutSeconds;
            scriptInstructionTable.Number = instruction.Number;
            return scriptInstructionTable;
        }

        /// <summary>
        /// Builds a SAP GUI instruction targeted at a <c>GuiGridView</c> component resolved by the AI.
        /// </summary>
        ///
        /// <param name="instruction">
        /// The base playback instruction being prepared for execution.
        /// </param>
        ///
        /// <param name="aiResult">
        /// AI analysis output containing the reconstructed SAP component metadata.
        /// </param>
        ///
        /// <returns>
        /// A playback instruction configured for SAP grid-view execution with
        /// resolved selectors, column metadata, execution context, and evidence fields.
        /// </returns>
        private PlayableScriptWebInstruction CreateInstructionForGridView(PlayableScriptWebInstruction instruction, AiInstructionResult aiResult)
        {
            var sapScriptInstruction = new PlayableScriptSapGuiComponentInTableInstruction(ConvertToSapGuiInstruction(instruction, null), _sapGuiGlobalFunctions);

            if (_sapGuiGlobalFunctions.GetGuiComponent(aiResult.id, "GuiShell", "") is not GuiGridView gridView)
            {
                logger.Warn(LogCyvovelContext.PlaybackAi, $"Component {aiResult.id} is not a GridView (subType '{aiResult.subType}'), falling back to a standard SAP instruction");
                return CreateStandardSapInstruction(instruction, aiResult);
            }

            var sapControl = new SapGridView(gridView, null, "", true);
            // Matches a column title against the AI field exactly or by substring, without regard
            // to case. A result without a field (a toolbar or selection action) matches no column.
            var matchedEntry = sapControl.Data
                .FirstOrDefault(d => aiResult.field != null && (d.Item2.ToUpper() == aiResult.field.ToUpper() ||
                                     d.Item2.ToUpper().Contains(aiResult.field.ToUpper())));

            // When no column matched, "DocumentNo" and "Doc. no." are retried as "Document".
            if (string.IsNullOrEmpty(matchedEntry.Item1) && (aiResult.@field == "DocumentNo" || aiResult.@field == "Doc. no."))
            {
                    aiResult.@field = "Document";
                    matchedEntry = sapControl.Data
                        .FirstOrDefault(d => d.Item2.ToUpper() == aiResult.field.ToUpper() ||
                                             d.Item2.ToUpper().Contains(aiResult.field.ToUpper()));
            }

            sapScriptInstruction.FillTableInformationForAI(sapControl, gridView, aiResult, instruction, matchedEntry.Item1);

            var scriptInstruction = ConvertToWebInstruction(sapScriptInstruction);
            scriptInstruction.Variables = instruction.Variables;
            scriptInstruction.DisplayText = instruction.DisplayText;
            FillSapInstructionFields(scriptInstruction, aiResult, false);
            scriptInstruction.SapGuiControlVisualDesc = matchedEntry.Item2;
            _VariablesBuilder.FillEvidenceAndVariables(scriptInstruction, false);
            scriptInstruction.Selectors = BuildSapSelectors(aiResult);
            scriptInstruction.CommandType = instruction.CommandType;
            scriptInstruction.Type = PlayableScriptInstructionType.SapGuiExecution;
            scriptInstruction.Uid = instruction.Uid;
            scriptInstruction.Number = instruction.Number;
            return scriptInstruction;
        }

        /// <summary>
        /// Creates a standard SAP instruction from the base instruction and AI result.
        /// Fills in all necessary SAP GUI fields and selectors, and populates evidence/variables.
        /// </summary>
        /// <param name="instruction">The base playable instruction created by the user.</param>
        /// <param name="aiResult">The parsed result from the AI analysis step.</param>
        /// <returns>
        /// A fully populated <see cref="PlayableScriptWebInstruction"/> with SAP GUI execution context,
        /// including selectors, evidence, and variable mapping.
        /// </returns>
        private PlayableScriptWebInstruction CreateStandardSapInstruction(PlayableScriptWebInstruction instruction, AiInstructionResult aiResult)
        {
            FillSapInstructionFields(instruction, aiResult, true);
            _VariablesBuilder.FillEvidenceAndVariables(instruction, false);
            return instruction;
        }

        /// <summary>
        /// Reads only the first "Id" value in the text, and only when it is written with no space
        /// after the colon. For example, {"Id":"/app/con[0]/ses[0]/wnd[1]"} gives true. When there
        /// is no "Id" at all, the result is false.
        /// </summary>
        public static bool IsFirstIdNotWnd0(string json)
        {
            int start = json.IndexOf("\"Id\":\"");
            if (start == -1) return false;

            start += "\"Id\":\"".Length;
            int end = json.IndexOf('"', start);
            if (end == -1) return false;

            string value = json.Substring(start, end - start);

            return !value.Contains("wnd[0]");
        }


        /// <summary>
        /// Creates a SAP instruction for capturing an element using AI analysis.
        /// </summary>
        /// <param name="instruction">The base playable instruction.</param>
        /// <param name="sapJson">SAP JSON structure of the current screen.</param>
        /// <param name="screenshot">Base64 image of the current screen.</param>
        /// <param name="token">Cancellation token.</param>
        /// <returns>A populated PlayableScriptWebInstruction.</returns>
        public async Task<PlayableScriptWebInstruction> CreateInstructionForCaptureElementUsingAI(PlayableScriptWebInstruction instruction, string sapJson, string screenshot, CancellationToken token)
        {
            try
            {
                InstructionIndicationQueue.Enqueue(new global::PlayerLogic.WebPlayer.InstructionIndication(instruction.Uid, "AI.INDICATION.SAP"));
                AiInstructionResult aiResult;

                // Analyze with AI
                aiResult = await AnalyzeInstructionAsync(instruction, sapJson, screenshot, token, isCapture: true);

                if (aiResult == null)
                {
                    // The tree did not start at the main window, for example when a popup was
                    // active. So the main window tree is read with a fixed set of fields and the
                    // capture is retried on it.
                    if (IsFirstIdNotWnd0(sapJson))
                    {
                        string[] fields = new[] { "Id", "Type", "Name", "IconName", "Text", "Value", "SubType", "DefaultToolTip", "ToolTip" };

                        var json = _sapGuiGlobalFunctions.GetObjectTreeStringSafely(fields, _sapGuiGlobalFunctions.GetMainWindowId());
                        aiResult = await AnalyzeInstructionAsync(instruction, json, screenshot, token, isCapture: true);
                    }

                    if (aiResult == null && ShouldUseShellPrompt(GetInstructionText(instruction), sapJson))
                    {
                        aiResult = await AnalyzeInstructionAsync(instruction, sapJson, screenshot, token, isCapture: true, isShellFallback: true);
                    }

                    if (aiResult == null)
                        return null;
                }

                if (aiResult?.error == "SHOULD SCROLLING")
                {
                    aiResult = await HandleScrollingAsync(instruction, aiResult, screenshot, token);
                    if (aiResult == null) return null;
                }
                // The capture flag is set before the branch, so every builder below copies it onto
                // the resulting instruction.
                instruction.SapGuiIsCaptureElement = true;

                if (GetVariableValue(instruction, "isTable") == "true" || instruction.TableData != null)
                {
                    if (IsTableInstruction(aiResult))
                    {
                        return CreateInstructionForSapTable(instruction, aiResult, sapJson);
                    }
                    else if (aiResult.type == "GuiShell")
                    {
                        return CreateInstructionForGridView(instruction, aiResult);
                    }
                    else
                    {
                        return CreateStandardSapInstruction(instruction, aiResult);
                    }
                }
                else
                {
                    return CreateStandardSapInstruction(instruction, aiResult);
                }
            }
            catch (Exception ex)
            {
                logger.Info(LogCyvovelContext.PlaybackAi, "Could not create SAP instruction", ex);
                LastResultWasWarning = false;
                return null;
            }
            finally
            {
                InstructionIndicationQueue.Enqueue(new global::PlayerLogic.WebPlayer.InstructionIndication(instruction.Uid, string.Empty));
            }
        }


        /// <summary>
        /// Attempts to handle scrolling automatically for GuiScrollbar elements.
        /// </summary>
        private async Task<AiInstructionResult?> HandleScrollingAsync(PlayableScriptWebInstruction instruction,
                                                                      AiInstructionResult aiResult,
                                                                      string screenshot,
                                                                      CancellationToken token)
        {
            // Keeps scrolling one page at a time for as long as the AI answers "SHOULD SCROLLING".
            // The loop stops when the scrollbar reaches its end, when the AI returns another
            // error, or when the AI call fails. Each pass sends the active window JSON again but
            // reuses the same screenshot.
            while (aiResult?.error == "SHOULD SCROLLING")
            {
                var scrollbar = TryGetScrollbar(aiResult.id);

                // If scrollbar not found or already at end — stop
                if (scrollbar == null || scrollbar.Position >= scrollbar.Maximum)
                {
                    if (scrollbar != null)
                        scrollbar.Position = scrollbar.Minimum;
                    return null;
                }
                // Scroll down as the AI suggested
                scrollbar.Position = Math.Min(scrollbar.Position + scrollbar.PageSize, scrollbar.Maximum);

                // Wait for re-render
                Thread.Sleep(300);

                // Get the updated JSON and re-run AI
                var updatedJson = _sapGuiGlobalFunctions.GetActiveWindowJson();
                // Analysis after a scroll is never a capture and never uses the shell fallback,
                // even when the caller asked for those.
                aiResult = await AnalyzeInstructionAsync(instruction, updatedJson, screenshot, token, false);
                if (aiResult == null)
                    return null;
            }

            return aiResult;
        }

        /// <summary>
        /// Sends a prompt and UI snapshot to AI and returns a structured instruction result.
        /// </summary>
        /// <param name="queryText">
        /// The SAP component search sentence.
        /// </param>
        /// <param name="sapJson">
        /// The serialized SAP UI object tree as a JSON string.
        /// The preferred source is the JSON result of a SAP Recorder Dump "ETR_CREATE_AI_OBJECT_TREE_JSON".
        /// Alternatively, the full output of SAP Recorder Dump "OUTER_HTML" may be used.
        /// </param>
        /// <param name="requestType">
        /// AI prompt type.
        /// </param>
        /// <param name="screenshot">
        /// Base64-encoded image of the screenshot.
        /// </param>
        /// <returns>
        /// The parsed <see cref="AiInstructionResult"/>, or null when the response is missing, invalid or reports an error
        /// other than a scrolling request.
        /// </returns>
        private async Task<AiInstructionResult> GetAiInstructionResult(string queryText, string sapJson, AiRequestType requestType, string screenshot, CancellationToken token)
        {
            logger.Info(LogCyvovelContext.PlaybackAi, " Start - Query: " + queryText);
            logger.Info($" Request type : {requestType}");
            try
            {
                // Clean the JSON to remove spaces after colons (AI-friendly format)
                var cleanedSapJson = SpaceRemover.CleanJson(sapJson);
                // Only the JSON query built for table prompts gets its extra spaces removed. Plain
                // sentences are sent as they are.
                if (requestType.ToString().ToUpper().Contains("TABLE") && queryText.TrimStart().StartsWith("{"))
                {
                    queryText = SpaceRemover.CleanJson(queryText);
                }
                var aiResponse = await GetResponseFromAI(cleanedSapJson, queryText, requestType, screenshot, token);
                logger.Info(LogCyvovelContext.PlaybackAi, " AI response: " + aiResponse?.Response);

                if (aiResponse == null)
                {
                    logger.Warn(LogCyvovelContext.PlaybackAi,
                        "AI response object is completely null — request may have failed before receiving any data.");
                    return null;
                }

                if (aiResponse.Response == null)
                {
                    logger.Warn(LogCyvovelContext.PlaybackAi,
                        "AI response.Response is null — model call succeeded but content was empty or parsing failed.");
                    return null;
                }

                logger.Info(LogCyvovelContext.PlaybackAi, $"AI response arrived: length {aiResponse.Response.Length} characters");

                if (aiResponse.Response.StartsWith("**"))
                {
                    logger.Error(LogCyvovelContext.PlaybackAi, " Invalid AI response: " + aiResponse.Response);
                    return null;
                }
                logger.Info(LogCyvovelContext.PlaybackAi, $"AI response length: {aiResponse.Response.Length} characters");

                var cleanedResponse = ShouldStripMarkdownCodeBlocks(aiResponse.Response)
                    ? StripMarkdownCodeBlocks(aiResponse.Response)
                    : aiResponse.Response;
                var result = JsonSerializer.Deserialize<AiInstructionResult>(cleanedResponse);

                if (!string.IsNullOrEmpty(result?.error))
                {
                    if (result.error == "State mismatch")
                    {
                        logger.Warn(LogCyvovelContext.PlaybackAi, "AI Warning: " + result.error + " - Component exists but requested state action is not available. This will be treated as a warning, not an error.");
                        LastResultWasWarning = true;
                        return null;
                    }
                    // "SHOULD SCROLLING" is the only error passed back to the caller as a result.
                    // The callers check for it and scroll. Any other error gives null.
                    if (result.error == "SHOULD SCROLLING")
                    {
                        logger.Warn(LogCyvovelContext.PlaybackAi, "AI Warning: " + result.error + " - Component exists but requested state action is not available. This will be treated as a warning, not an error.");
                        LastResultWasWarning = false;
                        return result;
                    }

                    // Errors other than the two known ones give null without being logged here and
                    // without changing LastResultWasWarning.
                    return null;
                }

                logger.Debug(LogCyvovelContext.PlaybackAi, " AI result parsed successfully.");

                LastResultWasWarning = false;
                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.PlaybackAi, "Error during AI analysis");
                LastResultWasWarning = false;
                return null;
            }
        }

        /// <summary>
        /// Sends an AI request with the provided SAP JSON data and user query, and returns the AI-generated response.
        /// If isUseAssistant is true, uses file upload approach, otherwise uses direct AiMessageContent approach.
        /// </summary>
        /// <param name="jsonText">The SAP JSON data to send to the AI service.</param>
        /// <param name="queryText">The user query describing what they want to find or do in SAP.</param>
        /// <param name="token">Cancellation token for the request.</param>
        /// <returns>The AI response containing the generated output.</returns>
        private async Task<AiResponse> GetResponseFromAI(string jsonText, string queryText, AiRequestType aiRequestType, string screenshot, CancellationToken token)
        {
            // Having UseAssistant.txt on the desktop sends every request through the file upload
            // path. Otherwise the prompt service is tried first.
            if (isUseAssistant)
            {
                return await SendRequestWithFileAsync(jsonText, queryText, aiRequestType, screenshot, "Create AI selectors as fallback in SAP GUI", token);
            }

            var messages = BuildUserMessages(queryText, jsonText, aiRequestType, screenshot);
            var response = await aiPromptService.AskWithPromptAsync(aiRequestType, messages, "Create AI selectors as fallback in SAP GUI", token);

            // The file upload path is retried when the prompt service reports an error or returns
            // no content. A null response from the prompt service is returned as it is, without
            // the retry.
            if (response != null && (response.ErrorCode != AiErrorCode.None || response.Response == null))
            {
                return await SendRequestWithFileAsync(jsonText, queryText, aiRequestType, screenshot, "Create AI selectors as fallback in SAP GUI", token);
            }

            return response;
        }

        private List<AiMessageContent> BuildUserMessages(string queryText, string jsonText, AiRequestType aiRequestType, string screenshot)
        {
            var messages = new List<AiMessageContent>
            {
                AiMessageContent.Text($"Action Description: '{queryText}'\nJSON: {jsonText}")
            };

            // The screenshot is attached only for the two shell fallback request types. All other
            // prompts get the JSON text alone.
            bool canSendScreenshot = aiRequestType == AiRequestType.SapCreateAiSelectorAsFallbackShell || aiRequestType == AiRequestType.SapCreateAiSelectorAsFallbackShellCapture;
            if (canSendScreenshot && !string.IsNullOrEmpty(screenshot))
            {
                messages.Add(AiMessageContent.Screenshot(screenshot));
            }

            return messages;
        }

        /// <summary>
        /// Sends an AI request using file upload approach (UseAssistant = true).
        /// </summary>
        private async Task<AiResponse> SendRequestWithFileAsync(string jsonText, string queryText, AiRequestType aiRequestType, string screenshot, string featureName, CancellationToken token)
        {
            // A new GUID keeps temporary files from colliding between parallel requests. The
            // finally block deletes the file whether the upload succeeds or fails.
            string tempFilePath = Path.Combine(Path.GetTempPath(), $"sap_gui_{Guid.NewGuid()}.txt");

            try
            {
                await File.WriteAllTextAsync(tempFilePath, jsonText, token);

                var images = string.IsNullOrEmpty(screenshot)
                    ? Array.Empty<string>()
                    : new[] { screenshot };

                var aiFileRequest = new AiFileRequest
                {
                    Type = aiRequestType,
                    Query = "Action Description: " + queryText,
                    FilePath = tempFilePath,
                    Images = images,
                    FeatureName = featureName
                };

                return await _aiService.AnalyzeFileAsync(aiFileRequest, token);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.PlaybackAi, "Error during AI analysis");
                return null;
            }
            finally
            {
                if (File.Exists(tempFilePath))
                    File.Delete(tempFilePath);
            }
        }


        private void FillSapInstructionFields(PlayableScriptWebInstruction instruction, AiInstructionResult result, bool isFull = true)
        {
            instruction.Selectors = BuildSapSelectors(result);
            instruction.SapGuiComponentName = result.name;
            instruction.SapGuiLabelText = result.field;
            instruction.SapGuiCommandType = result.action;
            instruction.SapGuiComponentType = result.type;
            instruction.SapGuiIconName = result.iconName;
            instruction.SelectedValue = result.value;
            instruction.SapGuiControlVisualDesc = result.field;
            instruction.SapGuiComponentSubType = result.subType;
            FillApoGridCell(instruction, result);

            if (isFull)
            {
                instruction.ToolType = ToolType.SAPGUIScripting;
                instruction.Type = PlayableScriptInstructionType.SapGuiExecution;
                instruction.Enabled = true;
            }
        }

        /// <summary>
        /// Carries the cell the AI resolved onto an ApoGrid instruction as its command value.
        /// </summary>
        private void FillApoGridCell(PlayableScriptWebInstruction instruction, AiInstructionResult result)
        {
            // The command value is filled only for ApoGrid components that have a location. The
            // location must start with a numeric row and a numeric column, for example "3,7" or
            // "3, 7, x".
            if (result.subType != "ApoGrid" || string.IsNullOrEmpty(result.location))
            {
                return;
            }
            var locationParts = result.location.Split(',');
            if (locationParts.Length < 2
                || !int.TryParse(locationParts[0].Trim(), out var row)
                || !int.TryParse(locationParts[1].Trim(), out var column))
            {
                logger.Warn(LogCyvovelContext.PlaybackAi, $"ApoGrid: unusable location '{result.location}' - the instruction carries no cell, so a value write fails and a click falls back to the current cell.");
                return;
            }
            // Row-level actions (select/deselect row, first visible row) dispatch without a column index.
            var isRowIndependentAction = result.action is "selectRow" or "deselectRow" or "firstVisibleRow";
            // For "3,7" and action setCellValue with value "X", the result is [M, setCellValue, 7,
            // 3, X], with the column before the row. The row-only actions leave the column out:
            // [M, selectRow, 3, ].
            instruction.SapGuiCommandValue = isRowIndependentAction
                ? new List<string> { "M", result.action, row.ToString(), result.value ?? string.Empty }
                : new List<string> { "M", result.action, column.ToString(), row.ToString(), result.value ?? string.Empty };
            logger.Debug(LogCyvovelContext.PlaybackAi, $"ApoGrid: AI resolved column {column}, row {row} for action '{result.action}'");
        }

        public WebEntityQueue<InstructionIndication> GetInstructionIndicationQueue()
        {
            return InstructionIndicationQueue;
        }

        /// <summary>
        /// Returns two selectors. The first is id-based and used for recording and playback. The
        /// second matches on type and name and is used only in playback. A GuiTab takes its own
        /// name as the tab id, and every other component takes the tab that contains it.
        /// </summary>
        private List<WebSelector> BuildSapSelectors(AiLocatorResult aiSelectorResponse)
        {
            var idSelector = new WebSelector
            {
                Id = Guid.NewGuid(),
                Type = SelectorType.WithGUID,
                MustBeRunWith = MustBeRunWith.RecordAndPlayback,
                Value = aiSelectorResponse.id,
                IsEnabled = true,
                TextCondition = "",
                ComponentType = aiSelectorResponse.type,
                SapTabId = aiSelectorResponse.type == "GuiTab" ? aiSelectorResponse.name : _sapGuiSelectorBuilder.GetTabIdByComponentId(aiSelectorResponse.id)
            };

            var compSelector = new WebSelector()
            {
                Id = Guid.NewGuid(),
                Type = SelectorType.WithGUID,
                MustBeRunWith = MustBeRunWith.OnlyPlayback,
                ComponentName = aiSelectorResponse.name,
                ComponentType = aiSelectorResponse.type,
                Value = $"ComponentType: *{aiSelectorResponse.type}*  ComponentName: *{aiSelectorResponse.name}* ",
                IsEnabled = true,
                TextCondition = "",
                SapTabId = aiSelectorResponse.type == "GuiTab" ? aiSelectorResponse.name : _sapGuiSelectorBuilder.GetTabIdByComponentId(aiSelectorResponse.id)
            };

            return new List<WebSelector>
            {
                idSelector,
                compSelector
            };
        }

        private PlayableScriptWebInstruction? ConvertToWebInstruction(PlayableScriptSapGuiInstruction sapInstruction)
        {
            var scriptInstruction = new PlayableScriptWebInstruction()
            {
                ToolType = ToolType.SAPGUIScripting,
                Type = PlayableScriptInstructionType.SapGuiExecution,
                PluginType = PlayableScriptPluginType.SapGuiExecution,
                IsExecutable = true,
                Uid = Guid.NewGuid().ToString(),
                Enabled = sapInstruction.Enabled,
                ActionType = PlayableScriptWebActionType.SapGuiScripting,
                SapGuiCommandType = sapInstruction.Action,
                SapGuiCommandValue = sapInstruction.CommandArray,
                SapGuiComponentName = sapInstruction.ComponentName,
                SapGuiComponentType = sapInstruction.ComponentType,
                SapGuiNodeKey = sapInstruction.ComponentInternalKey,
                SapGuiControlVisualDesc = sapInstruction.ControlVisualDesc,
                SelectedValue = sapInstruction.ComponentValue,
                SubType = PlayableScriptInstructionSubType.SapScriptMap,
                IsNewTransaction = sapInstruction.IsNewTransaction,
                SapGuiTransaction = sapInstruction.Transaction,
                SapGuiTabName = sapInstruction.ComponentContainerName,
                SapGuiIconName = sapInstruction.IconName,
                SapGuiComponentSubType = sapInstruction.ComponentSubType,
                SapGuiLabelText = sapInstruction.LabelText,
                IsManuallyCreated = sapInstruction.IsManuallyCreated,
                SapSentence = sapInstruction.SapSentence,
                SapGuiIsCaptureElement = sapInstruction.IsCaptureElement,
                Variables = sapInstruction.Variables,
                DisplayText = sapInstruction.EvidenceText,
                UseAiPlaybackSelfHealing = true
            };

            // A screenshot gets a new id and is saved locally under "Recording" before the
            // instruction is returned.
            if (sapInstruction.Screenshot != null)
            {
                scriptInstruction.ScreenshotId = Guid.NewGuid().ToString();
                scriptInstruction.Screenshot = sapInstruction.Screenshot.Bitmap;
                CyvovelCommon.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(scriptInstruction.Screenshot, scriptInstruction.ScreenshotId.ToString(), "Recording");
            }

            if (sapInstruction.IsSystemMessageAction)
            {
                scriptInstruction.ActionType = PlayableScriptWebActionType.SapGuiScripting;
                scriptInstruction.SubType = PlayableScriptInstructionSubType.Standard;
            }

            // Capture instructions override the SubType and replace the display text with "Click
            // on element".
            if (sapInstruction.IsCaptureElement)
            {
                scriptInstruction.SubType = PlayableScriptInstructionSubType.Capture;
                scriptInstruction.SelectedValue = sapInstruction.ComponentValue;
                scriptInstruction.DisplayText = "Click on element";
            }

            if (sapInstruction is PlayableScriptSapGuiComponentInTableInstruction actionInTable)
            {
                scriptInstruction.TableData = actionInTable.TableData;
                scriptInstruction.TableRowData = actionInTable.TableRowData;
            }

            return scriptInstruction;
        }

        private PlayableScriptSapGuiInstruction? ConvertToSapGuiInstruction(PlayableScriptWebInstruction webInstruction, ScreenshotManagerForSapGui screenshotManager)
        {
            var sapInstruction = new PlayableScriptSapGuiInstruction(screenshotManager)
            {
                ComponentId = webInstruction.Selectors?.FirstOrDefault()?.Value,
                ComponentName = webInstruction.SapGuiComponentName,
                ComponentType = webInstruction.SapGuiComponentType,
                ComponentInternalKey = webInstruction.SapGuiNodeKey,
                ControlVisualDesc = webInstruction.SapGuiControlVisualDesc,
                CommandArray = webInstruction.SapGuiCommandValue,
                Action = webInstruction.SapGuiCommandType,
                ComponentValue = webInstruction.SelectedValue,
                Transaction = webInstruction.SapGuiTransaction,
                IsNewTransaction = webInstruction.IsNewTransaction,
                Enabled = webInstruction.Enabled,
                EvidenceText = webInstruction.DisplayText,
                IconName = webInstruction.SapGuiIconName,
                LabelText = webInstruction.SapGuiLabelText,
                IsManuallyCreated = webInstruction.IsManuallyCreated,
                SapSentence = webInstruction.SapSentence,
                IsCaptureElement = webInstruction.SapGuiIsCaptureElement,
                ComponentSubType = webInstruction.SapGuiComponentSubType,
                Variables = webInstruction.Variables ?? new List<PlayableScriptVariable>(),
                IsSystemMessageAction = webInstruction.SubType == PlayableScriptInstructionSubType.Standard ? true : false,
            };


            // Instructions with table data are wrapped in the table subtype, and their screenshot
            // is not copied. Only instructions without table data get the screenshot bitmap.
            if (webInstruction.TableData != null || webInstruction.TableRowData != null)
            {
                var instructionInTable = new PlayableScriptSapGuiComponentInTableInstruction(sapInstruction, _sapGuiGlobalFunctions)
                {
                    TableData = webInstruction.TableData,
                    TableRowData = webInstruction.TableRowData
                };
                return instructionInTable;
            }

            else if (webInstruction.ScreenshotId != null && webInstruction.Screenshot != null)
            {
                sapInstruction.Screenshot = new SapScreenshot { Bitmap = webInstruction.Screenshot };

            }
            return sapInstruction;
        }

        /// <summary>
        /// Table execution steps always use DisplayText. A FREE_TEXT_GENERAL_TEMPLATE step uses a
        /// non-empty "text" variable. Otherwise "text" is used only when "expressionText" is
        /// non-empty, and DisplayText is used when "text" is null.
        /// </summary>
        private string GetInstructionText(PlayableScriptWebInstruction instruction)
        {
            if (instruction.SubType == PlayableScriptInstructionSubType.InTableExecutionType)
                return instruction.DisplayText;

            var expressionText = GetVariableValue(instruction, "expressionText");
            var text = GetVariableValue(instruction, "text");

            if (instruction.CommandType == "FREE_TEXT_GENERAL_TEMPLATE" && !string.IsNullOrEmpty(text))
                return text;
            return string.IsNullOrEmpty(expressionText) ? instruction.DisplayText : text ?? instruction.DisplayText;
        }

        private AiRequestType ResolveRequestType(string isTable, bool isCapture, bool isShellFallback = false)
        {
            if (isShellFallback)
            {
                return isCapture
                    ? AiRequestType.SapCreateAiSelectorAsFallbackShellCapture
                    : AiRequestType.SapCreateAiSelectorAsFallbackShell;
            }

            if (isCapture)
            {
                return isTable == "true"
                    ? AiRequestType.SapGuiCaptureTable
                    : AiRequestType.SapGuiCaptureUniversal;
            }

            return isTable == "true"
                ? AiRequestType.SapGuiTableExecution
                : AiRequestType.SapGuiExecutionAnalysis;
        }
        /// <summary>
        /// Decides between the table prompt and the plain prompt, then sends the request. For
        /// InTableExecutionType the AI table-detection result replaces whatever the isTable
        /// variable or TableData said, so a table step can still get the non-table prompt.
        /// </summary>
        private async Task<AiInstructionResult?> AnalyzeInstructionAsync(PlayableScriptWebInstruction instruction, string sapJson, string screenshot, CancellationToken token, bool isCapture, bool isShellFallback = false)
        {
            logger.Info(LogCyvovelContext.PlaybackAi, $"Analyzing instruction with AI. isCapture: {isCapture}, isShellFallback: {isShellFallback}");
            var instructionText = GetInstructionText(instruction);
            var isTable = GetVariableValue(instruction, "isTable");
            bool isTableInstruction = isTable == "true" || instruction.TableData != null;

            // For InTableExecutionType, always run AI classification to detect whether the instruction targets the table.
            if (instruction.SubType == PlayableScriptInstructionSubType.InTableExecutionType)
            {
                var detection = await DetectIsTableInstructionAsync(instructionText, sapJson, token);
                isTableInstruction = detection.IsTable;
                logger.Info(LogCyvovelContext.PlaybackAi, $"Table detection result: {isTableInstruction}");
            }

            // When detection or the inputs mark the step as a table, the string "true" is passed
            // so ResolveRequestType picks a table request type. Otherwise the raw isTable
            // variable, which may be null, is passed through unchanged.
            var requestType = ResolveRequestType(isTableInstruction ? "true" : isTable, isCapture, isShellFallback);

            if (isTableInstruction)
            {
                return await AnalyzeTableInstructionAsync(instruction, instructionText, sapJson, requestType, screenshot, token);
            }

            return await GetAiInstructionResult(instructionText, sapJson, requestType, screenshot, token);
        }

        /// <summary>
        /// This method never throws. Any failure, a missing response, or a missing "isTable"
        /// property gives IsTable = false. GetBoolean throws on a non-boolean value, and the catch
        /// then returns the same fallback.
        /// </summary>
        private async Task<SapGuiTableDetectionResult> DetectIsTableInstructionAsync(
            string instructionText, string sapJson, CancellationToken token)
        {
            var fallback = new SapGuiTableDetectionResult { IsTable = false };
            try
            {
                var cleanedJson = SpaceRemover.CleanJson(sapJson);
                var response = await GetResponseFromAI(
                    cleanedJson, instructionText, AiRequestType.SapGuiTableDetection, null, token);

                if (response?.Response == null) return fallback;

                var cleaned = ShouldStripMarkdownCodeBlocks(response.Response)
                    ? StripMarkdownCodeBlocks(response.Response)
                    : response.Response;

                using var doc = System.Text.Json.JsonDocument.Parse(cleaned);
                var root = doc.RootElement;
                return new SapGuiTableDetectionResult
                {
                    IsTable = root.TryGetProperty("isTable", out var isTableProp) && isTableProp.GetBoolean()
                };
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.PlaybackAi, "Table detection failed, defaulting to non-table prompt: " + ex.Message);
            }
            return fallback;
        }

        /// <summary>
        /// Asks AI (grid row identifier prompt) for the grid row matching the instruction text,
        /// then sets the rowSelectionMethod and rowNumber variables to that row.
        /// Returns false only when the AI reports that no row matches.
        /// </summary>
        private async Task<bool> ResolveGuiShellRowAsync(
            PlayableScriptWebInstruction instruction,
            AiInstructionResult aiResult,
            CancellationToken token)
        {
            try
            {
                if (_sapGuiGlobalFunctions.GetGuiComponent(aiResult.id, "GuiShell", "") is not GuiGridView gridView)
                {
                    return true; // Cannot resolve row — proceed with executor defaults
                }

                var sapControl = new SapGridView(gridView, null, "", true);
                var fullJson = PlayableScriptSapGuiComponentInTableInstruction.BuildGuiShellFullJson(gridView, sapControl);
                var instructionText = GetInstructionText(instruction);

                logger.Info(LogCyvovelContext.PlaybackAi, $"GuiShell full table JSON: {fullJson}");

                var response = await GetResponseFromAI(fullJson, instructionText, AiRequestType.GuiShellRowIdentifierPrompt, null, token);
                if (response?.Response == null) return true;

                var cleaned = ShouldStripMarkdownCodeBlocks(response.Response)
                    ? StripMarkdownCodeBlocks(response.Response)
                    : response.Response;

                using var doc = System.Text.Json.JsonDocument.Parse(cleaned);
                var root = doc.RootElement;

                if (root.TryGetProperty("row", out var rowProp))
                {
                    var rowIndex = rowProp.GetInt32();
                    if (rowIndex < 0)
                    {
                        logger.Warn(LogCyvovelContext.PlaybackAi, $"GuiShell row not determined by AI (row={rowIndex}) for '{instructionText}'");
                        return false;
                    }

                    // Inject variables so the AI-determined row is used.
                    SetOrAddVariable(instruction, "rowSelectionMethod", "RowNumber");
                    SetOrAddVariable(instruction, "rowNumber", rowIndex.ToString());
                    logger.Info(LogCyvovelContext.PlaybackAi, $"GuiShell row resolved by AI: {rowIndex}");
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.PlaybackAi, "ResolveGuiShellRowAsync failed: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// An empty value is ignored, so an existing variable is never cleared. When Variables is
        /// null nothing is added and nothing fails. Names are matched without regard to case, so
        /// "RowNumber" and "rowNumber" count as the same variable.
        /// </summary>
        private void SetOrAddVariable(PlayableScriptWebInstruction instruction, string name, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            var existing = instruction.Variables?.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Value = value;
            }
            else
            {
                instruction.Variables?.Add(new PlayableScriptVariable { Name = name, Value = value });
            }
        }

        private async Task<AiInstructionResult?> AnalyzeTableInstructionAsync(PlayableScriptWebInstruction instruction, string text, string sapJson,
                                                                              AiRequestType requestType, string screenshot, CancellationToken token)
        {
            // Each row setting comes from a variable of the same name when one exists, and from
            // TableData otherwise. The object is serialized to JSON and sent as the query text, so
            // GetAiInstructionResult removes extra spaces from it, because table request type
            // names contain "TABLE".
            var dataForAi = new
            {
                text = text,
                rowSelectionMethod = GetVariableValue(instruction, "rowSelectionMethod") ?? GetRowSelectionMethodFromTableData(instruction.TableData),
                rowNumber = GetVariableValue(instruction, "rowNumber") ?? instruction.TableData?.FindRowNumber.ToString(),
                keyColumnType = GetVariableValue(instruction, "keyColumnType") ?? (instruction.TableData?.FilterCell?.IsStatusCell == true ? "value" : "title"),
                keyColumn = GetVariableValue(instruction, "keyColumn") ?? instruction.TableData?.FilterCell?.Header,
                keyValue = GetVariableValue(instruction, "keyValue") ?? instruction.TableData?.FilterCell?.Value
            };
            var json = JsonSerializer.Serialize(dataForAi);

            return await GetAiInstructionResult(json, sapJson, requestType, screenshot, token);
        }

        /// <summary>
        /// Every strategy other than KeyColumnUniqueValue, including a null TableData, is reported
        /// to the AI as "RowNumber".
        /// </summary>
        private string GetRowSelectionMethodFromTableData(TableData detectedTableData)
        {
            return detectedTableData?.FindRowStrategy == FindRowStrategy.KeyColumnUniqueValue
                ? "KeyColumnUniqueValue"
                : "RowNumber";
        }

        private bool ShouldStripMarkdownCodeBlocks(string response)
        {
            if (string.IsNullOrEmpty(response))
                return false;

            return response.Trim().StartsWith("```");
        }

        /// <summary>
        /// Removes a wrapping code fence. For "```json\n{...}\n```" the opening fence line is
        /// dropped up to the first newline, and the text is cut at the last "```". A fence on a
        /// single line with no newline is left as it is.
        /// </summary>
        private string StripMarkdownCodeBlocks(string response)
        {
            if (string.IsNullOrEmpty(response))
                return response;

            var trimmed = response.Trim();
            if (trimmed.StartsWith("```"))
            {
                int firstNewLine = trimmed.IndexOf('\n');
                if (firstNewLine > 0)
                {
                    trimmed = trimmed.Substring(firstNewLine + 1);
                    int lastTripleBacktick = trimmed.LastIndexOf("```");
                    if (lastTripleBacktick > 0)
                        trimmed = trimmed.Substring(0, lastTripleBacktick);
                }
            }

            return trimmed.Trim();
        }


        private string? GetVariableValue(PlayableScriptWebInstruction instruction, string name)
        {
            return instruction.Variables?.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        /// <summary>
        /// Determines whether the user sentence seems to refer to a shell/grid (ALV) table.
        /// </summary>
        public bool ShouldUseShellPrompt(string userSentence, string screenJson)
        {
            // Only trigger if screen contains GuiShell / ALV Grid
            bool hasGridView = screenJson.Contains("GuiShell") || screenJson.Contains("GridView");
            if (!hasGridView)
                return false;

            // Extract quoted strings (values looked up by the user)
            var matches = System.Text.RegularExpressions.Regex.Matches(userSentence, @"['""]([^'""]+)['""]");
            var searchedValues = matches.Cast<System.Text.RegularExpressions.Match>()
                                        .Select(m => m.Groups[1].Value)
                                        .ToList();

            // If the sentence doesn't even include quoted values, fallback to shell prompt
            if (searchedValues.Count == 0)
                return true;

            // If none of the searched values exist in the JSON, fallback to shell prompt
            bool anyValueExists = searchedValues.Any(v =>
                screenJson.Contains(v, StringComparison.OrdinalIgnoreCase));

            return !anyValueExists;
        }

        /// <summary>
        /// The finalizer stops the indication queue and blocks until its consumer thread ends. It
        /// runs on the finalizer thread, so a consumer that never finishes would stall finalization
        /// for the whole process.
        /// </summary>
        ~SapGuiAIPlayer()
        {
            InstructionIndicationQueue.CompleteAdding();
            InstructionIndicationQueue.WaitForThreadToFinish();
        }
    }
}
