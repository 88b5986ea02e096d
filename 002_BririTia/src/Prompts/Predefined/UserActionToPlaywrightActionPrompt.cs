using System.Collections.Generic;
using BririTia.Interfaces;
using BririTia.Models;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Turns a user's action into a Playwright action, on the Pro model.
    /// </summary>
    public class UserActionToPlaywrightActionPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.User_Action_To_Playwright_Action;
        public override string PromptName => "UserActionToPlaywrightAction";
        public override string Model => DefaultModels.GeminiPro;  // vision prompt
        public override int MaxTokens => 4096;
        public override List<string> MetricTags => new() { "vision", "instruction-improvement" };
    }
}
