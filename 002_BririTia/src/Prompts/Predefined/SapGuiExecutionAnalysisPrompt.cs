using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Free-text execution prompt for a SAP GUI action outside a table.
    /// </summary>
    public class SapGuiExecutionAnalysisPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.SapGuiExecutionAnalysis;
        public override string PromptName => "SapGuiExecutionAnalysis";
        public override int MaxTokens => 1000;
        public override List<string> MetricTags => new() { "sapgui", "execution" };
    }
}
