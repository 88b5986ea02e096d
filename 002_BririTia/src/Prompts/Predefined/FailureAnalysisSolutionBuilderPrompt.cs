using BririTia.Interfaces;
using System.Collections.Generic;
using BririTia.Helpers.Localization;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Solution building uses the default model, with output capped at 1500 tokens.
    /// </summary>
    public class FailureAnalysisSolutionBuilderPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Failure_Analysis_Solution_Builder;

        public override string PromptName => "FailureAnalysisSolutionBuilder";

        public override int MaxTokens => 1500;

        /// <summary>
        /// A fresh tag list is returned on each read.
        /// </summary>
        public override List<string> MetricTags => new List<string> { "failure-analysis", "solution-builder", "fix-plan" };
    }
}
