using BririTia.Interfaces;
using BririTia.Models;
using System.Collections.Generic;
using BririTia.Helpers.Localization;

namespace BririTia.Prompts.Predefined
{
    /// <summary>
    /// Defaults shared by the predefined prompts are declared here. Subclasses must supply the
    /// request type, prompt name and token limit.
    /// </summary>
    public abstract class AiPromptBase : IAiPrompt
    {
        // Default 'Gemini' AI Type:
        public virtual AiType AiType => AiType.Gemini;

        // Default 'Gemini' Chat Model:
        public virtual string Model => DefaultModels.GeminiFlash;

        // Default Temperature:
        public virtual float Temperature { get; } = 0.0f;

        public abstract AiRequestType RequestType { get; }
        public abstract string PromptName { get; }
        /// <summary>
        /// The prompt text is looked up by PromptName, so that name must match a prompt resource
        /// key.
        /// </summary>
        public string GetPromptText() => PromptsResource.GetPrompt(PromptName);
        public virtual List<string> MetricTags { get; } = new List<string>();

        public abstract int MaxTokens { get; }
    }
}
