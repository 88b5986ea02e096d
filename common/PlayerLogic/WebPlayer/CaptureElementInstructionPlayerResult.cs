using CyvovelCommon.Player;
using System;
using System.Collections.Generic;

namespace PlayerLogic.WebPlayer
{
    /// <summary>Result of a capture instruction: the captured value and the outcome per locator.</summary>
    public class CaptureElementInstructionPlayerResult : InstructionExecutePluginResult
    {
        public CaptureElementInstructionPlayerResult()
        {
        }

        public CaptureElementInstructionPlayerResult(InstructionRunStatus status) : base(status)
        {
        }

        public string CaptureValue { get; set; }
        public Dictionary<Guid, FindElementResultStatus> LocatorRunStatuses { get; set; } = new Dictionary<Guid, FindElementResultStatus>();
    }
}
