using System.Collections.Generic;

namespace BririTia.Models
{
    /// <summary>The failure payload the agent sends for a steps-run divergence analysis.</summary>
    public class FailureDataForAIAnalysis
    {
        /// <summary>
        /// Every member but AiPlaybackSelfHealingEnabled is nullable, so any part of the payload
        /// may be absent and each must be checked before use.
        /// </summary>
        public string? FailureText { get; set; }
        public List<ExecutionStateData>? ExecutionStates { get; set; }
        public List<OriginalRecordedStepData>? OriginalRecordedSteps { get; set; }
        public List<CurrentRunStepData>? CurrentRunSteps { get; set; }
        public List<LastSuccessfulRunStepData>? LastSuccessfulRuns { get; set; }
        public string? FailedStepUid { get; set; }
        /// <summary>
        /// A string here, while LastPlayInstructionStep is an int?, so comparing the two needs a
        /// parse.
        /// </summary>
        public string? FailedStepNumber { get; set; }
        public string? FailedStepComponentName { get; set; }
        public string? FailedStepDisplayText { get; set; }
        public string? FailedStepInstructionVersion { get; set; }
        public List<SelectorData>? FailedStepSelectors { get; set; }
        public List<StepChangeData>? FailedStepChanges { get; set; }
        public TableDataForAI? FailedStepTableData { get; set; }
        public List<CellDataForAI>? FailedStepTableRowData { get; set; }
        public List<ParameterData>? CurrentParameters { get; set; }
        /// <summary>
        /// Kept as text; this type fixes no date format.
        /// </summary>
        public string? ExecutionDateTime { get; set; }
        public string? LastPlayInstructionActionType { get; set; }
        public int? LastPlayInstructionStep { get; set; }
        /// <summary>
        /// A plain bool, so it reads false when never set instead of null like the members around
        /// it.
        /// </summary>
        public bool AiPlaybackSelfHealingEnabled { get; set; }
        public List<string>? Warnings { get; set; }
        public string? LastRunLog { get; set; }
        public string? ScreenshotsS3Root { get; set; }
        public string? FailedStepCurrentRunScreenshot { get; set; }
        public string? FailedStepCurrentRunScreenshotS3Path { get; set; }
    }

    public class ExecutionStateData
    {
        public string? Status { get; set; }
        public string? Text { get; set; }
    }

    public class OriginalRecordedStepData
    {
        public string? StepUid { get; set; }
        public string? StepNumber { get; set; }
        public string? ComponentName { get; set; }
        public string? DisplayText { get; set; }
        public string? InstructionText { get; set; }
        public List<SelectorData>? FullSelectorsList { get; set; }
        public List<StepChangeData>? LastChanges { get; set; }
        public TableDataForAI? TableData { get; set; }
        /// <summary>
        /// Nullable, so null (not given) stays distinct from false.
        /// </summary>
        public bool? Disabled { get; set; }
        public List<CellDataForAI>? TableRowData { get; set; }
        public string? RecordingScreenshot { get; set; }
        public string? RecordingScreenshotS3Path { get; set; }
    }

    public class CurrentRunStepData
    {
        public string? StepUid { get; set; }
        public string? StepNumber { get; set; }
        public string? ComponentName { get; set; }
        public string? InstructionVersion { get; set; }
        public string? Status { get; set; }
        public string? ErrorMessage { get; set; }
        public string? CurrentRunScreenshot { get; set; }
        public string? CurrentRunScreenshotS3Path { get; set; }
    }

    public class LastSuccessfulRunStepData
    {
        public string? StepUid { get; set; }
        public string? StepNumber { get; set; }
        public string? ComponentName { get; set; }
        public string? LastSuccessfulRunOrigin { get; set; }
        public string? LastSuccessfulRunDate { get; set; }
        public string? InstructionVersion { get; set; }
        /// <summary>
        /// A single selector, unlike the selector lists kept for recorded and failed steps.
        /// </summary>
        public SelectorData? LastSuccessfulSelector { get; set; }
        public string? LastSuccessfulRunScreenshot { get; set; }
        public string? LastSuccessfulRunScreenshotS3Uri { get; set; }
    }

    public class SelectorData
    {
        public string? Type { get; set; }
        public string? Text { get; set; }
    }

    public class StepChangeData
    {
        public string? Source { get; set; }
        public string? User { get; set; }
        public string? Datetime { get; set; }
        public string? Description { get; set; }
    }

    public class TableDataForAI
    {
        public string? FindRowStrategy { get; set; }
        public string? FindRowNumber { get; set; }
        public string? KeyColumnMode { get; set; }
        public string? ColumnSelectionMode { get; set; }
        /// <summary>
        /// Nullable, so an unset index stays distinct from column 0.
        /// </summary>
        public int? SelectedColumnIndex { get; set; }
    }

    public class CellDataForAI
    {
        public string? Header { get; set; }
        public string? DisplayHeader { get; set; }
        public string? Value { get; set; }
        /// <summary>
        /// A plain bool, so a cell never marked reads as not an ID cell.
        /// </summary>
        public bool IsIdCell { get; set; }
        public string? MatchOperator { get; set; }
    }

    public class ParameterData
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }
}
