namespace BririTia.Models
{
    /// <summary>
    /// ErrorMessage is set when routing fails, in which case the other fields can be null.
    /// </summary>
    public class FailureAnalysisRouterResponse
    {
        public string? Intent { get; set; }
        public string? Context { get; set; }
        /// <summary>
        /// Takes the same values as FailureAnalysisReAnalyzeRequest.Mode.
        /// </summary>
        public string? AnalysisMode { get; set; } // "a", "b", "c"
        public string? ErrorMessage { get; set; }
    }
}
