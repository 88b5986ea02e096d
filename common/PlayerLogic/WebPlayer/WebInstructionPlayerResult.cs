using Cyvovel.Infra.Data.Enums;
using CyvovelCommon.Player;

namespace PlayerLogic.WebPlayer
{
    /// <summary>Result of an AI prompt instruction; carries the AI's raw answer.</summary>
    public class WebInstructionPlayerResult : InstructionExecutePluginResult
    {
        public WebInstructionPlayerResult(InstructionRunStatus status, string message, ErrorCodes errorCode) : base(status)
        {
            ErrorMessage = message;
            ErrorCode = errorCode;
        }

        public string AiRawResponse { get; set; }
    }
}
