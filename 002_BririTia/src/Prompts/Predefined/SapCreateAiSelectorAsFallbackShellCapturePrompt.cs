using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Grid and tree shell fallback for capturing a SAP GUI element; the screenshot comes with the screen JSON.
    /// </summary>
    public class SapCreateAiSelectorAsFallbackShellCapturePrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.SapCreateAiSelectorAsFallbackShellCapture;
        public override string PromptName => "SapCreateAiSelectorAsFallbackShellCapture";
        public override int MaxTokens => 1000;
        public override List<string> MetricTags => new() { "vision", "sapgui", "capture", "grid-shell" };
    }
}
