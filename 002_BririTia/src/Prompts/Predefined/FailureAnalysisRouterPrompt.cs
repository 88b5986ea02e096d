using BririTia.Interfaces;
using System.Collections.Generic;
using BririTia.Helpers.Localization;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// The router only classifies intent, so its output is capped at 200 tokens.
    /// </summary>
    public class FailureAnalysisRouterPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Failure_Analysis_Router;

        public override string PromptName => "FailureAnalysisRouter";

        public override int MaxTokens => 200;

        /// <summary>
        /// A fresh tag list is returned on each read.
        /// </summary>
        public override List<string> MetricTags => new List<string> { "failure-analysis", "router", "intent-classification" };
    }
}
