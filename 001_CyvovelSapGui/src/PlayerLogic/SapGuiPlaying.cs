using System;
using System.Collections.Generic;
using Cyvovel.SapGui.Interfaces;
using System.Threading.Tasks;
using System.Linq;
using Cyvovel.SapGui.Screenshot;
using System.Text.Json;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.win;
using Cyvovel.SapGui.EnumsAndConst;
using static Cyvovel.SapGui.EnumsAndConst.SapGuiCommands;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using Cyvovel.SapGui.UI_Connections;
using Cyvovel.SapGui.UI_Connections.ConnectionObjects;
using BririTia.Interfaces;
using CyvovelCommon;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.Utils;
using PlayerLogic.Interfaces.Sap;
using PlayerLogic.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using SAPFEWSELib;

namespace Cyvovel.SapGui.PlayerLogic;

using NLog;
using BririTia;
using SolsaZaConnector;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;

public class SapGuiPlaying : Interfaces.ISapGuiPlayer, ISapGuiApplication
{
    private SapGuiHandler guiHandler;
    private SapGuiConnectionHandler guiConnectionHandler;
    private SapGuiGlobalFunctions guiGlobalFunctions;
    private HighlightLocators highlightLocators;
    private GuiComponentLocatorHelper guiComponentLocatorHelper;
    private ComponentPlayingHandlerFactory handlerFactory;
    private SapGuiAIPlayer sapGuiAIPlayer;
    private IInstructionExecuteManager instructionExecuteManager;
    private readonly HashSet<string> captureAfterCommands; // only commands that change the value

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private const string FreeTextGeneralTemplateCmdType = "FREE_TEXT_GENERAL_TEMPLATE";
    private const string AiInsufficientDataMarker = "**Insufficient data";
    /// <summary>Reserved instruction variable names that select which SAP session the
    /// "Switch to SAP session" instruction attaches to (match by title or session number).</summary>
    private const string SwitchSessionMatchByVariable = "MatchBy";
    private const string SwitchSessionMatchValueVariable = "MatchValue";
    private const string SwitchSessionMatchOperatorVariable = "MatchOperator";
    /// <summary>Seconds shaved off the instruction timeout when finding the SAP session, so the
    /// "session not found" error is reported before the player's own timeout fires.</summary>
    private const int SwitchSessionSearchMarginSeconds = 2;

    private ScreenshotManagerForSapGui screenshotManager;

    public SapGuiPlaying(SapGuiHandler _sapGuiHandler, SapGuiConnectionHandler _sapGuiConnectionHandler, SapGuiGlobalFunctions _sapGuiGlobalFunctions, 
        HighlightLocators _highlightLocators, GuiComponentLocatorHelper _guiComponentLocatorHelper, ComponentPlayingHandlerFactory _handlerFactory, SapGuiAIPlayer _sapGuiAIPlayer,IInstructionExecuteManager _instructionExecuteManager,
        ScreenshotManagerForSapGui _screenshotManager)
    {
        guiHandler = _sapGuiHandler;
        guiConnectionHandler = _sapGuiConnectionHandler;
        guiGlobalFunctions = _sapGuiGlobalFunctions;
        highlightLocators = _highlightLocators;
        guiComponentLocatorHelper = _guiComponentLocatorHelper;
        handlerFactory = _handlerFactory;
        sapGuiAIPlayer = _sapGuiAIPlayer;
        instructionExecuteManager = _instructionExecuteManager;
        screenshotManager = _screenshotManager;

        captureAfterCommands = new HashSet<string>
        {
            GlobalSapGuiCommands.text.ToString(),
            GuiComboBoxCommands.key.ToString(),
            GuiComboBoxCommands.value.ToString(),
            GuiComboBoxCommands.setKeySpace.ToString(),
            GuiOkCodeFieldCommands.text.ToString(),
            GridViewShellCommands.modifyCell.ToString(),
            GridViewShellCommands.modifyCheckbox.ToString(),
            GuiAbapEditorCommands.insertText.ToString(),
            TextEditShellCommands.setSelectionIndexes.ToString(),
            GuiChartCommands.valueChange.ToString(),
            GuiColorSelectorCommands.changeSelection.ToString(),
            GuiInputFieldControlCommands.submit.ToString(),
            HTMLViewerShellCommands.sapEventEnterValue.ToString(),
            GuiUtilsCommands.write.ToString(),
            GuiUtilsCommands.writeLine.ToString(),
            GuiCheckBoxCommands.selected.ToString(),
            GuiCheckBoxCommands.Unselected.ToString(),
            TreeShellCommands.changeCheckbox.ToString(),
            TreeShellCommands.changeCheckboxUnset.ToString()

        };
    }

