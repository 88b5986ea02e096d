using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Picks the grid row an instruction is about; the reply is one number, so 100 tokens suffice.
    /// </summary>
    public class GuiShellRowIdentifierPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.GuiShellRowIdentifierPrompt;
        public override string PromptName => "GuiShellRowIdentifier";
        public override int MaxTokens => 100;
        public override List<string> MetricTags => new() { "sapgui", "grid-shell", "row-identification" };
    }
}
