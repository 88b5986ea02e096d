namespace Cyvovel.Infra.Interfaces
{
    /// <summary>
    /// Implemented by the host agent (variables in texts). The engine only hands it to the AI
    /// player base and calls no member of it.
    /// </summary>
    public interface IVariablesStringFormatter
    {
    }
}
