using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Grid and tree shell fallback for a free-text SAP GUI action; the screenshot comes with the screen JSON.
    /// </summary>
    public class SapCreateAiSelectorAsFallbackShellPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.SapCreateAiSelectorAsFallbackShell;
        public override string PromptName => "SapCreateAiSelectorAsFallbackShell";
        public override int MaxTokens => 1000;
        public override List<string> MetricTags => new() { "vision", "sapgui", "healing", "grid-shell" };
    }
}
