using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects
{
    public class SAPSessionInfo
    {
        public string ApplicationServer { get; }
        public string Client { get; }
        public long Codepage { get; }
        public long Flushes { get; }
        public string Group { get; }
        public long GuiCodepage { get; }
        public bool I18NMode { get; }
        public long InterpretationTime { get; }
        public bool IsLowSpeedConnection { get; }
        public string Language { get; }
        public string MessageServer { get; }
        public string Program { get; }
        public long ResponseTime { get; }
        public long RoundTrips { get; }
        public long ScreenNumber { get; }
        public bool ScriptingModeReadOnly { get; }
        public bool ScriptingModeRecordingDisabled { get; }
        public long SessionNumber { get; }
        public string SystemName { get; }
        public long SystemNumber { get; }
        public string SystemSessionId { get; }
        public string Transaction { get; }
        public int UI_GUIDELINE { get; }
        public string User { get; }

        /// <summary>
        /// Copies every field once; the values don't follow later changes in the live session.
        /// </summary>
        public SAPSessionInfo(GuiSessionInfo guiSessionInfo)
        {
            // There is no try block here, so a failing read throws out of the constructor and no
            // partial object is returned.
            ApplicationServer = guiSessionInfo.ApplicationServer;
            Client = guiSessionInfo.Client;
            Codepage = guiSessionInfo.Codepage;
            Flushes = guiSessionInfo.Flushes;
            Group = guiSessionInfo.Group;
            GuiCodepage = guiSessionInfo.GuiCodepage;
            I18NMode = guiSessionInfo.I18NMode;
            InterpretationTime = guiSessionInfo.InterpretationTime;
            IsLowSpeedConnection = guiSessionInfo.IsLowSpeedConnection;
            Language = guiSessionInfo.Language;
            MessageServer = guiSessionInfo.MessageServer;
            Program = guiSessionInfo.Program;
            ResponseTime = guiSessionInfo.ResponseTime;
            RoundTrips = guiSessionInfo.RoundTrips;
            ScreenNumber = guiSessionInfo.ScreenNumber;
            ScriptingModeReadOnly = guiSessionInfo.ScriptingModeReadOnly;
            // The scripting-mode flags are copied as read and aren't acted on in this class.
            ScriptingModeRecordingDisabled = guiSessionInfo.ScriptingModeRecordingDisabled;
            SessionNumber = guiSessionInfo.SessionNumber;
            SystemName = guiSessionInfo.SystemName;
            SystemNumber = guiSessionInfo.SystemNumber;
            SystemSessionId = guiSessionInfo.SystemSessionId;
            Transaction = guiSessionInfo.Transaction;
            UI_GUIDELINE = guiSessionInfo.UI_GUIDELINE;
            User = guiSessionInfo.User;
        }
    }
}
