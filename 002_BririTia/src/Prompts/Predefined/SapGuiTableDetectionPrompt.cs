using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Classifier telling whether a SAP GUI instruction is about a table; the reply is one boolean, so 100 tokens suffice.
    /// </summary>
    public class SapGuiTableDetectionPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.SapGuiTableDetection;
        public override string PromptName => "SapGuiTableDetection";
        public override int MaxTokens => 100;
        public override List<string> MetricTags => new() { "sapgui", "table-detection", "classification" };
    }
}
