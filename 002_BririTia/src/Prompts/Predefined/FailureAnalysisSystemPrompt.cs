using BririTia.Helpers.Localization;
using BririTia.Interfaces;
using System.Collections.Generic;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// The failure-analysis system prompt has the largest limit of these, 4000 tokens.
    /// </summary>
    public class FailureAnalysisSystemPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Failure_Analysis_System;

        public override string PromptName => "FailureAnalysisSystem";

        public override int MaxTokens => 4000;

        /// <summary>
        /// A fresh tag list is returned on each read.
        /// </summary>
        public override List<string> MetricTags => new List<string> { "failure-analysis", "system", "persona" };
    }
}
