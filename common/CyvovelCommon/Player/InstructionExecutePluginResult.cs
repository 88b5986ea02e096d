using Cyvovel.Infra.Data.Enums;
using CyvovelCommon.Player.PlayableScript;
using System;
using System.Collections.Generic;

namespace CyvovelCommon.Player
{
    /// <summary>
    /// Result of playing one instruction, returned to the host.
    /// </summary>
    public class InstructionExecutePluginResult
    {
        public InstructionExecutePluginResult()
        {
        }

        public InstructionExecutePluginResult(InstructionRunStatus status)
        {
            Status = status;
        }

        public InstructionExecutePluginResult(InstructionRunStatus status, Guid screenshotId, string screenshot)
        {
            Status = status;
            ScreenshotId = screenshotId;
            Screenshot = screenshot;
        }

        public InstructionRunStatus Status { get; set; }
        public ErrorCodes ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>Base64 image of the screen after the instruction.</summary>
        public string Screenshot { get; set; }
        public Guid ScreenshotId { get; set; }

        /// <summary>The instruction as it should be saved back (for example converted to hard-coded locators).</summary>
        public PlayableScriptWebInstruction InstructionToUpdate { get; set; }
        public List<InstructionWarning> Warnings { get; set; }

        /// <summary>Per searched row, the columns whose value differed from the recording.</summary>
        public Dictionary<string, Dictionary<string, ColumnMismatchInfo>> MismatchColumns { get; set; }

        /// <summary>Message per locator (selector id) from the last element search.</summary>
        public Dictionary<Guid, string> LocatorMessages { get; set; } = new Dictionary<Guid, string>();

        /// <summary>The captured value that goes to the step's parameter, and the value read.</summary>
        public string AssignParameterValue { get; set; }
        public string ActualValue { get; set; }

        /// <summary>Passed, or Failed with the message and error code (and optionally a screenshot).</summary>
        public static InstructionExecutePluginResult BuildResult(bool success, string message = null, ErrorCodes errorCode = ErrorCodes.None, Guid? screenshotId = null, string screenshot = null)
        {
            var result = new InstructionExecutePluginResult(success ? InstructionRunStatus.Passed : InstructionRunStatus.Failed)
            {
                ErrorMessage = message,
                ErrorCode = errorCode,
                Screenshot = screenshot
            };
            if (screenshotId.HasValue)
            {
                result.ScreenshotId = screenshotId.Value;
            }
            return result;
        }

        public static InstructionExecutePluginResult BuildErrorResult(string message, ErrorCodes errorCode)
        {
            return BuildResult(false, message, errorCode);
        }
    }
}
