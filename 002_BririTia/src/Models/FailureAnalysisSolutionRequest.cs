namespace BririTia.Models
{
    /// <summary>
    /// Only an id is sent, so the analysis itself must already exist.
    /// </summary>
    public class FailureAnalysisSolutionRequest
    {
        public string AnalysisId { get; set; } = string.Empty;
    }
}
