using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Snapshot of the active window and the current program, transaction and screen, taken at
    /// construction time.
    /// </summary>
    public class SAPSession
    {
        public SAPFrameWindow ActiveWindow { get; }
        public string Program { get; }
        public string SapGuiTransaction { get; }
        public long ScreenNumber { get; }

        public SAPSession(GuiSession guiSession)
        {
            // The window is wrapped before the session info is read, so a failure there stops
            // construction before any field is set.
            ActiveWindow = new SAPFrameWindow(guiSession.ActiveWindow);
            GuiSessionInfo sessionInfo = guiSession.Info;
            Program = sessionInfo.Program;
            SapGuiTransaction = sessionInfo.Transaction;
            ScreenNumber = sessionInfo.ScreenNumber;
        }
    }
}
