using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Self-healing locator prompt for a recorded SAP GUI step whose selectors no longer find the component.
    /// </summary>
    public class SapCreateAiSelectorAsFallbackPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.SapCreateAiSelectorAsFallback;
        public override string PromptName => "SapCreateAiSelectorAsFallback";
        public override int MaxTokens => 1000;
        public override List<string> MetricTags => new() { "sapgui", "healing", "locator" };
    }
}
