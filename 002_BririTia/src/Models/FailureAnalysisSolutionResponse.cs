using System.Collections.Generic;

namespace BririTia.Models
{
    /// <summary>
    /// Every field is nullable, so callers must check for null before use.
    /// </summary>
    public class FailureAnalysisSolutionResponse
    {
        public string? Summary { get; set; }
        public string? ManualSteps { get; set; }
        public string? Question { get; set; }
        /// <summary>
        /// Null or empty when the AI offers only a summary, manual steps or a question.
        /// </summary>
        public List<AiSuggestedAction>? Actions { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
