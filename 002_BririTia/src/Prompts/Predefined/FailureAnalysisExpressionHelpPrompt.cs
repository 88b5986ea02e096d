using BririTia.Interfaces;
using System.Collections.Generic;
using BririTia.Helpers.Localization;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Expression help keeps the default model, with replies capped at 800 tokens.
    /// </summary>
    public class FailureAnalysisExpressionHelpPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Failure_Analysis_Expression_Help;

        public override string PromptName => "FailureAnalysisExpressionHelp";

        public override int MaxTokens => 800;

        /// <summary>
        /// A fresh tag list is returned on each read.
        /// </summary>
        public override List<string> MetricTags => new List<string> { "failure-analysis", "expression-help", "syntax-fix" };
    }
}