    public async Task<InstructionExecutePluginResult> Execute(PlayableScriptWebInstruction sapInstruction, InstructionConfiguration instructionConfig, CancellationToken token, List<ParameterDetails> parameters = null)
    {
        InstructionExecutePluginResult playResult;
        Cyvovel.SapGui.Screenshot.SapScreenshot screenShot, screenShotDialog;

        if (sapInstruction.SubType.HasValue)
        {
            switch (sapInstruction.SubType)
            {
                case PlayableScriptInstructionSubType.ValidateMessage:
                    playResult = ValidateSystemMessage(sapInstruction);
                    break;
                case PlayableScriptInstructionSubType.CaptureScreenElement:
                    playResult = await ExecuteCaptureElement(sapInstruction, instructionConfig, token);
                    break;
                case PlayableScriptInstructionSubType.TakeScreenshot:
                    return await ExecuteTakeScreenshot(sapInstruction, token);
                case PlayableScriptInstructionSubType.SendKeys:
                    return await ExecuteSendKeys(sapInstruction, token);
                case PlayableScriptInstructionSubType.SendCommand:
                    return await ExecuteSendCommand(sapInstruction);
                case PlayableScriptInstructionSubType.SwitchSession:
                    return await ExecuteSwitchSession(sapInstruction, instructionConfig.IsRunFromAgent, token);
                case PlayableScriptInstructionSubType.WsExtractValueScreenshot:
                    screenShot = screenshotManager.Capture(guiHandler.GuiSession);
                    return await sapGuiAIPlayer.ExecuteExtractValueScreenshotInstruction(sapInstruction, screenShot?.Bitmap, token);
                case PlayableScriptInstructionSubType.WsValidateScreenshot:
                    screenShotDialog = screenshotManager.Capture(guiHandler.GuiSession);
                    return await sapGuiAIPlayer.ExecuteValidateScreenshotInstruction(sapInstruction, screenShotDialog?.Bitmap, token);
                case PlayableScriptInstructionSubType.WsAction:
                    screenShot = screenshotManager.Capture(guiHandler.GuiSession);
                    var (executableSteps, conversionError) = await ExtractStepsWithAiAsync(sapInstruction, token, screenShot, parameters);

                    // A step that starts with this marker means the AI refused, even if other
                    // steps came with it. The check runs before the step count is looked at, so a
                    // refusal is never played as an action.
                    string insufficientMsg = executableSteps.FirstOrDefault(s =>
                        s.StartsWith(AiInsufficientDataMarker, StringComparison.OrdinalIgnoreCase));
                    if (insufficientMsg != null)
                    {
                        logger.Error(LogCyvovelContext.SapGui, "AI could not generate an action from the prompt: " + insufficientMsg);
                        // Leading asterisks come from the marker's markdown bold, so
                        // "**Insufficient data...**" is shown as "Insufficient data...**" after
                        // the start is trimmed.
                        playResult = new WebInstructionPlayerResult(InstructionRunStatus.Failed, insufficientMsg.TrimStart('*').Trim(), ErrorCodes.AIDidntGeneratedAction) { AiRawResponse = conversionError };
                    }
                    else if (executableSteps.Count > 1)
                        playResult = await ExecuteMultiStepActionWithAI(
                            sapInstruction, instructionConfig, executableSteps, token)
                            ?? new WebInstructionPlayerResult(InstructionRunStatus.Failed, "AI didn't generate any actions from the given prompt", ErrorCodes.InstructionPlayUnknownError) { AiRawResponse = conversionError };
                    else if (executableSteps.Count == 1)
                    {
                        // With exactly one step, the step text replaces the prompt and runs as an
                        // AI prompt instruction. The original prompt is overwritten on this
                        // instance.
                        sapInstruction.DisplayText = executableSteps[0];
                        playResult = await ExecuteStandardInstruction(sapInstruction, instructionConfig, token, true);
                    }
                    else
                    {
                        playResult = new WebInstructionPlayerResult(InstructionRunStatus.Failed, "AI didn't generate any actions from the given prompt", ErrorCodes.InstructionPlayUnknownError) { AiRawResponse = conversionError };
                    }

                    // An AI prompt step is re-resolved on every run, so whatever inner steps
                    // produced is never saved back as a hard-coded instruction.
                    playResult.InstructionToUpdate = null;
                    break;
                default:
                    playResult = await ExecuteStandardInstruction(sapInstruction, instructionConfig, token);
                    break;
            }
        }
        else
        {
            playResult = await ExecuteStandardInstruction(sapInstruction, instructionConfig, token);
        }

        // After a timeout the SAP session may still be busy, so every later SAP call here
        // (screenshot, status bar, layout) could block too. Returning early keeps the player
        // responsive.
        if (playResult.ErrorCode == ErrorCodes.TimeoutExpired)
        {
            logger.Info(LogCyvovelContext.SapGui, "Instruction timed out - skipping SAP post-processing (screenshot and warning checks) to avoid blocking on the unresponsive session.");
            return playResult;
        }

        try
        {
            if (playResult.Screenshot == null)
            {
                var capture = screenshotManager.Capture(guiHandler.GuiSession);
                if (capture != null)
                {
                    playResult.Screenshot = capture.Bitmap;
                    playResult.ScreenshotId = Guid.NewGuid();
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.SapGui, "Failed to take screenshot");
        }


        // Extra diagnostics are gathered only on failure, so a passing run pays no cost for table,
        // status bar or layout checks.
        if (playResult.Status == InstructionRunStatus.Failed)
        {
            var mustBeRunWithMessage =
                  sapInstruction.Selectors?.FirstOrDefault(x => x.MustBeRunWith == MustBeRunWith.MessageExists)?.Value 
                  ?? string.Empty;
            // The pattern looks for a bracketed pair of integers such as "[3,5]" in the
            // expected-message locator. Any such pair triggers the table mismatch check, even when
            // the instruction has no table data.
            bool hasColumnMismatch = Regex.IsMatch(mustBeRunWithMessage, @"\[(\d+),(\d+)\]");

            if (sapInstruction.TableData != null || hasColumnMismatch)
            {
                var mismatch = SapTableMismatchChecker.Check(sapInstruction, guiGlobalFunctions, hasColumnMismatch);
                if (mismatch != null)
                {
                    // Warnings may arrive as null from the handlers, so the list is created only
                    // when the first warning is added.
                    playResult.Warnings ??= new List<InstructionWarning>();
                    playResult.Warnings.Add(mismatch);
                }
            }

            var statusWarning = SapStatusBarChecker.Check(guiGlobalFunctions);
            if (statusWarning != null)
            {
                playResult.Warnings ??= new List<InstructionWarning>();
                playResult.Warnings.Add(statusWarning);
            }

            var layoutWarnings = SapLayoutChecker.Check(sapInstruction, guiHandler.GuiSession);
            if (layoutWarnings.Count > 0)
            {
                playResult.Warnings ??= new List<InstructionWarning>();
                playResult.Warnings.AddRange(layoutWarnings);
            }
        }

        return playResult;
    }

    public async Task<(List<string> Steps, string RawResponse)> ExtractStepsWithAiAsync(PlayableScriptWebInstruction instruction, CancellationToken token, Cyvovel.SapGui.Screenshot.SapScreenshot screenshot, List<ParameterDetails>? parameters = null)
    {
        Dictionary<string, string> variables = new Dictionary<string, string>();
        if (parameters != null)
        {
            foreach (ParameterDetails parameterDetails in parameters)
            {
                variables[parameterDetails.Name] = parameterDetails.Value;
            }
        }
        return await sapGuiAIPlayer.GetSingleStepActionsFromAI(instruction, screenshot?.Bitmap, variables, token);
    }

    public async Task<InstructionExecutePluginResult> ExecuteMultiStepActionWithAI(
     PlayableScriptWebInstruction webInstruction,
     InstructionConfiguration instructionConfiguration,
     List<string> singleStepActions,
     CancellationToken token)
    {
        InstructionExecutePluginResult playResult = null;

        foreach (var actionStr in singleStepActions)
        {
            // "Next" is the AI's marker that more steps are needed after this screen. Steps after
            // it are not run in this call.
            if (actionStr.Trim().Equals("Next", StringComparison.OrdinalIgnoreCase))
            {
                logger.Info(LogCyvovelContext.SapGui, "AI indicated that additional steps are required.");
                break;
            }

            var actionInstruction = webInstruction.Clone();
            actionInstruction.DisplayText = actionStr;
            // Set the Query variable to the same value as displayText for this step
            actionInstruction.Variables.Find(v => v.Name == "Query").Value = actionStr;

            playResult = await ExecuteStandardInstruction(actionInstruction, instructionConfiguration, token, isExecuteAiPromptInstruction: true);

            // Steps run in order and stop at the first one that neither passed nor was converted
            // to hard-coded. The result of that last step is the one returned.
            if (playResult.Status != InstructionRunStatus.Passed
                && playResult.Status != InstructionRunStatus.ConvertedToHardCoded)
                break;
        }

        // When the list is empty or its first entry is "Next", no step runs and null is returned.
        return playResult;
    }

    private async Task<InstructionExecutePluginResult> ExecuteSendKeys(PlayableScriptWebInstruction sapInstruction, CancellationToken token)
    {
        var playResult = new InstructionExecutePluginResult(InstructionRunStatus.Passed);
        try
        {
            string? str = sapInstruction.Variables.FirstOrDefault(i => i.Name == "keys")?.Value;
            // The "keys" value must be a JSON array of strings, for example ["Ctrl","S"]. A bad
            // JSON value throws, which the catch below turns into "Error sending keys".
            string[] instructionVariableKeys = !string.IsNullOrEmpty(str) ? JsonSerializer.Deserialize<string[]>(str) : [];
            if (instructionVariableKeys != null && instructionVariableKeys.Length != 0)
            {
                // A combination that maps to an SAP function-key code is sent through SendVKey.
                // Any other combination is sent as a Windows keystroke to the active window's
                // handle.
                int? fKeyCode = FKeyConverter.GetFKeyCode(instructionVariableKeys);
                if (fKeyCode.HasValue)
                {
                    this.guiHandler.GuiSession.ActiveWindow.SendVKey(fKeyCode.Value);
                }
                else
                {
                    var activeWindow = this.guiHandler.GuiSession.ActiveWindow;
                    var (isSuccess, msg) = await WindowsKeyboardUtils.SendKeyShortcutToWindow(activeWindow.Handle, instructionVariableKeys, token);
                    if (!isSuccess)
                    {
                        playResult.Status = InstructionRunStatus.Failed;
                        playResult.ErrorMessage = msg;
                        playResult.ErrorCode = ErrorCodes.ExceptionOccurredWhileExecutingInstruction;
                    }
                }
            }
            else
            {
                playResult.Status = InstructionRunStatus.Failed;
                playResult.ErrorMessage = "Invalid keys";
                playResult.ErrorCode = ErrorCodes.InvalidInstruction;
            }
        }
        catch (Exception ex)
        {
            // ErrorMessage is still empty at this point, so this log line carries only the
            // exception.
            logger.Error(ex, LogCyvovelContext.SapGui, playResult.ErrorMessage);
            playResult.Status = InstructionRunStatus.Failed;
            playResult.ErrorCode = ErrorCodes.ExceptionOccurredWhileExecutingInstruction;
            playResult.ErrorMessage = "Error sending keys";
        }
        return playResult;
    }

    /// <summary>
    /// Executes the "Switch to SAP session" instruction: attaches the player (connection
    /// handler and SAP handler) to the SAP session matching the instruction's variables.
    /// Returns an error result when no session matches or the match is ambiguous, and
    /// Status = Failed when SAP GUI is not connected, so all subsequent instructions fail.
    /// </summary>
    private async Task<InstructionExecutePluginResult> ExecuteSwitchSession(PlayableScriptWebInstruction sapInstruction, bool isRunFromAgent, CancellationToken token)
    {
        // This checks the connection first, so a missing connection is reported as "not connected"
        // rather than as a bad instruction.
        if (guiHandler.GuiConnection == null)
            return BuildNotConnectedResult(isRunFromAgent);

        // Read by name (not by list position).
        string matchBy = (sapInstruction.Variables?.FirstOrDefault(v => v.Name == SwitchSessionMatchByVariable)?.Value ?? "").Trim();
        string matchValue = (sapInstruction.Variables?.FirstOrDefault(v => v.Name == SwitchSessionMatchValueVariable)?.Value ?? "").Trim();
        string matchOperatorText = (sapInstruction.Variables?.FirstOrDefault(v => v.Name == SwitchSessionMatchOperatorVariable)?.Value ?? "").Trim();

        MatchOperator matchOperator = MatchOperator.Contains;
        // An empty operator means Contains. Parsing is case-insensitive, and values that parse but
        // are not title operators are rejected. The operator is checked even when matching by
        // session number.
        bool operatorValid = matchOperatorText == ""
                          || (Enum.TryParse(matchOperatorText, true, out matchOperator) && SupportedTitleOperators.Contains(matchOperator));

        if (!Enum.TryParse(matchBy, true, out SapSessionMatchBy matchType)
            || string.IsNullOrEmpty(matchValue)
            || !operatorValid)
        {
            return InstructionExecutePluginResult.BuildResult(
                false,
                "Switch to SAP session: 'Match by' must be Title, SessionNumber, Program or Transaction, a value is required, and the title comparison must be Equals, Contains, StartsWith or EndsWith",
                ErrorCodes.SwitchSessionInvalidInstruction);
        }

        // The search gets a shorter window so that "session not found" is reported before the
        // player's own timeout. For example, 10s becomes 8s, and 2s or less becomes 1s, never zero
        // or negative.
        int timeoutSeconds = Math.Max(1, sapInstruction.TimeoutSeconds - SwitchSessionSearchMarginSeconds);
        string criteria = $"{matchType} {DescribeOperator(matchType, matchOperator)} '{matchValue}'";
        string connectionName = guiConnectionHandler.DescribeConnection();
        logger.Info(LogCyvovelContext.SapGui, $"Switch to SAP session where {criteria} (timeout {timeoutSeconds}s), connection '{connectionName}', currently on {SapGuiHandler.SafeSessionId(guiHandler.GuiSession)}");

        GuiSession? targetSession;
        int matchCount;
        List<string> openSessions;
        try
        {
            (targetSession, matchCount, openSessions) = await guiConnectionHandler.FindSession(matchType, matchOperator, matchValue, timeoutSeconds, token);
        }
        catch (SapGuiConnectionException connectionEx)
        {
            logger.Warn(connectionEx, LogCyvovelContext.SapGui, connectionEx.Message);
            return BuildNotConnectedResult(isRunFromAgent);
        }

        // A null session with more than one match means the match was ambiguous, not that nothing
        // was found. Both cases list the open sessions to help choose a better value.
        if (targetSession == null)
        {
            string noMatchFormat = matchCount > 1 ? "More than one SAP session where {0} in connection '{1}'. Open sessions: {2}"
                                                  : "SAP session where {0} was not found in connection '{1}'. Open sessions: {2}";

            string message = string.Format(noMatchFormat, criteria, connectionName, string.Join(", ", openSessions));
            return InstructionExecutePluginResult.BuildResult(false, message, ErrorCodes.SwitchSessionNotFound);
        }

        // The handler is rebound only when the target differs, so switching to the current session
        // keeps the existing handler state.
        if (SapGuiHandler.SafeSessionId(targetSession) != SapGuiHandler.SafeSessionId(guiHandler.GuiSession))
        {
            guiHandler.SwitchSession(targetSession);
        }

        // The target window is activated even when no switch happened, so the screenshot and later
        // key input go to this session.
        WindowUtils.ActivateSap(targetSession);
        var playResult = new InstructionExecutePluginResult(InstructionRunStatus.Passed);
        // A failed screenshot does not undo a switch that succeeded. The result stays Passed.
        try
        {
            var screenShot = screenshotManager.Capture(targetSession);
            if (screenShot != null)
            {
                playResult.Screenshot = screenShot.Bitmap;
                playResult.ScreenshotId = Guid.NewGuid();
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.SapGui, "Switch to SAP session: failed to take the screenshot of the new session");
        }
        return playResult;
    }

    /// <summary>Human-readable form of the selected title operator (shown in switch-session logs and errors).</summary>
    private static string DescribeOperator(SapSessionMatchBy matchBy, MatchOperator titleOperator)
    {
        // Only title matching uses an operator. The other match types are exact, so they read as
        // "is".
        if (matchBy != SapSessionMatchBy.Title)
            return "is";
        return titleOperator switch
        {
            MatchOperator.Equals => "equals",
            MatchOperator.StartsWith => "starts with",
            MatchOperator.EndsWith => "ends with",
            _ => "contains"
        };
    }

    /// <summary>
    /// Builds the result returned when SAP GUI is not connected or cannot be connected -
    /// the message wording differs when the player is running as the agent.
    /// </summary>
    private static InstructionExecutePluginResult BuildNotConnectedResult(bool isRunFromAgent)
    {
        return InstructionExecutePluginResult.BuildResult(
            false,
            isRunFromAgent ? "Cannot connect to SAP GUI" : "SAP GUI not connected",
            isRunFromAgent ? ErrorCodes.CannotConnectSapGui : ErrorCodes.SapGuiNotConnected);
    }

    /// <summary>
    /// Operators that make any sense when comparing a session title.
    /// </summary>
    private static readonly HashSet<MatchOperator> SupportedTitleOperators = new HashSet<MatchOperator>
    {
        MatchOperator.Equals,
        MatchOperator.Contains,
        MatchOperator.StartsWith,
        MatchOperator.EndsWith
    };

    private async Task<InstructionExecutePluginResult> ExecuteSendCommand(PlayableScriptWebInstruction sapInstruction)
    {
        var playResult = new InstructionExecutePluginResult(InstructionRunStatus.Passed);
        try
        {
            string? str = sapInstruction.Variables.FirstOrDefault(i => i.Name == "command")?.Value;

            if (!string.IsNullOrEmpty(str))
            {
                this.guiHandler.GuiSession.SendCommand(str);
            }
            else
            {
                playResult.Status = InstructionRunStatus.Failed;
                playResult.ErrorMessage = "Invalid command";
                playResult.ErrorCode = ErrorCodes.SendCommandInvalidInstruction;
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.SapGui, "Error sending command to SAP GUI");
            playResult.Status = InstructionRunStatus.Failed;
            playResult.ErrorCode = ErrorCodes.SendCommandExceptionSapGui;
            playResult.ErrorMessage = "Error sending command to SAP GUI";
        }

        return playResult;
    }

    private async Task<InstructionExecutePluginResult> ExecuteTakeScreenshot(PlayableScriptWebInstruction sapInstruction, CancellationToken token)
    {
        PlayableScriptVariable delaySeconds = sapInstruction.Variables?.FirstOrDefault(i => i.Name == "Seconds");
        if (delaySeconds == null)
        {
            return InstructionExecutePluginResult.BuildErrorResult("TakeScreenshot command is missing the delay (Seconds) parameter", ErrorCodes.InvalidTakesCreenshotInstruction);
        }

        try
        {
            if (!int.TryParse(delaySeconds.Value, out int seconds))
            {
                return InstructionExecutePluginResult.BuildErrorResult("TakeScreenshot delay must be a whole number of seconds", ErrorCodes.InvalidTakesCreenshotInstruction);
            }

            // The delay is given in seconds and multiplied to milliseconds. A negative value other
            // than -1 makes Task.Delay throw, which the catch reports as a failed screenshot.
            await Task.Delay(seconds * 1000, token);

            var screenShot = screenshotManager.Capture(this.guiHandler.GuiSession);
            if (screenShot != null)
            {
                return new InstructionExecutePluginResult(InstructionRunStatus.Passed)
                {
                    Screenshot = screenShot.Bitmap,
                    ScreenshotId = Guid.NewGuid()
                };
            }

            return InstructionExecutePluginResult.BuildResult(false, "Failed To Take Screenshot", ErrorCodes.FailedTakeScreenShotSapGui);
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.SapGui, "Failed take screenshot");
            return InstructionExecutePluginResult.BuildResult(false, "Failed To Take Screenshot", ErrorCodes.FailedTakeScreenShotSapGui);
        }
    }

