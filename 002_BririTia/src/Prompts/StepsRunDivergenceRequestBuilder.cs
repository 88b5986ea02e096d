using BririTia.Helpers.Localization;
using BririTia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace BririTia.Prompts
{
    /// <summary>
    /// Translates the agent-generated <see cref="FailureDataForAIAnalysis"/> payload into the JSON object that
    /// is sent to the model, alongside the extracted step recordings.
    /// </summary>
    public static class StepsRunDivergenceRequestBuilder
    {
        /// <summary>
        /// Builds a short, LLM-oriented summary of the failed step.
        /// </summary>
        public static string BuildFailedStepSummary(FailureDataForAIAnalysis failureData)
        {
            // Without a component name the suffix is empty, so the line reads "step 7: ..." with
            // no " in ..." fragment.
            var componentSuffix = string.IsNullOrEmpty(failureData.FailedStepComponentName)
                ? string.Empty
                : " in " + failureData.FailedStepComponentName;

            // The text names both the reporting step and the originating step, because a step can
            // pass while leaving the application in the wrong state for a later one.
            return $"THE STEP THAT REPORTED THE ERROR is step {failureData.FailedStepNumber}{componentSuffix}: \"{failureData.FailedStepDisplayText}\"\n" +
                   $"Error: {failureData.FailureText}\n" +
                   $"objectiveProblem must describe the symptom on THIS step (\"{failureData.FailedStepDisplayText}\").\n" +
                   $"stepNumber and suspectedReason must point at the step where the problem ORIGINATES — often an earlier step that ran without reporting an error but left the application in the wrong state. " +
                   $"When referencing a step, always include its componentName (e.g. \"step 5 in LoginFlow\").";
        }

        /// <summary>
        /// Every nullable string becomes an empty string and every missing list an empty sequence,
        /// so the serialized object keeps the same keys whatever the failure data holds. Only
        /// tableData, lastSuccessfulSelector and disabled may come out null.
        /// </summary>
        public static object BuildPromptInput(FailureDataForAIAnalysis failureData)
        {
            // A null log is treated as empty and passes through untrimmed.
            var lastRunLog = failureData.LastRunLog ?? string.Empty;
            // Only the last 4000 characters are kept, since the end of the log sits closest to the
            // failure.
            if (lastRunLog.Length > 4000)
            {
                lastRunLog = lastRunLog.Substring(lastRunLog.Length - 4000);
                // If a newline appears within the first 200 kept characters, everything up to it
                // is dropped so the excerpt starts on a whole line. For example, a newline at
                // index 37 leaves 3962 characters. A newline at index 0, or none in that range,
                // leaves the excerpt as cut.
                var newline = lastRunLog.IndexOf('\n');
                if (newline > 0 && newline < 200) lastRunLog = lastRunLog.Substring(newline + 1);
                // The marker lets the model see that earlier log lines were removed.
                lastRunLog = "[truncated] ...\n" + lastRunLog;
            }

            // An anonymous object is returned, so these property names are the JSON keys the
            // prompt refers to. Renaming one changes what the model receives.
            return new
            {
                failureText = failureData.FailureText ?? string.Empty,
                executionStates = failureData.ExecutionStates?.Select(s => new { status = s.Status ?? string.Empty, text = s.Text ?? string.Empty }) ?? Enumerable.Empty<object>(),
                originalRecordedSteps = failureData.OriginalRecordedSteps?.Select(s => new
                {
                    stepUid = s.StepUid ?? string.Empty,
                    stepNumber = s.StepNumber ?? string.Empty,
                    componentName = s.ComponentName ?? string.Empty,
                    displayText = s.DisplayText ?? string.Empty,
                    instructionText = s.InstructionText ?? string.Empty,
                    selectors = s.FullSelectorsList?.Select(sel => new
                    {
                        type = sel.Type ?? string.Empty,
                        text = sel.Text ?? string.Empty
                    }) ?? Enumerable.Empty<object>(),
                    lastChanges = s.LastChanges?.Select(c => new
                    {
                        source = c.Source ?? string.Empty,
                        user = c.User ?? string.Empty,
                        datetime = c.Datetime ?? string.Empty,
                        description = c.Description ?? string.Empty
                    }) ?? Enumerable.Empty<object>(),
                    tableData = s.TableData is null ? null : new
                    {
                        findRowStrategy = s.TableData.FindRowStrategy,
                        findRowNumber = s.TableData.FindRowNumber ?? string.Empty,
                        keyColumnMode = s.TableData.KeyColumnMode,
                        columnSelectionMode = s.TableData.ColumnSelectionMode,
                        selectedColumnIndex = s.TableData.SelectedColumnIndex
                    },
                    disabled = s.Disabled == true ? true : (bool?)null,
                    tableRowData = s.TableRowData?.Select(cell => new
                    {
                        header = cell.Header ?? string.Empty,
                        displayHeader = cell.DisplayHeader ?? string.Empty,
                        value = cell.Value ?? string.Empty,
                        isIdCell = cell.IsIdCell,
                        matchOperator = cell.MatchOperator
                    }) ?? Enumerable.Empty<object>()
                }) ?? Enumerable.Empty<object>(),
                currentRunSteps = failureData.CurrentRunSteps?.Select(s => new
                {
                    stepUid = s.StepUid ?? string.Empty,
                    stepNumber = s.StepNumber ?? string.Empty,
                    componentName = s.ComponentName ?? string.Empty,
                    instructionVersion = s.InstructionVersion ?? string.Empty,
                    status = s.Status ?? string.Empty,
                    errorMessage = s.ErrorMessage ?? string.Empty
                }) ?? Enumerable.Empty<object>(),
                lastSuccessfulRuns = failureData.LastSuccessfulRuns?.Select(s => new
                {
                    stepUid = s.StepUid ?? string.Empty,
                    stepNumber = s.StepNumber ?? string.Empty,
                    componentName = s.ComponentName ?? string.Empty,
                    lastSuccessfulRunOrigin = s.LastSuccessfulRunOrigin ?? string.Empty,
                    lastSuccessfulRunDate = s.LastSuccessfulRunDate ?? string.Empty,
                    instructionVersion = s.InstructionVersion ?? string.Empty,
                    lastSuccessfulSelector = s.LastSuccessfulSelector is null ? null : new
                    {
                        type = s.LastSuccessfulSelector.Type ?? string.Empty,
                        text = s.LastSuccessfulSelector.Text ?? string.Empty
                    }
                }) ?? Enumerable.Empty<object>(),
                failedStepUid = failureData.FailedStepUid ?? string.Empty,
                failedStepNumber = failureData.FailedStepNumber ?? string.Empty,
                failedStepComponentName = failureData.FailedStepComponentName ?? string.Empty,
                failedStepDisplayText = failureData.FailedStepDisplayText ?? string.Empty,
                failedStepInstructionVersion = failureData.FailedStepInstructionVersion ?? string.Empty,
                failedStepSelectors = failureData.FailedStepSelectors?.Select(s => new
                {
                    type = s.Type ?? string.Empty,
                    text = s.Text ?? string.Empty
                }) ?? Enumerable.Empty<object>(),
                failedStepLastChanges = failureData.FailedStepChanges?.Select(c => new
                {
                    source = c.Source ?? string.Empty,
                    user = c.User ?? string.Empty,
                    datetime = c.Datetime ?? string.Empty,
                    description = c.Description ?? string.Empty
                }) ?? Enumerable.Empty<object>(),
                failedStepTableData = failureData.FailedStepTableData is null ? null : new
                {
                    findRowStrategy = failureData.FailedStepTableData.FindRowStrategy,
                    findRowNumber = failureData.FailedStepTableData.FindRowNumber ?? string.Empty,
                    keyColumnMode = failureData.FailedStepTableData.KeyColumnMode,
                    columnSelectionMode = failureData.FailedStepTableData.ColumnSelectionMode,
                    selectedColumnIndex = failureData.FailedStepTableData.SelectedColumnIndex
                },
                failedStepTableRowData = failureData.FailedStepTableRowData?.Select(cell => new
                {
                    header = cell.Header ?? string.Empty,
                    displayHeader = cell.DisplayHeader ?? string.Empty,
                    value = cell.Value ?? string.Empty,
                    isIdCell = cell.IsIdCell,
                    matchOperator = cell.MatchOperator
                }) ?? Enumerable.Empty<object>(),
                currentRunParameters = failureData.CurrentParameters?.Select(p => new
                {
                    name = p.Name ?? string.Empty,
                    value = p.Value ?? string.Empty
                }) ?? Enumerable.Empty<object>(),
                executionDateTime = failureData.ExecutionDateTime ?? string.Empty,
                lastPlayInstructionActionType = failureData.LastPlayInstructionActionType ?? string.Empty,
                lastPlayInstructionStep = failureData.LastPlayInstructionStep,
                aiPlaybackSelfHealingEnabled = failureData.AiPlaybackSelfHealingEnabled,
                warnings = failureData.Warnings ?? new List<string>(),
                lastRunLog = lastRunLog
            };
        }
    }
}
