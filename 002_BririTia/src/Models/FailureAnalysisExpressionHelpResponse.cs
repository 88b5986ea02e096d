namespace BririTia.Models
{
    /// <summary>
    /// The corrected expression can be missing even when an explanation is given.
    /// </summary>
    public class FailureAnalysisExpressionHelpResponse
    {
        public string? CorrectedExpression { get; set; }
        public string? Explanation { get; set; }
        public string? ReferenceUrl { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
