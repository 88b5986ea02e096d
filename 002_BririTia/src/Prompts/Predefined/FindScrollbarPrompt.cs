using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Scrollbar-finding prompt for healing, limited to 500 tokens because the reply stays short.
    /// </summary>
    public class FindScrollbarPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Find_Scrollbar;
        public override string PromptName => "FindScrollbar";
        public override int MaxTokens => 500;
        /// <summary>
        /// The getter builds a new list on every read, so callers changing it never affect the
        /// shared prompt settings.
        /// </summary>
        public override List<string> MetricTags => new() { "healing", "scroll-detection" };
    }
}
