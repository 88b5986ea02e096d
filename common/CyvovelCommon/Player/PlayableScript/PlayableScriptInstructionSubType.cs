using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>What kind of step an instruction is; SapGuiPlaying dispatches on it.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PlayableScriptInstructionSubType
    {
        /// <summary>
        /// Serialized by name, so renaming a member breaks reading scripts that use the old name;
        /// an instruction with no value set gets Standard, the zero value.
        /// </summary>
        Standard,
        SapScriptMap,
        Capture,
        CaptureScreenElement,
        InTableExecutionType,
        ClickTextInNode,
        ValidateMessage,
        TakeScreenshot,
        SendKeys,
        SendCommand,
        SwitchSession,
        WsExtractValueScreenshot,
        WsValidateScreenshot,
        WsAction
    }
}
