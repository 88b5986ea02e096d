using System;
using System.Collections.Generic;
using System.Drawing;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.RecorderLogic.SapGuiInstructions;
using Cyvovel.SapGui.Screenshot;
using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.WebRecorder.Model;

namespace Cyvovel.SapGui.DataModels
{
    /// <summary>
    /// A SAP GUI step as the recorder builds it: the component acted on, the action and its
    /// command array, the session context, the readable evidence text with its variables, and
    /// the screenshot. ConvertToSapGuiAction turns it into the action handed to the recorder
    /// logic.
    /// </summary>
    public class PlayableScriptSapGuiInstruction
    {
        /// <summary>
        /// Log category of the instruction's own messages.
        /// </summary>
        protected LogCyvovelContext cyvovelContext = LogCyvovelContext.Recorder;

        /// <summary>
        /// Screenshot manager of the recorder; null when the instruction is built outside a
        /// recording (AI conversion).
        /// </summary>
        protected ScreenshotManagerForSapGui screenshotManager;

        /// <summary>
        /// Free text as recorded; it is passed unchanged into the action's SapGuiAction.
        /// </summary>
        public string Action { get; set; }
        /// <summary>
        /// Defaults to SapGuiScripting, so an instruction made by the empty or manager constructor
        /// needs no action type set.
        /// </summary>
        public PlayableScriptWebActionType ActionType { get; set; } = PlayableScriptWebActionType.SapGuiScripting;
        /// <summary>
        /// Starts as an empty list, so entries can be added without a null check; the setter can
        /// still put null back.
        /// </summary>
        public List<string> CommandArray { get; set; } = new List<string>();
        public string ComponentContainerName { get; set; }
        public string ComponentId { get; set; }
        public string ComponentInternalKey { get; set; }
        public string ComponentName { get; set; }
        public string ComponentSubType { get; set; }
        public string ComponentType { get; set; }
        public string ComponentValue { get; set; }
        public bool ContainerType { get; set; }
        public string ControlVisualDesc { get; set; }
        public string EvidenceText { get; set; }
        public string IconName { get; set; }
        public string ItemDesc { get; set; }
        public string LabelText { get; set; }
        public string MessageTempInstruction { get; set; }
        public string Program { get; set; }
        public long ScreenNumber { get; set; }
        public string Transaction { get; set; }
        public string SapSentence { get; set; }
        public string SapLanguage { get; set; }
        public int SapUiGuideline { get; set; }
        public int SapScreenDpi { get; set; }
        /// <summary>
        /// Defaults to true: a new step plays unless it is turned off.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public bool AddedByCyvovel { get; set; }
        public bool IsCaptureElement { get; set; }
        public bool IsImmediatelyInstruction { get; set; }
        public bool IsManuallyCreated { get; set; }
        public bool IsNewTransaction { get; set; }
        public bool IsOtherDescription { get; set; }
        public bool IsSystemMessageAction { get; set; }
        public bool IsToAddFindByLabelLocator { get; set; }
        public bool IsWarning { get; set; }
        public int StatusBarMessageParameterIndex { get; set; }
        public int TimeoutSeconds { get; set; }
        public List<PlayableScriptVariable> Variables { get; set; } = new List<PlayableScriptVariable>();
        public ElementLocationData? ElementLocationData { get; set; }
        public Rectangle HighlightRectangle { get; set; }
        public SapScreenshot Screenshot { get; set; }

        public PlayableScriptSapGuiInstruction()
        {
        }

        /// <summary>
        /// The manager may be null; nothing in this class dereferences it.
        /// </summary>
        public PlayableScriptSapGuiInstruction(ScreenshotManagerForSapGui screenshotManager)
        {
            this.screenshotManager = screenshotManager;
        }

