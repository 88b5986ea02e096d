namespace Cyvovel.Infra.Interfaces
{
    /// <summary>
    /// Implemented by the host agent (variable evaluation). The engine only hands it to the AI
    /// player base and calls no member of it.
    /// </summary>
    public interface IInstructionVariableHelper
    {
    }
}
