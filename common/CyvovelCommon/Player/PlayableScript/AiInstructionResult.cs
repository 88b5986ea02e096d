namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>The AI's answer for one instruction (JSON, lower-case keys).</summary>
    public class AiInstructionResult : AiLocatorResult
    {
        public string error { get; set; }
        public string action { get; set; }
        public string field { get; set; }
        public string subType { get; set; }
        /// <summary>"column,row" of a table cell.</summary>
        public string location { get; set; }
        public string iconName { get; set; }
        public string value { get; set; }
    }
}
