using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Instruction-improvement prompt with a 4096-token limit, since the reply holds rewritten
    /// instructions.
    /// </summary>
    public class GenerateInstructionsAfterReviewPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Generate_Instructions_After_Review;
        public override string PromptName => "GenerateInstructionsAfterReview";
        public override int MaxTokens => 4096;
        public override List<string> MetricTags => new() { "instruction-improvement" };
    }
}
