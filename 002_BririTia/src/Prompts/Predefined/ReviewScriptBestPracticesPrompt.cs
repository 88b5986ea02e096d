using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Script review prompt; its second tag is shared with the improvement prompts, so metrics
    /// group them together.
    /// </summary>
    public class ReviewScriptBestPracticesPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Review_Script_Best_Practices;
        public override string PromptName => "ReviewScriptBestPractices";
        public override int MaxTokens => 4096;
        public override List<string> MetricTags => new() { "instruction-review", "instruction-improvement" };
    }
}
