namespace BririTia.Models
{
    /// <summary>
    /// Passes a chat message together with the current state so the router can pick an intent.
    /// </summary>
    public class FailureAnalysisRouterRequest
    {
        public string AnalysisId { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string CurrentState { get; set; } = string.Empty;
    }
}
