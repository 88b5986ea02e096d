using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Capture prompt for a SAP GUI element outside a table.
    /// </summary>
    public class SapGuiCaptureUniversalPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.SapGuiCaptureUniversal;
        public override string PromptName => "SapGuiCaptureUniversal";
        public override int MaxTokens => 1000;
        public override List<string> MetricTags => new() { "sapgui", "capture" };
    }
}
