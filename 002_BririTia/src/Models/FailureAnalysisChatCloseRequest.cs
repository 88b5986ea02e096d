namespace BririTia.Models
{
    /// <summary>
    /// Carries only the id of the analysis whose chat is being closed.
    /// </summary>
    public class FailureAnalysisChatCloseRequest
    {
        public string AnalysisId { get; set; } = string.Empty;
    }
}
