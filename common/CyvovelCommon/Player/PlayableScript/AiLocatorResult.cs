namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>A component the AI picked (JSON answer, lower-case keys).</summary>
    public class AiLocatorResult
    {
        public string id { get; set; }
        public string type { get; set; }
        public string name { get; set; }
    }
}
