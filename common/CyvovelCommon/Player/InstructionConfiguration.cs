namespace CyvovelCommon.Player
{
    /// <summary>Options of one run, handed in by the host with every instruction.</summary>
    public class InstructionConfiguration
    {
        /// <summary>Lets the player ask the AI for a locator when the recorded ones find nothing.</summary>
        public bool UseAiFallback { get; set; }
        /// <summary>True when the run was started by the agent (not from the editor).</summary>
        public bool IsRunFromAgent { get; set; }
    }
}
