using Newtonsoft.Json;
using PlayerLogic.WebPlayer.WebSelectors;
using System.Collections.Generic;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>
    /// One step of a script as the host hands it to the player (and as it is saved in a script
    /// file). The AI player also builds these, and a played instruction can come back through
    /// InstructionExecutePluginResult.InstructionToUpdate.
    /// </summary>
    public class PlayableScriptWebInstruction
    {
        public string Uid { get; set; }
        public int Number { get; set; }
        public bool Enabled { get; set; }
        public bool IsExecutable { get; set; }
        public bool IsManuallyCreated { get; set; }
        public string DisplayText { get; set; }
        public string scriptBuilderVersion { get; set; }
        public bool ConvertedFromPlayer2 { get; set; }
        public int TimeoutSeconds { get; set; }

        public ToolType ToolType { get; set; }
        public PlayableScriptInstructionType Type { get; set; }
        public PlayableScriptPluginType PluginType { get; set; }
        public PlayableScriptWebActionType ActionType { get; set; }
        public PlayableScriptInstructionSubType? SubType { get; set; }
        public string CommandType { get; set; }

        /// <summary>Locators of the component, tried in order.</summary>
        public List<WebSelector> Selectors { get; set; } = new List<WebSelector>();
        public List<PlayableScriptVariable> Variables { get; set; } = new List<PlayableScriptVariable>();
        public string ParameterName { get; set; }

        // SAP GUI component and command
        public string SapGuiCommandType { get; set; }
        public List<string> SapGuiCommandValue { get; set; }
        public string SapGuiComponentName { get; set; }
        public string SapGuiComponentType { get; set; }
        public string SapGuiComponentSubType { get; set; }
        public string SapGuiNodeKey { get; set; }
        public string SapGuiTabName { get; set; }
        public string SapGuiControlVisualDesc { get; set; }
        public string SapGuiLabelText { get; set; }
        public string SapGuiIconName { get; set; }
        public string SapGuiTransaction { get; set; }
        public bool IsNewTransaction { get; set; }
        public string SapSentence { get; set; }
        public bool SapGuiIsCaptureElement { get; set; }
        public string SelectedValue { get; set; }
        public bool? IsSelectedValueEdited { get; set; }

        // Tree nodes
        public bool FindNodeByKey { get; set; }
        public MatchOperator NodeMatchOperator { get; set; }
        public bool NodeSelectFirstMatch { get; set; }

        // Status bar message
        public SystemMessageType SapGuiSystemMessageType { get; set; }
        public string SapGuiMessageId { get; set; }
        public string SapGuiMessageNumber { get; set; }
        public int? StatusBarMessageParameterIndex { get; set; }

        // Table
        public TableData TableData { get; set; }
        public List<CellData> TableRowData { get; set; }

        // Set by the AI during a run and cleared before the instruction is saved
        public bool UseAiPlaybackSelfHealing { get; set; }
        public string AiSapGuiComponentName { get; set; }
        public string AiSapGuiComponentType { get; set; }
        public string AiSapGuiComponentSubType { get; set; }
        public string AiSapGuiCommandType { get; set; }
        public SapGuiTableType? AiSapGuiTableType { get; set; }

        /// <summary>Base64 screenshot of the recording and its id.</summary>
        public string Screenshot { get; set; }
        public string ScreenshotId { get; set; }

        /// <summary>The instruction as it was before the AI changed it.</summary>
        public PlayableScriptWebInstruction OriginalInstruction { get; set; }

        /// <summary>A deep copy: changing the copy (its variables, selectors, table) leaves this instruction as it is.</summary>
        public PlayableScriptWebInstruction Clone()
        {
            return JsonConvert.DeserializeObject<PlayableScriptWebInstruction>(JsonConvert.SerializeObject(this));
        }
    }
}
