namespace BririTia.Models
{
    public class FailureAnalysisReAnalyzeRequest
    {
        public string AnalysisId { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "a" when the mode is not given; the comment lists the other accepted values.
        /// </summary>
        public string Mode { get; set; } = "a"; // "a", "b", "c"
        public string TesterInput { get; set; } = string.Empty;
    }
}