    public void CloseApp()
    {
        guiConnectionHandler.CloseSession();
    }

    public bool IsConnectedToSap()
    {
        return guiConnectionHandler.CheckAlreadyConnected().isSessionAlreadyConnected;
    }

    public async Task<bool> Connect(bool isRunFromAgent, CancellationToken? token)
    {
        // Connect is synchronous. The token is checked only after it returns, and the result is
        // wrapped in a completed task.
        SapGuiConnectionStatus connectionStatus = guiConnectionHandler.Connect(isRunFromAgent, token);
        TokenUtils.ThrowIfCancellationRequested(token);
        return await Task.FromResult(connectionStatus == SapGuiConnectionStatus.OK);
    }

    public bool StartCapture(Action beforeStartCaptureAction)
    {
        // Capture needs a live connection. The callback and the listener start only after it
        // succeeds.
        SapGuiConnectionStatus connectionStatus = guiConnectionHandler.Connect(false);
        if (connectionStatus == SapGuiConnectionStatus.OK)
        {
            beforeStartCaptureAction();
            this.guiHandler.SessionListener.StartCaptureElement();
            return true;
        }

        return false;
    }

    public void StopCapture()
    {
        this.guiHandler.SessionListener.StopCaptureElement();
    }

    public void FocusSapWindow()
    {
        if (guiHandler.GuiSession != null)
            WindowUtils.ActivateSap(guiHandler.GuiSession);
    }

