using BririTia.Interfaces;
using System.Collections.Generic;
using BririTia.Helpers.Localization;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// What-next guidance is capped at 500 tokens on the default model.
    /// </summary>
    public class FailureAnalysisWhatNextPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Failure_Analysis_What_Next;

        public override string PromptName => "FailureAnalysisWhatNext";

        public override int MaxTokens => 500;

        /// <summary>
        /// A fresh tag list is returned on each read.
        /// </summary>
        public override List<string> MetricTags => new List<string> { "failure-analysis", "what-next", "guidance" };
    }
}
