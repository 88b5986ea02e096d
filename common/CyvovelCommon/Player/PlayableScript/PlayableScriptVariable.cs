namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>A named value of an instruction (for example "keys", "command", "Query").</summary>
    public class PlayableScriptVariable
    {
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>True when Value is an expression the host evaluates.</summary>
        public bool IsConfirmedExpression { get; set; }
        /// <summary>The evaluated value, filled in by the host.</summary>
        public string FinalValue { get; set; }
    }
}