    public string GetCurrentSapScreenshot()
    {
        // Do not touch a still-pending connect's session.
        if (guiHandler.IsConnectInProgress)
        {
            logger.Warn(LogCyvovelContext.SapGui, "SAP screenshot skipped: a connect to SAP GUI is still waiting for SAP GUI to respond, so the session cannot be reached");
            return string.Empty;
        }
        if (guiHandler.GuiSession != null)
        {
            var sapScreenshot = screenshotManager.Capture(guiHandler.GuiSession);
            if (sapScreenshot != null)
                return sapScreenshot?.Bitmap ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Id of the SAP session the player is attached to (for example "/app[1]/ses[0]").
    /// </summary>
    public string GetCurrentSessionId()
    {
        return SapGuiHandler.SafeSessionId(guiHandler.GuiSession);
    }

    /// <summary>
    /// Retrieves the major version of the SAP GUI from the executable file.
    /// </summary>
    /// <param name="exePath">The path to the executable file.</param>
    /// <returns>The major version of the SAP GUI, or 0 if not found.</returns>
    public (string version, int mayorVersion, int buildVersion, bool isSucess) GetSapGuiVersion(string exePath)
    {
        try
        {
            // במידה ולא קיים קובץ בקונפישן
            if (string.IsNullOrEmpty(exePath))
            {
                // exePath is empty here, so the file name in this message is empty too.
                string message = $"Not exist {Path.GetFileName(exePath)} path.";
                logger.Error(LogCyvovelContext.SapGui, message);
                return (message, 0, 0, false);
            }
            // קבלת הגרסה מהקובץ
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            string version = versionInfo?.ProductVersion ?? "";
            int productMajorPart = versionInfo?.ProductMajorPart ?? 0;
            int productBuildPart = versionInfo?.ProductBuildPart ?? 0;

            if (string.IsNullOrEmpty(version))
            {
                string message = $"Version not found in the file: {exePath}";
                logger.Error(LogCyvovelContext.SapGui, message);
                return (message, 0, 0, false);
            }

            // מחזיר את הגרסה המלאה
            return (version, productMajorPart, productBuildPart, true);
        }
        catch (Exception ex)
        {
            string message = "An error occurred while getting the SAP GUI version: " + ex.Message;
            logger.Error(ex, LogCyvovelContext.SapGui, message);
            return (message, 0, 0, false);
        }
    }

    public (bool, HighlightElementByLocatorRunResult?) HighlightElementsByLocators(PlayableScriptWebInstruction webInstruction, CancellationToken token)
    {
        if (guiHandler.GuiSession == null)
        {
            SapGuiConnectionStatus connectionResult = guiConnectionHandler.Connect(false, token);
            TokenUtils.ThrowIfCancellationRequested(token);
            if (connectionResult != SapGuiConnectionStatus.OK)
                return (false, null);
        }

        return highlightLocators.HighlightElementsByLocators(webInstruction, token);
    }

    public (bool, HighlightElementByLocatorRunResult?) HighlightElementsByLocator(PlayableScriptWebInstruction webInstruction, WebSelector webSelector, CancellationToken token)
    {
        if (guiHandler.GuiSession == null)
        {
            SapGuiConnectionStatus connectionResult = guiConnectionHandler.Connect(false, token);
            TokenUtils.ThrowIfCancellationRequested(token);
            if (connectionResult != SapGuiConnectionStatus.OK)
                return (false, null);
        }

        HighlightElementByLocatorRunResult? highlightResult = highlightLocators.HighlightElementsByLocator(webInstruction, webSelector, token);
        TokenUtils.ThrowIfCancellationRequested(token);

        return (true, highlightResult);
    }

    public async Task<InstructionExecutePluginResult> ExecuteSapGuiConnection(ConnectionSettings connectionSettings, string exePath, bool isDevMode, CancellationToken token, bool isConnectionVisual, string exePathSapVisually, bool isFullScreen, int instructionTimeoutMs)
    {
        // In visual mode the executable checked is the SAP visual one, not the logon executable.
        string exePathForValidation = isConnectionVisual ? exePathSapVisually : exePath;
        if (string.IsNullOrEmpty(exePathForValidation) || !File.Exists(exePathForValidation))
        {
            // Distinguishes "nothing configured" from "configured but gone from disk" so the
            // customer error message tells them which situation they are actually in.
            logger.Error(LogCyvovelContext.SapGui, string.IsNullOrEmpty(exePathForValidation)
                ? "Executable path is empty."
                : $"File not found: {exePathForValidation}");

            // The wording depends on which executable was configured. An empty path falls through
            // to the saplogon.exe message.
            bool isSapShcutPath = exePathForValidation?.Contains("sapshcut.exe", StringComparison.OrdinalIgnoreCase) ?? false;
            string userMessage = isSapShcutPath
                ? "Connection failed - The sapshcut.exe file was not found in the configured location.  <br>Refer to <a href='https://help.example/docs/sap-connection-settings-in-scriptbuilder?highlight=SAP%20logon%20exe%20path' target='_blank'>this article for guidance</a>."
                : "Connection failed: The saplogon.exe file was not found in the configured location. <br> Refer to <a href='https://help.example/docs/sap-connection-settings-in-scriptbuilder?highlight=SAP%20logon%20exe%20path'  target='_blank'>this article for guidance</a>.";
            return InstructionExecutePluginResult.BuildResult(false, userMessage, ErrorCodes.SapGuiNotExistAtPath);
        }

        (string version, int majorVersion, int buildVersion, bool isSuccess) = GetSapGuiVersion(exePathForValidation);

        if (!isSuccess)
        {
            return InstructionExecutePluginResult.BuildResult(false, "Connection failed. the file invalid. " + version, ErrorCodes.InvalidSapguiVersion);
        }
        // This compares the file's product major and build parts. Major 7700 with build 2 is
        // rejected, 7700 with build 3 passes, and any major above 7700 passes.
        if (majorVersion < 7700 || (majorVersion == 7700 && buildVersion < 3))
        {
            return InstructionExecutePluginResult.BuildResult(false, "Connection failed. SAPGUI version 770 patch 3 or higher is required", ErrorCodes.SapGuiPatchVersion);
        }

        ConnectionDetails connectionDetails = new ConnectionDetails();
        SapGuiConnectionStatus status = SapGuiConnectionStatus.OK;
        // This reserved SID reads the connection details from a local file, and only in developer
        // mode.
        if (connectionSettings.SID == "TakeConnectionFromFile")
        {
            if (isDevMode)
            {
                status = connectionDetails.TakeConnectionFromFile();
                connectionDetails.ExePath = exePath;
                connectionDetails.ExePathSapVisually = exePathSapVisually;
            }
            else
            {
                status = SapGuiConnectionStatus.FAILED_CONNECTION_FILE_VALID_DEV_MODE;
            }
        }
        else
        {
            connectionDetails.User = connectionSettings.User;
            connectionDetails.Password = connectionSettings.Password;
            connectionDetails.SID = connectionSettings.SID;
            connectionDetails.ExePath = exePath;
            connectionDetails.Client = connectionSettings.Client;
            connectionDetails.ExePathSapVisually = exePathSapVisually;
            connectionDetails.ConnectionName = connectionSettings.ConnectionName;
            connectionDetails.Language = connectionSettings.Language;
        }
        var customErrorMessage = "";
        if (status == SapGuiConnectionStatus.OK)
        {
            // Create the connection settings from the connection details
            ConnectionSettings updatedConnectionSettings = new ConnectionSettings(connectionDetails)
            {
                ContinueWithMultipleLogon = connectionSettings.ContinueWithMultipleLogon
            };

            (status, customErrorMessage) =
                await guiConnectionHandler.ConnectByConnectionInstruction(updatedConnectionSettings, token, isConnectionVisual, isFullScreen, instructionTimeoutMs)
                .WaitAsync(token);
        }
        TokenUtils.ThrowIfCancellationRequested(token);
        // A custom message from the connect attempt wins over the status code, so the switch below
        // is skipped.
        if (!string.IsNullOrEmpty(customErrorMessage))
        {
            var playResult = InstructionExecutePluginResult.BuildResult(false, "Cannot connect to SAP GUI - " + customErrorMessage, ErrorCodes.CannotConnectSapGui);
            try
            {
                var screenShot = screenshotManager.Capture(guiHandler.GuiSession);
                if (screenShot != null)
                {
                    playResult.Screenshot = screenShot.Bitmap;
                    playResult.ScreenshotId = Guid.NewGuid();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, $"Failed to get screenshot in case of Cannot Connect To SAPGUI");
            }

            return playResult;
        }
        InstructionExecutePluginResult result;
        switch (status)
        {
            case SapGuiConnectionStatus.OK:
                if (isFullScreen)
                {
                    guiHandler.GuiSession.ActiveWindow.Maximize();
                }
                result = new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                // The logon-screen capture, if present, is consumed once and cleared so a later
                // connect cannot reuse it. This path returns before the session screenshot below.
                if (guiConnectionHandler.sapLogonCapture != null)
                {
                    result.Screenshot = guiConnectionHandler.sapLogonCapture.Bitmap;
                    result.ScreenshotId = Guid.NewGuid();
                    guiConnectionHandler.sapLogonCapture = null;
                    return result;
                }
                break;
            case SapGuiConnectionStatus.FAILED_SCRIPTING_DISABLE:
                result = InstructionExecutePluginResult.BuildResult(false, "Scripting is disabled on this SAP system", ErrorCodes.SapGuiScriptingDisable);
                break;
            case SapGuiConnectionStatus.FAILED_REGISTERY_ISSUE:
                result = InstructionExecutePluginResult.BuildResult(false, "Connection failed - Registry issue", ErrorCodes.SapGuiRegisteryIssue);
                break;
            case SapGuiConnectionStatus.FAILED_ACCESS_DENIED:
                result = InstructionExecutePluginResult.BuildResult(false, "Connection failed. Check if scripting is enabled on the SAP system", ErrorCodes.SapGuiAccessDenied);
                break;
            case SapGuiConnectionStatus.FAILED_CONNECTION_NOT_DEFINED:
                result = InstructionExecutePluginResult.BuildResult(false, "The connection is not defined", ErrorCodes.SapGuiConnectionNotDefined);
                break;
            case SapGuiConnectionStatus.FAILED_CONNECTION_FILE_VALID_DEV_MODE:
                result = InstructionExecutePluginResult.BuildResult(false, "Connection “TakeConnectionFromFile” is valid only in “developers-mode”", ErrorCodes.ConnectionFromFileInvalidDevMode);
                break;
            // These statuses return without a screenshot, since no SAP window is expected to exist
            // yet.
            case SapGuiConnectionStatus.FAILED_CONNECT_FILE_NOT_EXIST:
                return InstructionExecutePluginResult.BuildResult(false, "Connection failed - file does not exist", ErrorCodes.SapGuiConnectFileNotExist);
            case SapGuiConnectionStatus.FAILED_CONNECT_LOW_VERSION:
                return InstructionExecutePluginResult.BuildResult(false, "Connection failed. SAPGUI version 770 patch 3 or higher is required", ErrorCodes.SapGuiPatchVersion);
            case SapGuiConnectionStatus.FAILED_FILE_NAME_SAPSHCUT:
                return InstructionExecutePluginResult.BuildResult(false, "Connection failed - The sapshcut.exe file was not found in the configured location.  <br>Refer to <a href='https://help.example/docs/sap-connection-settings-in-scriptbuilder?highlight=SAP%20logon%20exe%20path' target='_blank'>this article for guidance</a>.", ErrorCodes.SapShchutExeNotFound);
            case SapGuiConnectionStatus.FAILED_FILE_NAME_SAPLOGON:
                return InstructionExecutePluginResult.BuildResult(false, "Connection failed: The saplogon.exe file was not found in the configured location. <br> Refer to <a href='https://help.example/docs/sap-connection-settings-in-scriptbuilder?highlight=SAP%20logon%20exe%20path'  target='_blank'>this article for guidance</a>.", ErrorCodes.SapLogonExeNotFound);
            default:
                result = InstructionExecutePluginResult.BuildResult(false, "Connection failed", ErrorCodes.SapConnectionFailure);
                break;
        }

        try
        {
            var screenShot = screenshotManager.Capture(guiHandler.GuiSession);
            if (screenShot != null)
            {
                result.Screenshot = screenShot.Bitmap;
                result.ScreenshotId = Guid.NewGuid();
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.SapGui, $"Failed take screenshot");
        }

        return result;
    }

    private async Task<InstructionExecutePluginResult> ExecuteStandardInstruction(PlayableScriptWebInstruction sapInstruction, InstructionConfiguration instructionConfig, CancellationToken token, bool isExecuteAiPromptInstruction = false)
    {
        try
        {
            bool convertedByAI = false;
            PlayableScriptWebInstruction originalInstruction = null;

            // The AI resolves the instruction when it is a free-text template or an AI prompt
            // step. It also resolves an instruction converted from the other player that has no
            // SAP command type and no table data.
            if (sapInstruction.CommandType == FreeTextGeneralTemplateCmdType || isExecuteAiPromptInstruction ||
                (sapInstruction.ConvertedFromPlayer2 &&
                string.IsNullOrEmpty(sapInstruction.SapGuiCommandType) &&
                sapInstruction.TableData == null))
            {
                convertedByAI = true;
                // The clone is taken before the AI rewrites the instruction, so the saved
                // hard-coded version can point back to what the user wrote.
                originalInstruction = sapInstruction.Clone();
                sapInstruction = await sapGuiAIPlayer.GetSapCommandTypeUsingAI(sapInstruction, guiGlobalFunctions.GetActiveWindowJson(), GetCurrentSapScreenshot(), token);
            }

            if (sapInstruction == null)
            {
                // A null instruction from the AI is a warning rather than a failure when the AI
                // said so. Execution then continues as Warning.
                if (sapGuiAIPlayer.LastResultWasWarning)
                {
                    logger.Info(LogCyvovelContext.SapGui, "AI returned warning - continuing execution without treating as error");
                    return new InstructionExecutePluginResult(InstructionRunStatus.Warning);
                }
                return InstructionExecutePluginResult.BuildResult(false, sapGuiAIPlayer.LastAiFailureMessage ?? "Component not found – AI could not identify the target", ErrorCodes.ElementNotFound);
            }

            InstructionExecutePluginResult playResult = await ExecuteSapInstructionInternal(sapInstruction, instructionConfig, token, convertedByAI);

            // Instructions converted by AI are stored hard-coded
            if (convertedByAI && playResult.Status != InstructionRunStatus.Failed && playResult.InstructionToUpdate == null)
            {
                playResult.Status = InstructionRunStatus.ConvertedToHardCoded;
                playResult.InstructionToUpdate = sapInstruction;
            }

            // For AI-converted instructions, any status other than Failed counts as updated.
            // Otherwise only an explicit conversion to hard-coded counts.
            bool instructionUpdated = convertedByAI
                ? playResult.Status != InstructionRunStatus.Failed
                : playResult.Status == InstructionRunStatus.ConvertedToHardCoded;

            if (instructionUpdated)
            {
                var mustBeRunWithMessage =
                    sapInstruction.Selectors?.FirstOrDefault(x => x.MustBeRunWith == MustBeRunWith.MessageExists)?.Value ?? string.Empty;
                bool hasColumnMismatch = Regex.IsMatch(mustBeRunWithMessage, @"\[(\d+),(\d+)\]");

                bool sapTableCheckNeeded = sapInstruction.AiSapGuiTableType != SapGuiTableType.None
                                            || sapInstruction.TableData != null
                                            || hasColumnMismatch;

                if (sapTableCheckNeeded)
                {
                    var mismatch = SapTableMismatchChecker.Check(sapInstruction, guiGlobalFunctions, hasColumnMismatch);
                    if (mismatch != null)
                    {
                        playResult.Warnings ??= new List<InstructionWarning>();
                        playResult.Warnings.Add(mismatch);
                    }
                }
            }

            if (originalInstruction != null && playResult.InstructionToUpdate != null)
            {
                playResult.InstructionToUpdate.OriginalInstruction = originalInstruction;
            }

            return playResult;
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.SapGui, "Error executing SAP instruction");
            // Any unexpected error here is reported as element-not-found, because that is the
            // error code this catch returns.
            return InstructionExecutePluginResult.BuildResult(false, "Unable to play instruction", ErrorCodes.ElementNotFound);
        }
    }

    private async Task<InstructionExecutePluginResult> ExecuteSapInstructionInternal(PlayableScriptWebInstruction sapInstruction, InstructionConfiguration instructionConfig, CancellationToken token, bool convertedByAI = false)
    {
        (SAPFEWSELib.GuiComponent? guiComponent, InstructionExecutePluginResult? failResult) =
            await guiComponentLocatorHelper.GetComponentForInstruction(sapInstruction, token, instructionConfig);

        Cyvovel.SapGui.Screenshot.SapScreenshot? screenShot = null;
        if (guiComponent == null)
        {
            // Closing a dialog that is already gone counts as done.
            if (sapInstruction.SapGuiComponentType == "GuiDialogShell" && sapInstruction.SapGuiCommandType == "close")
                return new InstructionExecutePluginResult(InstructionRunStatus.Passed);

            // For scripts from builder versions before 25.12, a missing target for systemFocus
            // passes with a screenshot instead of failing.
            if (sapInstruction.scriptBuilderVersion != null
                && CustomVersionComparer.Compare(sapInstruction.scriptBuilderVersion, "25.12") == VersionComparisonResult.Lower
                && sapInstruction.SapGuiCommandType == GlobalSapGuiCommands.systemFocus.ToString())
            {
                logger.Info(LogCyvovelContext.SapGui, "system focus not done");
                if (failResult?.MismatchColumns != null)
                    return failResult;
                // guiComponent is null here, so the highlight is built from a null component.
                var highlight = screenshotManager.GetHighlightRectangle(guiComponent as GuiVComponent, sapInstruction);
                screenShot = screenshotManager.Capture(guiHandler.GuiSession!, highlight);
                return screenShot != null ? new InstructionExecutePluginResult(InstructionRunStatus.Passed, Guid.NewGuid(), screenShot.Bitmap) : new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

            if (failResult != null)
                return failResult;

            // Copy the locator messages that were collected during the lookup.
            var playResult = InstructionExecutePluginResult.BuildResult(false, "Element not found", ErrorCodes.ElementNotFound);
            foreach (var locatorMessage in guiComponentLocatorHelper.LastLocatorMessages)
            {
                playResult.LocatorMessages[locatorMessage.Key] = locatorMessage.Value;
            }
            return playResult;
        }

        // The Name field logs the Id a second time.
        logger.Info(LogCyvovelContext.SapGui, $"gui component found  Type:{guiComponent.Type} Id:{guiComponent.Id} Name: {guiComponent.Id}");

        GuiVComponent guiVComponent = (GuiVComponent)guiComponent;

        Enum.TryParse<GlobalSapGuiCommands>(sapInstruction.SapGuiCommandType, out var commandType);

        // The component is scrolled into view before any capture, so the highlight rectangle
        // covers where it is on screen.
        screenshotManager.EnsureComponentVisible(guiVComponent);
        // Commands that change a value are captured after they run, so the screenshot shows the
        // new value. All other commands are captured before.
        if (!captureAfterCommands.Contains(sapInstruction.SapGuiCommandType))// only commands that change the value, no capture
        {
            var rectangle = screenshotManager.GetHighlightRectangle(guiVComponent, sapInstruction);
            screenShot = screenshotManager.Capture(guiHandler.GuiSession, rectangle);
        }
        PlayableScriptVariable? selectedValueVariable = sapInstruction.Variables?.FirstOrDefault(x => x.Name == "selectedValue");
        // A read-only input field passes only when it already shows the expected value. Anything
        // else fails as not enabled, without calling the handler. systemFocus is exempt.
        if (commandType != GlobalSapGuiCommands.systemFocus && !guiVComponent.Changeable && guiGlobalFunctions.IsGuiComponentInputField(guiVComponent.Type))
        {
            logger.Debug(LogCyvovelContext.SapGui, $"Changeable {guiVComponent.Changeable} Type:{guiVComponent.Type} Id:{guiVComponent.Id}");
            Rectangle rectangle = screenshotManager.GetHighlightRectangle(guiComponent as GuiVComponent, sapInstruction);
            screenShot = screenshotManager.Capture(guiHandler.GuiSession, rectangle);
            InstructionExecutePluginResult executePluginResult;
            if (guiVComponent.Text == selectedValueVariable?.Value)
            {
                executePluginResult = new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }
            else
            {
                executePluginResult = InstructionExecutePluginResult.BuildResult(false, "Element is not enabled", ErrorCodes.ElementNotEnabled);
            }
            executePluginResult.Screenshot = screenShot?.Bitmap;
            executePluginResult.ScreenshotId = Guid.NewGuid();
            return executePluginResult;

        }
        InstructionExecutePluginResult executePluginResultFinal = await PlayItem(guiComponent, sapInstruction, token);
        {
            //screenShot to get even there is a failure because of the SAP alert screen 
            if (screenShot == null)
            {
                var rectangle = screenshotManager.GetHighlightRectangle(guiComponent as GuiVComponent, sapInstruction);
                screenShot = screenshotManager.Capture(guiHandler.GuiSession, rectangle);
            }
            if (screenShot != null)
            {
                executePluginResultFinal.Screenshot = screenShot.Bitmap;
                executePluginResultFinal.ScreenshotId = Guid.NewGuid();
            }

            // Any AI-set field means a locator or command came from the AI during this run.
            bool resolvedByAI = !string.IsNullOrEmpty(sapInstruction.AiSapGuiComponentName)
                || !string.IsNullOrEmpty(sapInstruction.AiSapGuiComponentType)
                || !string.IsNullOrEmpty(sapInstruction.AiSapGuiCommandType)
                || sapInstruction.AiSapGuiTableType.HasValue;

            if (executePluginResultFinal.Status != InstructionRunStatus.Failed)
            {
                // A successful run that used a fallback locator, a free-text template or the AI is
                // saved as hard-coded with the locator it ended on.
                if (failResult?.Status == InstructionRunStatus.ConvertedToHardCoded || sapInstruction.CommandType == FreeTextGeneralTemplateCmdType
                    || resolvedByAI || convertedByAI)
                {
                    executePluginResultFinal.Status = InstructionRunStatus.ConvertedToHardCoded;
                    executePluginResultFinal.ErrorCode = ErrorCodes.InstructionUpdated;
                    executePluginResultFinal.ErrorMessage = resolvedByAI || convertedByAI
                        ? "Instruction resolved by AI"
                        : "Locator: " + sapInstruction.Selectors.LastOrDefault().Value;

                    // The AI fields and AI selectors are cleared so that the saved instruction
                    // replays from its concrete locator without calling the AI again.
                    sapInstruction.CommandType = "";
                    if (resolvedByAI)
                    {
                        sapInstruction.Selectors?.RemoveAll(s => s.Type == SelectorType.AiSapGuiComponent);
                        sapInstruction.AiSapGuiComponentName = null;
                        sapInstruction.AiSapGuiComponentType = null;
                        sapInstruction.AiSapGuiComponentSubType = null;
                        sapInstruction.AiSapGuiCommandType = null;
                        sapInstruction.AiSapGuiTableType = null;
                    }
                    executePluginResultFinal.InstructionToUpdate = sapInstruction;
                }
            }
        }
        return executePluginResultFinal;
    }

    private async Task<InstructionExecutePluginResult> ExecuteCaptureElement(PlayableScriptWebInstruction sapInstruction, InstructionConfiguration instructionConfig, CancellationToken token)
    {
        logger.Info(LogCyvovelContext.SapGui, $"Play Capture Element Number{sapInstruction.Number}");
        var result = new CaptureElementInstructionPlayerResult(InstructionRunStatus.Passed);
        result.LocatorRunStatuses = new Dictionary<Guid, FindElementResultStatus>();
        try
        {
            PlayableScriptWebInstruction originalInstruction = null;
            // StartsWith matches every free-text variant, such as _VALIDATE and
            // _CAPTURE_INTO_PARAM. The switch below maps each variant to its concrete command
            // type.
            if (sapInstruction.CommandType.StartsWith(FreeTextGeneralTemplateCmdType))
            {
                originalInstruction = sapInstruction.Clone();
                sapInstruction = await sapGuiAIPlayer.CreateInstructionForCaptureElementUsingAI(sapInstruction, guiGlobalFunctions.GetActiveWindowJson(), GetCurrentSapScreenshot(), token);
                if (sapInstruction == null)
                {
                    if (sapGuiAIPlayer.LastResultWasWarning)
                    {
                        logger.Info(LogCyvovelContext.SapGui, "AI returned warning for capture element - continuing execution without treating as error");
                        return new InstructionExecutePluginResult(InstructionRunStatus.Warning);
                    }
                    return InstructionExecutePluginResult.BuildResult(false, "Component not found – AI could not identify the target", ErrorCodes.ElementNotFound);
                }
            }

            var (guiComponent, failResult) = await guiComponentLocatorHelper.GetComponentForInstruction(sapInstruction, token, instructionConfig);
            if (guiComponent == null)
            {
                if (failResult != null)
                    return failResult;
                return InstructionExecutePluginResult.BuildResult(false, "Element not found", ErrorCodes.ElementNotFound);
            }

            logger.Info(LogCyvovelContext.SapGui, $"Find component ID:{guiComponent.Id} Type:{guiComponent.Type} Name:{guiComponent.Name}");

            if (guiGlobalFunctions.IsGuiComponentVComponent(guiComponent.Type) || guiComponent.Type == "GuiMainWindow" || guiComponent.Type == "GuiModalWindow")
            {
                var vComponent = (GuiVComponent)(guiComponent);
                // Visualize highlights the element in SAP before it is captured.
                vComponent.Visualize(true);
                // The cast above throws instead of returning null, so vComponent is never null
                // here.
                if (vComponent == null)
                {
                    return InstructionExecutePluginResult.BuildResult(false, "Element not found", ErrorCodes.ElementNotFound);
                }

                screenshotManager.EnsureComponentVisible(vComponent);
                var rectangle = screenshotManager.GetHighlightRectangle(guiComponent as GuiVComponent, sapInstruction);
                var screenShot = screenshotManager.Capture(guiHandler.GuiSession, rectangle);
                result.ScreenshotId = Guid.NewGuid();
                result.Screenshot = screenShot?.Bitmap;
                var guiComponentHandler = handlerFactory.GetHandlerForCapture(guiComponent);
                if (guiComponentHandler != null)
                {
                    // A specialised handler's result replaces the generic one. The screenshot and
                    // id are set on it again, since they would otherwise be lost.
                    var guiResult = guiComponentHandler.Capture(guiComponent, sapInstruction);
                    if (guiResult != null)
                    {
                        result = guiResult;
                        result.ScreenshotId = Guid.NewGuid();
                        result.Screenshot = screenShot?.Bitmap;
                    }
                }
                else
                {
                    if (vComponent.Type == "GuiCheckBox")
                    {
                        result.CaptureValue = (vComponent as GuiCheckBox).Selected ? "checked" : "unchecked";
                    }
                    else if (vComponent.Type == "GuiRadioButton")
                    {
                        result.CaptureValue = (vComponent as GuiRadioButton).Selected ? "checked" : "unchecked";
                    }
                    else if (vComponent.Type == "GuiStatusbar")
                    {
                        var sapStatusbar = new SAPStatusbar((vComponent as GuiStatusbar));
                        if (sapInstruction.StatusBarMessageParameterIndex != null)
                        {
                            var statusBarParamIndex = sapInstruction.StatusBarMessageParameterIndex.GetValueOrDefault();
                            // The index is not checked against the number of message parameters,
                            // so an index out of range throws and is reported as a technical
                            // error.
                            result.CaptureValue = sapStatusbar.MessageParameter[statusBarParamIndex];
                        }
                        else
                        {
                            // When the text is empty, the tooltip is used. Whitespace runs become
                            // single spaces, so "A\r\n  B" is captured as "A B".
                            result.CaptureValue = string.IsNullOrEmpty(NormalizeSpaces(vComponent.Text.Trim())) ? NormalizeSpaces(vComponent.Tooltip.Trim()) : NormalizeSpaces(vComponent.Text.Trim());
                        }

                    }
                    else
                        result.CaptureValue = string.IsNullOrEmpty(NormalizeSpaces(vComponent.Text.Trim())) ? NormalizeSpaces(vComponent.Tooltip.Trim()) : NormalizeSpaces(vComponent.Text.Trim());

                    //for buttons
                    if (vComponent.Type == "GuiLabel" || vComponent.Type == "GuiTextField" || vComponent.Type == "GuiButton")
                    {
                        if (string.IsNullOrEmpty(result.CaptureValue))
                        {
                            result.CaptureValue = vComponent.IconName;
                        }
                    }
                }

                if (result != null && sapInstruction.CommandType.StartsWith(FreeTextGeneralTemplateCmdType))
                {
                    result.Status = InstructionRunStatus.Passed;
                    result.InstructionToUpdate = sapInstruction;
                    result.InstructionToUpdate.CommandType = sapInstruction.CommandType switch
                    {
                        FreeTextGeneralTemplateCmdType => FreeTextGeneralTemplateCmdType,
                        "FREE_TEXT_GENERAL_TEMPLATE_VALIDATE" => "VALIDATE_ELEMENT",
                        "FREE_TEXT_GENERAL_TEMPLATE_VALIDATE_EXIST" => "VALIDATE_ELEMENT_EXISTS",
                        "FREE_TEXT_GENERAL_TEMPLATE_CAPTURE_INTO_PARAM" => "CAPTURE_ELEMENT_INTO_PARAM",
                        _ => sapInstruction.CommandType
                    };
                    result.InstructionToUpdate.OriginalInstruction = originalInstruction;
                }
                try
                {
                    var selector = sapInstruction.Selectors.FirstOrDefault(s => s.Type == SelectorType.SapGuiComponentId);
                    if (selector?.Id != null)
                    {
                        result.LocatorRunStatuses.Add(selector.Id.Value, FindElementResultStatus.Found);
                    }
                    
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.SapGui, $"LocatorRunStatuses");
                }
            }
            else
            {
                return InstructionExecutePluginResult.BuildResult(false, "Element not visible", ErrorCodes.ElementNotVisible);
            }
            logger.Info(LogCyvovelContext.SapGui, "End play capture screen element " + result?.CaptureValue);
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.SapGui, $"Error on capture");
            // The handler's message text is matched exactly to pick the more specific error code.
            if(ex.Message== "Table found but cell not found")
            {
                return InstructionExecutePluginResult.BuildResult(false, "Table found but cell not found", ErrorCodes.TableFoundButCellNotFound);
            }
            return InstructionExecutePluginResult.BuildResult(false, "Technical Error " + ex.Message, ErrorCodes.CaptureTechnicalError);
        }

        return result;

    }