        /// <summary>
        /// Copies every field of another instruction, so a derived instruction (e.g. one in a
        /// table) can take over a plain one. The variables list is copied, not shared.
        /// </summary>
        public PlayableScriptSapGuiInstruction(PlayableScriptSapGuiInstruction other)
        {
            cyvovelContext = other.cyvovelContext;
            screenshotManager = other.screenshotManager;
            Action = other.Action;
            ActionType = other.ActionType;
            // Assigned, not copied: both instructions share one command list, so changing an entry
            // in one shows in the other.
            CommandArray = other.CommandArray;
            ComponentContainerName = other.ComponentContainerName;
            ComponentId = other.ComponentId;
            ComponentInternalKey = other.ComponentInternalKey;
            ComponentName = other.ComponentName;
            ComponentSubType = other.ComponentSubType;
            ComponentType = other.ComponentType;
            ComponentValue = other.ComponentValue;
            ContainerType = other.ContainerType;
            ControlVisualDesc = other.ControlVisualDesc;
            EvidenceText = other.EvidenceText;
            IconName = other.IconName;
            ItemDesc = other.ItemDesc;
            LabelText = other.LabelText;
            MessageTempInstruction = other.MessageTempInstruction;
            Program = other.Program;
            ScreenNumber = other.ScreenNumber;
            Transaction = other.Transaction;
            SapSentence = other.SapSentence;
            SapLanguage = other.SapLanguage;
            SapUiGuideline = other.SapUiGuideline;
            SapScreenDpi = other.SapScreenDpi;
            Enabled = other.Enabled;
            AddedByCyvovel = other.AddedByCyvovel;
            IsCaptureElement = other.IsCaptureElement;
            IsImmediatelyInstruction = other.IsImmediatelyInstruction;
            IsManuallyCreated = other.IsManuallyCreated;
            IsNewTransaction = other.IsNewTransaction;
            IsOtherDescription = other.IsOtherDescription;
            IsSystemMessageAction = other.IsSystemMessageAction;
            IsToAddFindByLabelLocator = other.IsToAddFindByLabelLocator;
            IsWarning = other.IsWarning;
            StatusBarMessageParameterIndex = other.StatusBarMessageParameterIndex;
            TimeoutSeconds = other.TimeoutSeconds;
            // Guards null because the Variables setter accepts it even though the field starts as
            // an empty list.
            Variables = other.Variables == null ? new List<PlayableScriptVariable>() : new List<PlayableScriptVariable>(other.Variables);
            ElementLocationData = other.ElementLocationData;
            HighlightRectangle = other.HighlightRectangle;
            // The screenshot object is shared with the source instruction, not duplicated.
            Screenshot = other.Screenshot;
        }

        /// <summary>
        /// The recorded action handed to the recorder logic. The screenshot gets a new id; a table
        /// instruction brings its table data along. A missing temporary message becomes "", which
        /// marks the action for the main queue.
        /// </summary>
        public SAPGuiAction ConvertToSapGuiAction()
        {
            // CommandArray and Variables go into the action by reference, so later edits to this
            // instruction's lists reach the action too.
            var sapGuiAction = new SAPGuiAction
            {
                ApplicationName = "SAPGUI",
                SapGuiAction = Action,
                SapGuiCommandValue = CommandArray,
                SapGuiComponentId = ComponentId,
                SapGuiComponentName = ComponentName,
                SapGuiComponentType = ComponentType,
                SapGuiComponentSubType = ComponentSubType,
                SapGuiComponentValue = ComponentValue,
                SapGuiContainerName = ComponentContainerName,
                SapGuiControlVisualDesc = ControlVisualDesc,
                SapGuiLabelText = LabelText,
                SapGuiNodeKey = ComponentInternalKey,
                SapGuiIconName = IconName,
                SapGuiTransaction = Transaction,
                IsNewTransaction = IsNewTransaction,
                Enabled = Enabled,
                TimeoutSeconds = TimeoutSeconds,
                Variables = Variables,
                Evidence = EvidenceText,
                IsCaptureElement = IsCaptureElement,
                IsSystemMessageAction = IsSystemMessageAction,
                isToAddFindByLabelLocator = IsToAddFindByLabelLocator,
                MessageTempInstruction = MessageTempInstruction ?? string.Empty,
                ElementLocationData = ElementLocationData,
            };
            // Without a screenshot the action gets neither a bitmap nor an id.
            if (Screenshot != null)
            {
                sapGuiAction.Screenshot = Screenshot.Bitmap;
                // A new id on every call: converting the same instruction twice gives two ids for
                // one bitmap.
                sapGuiAction.ScreenshotId = Guid.NewGuid().ToString();
            }
            // Checks the runtime type, so table data travels even when the instance is held as the
            // base type; a plain instruction leaves TableData and TableRowData unset.
            if (this is PlayableScriptSapGuiComponentInTableInstruction instructionInTable)
            {
                sapGuiAction.TableData = instructionInTable.TableData;
                sapGuiAction.TableRowData = instructionInTable.TableRowData;
            }
            return sapGuiAction;
        }
    }
}
