namespace Cyvovel.Infra.Interfaces
{
    /// <summary>
    /// Implemented by the host agent: it runs the instructions and knows whether a stop came from the user.
    /// </summary>
    public interface IInstructionExecuteManager
    {
        /// <summary>True when the user stopped the run of this instruction (as opposed to a timeout).</summary>
        bool IsExecutionCancelledByUser(string instructionId);
    }
}