    private string NormalizeSpaces(string input)
    {
        // מחליף כל רצף של רווחים, טאבים, רצף CRLF, רצף CR, רצף LF, או כל רווח בנקודת קוד '\u00A0' ברווח `' '`
        return Regex.Replace(input, @"\s+", " ");
    }

    private InstructionExecutePluginResult ValidateSystemMessage(PlayableScriptWebInstruction sapInstruction)
    {
        GuiStatusbar statusBar = guiGlobalFunctions.GetStatusBar();
        if (statusBar == null)
        {
            return InstructionExecutePluginResult.BuildResult(false, "Status bar not found", ErrorCodes.StatusBarNotFound);
        }

        SystemMessageType msgType = guiGlobalFunctions.GetTypeStatus(statusBar.MessageType);

        Rectangle rectangle = screenshotManager.GetHighlightRectangle(statusBar as GuiVComponent, sapInstruction);
        var screenShotDialog = screenshotManager.Capture(guiHandler.GuiSession, rectangle);

        // The check passes only when message number, type and id all match. The message text
        // itself is not compared.
        if (sapInstruction.SapGuiMessageNumber == statusBar.MessageNumber.Trim() && sapInstruction.SapGuiSystemMessageType == msgType && sapInstruction.SapGuiMessageId == statusBar.MessageId.Trim())
        {
            if (screenShotDialog != null)
                return new InstructionExecutePluginResult(InstructionRunStatus.Passed, Guid.NewGuid(), screenShotDialog.Bitmap);
            return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
        }
        // A mismatch result carries no screenshot, even though one was taken above.
        return InstructionExecutePluginResult.BuildResult(false, "The actual SAP message doesn't match the expected message", ErrorCodes.ActualSapMessageNotMatch);
    }

