namespace PlayerLogic.Interfaces.Sap
{
    /// <summary>
    /// Marks the host's SAP GUI application engine (SapGuiPlaying). The agent drives the engine
    /// through Cyvovel.SapGui.Interfaces.ISapGuiPlayer; the engine calls nothing through this
    /// interface.
    /// </summary>
    public interface ISapGuiApplication
    {
    }
}
