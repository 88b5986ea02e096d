using BririTia.Interfaces;
using System.Collections.Generic;
using BririTia.Helpers.Localization;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Scroll detection keeps the default model and temperature, with a small 1000-token output
    /// limit.
    /// </summary>
    public class DetectScrollNeededPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Detect_Scroll_Needed;

        public override string PromptName => "DetectScrollNeeded";

        public override int MaxTokens => 1000;

        /// <summary>
        /// A fresh tag list is returned on each read.
        /// </summary>
        public override List<string> MetricTags => new List<string> { "vision", "healing", "scroll-detection" };
    }
}
