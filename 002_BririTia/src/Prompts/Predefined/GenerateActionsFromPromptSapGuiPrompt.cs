using System.Collections.Generic;
using BririTia.Interfaces;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// SAP GUI action-generation prompt with a 1500-token limit for task breakdowns.
    /// </summary>
    public class GenerateActionsFromPromptSapGuiPrompt : AiPromptBase
    {
        public override AiRequestType RequestType => AiRequestType.Generate_Actions_From_Prompt_SapGui;
        public override string PromptName => "GenerateActionsFromPromptSapGui";
        public override int MaxTokens => 1500;
        /// <summary>
        /// Only this prompt sets its own temperature; the others use whatever AiPromptBase supplies.
        /// </summary>
        public override float Temperature => 0.2f; // keep it low to prevent AI from hallucinating and being too creative
        public override List<string> MetricTags => new() { "vision", "action-generation", "task-decomposition", "sapgui" };
    }
}