    private async Task<InstructionExecutePluginResult> PlayItem(GuiComponent guiComponent, PlayableScriptWebInstruction sapInstruction, CancellationToken token)
    {
        try
        {
            // Filter-event commands change nothing on screen during replay, so they pass without
            // touching SAP.
            if (sapInstruction.SapGuiCommandType != null && Enum.IsDefined(typeof(FilterEventCommands), sapInstruction.SapGuiCommandType))
            {
                logger.Info(LogCyvovelContext.SapGui, "filter event " + sapInstruction.SapGuiCommandType);
                return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

            var selectedValue = FormatVariables(sapInstruction);

            LoggerExtensions.Info(logger, LogCyvovelContext.SapGui, $"Try to play item. id{guiComponent.Id} selectedValue {selectedValue} SapGuiCommandType{sapInstruction.SapGuiCommandType} guiComponent.Type {guiComponent.Type}");


            // GuiMenu has no SetFocus method.
            if (guiComponent.Type != "GuiMenu")
                ((GuiVComponent)guiComponent).SetFocus();

            var handler = handlerFactory.GetHandler(guiComponent, sapInstruction);
            InstructionExecutePluginResult result = await RunHandleWithTimeout(
                () => handler.Handle(guiComponent, sapInstruction, selectedValue, token),
                sapInstruction.Uid,
                sapInstruction.TimeoutSeconds * 1000,
                token);

            // Manually created instructions are saved back after their first successful play, with
            // the manual flag cleared.
            if (result.Status == InstructionRunStatus.ConvertedToHardCoded || sapInstruction.IsManuallyCreated)
            {
                result.InstructionToUpdate = new PlayableScriptWebInstruction();
                result.InstructionToUpdate = sapInstruction;
                result.InstructionToUpdate.IsManuallyCreated = false;
            }
            return result;
        }
        catch (COMException ex)
        {
            LoggerExtensions.Error(logger, LogCyvovelContext.SapGui, $"Error in play item. id {guiComponent.Id} SapGuiCommandType {sapInstruction.SapGuiCommandType} guiComponent.Type {guiComponent.Type}  error code: {ex.ErrorCode} error desc: {ex.Message}");

            //613 Invalid argument for command
            if (ex.ErrorCode == (int)SapGuiErrorCodes.InvalidArgument)
            {
                return InstructionExecutePluginResult.BuildResult(false, "Invalid argument for command", ErrorCodes.InvalidArgument);
            }
            LoggerExtensions.Error(logger, ex, LogCyvovelContext.SapGui, "Error on play item.");
            return InstructionExecutePluginResult.BuildResult(false, "Unable to play instruction", ErrorCodes.InstructionPlayUnknownError);
        }
        catch (Exception ex)
        {
            LoggerExtensions.Error(logger, ex, LogCyvovelContext.SapGui, "Error on play item.");
            // Only instructions converted from the other player turn unknown errors into a failed
            // result. The others rethrow to ExecuteStandardInstruction, which reports them as
            // element not found.
            if (sapInstruction.ConvertedFromPlayer2)
            {
                return InstructionExecutePluginResult.BuildResult(false, "Unable to play instruction", ErrorCodes.InstructionPlayUnknownError);
            }
            throw;
        }
    }

    private async Task<InstructionExecutePluginResult> RunHandleWithTimeout(
    Func<Task<InstructionExecutePluginResult>> handleFunc,
    string instructionId,
    int timeoutMs,
    CancellationToken token)
    {
        // The stage is reset before each run so that a timeout reports this instruction's
        // progress, not one left over from an earlier instruction.
        ExecutionStageTracker.SetStageBeforeExecution();
        Task<InstructionExecutePluginResult> handleTask =
     Task.Run(handleFunc, token);

        // The delay uses the same token, so a cancel ends the wait at once instead of holding on
        // until the timeout.
        Task timeoutTask =
            Task.Delay(timeoutMs, token);

        Task completed =
            await Task.WhenAny(handleTask, timeoutTask);

        // The handler task is not stopped when the timeout wins. It keeps running in the
        // background, and only its result is dropped.
        if (completed == handleTask)
        {
            return await handleTask;
        }

        // Both a user cancel and a real timeout end the wait the same way. This check tells them
        // apart, so a cancel is not reported as a timeout.
        bool isCancelled =
            instructionExecuteManager.IsExecutionCancelledByUser(instructionId);

        if (isCancelled)
        {
            return InstructionExecutePluginResult.BuildResult(
                false,
                "Play instruction cancelled by user",
                ErrorCodes.InstructionPlayCancelled
            );
        }
        // A timeout is not a cancellation, so the message says how far the handler got: before the
        // SAP call started, or after it while waiting for SAP to answer. The stage is read after
        // the timeout has fired, so it reflects the last point the handler reached.
        var timeoutMessage = ExecutionStageTracker.CurrentStage switch
        {
            ExecutionStage.BeforeAction =>
                "Timeout occurred before SAP action could start",

            ExecutionStage.ActionExecuted =>
                "Timeout waiting for SAP to respond after action",

            _ =>
                "Timeout when trying to execute action"
        };

        return InstructionExecutePluginResult.BuildResult(false, timeoutMessage, ErrorCodes.TimeoutExpired);
    }

    private static string FormatVariables(PlayableScriptWebInstruction sapInstruction)
    {
        string? selectedValue = sapInstruction.SelectedValue;
        // An empty SelectedValue falls back to the first variable named "selectedValue" or
        // "input".
        if (selectedValue == null || string.IsNullOrEmpty(selectedValue))
        {
            PlayableScriptVariable? variableToPlay = sapInstruction.Variables?
                .FirstOrDefault(x => x.Name == "selectedValue" ||
                                     x.Name == "input");
            if (variableToPlay != null)
            {
                // Confirmed expressions are evaluated to quoted strings, so the surrounding single
                // quotes are stripped. For example, 'abc' becomes abc.
                selectedValue = variableToPlay.IsConfirmedExpression
                    ? variableToPlay.FinalValue.Trim('\'')
                    : variableToPlay.FinalValue;
            }
        }
        return selectedValue ?? string.Empty;
    }

    public string GetActiveWindowJson()
    {
        return guiGlobalFunctions.GetActiveWindowJson();
    }
}
