using System.Collections.Generic;

namespace BririTia.Interfaces
{
    /// <summary>
    /// Settings for one named prompt: model, temperature and token limit to ask with, plus tags for
    /// metrics.
    /// </summary>
    public interface IAiPrompt
    {
        AiType AiType { get; }
        string Model { get; }
        float Temperature { get; }
        AiRequestType RequestType { get; }
        string PromptName { get; }
        string GetPromptText();
        List<string> MetricTags { get; }
        int MaxTokens { get; }
    }
}
