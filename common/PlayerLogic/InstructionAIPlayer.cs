using BririTia.Interfaces;
using BririTia.Models;
using BririTia.Utils;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using NLog;
using PlayerLogic.WebPlayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic
{
    /// <summary>
    /// The AI features that work on a screenshot of the application, shared by the technology
    /// players: split a free-text task into single steps, read a value, check a statement.
    /// An AI error or an answer that cannot be read gives a failed result, never an exception
    /// (cancellation excepted).
    /// </summary>
    public abstract class InstructionAIPlayer
    {
        public const string InsufficientDataMarker = "**Insufficient data";
        private const string QueryVariableName = "Query";

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected readonly IInstructionVariableHelper instructionVariableHelper;
        protected readonly IAiService aiService;
        protected IAiPromptService aiPromptService;
        protected readonly IInstructionExecuteManager instructionExecuteManager;
        protected readonly IVariablesStringFormatter variablesStringFormatter;

        protected InstructionAIPlayer(IInstructionVariableHelper instructionVariableHelper, IAiService aiService, IAiPromptService aiPromptService,
            IInstructionExecuteManager instructionExecuteManager, IVariablesStringFormatter variablesStringFormatter)
        {
            this.instructionVariableHelper = instructionVariableHelper;
            this.aiService = aiService;
            this.aiPromptService = aiPromptService;
            this.instructionExecuteManager = instructionExecuteManager;
            this.variablesStringFormatter = variablesStringFormatter;
        }

        /// <summary>
        /// Asks the AI to split the instruction's task into single actions for the current screen.
        /// Steps is never null. An answer starting with "**Insufficient data" comes back as the
        /// only step, so the caller reports the refusal; on an AI error Steps is empty and
        /// RawResponse holds the error.
        /// </summary>
        public async Task<(List<string> Steps, string RawResponse)> GetSingleStepActionsFromAI(PlayableScriptWebInstruction instruction, string screenshotBase64, Dictionary<string, string> variables, CancellationToken token)
        {
            var text = new StringBuilder();
            text.Append("Task: ").Append(GetInstructionText(instruction)).Append('\n');
            text.Append("Variables:");
            foreach (var variable in variables ?? new Dictionary<string, string>())
            {
                text.Append('\n').Append(variable.Key).Append('=').Append(variable.Value);
            }

            var response = await AskAsync(AiRequestType.Generate_Actions_From_Prompt_SapGui, text.ToString(), screenshotBase64, token);
            if (response.ErrorCode != AiErrorCode.None)
            {
                return (new List<string>(), response.ErrorMessage);
            }

            var answer = response.Response.Trim();
            if (answer.StartsWith(InsufficientDataMarker, StringComparison.OrdinalIgnoreCase))
            {
                return (new List<string> { answer }, answer);
            }

            try
            {
                var steps = JsonSerializer.Deserialize<List<string>>(ExtractJson(answer, '[', ']')) ?? new List<string>();
                return (steps.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList(), answer);
            }
            catch (JsonException ex)
            {
                logger.Error(ex, LogCyvovelContext.PlaybackAi, "AI steps answer is not a JSON array of strings: " + answer);
                return (new List<string>(), answer);
            }
        }

        /// <summary>
        /// Asks the AI for the value the instruction names. Passed with the value as the captured
        /// value (also assigned to the instruction's parameter), Failed when the value is not on
        /// the screenshot.
        /// </summary>
        public async Task<InstructionExecutePluginResult> ExecuteExtractValueScreenshotInstruction(PlayableScriptWebInstruction instruction, string screenshotBase64, CancellationToken token)
        {
            var response = await AskAsync(AiRequestType.Extract_Value_From_Screenshot, "Instruction: " + GetInstructionText(instruction), screenshotBase64, token);
            if (response.ErrorCode != AiErrorCode.None)
            {
                return InstructionExecutePluginResult.BuildResult(false, response.ErrorMessage, ErrorCodes.AIDidntGeneratedAction);
            }

            try
            {
                using (var answer = JsonDocument.Parse(ExtractJson(response.Response, '{', '}')))
                {
                    var root = answer.RootElement;
                    bool found = root.TryGetProperty("found", out var foundElement) && foundElement.ValueKind == JsonValueKind.True;
                    string value = root.TryGetProperty("value", out var valueElement) && valueElement.ValueKind != JsonValueKind.Null
                        ? (valueElement.ValueKind == JsonValueKind.String ? valueElement.GetString() : valueElement.GetRawText())
                        : null;
                    if (!found || value == null)
                    {
                        return InstructionExecutePluginResult.BuildResult(false, "The value was not found on the screen", ErrorCodes.ElementNotFound);
                    }

                    logger.Info(LogCyvovelContext.PlaybackAi, $"Value extracted from the screenshot: {value}");
                    return new CaptureElementInstructionPlayerResult(InstructionRunStatus.Passed)
                    {
                        CaptureValue = value,
                        ActualValue = value,
                        AssignParameterValue = value
                    };
                }
            }
            catch (JsonException ex)
            {
                logger.Error(ex, LogCyvovelContext.PlaybackAi, "AI extract answer is not readable: " + response.Response);
                return InstructionExecutePluginResult.BuildResult(false, "The AI answer could not be read: " + response.Response, ErrorCodes.AIDidntGeneratedAction);
            }
        }

        /// <summary>
        /// Asks the AI whether the screenshot shows what the instruction states. Passed, or Failed
        /// with the AI's reason.
        /// </summary>
        public async Task<InstructionExecutePluginResult> ExecuteValidateScreenshotInstruction(PlayableScriptWebInstruction instruction, string screenshotBase64, CancellationToken token)
        {
            var response = await AskAsync(AiRequestType.Validate_Screenshot, "Instruction: " + GetInstructionText(instruction), screenshotBase64, token);
            if (response.ErrorCode != AiErrorCode.None)
            {
                return InstructionExecutePluginResult.BuildResult(false, response.ErrorMessage, ErrorCodes.AIDidntGeneratedAction);
            }

            try
            {
                using (var answer = JsonDocument.Parse(ExtractJson(response.Response, '{', '}')))
                {
                    var root = answer.RootElement;
                    bool valid = root.TryGetProperty("valid", out var validElement) && validElement.ValueKind == JsonValueKind.True;
                    string reason = root.TryGetProperty("reason", out var reasonElement) && reasonElement.ValueKind == JsonValueKind.String
                        ? reasonElement.GetString()
                        : string.Empty;
                    logger.Info(LogCyvovelContext.PlaybackAi, $"Screenshot validation: valid={valid} reason={reason}");
                    if (!valid)
                    {
                        return InstructionExecutePluginResult.BuildResult(false, reason, ErrorCodes.ReplayingFailed);
                    }
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed) { ActualValue = reason };
                }
            }
            catch (JsonException ex)
            {
                logger.Error(ex, LogCyvovelContext.PlaybackAi, "AI validation answer is not readable: " + response.Response);
                return InstructionExecutePluginResult.BuildResult(false, "The AI answer could not be read: " + response.Response, ErrorCodes.AIDidntGeneratedAction);
            }
        }

        /// <summary>
        /// The text the user wrote for the instruction: the "Query" variable when it has a value,
        /// otherwise the display text.
        /// </summary>
        protected static string GetInstructionText(PlayableScriptWebInstruction instruction)
        {
            var query = instruction.Variables?.FirstOrDefault(v => v.Name == QueryVariableName);
            var queryText = query == null ? null : (string.IsNullOrEmpty(query.FinalValue) ? query.Value : query.FinalValue);
            return string.IsNullOrWhiteSpace(queryText) ? instruction.DisplayText ?? string.Empty : queryText;
        }

        /// <summary>
        /// Sends one request with the text and the screenshot. Always returns a response: an empty
        /// answer or an exception becomes an error response. Cancellation is passed on.
        /// </summary>
        private async Task<AiResponse> AskAsync(AiRequestType requestType, string text, string screenshotBase64, CancellationToken token)
        {
            var messages = new List<AiMessageContent> { AiMessageContent.Text(text) };
            if (!string.IsNullOrEmpty(screenshotBase64))
            {
                messages.Add(AiMessageContent.Screenshot(screenshotBase64));
            }

            logger.Info(LogCyvovelContext.PlaybackAi, $"AI request {requestType}: {text}");
            AiResponse response;
            try
            {
                response = await aiPromptService.AskWithPromptAsync(requestType, messages, AiFeatures.AiPromptInstructionSupportInSAPGUI, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.PlaybackAi, $"AI request {requestType} failed");
                return new AiResponse { ErrorCode = AiErrorCode.RequestFailed, ErrorMessage = "AI request failed: " + ex.Message };
            }

            if (response == null || (response.ErrorCode == AiErrorCode.None && string.IsNullOrWhiteSpace(response.Response)))
            {
                return new AiResponse { ErrorCode = AiErrorCode.NoResponse, ErrorMessage = "The AI gave no answer" };
            }
            if (response.ErrorCode != AiErrorCode.None)
            {
                logger.Error(LogCyvovelContext.PlaybackAi, $"AI request {requestType} failed: {response.ErrorCode} {response.ErrorMessage}");
                if (string.IsNullOrEmpty(response.ErrorMessage))
                {
                    response.ErrorMessage = "AI error: " + response.ErrorCode;
                }
            }
            else
            {
                logger.Info(LogCyvovelContext.PlaybackAi, $"AI answer {requestType}: {response.Response}");
            }
            return response;
        }

        /// <summary>The JSON between the first opening and the last closing bracket (drops code fences and text around it).</summary>
        private static string ExtractJson(string answer, char open, char close)
        {
            int start = answer.IndexOf(open);
            int end = answer.LastIndexOf(close);
            return start >= 0 && end > start ? answer.Substring(start, end - start + 1) : answer;
        }
    }
}
