using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.Recorder.Model;
using System.Collections.Generic;

namespace CyvovelCommon.WebRecorder.Model
{
    /// <summary>A recorded SAP GUI action as the recorder hands it to the host.</summary>
    public class SAPGuiAction : RecordedAction
    {
        public string ApplicationName { get; set; }

        /// <summary>The SAP command (press, text, setFocus, ...).</summary>
        public string SapGuiAction { get; set; }
        /// <summary>The recorded command array (component id, command, arguments).</summary>
        public List<string> SapGuiCommandValue { get; set; }
        public string SapGuiComponentId { get; set; }
        public string SapGuiComponentType { get; set; }
        public string SapGuiComponentSubType { get; set; }
        public string SapGuiComponentName { get; set; }
        public string SapGuiComponentValue { get; set; }
        public string SapGuiNodeKey { get; set; }
        public string SapGuiContainerName { get; set; }
        public string SapGuiTabName { get; set; }
        public string SapGuiControlVisualDesc { get; set; }
        public string SapGuiLabelText { get; set; }
        public string SapGuiIconName { get; set; }
        public string SapGuiTransaction { get; set; }
        public bool IsNewTransaction { get; set; }
        public bool Enabled { get; set; }
        public int TimeoutSeconds { get; set; }
        public List<PlayableScriptVariable> Variables { get; set; }
        public bool isToAddFindByLabelLocator { get; set; }
        public ElementLocationData ElementLocationData { get; set; }
        public TableData TableData { get; set; }
        public List<CellData> TableRowData { get; set; }

        /// <summary>Text that describes the step.</summary>
        public string Evidence { get; set; }
        /// <summary>Base64 screenshot of the step and its id.</summary>
        public string Screenshot { get; set; }
        public string ScreenshotId { get; set; }
        public bool IsCaptureElement { get; set; }

        // Status bar message steps
        public bool IsSystemMessageAction { get; set; }
        public string MessageTempInstruction { get; set; }
        public SystemMessageType SystemMessageType { get; set; }
        public string SapGuiMessageId { get; set; }
        public string SapGuiMessageNumber { get; set; }
    }
}
