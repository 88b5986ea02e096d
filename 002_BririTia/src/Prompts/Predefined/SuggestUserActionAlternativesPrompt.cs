using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Alternatives prompt with a 2048-token limit, tagged with both instruction improvement and
    /// user intervention.
    /// </summary>
    public class SuggestUserActionAlternativesPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Suggest_User_Action_Alternatives;
        public override string PromptName => "SuggestUserActionAlternatives";
        public override int MaxTokens => 2048;
        public override List<string> MetricTags => new() { "instruction-improvement", "user-intervention" };
    }
}
