using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Checks a statement of an instruction against a screenshot.
    /// </summary>
    public class ValidateScreenshotPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Validate_Screenshot;
        public override string PromptName => "ValidateScreenshot";
        public override int MaxTokens => 500;
        public override List<string> MetricTags => new() { "vision", "validation" };
    }
}
