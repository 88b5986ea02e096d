using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Only this prompt overrides the model; the others keep the base class choice.
    /// </summary>
    public class UserActionToPlaywrightActionPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.User_Action_To_Playwright_Action;
        public override string PromptName => "UserActionToPlaywrightAction";
        /// <summary>
        /// The same value as DefaultModels.GeminiPro, written out here, so a change to the constant
        /// does not reach this prompt.
        /// </summary>
        public override string Model => "gemini-2.5-pro";  // vision prompt
        public override int MaxTokens => 4096;
        public override List<string> MetricTags => new() { "vision", "instruction-improvement" };
    }
}
