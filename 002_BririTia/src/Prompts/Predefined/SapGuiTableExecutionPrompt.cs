using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Free-text execution prompt for a SAP GUI action inside a table; the query is a JSON object with the row settings.
    /// </summary>
    public class SapGuiTableExecutionPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.SapGuiTableExecution;
        public override string PromptName => "SapGuiTableExecution";
        public override int MaxTokens => 1000;
        public override List<string> MetricTags => new() { "sapgui", "execution", "table" };
    }
}
