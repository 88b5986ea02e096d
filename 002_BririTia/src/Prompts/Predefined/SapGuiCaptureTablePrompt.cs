using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Capture prompt for a SAP GUI element inside a table; the query is a JSON object with the row settings.
    /// </summary>
    public class SapGuiCaptureTablePrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.SapGuiCaptureTable;
        public override string PromptName => "SapGuiCaptureTable";
        public override int MaxTokens => 1000;
        public override List<string> MetricTags => new() { "sapgui", "capture", "table" };
    }
}
