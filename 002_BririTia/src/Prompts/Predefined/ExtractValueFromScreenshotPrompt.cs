using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Reads the value an instruction asks for from a screenshot.
    /// </summary>
    public class ExtractValueFromScreenshotPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Extract_Value_From_Screenshot;
        public override string PromptName => "ExtractValueFromScreenshot";
        public override int MaxTokens => 500;
        public override List<string> MetricTags => new() { "vision", "extract-value" };
    }
}
