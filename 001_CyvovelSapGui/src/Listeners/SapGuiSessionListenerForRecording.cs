using NLog;
using Cyvovel.Infra.IoC;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.DataModels;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.RecorderLogic;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.Screenshot;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon;
using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.Recorder;
using CyvovelCommon.WebRecorder.Model;
using PlayerLogic.Interfaces;
using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Root = Cyvovel.SapGui.DataModels.Root;


namespace Cyvovel.SapGui.Listeners
{
    public partial class SapGuiSessionListenerForRecording
    {
        /// <summary>
        /// The recorder logic is static, so all session listeners share it. Every new listener
        /// resolves it again.
        /// </summary>
        private static IRecorderLogic _recorderLogic;
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private string previousFocusType;
        private string previousFocusName;
        private string previousFocusId;
        private string previousFocusText;
        private SAPVComponent previousFocusComponent;
        private SapGuiInstructionBuilder _instructionBuilder;
        private ScreenshotManagerForSapGui _screenshotManagerForSapGui;
        private SapGuiGlobalFunctions _sapGuiGlobalFunctions;
        private SapGuiVKeyActionHandler _sapGuiVKeyActionHandler;
        public SAPVComponent LastChangeBeforeStartReq;
        public SAPVComponent LastFocusBeforeStartReq;
        public Root LastWindowTreeBeforeStartReq;
        public int? LastTableScrollPositionBeforeStartReq;
        public bool isFocusAfterMaximizeOrMinimize = false;
        public Cyvovel.SapGui.Screenshot.SapScreenshot SapScreenshot;
        Task _screenshotTask;
        Task _lastFocusScreenshotTask;
        public Rectangle rectangle;
        public Cyvovel.SapGui.Screenshot.SapScreenshot SapScreenshotLastFocus;
        public Dictionary<string, Cyvovel.SapGui.Screenshot.SapScreenshot> focusScreenshot = new Dictionary<string, Cyvovel.SapGui.Screenshot.SapScreenshot>();
        private bool overrideStandardRecording = false;
        private DataModels.Root sapScreenElementsSnapshotBeforeChange;
        private DataModels.Root sapScreenElementsSnapshotAfterChange;
        private string overrideStandardRecordingParentId;

        public SapGuiHandler _sapGuiHandler { get; private set; }
        public GuiSession Session { get; }
        public string SessionId { get; }

        private readonly object lastFocusLock = new object();
        private readonly object startRequestLock = new object();

        public List<string> actionFocus = new List<string>();

        private const int SlowEndRequestMs = 1500;

        public List<SAPGuiAction> sapGuiActions = new List<SAPGuiAction>();
        public List<GuiSessionChangeEntity> changeEntities = new List<GuiSessionChangeEntity>();
        private Dictionary<GuiSessionChangeEntity, List<SAPGuiAction>> BuildInstructionsDictionary = new Dictionary<GuiSessionChangeEntity, List<SAPGuiAction>>();

        public SapGuiSessionListenerForRecording(SapGuiHandler sapGuiHandler, GuiSession session)
        {
            _sapGuiHandler = sapGuiHandler;
            Session = session;
            SessionId = SapGuiHandler.SafeSessionId(session);
            // Changes are reported by the scripting API only while Record is on, so this is set
            // before the listeners are attached.
            Session.Record = true;
            _recorderLogic = IocContainer.Resolve<IRecorderLogic>();
            _instructionBuilder = IocContainer.Resolve<SapGuiInstructionBuilder>();
            _sapGuiGlobalFunctions = IocContainer.Resolve<SapGuiGlobalFunctions>();
            _sapGuiVKeyActionHandler = IocContainer.Resolve<SapGuiVKeyActionHandler>();
            _screenshotManagerForSapGui = IocContainer.Resolve<ScreenshotManagerForSapGui>();

            InitEventListeners();

            // Only the Player's current session is brought to the front. Other sessions are
            // recorded without taking focus.
            if (IsCurrentSession)
            {
                WindowUtils.ActivateSap(Session);
            }
        }

        /// <summary>
        /// True when this listener's session is the Player's current session.
        /// </summary>
        private bool IsCurrentSession => SessionId == SapGuiHandler.SafeSessionId(_sapGuiHandler.GuiSession);

        /// <summary>
        /// True when this session has captured activity that has not been recorded yet.
        /// </summary>
        private bool HasPendingChanges => changeEntities.Count > 0 || BuildInstructionsDictionary.Count > 0;

        /// <summary>
        /// An event reached this listener while its session is not the current one
        /// (the user worked in a second session) or while the Player moved to another
        /// session: the Player is switched back and a "Switch Session" instruction is
        /// recorded first, so every replayed instruction runs in the session where this
        /// action was performed.
        /// </summary>
        /// <returns>True when the session is now the Player's current session.</returns>
        private bool EnsureCurrentSession(string reason)
        {
            if (IsCurrentSession)
            {
                return true;
            }
            var playerSessionId = SapGuiHandler.SafeSessionId(_sapGuiHandler.GuiSession);
            Logger.Info(LogCyvovelContext.Technology, $"{reason} in session {SessionId} while the Player is on '{playerSessionId}': recording a Switch instruction");
            try
            {
                // The switch instruction is built before the Player moves and queued only after
                // the move is confirmed. This keeps the queue from holding a switch that did not
                // happen.
                var switchAction = SapGuiSwitchSessionAction.Build(Session, _screenshotManagerForSapGui);
                if (switchAction == null)
                {
                    return false;
                }
                _sapGuiHandler.SwitchSession(Session);
                // The Player's session is read again, because SwitchSession can return without
                // changing it.
                if (!IsCurrentSession)
                {
                    Logger.Error(LogCyvovelContext.Technology, $"The Player did not switch to session {SessionId}; the change is dropped");
                    return false;
                }
                _recorderLogic.PassEventToQueue(switchAction);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Technology, $"Could not switch the recording to session {SessionId}");
                return false;
            }
        }

        /// <summary>
        /// Flushes the captured activity of this session once the session is gone.
        /// Must be called while the session is still alive, and only when it is the
        /// current session; otherwise the pending changes are dropped.
        /// </summary>
        public void FlushBeforeDestroy()
        {
            // Nothing is written for a session that has no pending activity.
            if (!HasPendingChanges)
            {
                return;
            }
            if (!IsCurrentSession)
            {
                Logger.Warn(LogCyvovelContext.Technology, $"Session {SessionId} was destroyed with unflushed changes while it was not the current session - they are dropped");
                return;
            }
            Logger.Info(LogCyvovelContext.Technology, $"Session {SessionId} is being destroyed - flushing its pending changes");
            // The status bar is not read, because the session is being torn down.
            EndRequest(Session, false);
        }

        private void GuiSession_EndRequest(GuiSession session)
        {
            EndRequest(session);
        }

        public void EndRequest(GuiSession session, bool recordStatusBar = true)
        {
            Logger.Debug(LogCyvovelContext.Technology, "Gui Session End Request");
            // A background session's end request is processed only if that session captured
            // changes. Otherwise the Player's session would receive foreign instructions.
            if (!IsCurrentSession)
            {
                if (!HasPendingChanges)
                {
                    Logger.Debug(LogCyvovelContext.Technology, $"End Request of background session {SessionId} ignored");
                    return;
                }
                // A session that is not Player's current posted changes: switch back
                // and record a Switch instruction, then process as usual.
                if (!EnsureCurrentSession("End Request with pending changes"))
                {
                    return;
                }
            }
            var totalStartMs = Environment.TickCount64;
            var stageStartMs = totalStartMs;
            long handleChangesMs = 0, dump1Ms = 0, activeWindowMs = 0, statusBarMs = 0, sortSendMs = 0;
            try
            {
                // The loop runs over a copy because entries are replaced or removed inside it.
                // Iterating the live dictionary would throw.
                foreach (var entry in BuildInstructionsDictionary.ToList())
                {
                    // A null value marks an entry that was deferred. Deferred entries are F4
                    // presses, value-help activity and snapshot changes whose instructions are
                    // built only at end request.
                    if (entry.Value == null)
                    {
                        List<SAPGuiAction> result = HandleSessionChange(entry.Key);
                        if (result != null)
                        {
                            BuildInstructionsDictionary[entry.Key] = result;
                        }
                        else
                        {
                            BuildInstructionsDictionary.Remove(entry.Key);
                        }
                    }
                }

                // Actions are appended in dictionary order, so snapshot changes put in front come
                // out first.
                BuildInstructionsDictionary.ToList().ForEach(x => {
                    sapGuiActions.AddRange(x.Value);
                });
                BuildInstructionsDictionary.Clear();
                handleChangesMs = Environment.TickCount64 - stageStartMs; stageStartMs = Environment.TickCount64;

                // While value help is open, the status bar is recorded only when popup recording
                // is on. Otherwise it is recorded only when the main window is active.
                if (recordStatusBar)
                {
                    if (_sapGuiVKeyActionHandler.IsF4Clicked)
                    {
                        if (_sapGuiVKeyActionHandler.FlagRecordInInternalWindow == true)
                        {
                            CreateStatusBarInstruction();
                        }
                    }
                    else
                    {
                        bool windowZero = _sapGuiHandler.GuiSession != null && _sapGuiHandler.GuiSession.ActiveWindow.Name.Contains("wnd[0]");
                        activeWindowMs = Environment.TickCount64 - stageStartMs; stageStartMs = Environment.TickCount64;
                        if (windowZero)
                        {
                            CreateStatusBarInstruction();
                        }
                    }
                }
                statusBarMs = Environment.TickCount64 - stageStartMs; stageStartMs = Environment.TickCount64;

                SortEventAndSendToQueue(session);
                sortSendMs = Environment.TickCount64 - stageStartMs;
            }
            catch (Exception ex)
            {
                Logger.Error(LogCyvovelContext.Technology, "Message:" + ex.Message + " ");
            }
            var totalMs = Environment.TickCount64 - totalStartMs;
            // Any request taking 1500 ms or more logs each stage time, to show which stage was
            // slow.
            if (totalMs >= SlowEndRequestMs)
            {
                Logger.Warn(LogCyvovelContext.Technology, $"EndRequest SLOW {totalMs}ms: handleChanges={handleChangesMs} activeWindow={activeWindowMs} " +
                    $"statusBar={statusBarMs} sortAndSend={sortSendMs}");
            }
        }

        /// <summary>
        /// Create Status Bar instruction
        /// </summary>
        private void CreateStatusBarInstruction()
        {
            try
            {
                // Gui session status bar
                GuiStatusbar guiStatusBar = _sapGuiGlobalFunctions.GetStatusBar(Session);
                if (guiStatusBar != null)
                {
                    SystemMessageType guiStatusBarType = _sapGuiGlobalFunctions.GetTypeStatus(guiStatusBar.MessageType);
                    string statusBarText = guiStatusBar.Text;
                    Logger.Info(LogCyvovelContext.Technology, $"Status Bar:    Type: {guiStatusBarType}  Text : {statusBarText}");
                    // Only information messages with text are recorded as a validation.
                    if (guiStatusBarType == SystemMessageType.Information && !string.IsNullOrEmpty(statusBarText))
                    {
                        SAPStatusbar statusbar = new SAPStatusbar(guiStatusBar);
                        var statusBarInstruction = _instructionBuilder.CreateInstructionForValidateMessage(guiStatusBar,
                            statusbar, "");
                        // A validation without a component id is dropped together with its
                        // parameter captures.
                        if (string.IsNullOrEmpty(statusBarInstruction.ComponentId))
                        {
                            return;
                        }
                        var actions = new List<SAPGuiAction>();
                        var component = Session.FindById(guiStatusBar.Id) as GuiVComponent;
                        var instruction = _instructionBuilder.CreateInstructionForCaptureElement(component, "", "");
                        if (instruction.Screenshot != null)
                        {
                            instruction.Screenshot.Bitmap = _screenshotManagerForSapGui.DrawHighlightRectangle(instruction.Screenshot, statusbar.GetHighlightRectangle());
                        }
                        instruction.IsSystemMessageAction = true;
                        instruction.AddedByCyvovel = true;
                        actions.Add(instruction.ConvertToSapGuiAction());
                        // Work with internal messages
                        int i = 1;
                        // Message parameters are read from index 1 upward until an empty one is
                        // found or the read throws. Each becomes a capture step with its index.
                        while (true)
                        {
                            try
                            {
                                var message = guiStatusBar[i];
                                if (!string.IsNullOrEmpty(message))
                                {
                                    component = Session.FindById(guiStatusBar.Id) as GuiVComponent;
                                    instruction = _instructionBuilder.CreateInstructionForCaptureElement(component, message, "");
                                    instruction.StatusBarMessageParameterIndex = i;
                                    instruction.AddedByCyvovel = true;
                                    if (instruction.Screenshot != null)
                                    {
                                        instruction.Screenshot.Bitmap = _screenshotManagerForSapGui.DrawHighlightRectangle(instruction.Screenshot, statusbar.GetHighlightRectangle());
                                    }
                                    instruction.IsSystemMessageAction = true;
                                    actions.Add(instruction.ConvertToSapGuiAction());
                                }
                                else
                                {
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                break;
                            }
                            i++;
                        }

                        if (statusBarInstruction.Screenshot != null)
                        {
                            statusBarInstruction.Screenshot.Bitmap = 
                                _screenshotManagerForSapGui.DrawHighlightRectangle(statusBarInstruction.Screenshot,statusbar.GetHighlightRectangle());
                        }

                        var sapGuiAction = statusBarInstruction.ConvertToSapGuiAction();
                        sapGuiAction.IsSystemMessageAction = true;
                        sapGuiAction.ApplicationName = "SAPGUI";
                        sapGuiAction.SapGuiMessageNumber = guiStatusBar.MessageNumber.Trim();
                        sapGuiAction.SystemMessageType = guiStatusBarType;
                        sapGuiAction.SapGuiMessageId = guiStatusBar.MessageId.Trim();
                        // The validation goes ahead of its parameter captures in the action list.
                        sapGuiActions.Add(sapGuiAction);
                        if (actions != null)
                        {
                            sapGuiActions.AddRange(actions);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogCyvovelContext.Technology, "Message:" + ex.Message + " ");
            }
        }


        /// <summary>
        /// Fires at each StartRequest event.
        /// </summary>
        /// <param name="session"></param>
        private void GuiSession_StartRequest(GuiSession session)
        {
            try
            {
                Logger.Debug(LogCyvovelContext.Technology, "Gui Session Start Request");
                if (!IsCurrentSession)
                {
                    Logger.Debug(LogCyvovelContext.Technology, $"Start Request of background session {SessionId} ignored");
                    return;
                }
                // A Focus instruction is prepared only for a recordable component that was focused
                // before the request, and never while value help is open.
                if (_sapGuiVKeyActionHandler.IsF4Clicked == false && LastChangeBeforeStartReq != null &&
                    _sapGuiGlobalFunctions.IsGuiComponentToRecordInFocus(LastChangeBeforeStartReq.Type))
                {
                    // The capture runs in the background. SortEventAndSendToQueue waits for it
                    // before handing SapScreenshotLastFocus to SortEventChanges, so the Focus
                    // action gets this request's picture.
                    _lastFocusScreenshotTask = Task.Run(() =>
                    {
                        SapScreenshotLastFocus = _screenshotManagerForSapGui.Capture(_sapGuiHandler.GuiSession);
                    });
                    LastFocusBeforeStartReq = LastChangeBeforeStartReq;
                    // Records where a focused coordinate table was before the navigation,
                    // so the Focus instruction replays in the same table.
                    LastWindowTreeBeforeStartReq = IsMainWindowCoordinateTable(LastChangeBeforeStartReq.Id, session.ActiveWindow.Id)
                        ? _sapGuiGlobalFunctions.GetObjectTreeStandardPropertiesSafely(session.ActiveWindow.Id)
                        : null;
                    // Re-read the table's visible cells when a navigation command is pending.
                    LastTableScrollPositionBeforeStartReq = IsPendingNavigationCommand()
                        ? SnapshotTableStateBeforeStartReq(LastChangeBeforeStartReq)
                        : null;
                }
                else
                {
                    LastFocusBeforeStartReq = null;
                    LastWindowTreeBeforeStartReq = null;
                    LastTableScrollPositionBeforeStartReq = null;
                }
                // This runs after the pre-request state above, because it empties changeEntities,
                // which IsPendingNavigationCommand reads.
                ProcessingChangeEvents(session);

                // The snapshot comparison runs last, so its entries are put ahead of the entries
                // that ProcessingChangeEvents just built.
                if (overrideStandardRecording)
                {
                    HandleComplexTableTransaction(session);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogCyvovelContext.Technology, "Message:" + ex.Message + " ");
            }
        }

        /// <summary>
        /// Handles snapshot-based change detection for complex table transactions (FF67, XD01, XK01, ZC12).
        /// Called after ProcessingChangeEvents, intercepts before normal instruction creation.
        /// </summary>
        private void HandleComplexTableTransaction(GuiSession session)
        {
            if (sapScreenElementsSnapshotBeforeChange == null || string.IsNullOrEmpty(overrideStandardRecordingParentId))
            {
                Logger.Warn(LogCyvovelContext.Technology, "HandleComplexTableTransaction: " + "sapTableSnapshotBeforeChange is null or " + "complexTableParentId is empty. Skipping snapshot comparison.");
                return;
            }

            // The snapshot is taken only when a before-snapshot and a parent id exist. A failed
            // capture clears the before-snapshot, so the next focus can take a new one.
            if (sapScreenElementsSnapshotBeforeChange != null && !string.IsNullOrEmpty(overrideStandardRecordingParentId))
            {
                sapScreenElementsSnapshotAfterChange = _sapGuiGlobalFunctions.GetObjectTreeSafely(new[] { "Id", "Text" }, overrideStandardRecordingParentId);
            }
            if (sapScreenElementsSnapshotAfterChange == null)
            {
                Logger.Warn(LogCyvovelContext.Technology, "HandleComplexTableTransaction: " + "Failed to capture sapTableSnapshotAfterChange for " + overrideStandardRecordingParentId);
                sapScreenElementsSnapshotBeforeChange = null;
                return;
            }

            Dictionary<SAPVComponent, List<string>> changedComponents = _sapGuiGlobalFunctions.FindChangedComponentsInTree(session ,sapScreenElementsSnapshotBeforeChange, sapScreenElementsSnapshotAfterChange);

            Dictionary<GuiSessionChangeEntity, List<SAPGuiAction>> complexChanges = new Dictionary<GuiSessionChangeEntity, List<SAPGuiAction>>();
            var sapSession = new SAPSession(session);
            foreach (KeyValuePair<SAPVComponent, List<string>> change in changedComponents)
            {
                var entity = new GuiSessionChangeEntity(sapSession, change.Key, change.Value, _sapGuiHandler, _sapGuiGlobalFunctions);

                complexChanges.Add(entity, null);
            }

            // Snapshot-derived changes are put ahead of the changes already waiting, so EndRequest
            // builds them first. Concat followed by ToDictionary keeps that order when
            // enumerating, and throws if the same entity key appears on both sides.
            BuildInstructionsDictionary = complexChanges.Concat(BuildInstructionsDictionary).ToDictionary(k => k.Key, v => v.Value);
            // Both snapshots are cleared after every comparison, so each request compares only its
            // own before and after state.
            sapScreenElementsSnapshotAfterChange = null;
            sapScreenElementsSnapshotBeforeChange = null;
        }


        /// <summary>
        /// Change Event
        /// </summary>
        /// <param name="session"></param>
        /// <param name="component"></param>
        /// <param name="commandArray"></param>
        public void GuiSession_Change(GuiSession session, GuiComponent component, object commandArray)
        {
            try
            {
                if (component == null) return;
                var componentId = component.Id;
                Logger.Info(LogCyvovelContext.Background, "Change Event:  -ID: " + componentId);
                Logger.Info(LogCyvovelContext.Background, "  -CommandArrayParameters: ");
                PrintArray(commandArray);
                var arrayParameters = (object[])commandArray;
                var commandList = ((object[])arrayParameters[0]).ToList().ConvertAll(x => x.ToString());
                // Multi-select: commandArray[1] holds the row index, commandArray[2] the resulting
                // selection state (True = selected, False = unselected). Decode into a
                // selectCulomn / unselectCulomn action.
                if (arrayParameters.Length == 3
                    && arrayParameters[1] is object[] changeIndex
                    && arrayParameters[2] is object[] changeFlag)
                {
 
                    var rowIndex = changeIndex.Length > 2 ? changeIndex[2].ToString() : null;
                    var selectFlag = changeFlag.Length > 2 ? changeFlag[2].ToString() : null;
                    if (selectFlag?.Equals("True", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        // A missing row index is recorded as "-1".
                        commandList = new List<string> { "M", "selectCulomn", rowIndex ?? "-1" };
                    }
                    else if (selectFlag?.Equals("False", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        commandList = new List<string> { "M", "unselectCulomn", rowIndex ?? "-1" };
                    }
                }
                if (FilteringEvents(commandList, componentId))
                {
                    return;
                }
                if (overrideStandardRecording)
                {
                    // In snapshot mode text edits are ignored here, because the before-and-after
                    // comparison produces them.
                    if (commandList[1] == SapGuiCommands.GlobalSapGuiCommands.text.ToString())
                    {
                        return;
                    }
                }
                // A change in another session first records a switch. If the switch fails, the
                // change is dropped.
                if (!EnsureCurrentSession($"Change on {componentId}"))
                {
                    return;
                }
                var currentComponent = _sapGuiGlobalFunctions.CreateSapComponent(component, commandList);
                var sapSession = new SAPSession(session);
                // Capture the screenshot first, if needed, so the change entity is created with a non-stale screenshot object
                try
                {
                    // Only components without text, other than the command field, get a change
                    // screenshot. Text fields are covered by the focus-loss screenshots.
                    if (!_sapGuiGlobalFunctions.IsComponentContainsText(currentComponent.Type) &&
                        currentComponent.Type != "GuiOkCodeField")
                    {
                        _screenshotTask = Task.Run(() =>
                        {
                            SapScreenshot = _screenshotManagerForSapGui.Capture(_sapGuiHandler.GuiSession, currentComponent.GetHighlightRectangle(), sapSession.ActiveWindow.Name);
                        });

                    }
                    var changeEntity = new GuiSessionChangeEntity(sapSession, currentComponent, commandList, _sapGuiHandler,
                        _sapGuiGlobalFunctions);
                    changeEntities.Add(changeEntity);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, LogCyvovelContext.Background, "Error on change gui session");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Background, "Error on change gui session");
            }
        }

        private bool FilteringEvents(List<string> commandList, string componentId)
        {
            var action = commandList[1].ToString();
            var listEventsToFiltering = new List<string>
            {
                SapGuiCommands.FilterEventCommands.topNode.ToString(),
                SapGuiCommands.FilterEventCommands.hierarchyHeaderWidth.ToString(),
                SapGuiCommands.FilterEventCommands.caretPosition.ToString(),
                SapGuiCommands.FilterEventCommands.setFocus.ToString(),
                SapGuiCommands.FilterEventCommands.verticalScrollbar.ToString(),
                SapGuiCommands.FilterEventCommands.horizontalScrollbar.ToString(),
                SapGuiCommands.FilterEventCommands.firstVisibleDate.ToString(),
                SapGuiCommands.FilterEventCommands.focusDate.ToString(),
                SapGuiCommands.FilterEventCommands.ensureVisibleHorizontalItem.ToString(),
                SapGuiCommands.FilterEventCommands.dockerPixelSize.ToString(),
                SapGuiCommands.FilterEventCommands.firstVisibleRow.ToString(),
                SapGuiCommands.FilterEventCommands.firstVisibleColumn.ToString(),
                SapGuiCommands.FilterEventCommands.setColSize.ToString(),
                SapGuiCommands.FilterEventCommands.setRowSize.ToString(),
                SapGuiCommands.FilterEventCommands.columns.ToString(),

            };
            var listEventToSetFocusAtTheEnd = new List<string>
            {
                SapGuiCommands.FilterEventCommands.maximize.ToString(),
                SapGuiCommands.FilterEventCommands.resizeWorkingPane.ToString(),
                SapGuiCommands.FilterEventCommands.restore.ToString(),
            };
            // Window resize commands are not recorded and suppress the next Focus instruction,
            // because the layout change would otherwise replay as a focus step.
            if (listEventToSetFocusAtTheEnd.Contains(action))
            {
                Logger.Info(LogCyvovelContext.Technology, $"Filtering {action} Command. Component.Id " + componentId);
                isFocusAfterMaximizeOrMinimize = true;
                return true;
            }
            if (listEventsToFiltering.Contains(action))
            {
                Logger.Info(LogCyvovelContext.Technology, $"Filtering {action} Command Component.Id " + componentId);
                return true;
            }
            return false;

        }

        /// <summary>
        /// transform the sap gui event change to sap gui instruction. 
        /// </summary>
        /// <param name="changeEntity"></param>
        private List<SAPGuiAction> HandleSessionChange(GuiSessionChangeEntity changeEntity)
        {
            try
            {
                Logger.Info(LogCyvovelContext.Technology, $"=== START HandleSessionChange | Component: {changeEntity.SAPComponent?.Name}, Id: {changeEntity.SAPComponent?.Id}");

                List<SAPGuiAction> sapInstructions = new List<SAPGuiAction>();
                List<PlayableScriptSapGuiInstruction> mainInstructions = GetInstruction(changeEntity);

                if (mainInstructions == null || mainInstructions.Count == 0)
                {
                    Logger.Warn(LogCyvovelContext.Technology, $"No instructions returned from GetInstruction");
                    return null;
                }

                Logger.Debug(LogCyvovelContext.Technology, $"Instructions count: {mainInstructions.Count}");

                foreach (var instruction in mainInstructions)
                {
                    if (instruction == null)
                    {
                        Logger.Warn(LogCyvovelContext.Technology, $"Skipped null instruction");
                        continue;
                    }

                    if (string.IsNullOrEmpty(instruction.ComponentId) && string.IsNullOrEmpty(instruction.MessageTempInstruction))
                    {
                        Logger.Warn(LogCyvovelContext.Technology, $"Skipped instruction without ComponentId and MessageTempInstruction");
                        continue;
                    }

                    Logger.Debug(LogCyvovelContext.Technology, $"Processing instruction: Action={instruction.Action}, ComponentId={instruction.ComponentId}, Value={instruction.ComponentValue}");

                    // A transaction opened from the session manager or typed as a transaction
                    // starts a new transaction.
                    if (instruction.Transaction == "SESSION_MANAGER" && (instruction.Action == SapGuiCommands.TreeShellCommands.selectedNode.ToString()
                                                                             || instruction.Action == SapGuiCommands.TreeShellCommands.doubleClickNode.ToString())
                                                                            || instruction.Variables.Find(variable => variable.Value == "Transaction") != null)
                    {
                        // Only the first word is used as the code. "/o…" codes open a new session
                        // rather than a new transaction, so they are not marked.
                        var componentValue = instruction.ComponentValue.Split(" ")[0];
                        if (!componentValue.StartsWith("/O") && !componentValue.StartsWith("/o"))
                        {
                            instruction.IsNewTransaction = true;
                            // Example: "/nVA01" becomes "VA01", and "VA01" stays as it is.
                            instruction.Transaction = CleanTcode(componentValue);
                            Logger.Info(LogCyvovelContext.Technology, "New Transaction Detected: " + instruction.Transaction);
                        }
                    }

                    // Attach screenshot from focusScreenshot if available. The lock keeps the
                    // background writes of CaptureScreenshot out while screenshots are taken out.
                    lock (focusScreenshot)
                    {
                        if (changeEntity.CommandList[1] == "getAbsoluteRow")
                        {
                            _ = int.TryParse(changeEntity.CommandList[2], out var absoluteRow);
                            // The screenshot key for a table row is the cell id ending in ",row]".
                            // Example: absoluteRow 7 matches the key "…/txtCELL[3,7]" for that
                            // component. A row that does not parse becomes 0.
                            var screenshotKey = focusScreenshot
                                .Where(x => x.Key.Contains(changeEntity.SAPComponent.Id) && x.Key.Contains($",{absoluteRow}]"))
                                .Select(x => x.Key).FirstOrDefault();
                            if (!string.IsNullOrEmpty(screenshotKey))
                            {
                                instruction.Screenshot = focusScreenshot[screenshotKey];
                                focusScreenshot.Remove(screenshotKey);
                                Logger.Debug(LogCyvovelContext.Technology, $"Attached screenshot by row key: {screenshotKey}");
                            }
                        }
                        else if (focusScreenshot.ContainsKey(changeEntity.SAPComponent.Id))
                        {
                            instruction.Screenshot = focusScreenshot[changeEntity.SAPComponent.Id];
                            focusScreenshot.Remove(changeEntity.SAPComponent.Id);
                            Logger.Debug(LogCyvovelContext.Technology, $"Attached screenshot by component id: {changeEntity.SAPComponent.Id}");
                        }
                        else if (changeEntity.SAPComponent.Id == LastFocusBeforeStartReq?.Id && SapScreenshotLastFocus != null ||
                                 changeEntity.SAPComponent.Id == previousFocusId && SapScreenshotLastFocus != null)
                        {
                            instruction.Screenshot = SapScreenshotLastFocus;
                            Logger.Debug(LogCyvovelContext.Technology, $"Attached fallback screenshot to: {changeEntity.SAPComponent.Id}");
                        }
                    }

                    if (instruction.Screenshot != null)
                    {
                        try
                        {
                            instruction.Screenshot.Bitmap = _screenshotManagerForSapGui.DrawHighlightRectangle(instruction.Screenshot, changeEntity.SAPComponent.GetHighlightRectangle());
                        }
                        catch (Exception ex)
                        {
                            // A bounds read can fail on a component that moved or vanished between the
                            // change event and the screenshot.
                            // Keep the screenshot without highlight instead of dropping the whole action.
                            Logger.Warn(LogCyvovelContext.Technology, $"Could not highlight component {changeEntity.SAPComponent.Id}, keeping the screenshot without highlight: {ex.Message}");
                        }
                    }

                    var sapGuiAction = instruction.ConvertToSapGuiAction();
                    if (sapGuiAction.SapGuiComponentId != null)
                    {
                        InitTabNameParam(sapGuiAction);
                        
                        // For table controls the tab name is copied into the visual description,
                        // so replay can tell the table apart from tables on other tabs.
                        if (sapGuiAction.SapGuiComponentType == "GuiTableControl" && !string.IsNullOrEmpty(sapGuiAction.SapGuiTabName))
                        {
                            // Workaround to tab name not being recorded for GuiTableControl
                            sapGuiAction.SapGuiControlVisualDesc = sapGuiAction.SapGuiTabName;
                            
                            Logger.Debug(LogCyvovelContext.Technology, $"Set tab name as visual desc: {sapGuiAction.SapGuiTabName}");
                        }
                    }
                    sapInstructions.Add(sapGuiAction);
                }

                Logger.Info(LogCyvovelContext.Technology, $"=== END HandleSessionChange | Total SAPGuiActions created: {sapInstructions.Count}");

                return sapInstructions;
            }
            catch (Exception ex)
            {
                Logger.Error(LogCyvovelContext.Technology, $"Exception in HandleSessionChange: {ex}");
                return null;
            }
        }

        private string CleanTcode(string str)
        {
            if (str.StartsWith("/N") || str.StartsWith("/n"))
            {
                return str.Substring(2);
            }
            return str;
        }

        private void InitTabNameParam(SAPGuiAction sapGuiAction)
        {
            try
            {
                sapGuiAction.SapGuiTabName = _sapGuiGlobalFunctions.GetTabNameParam(sapGuiAction.SapGuiComponentType, sapGuiAction.SapGuiComponentId);
                if (sapGuiAction.SapGuiComponentType == "GuiTab")
                {
                    // A tab's own caption is its tab name, so the value from the lookup is
                    // overwritten.
                    sapGuiAction.SapGuiTabName = sapGuiAction.SapGuiControlVisualDesc;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Background, "Error on init tab name param");
            }
        }

        private void ProcessingChangeEvents(GuiSession session)
        {
            try
            {
                Logger.Info(LogCyvovelContext.Technology, "===> Start ProcessingChangeEvents");

                // The pending changes are copied and then cleared. Changes raised while this batch
                // is handled start a new batch instead of being processed twice.
                var guiSessionChangeAndActionTemp = new List<GuiSessionChangeEntity>(changeEntities);
                changeEntities.Clear();
                // The dictionary is emptied here, at start request, so EndRequest sees only
                // entries created from this batch.
                BuildInstructionsDictionary.Clear();

                Logger.Debug(LogCyvovelContext.Technology, $"Processing {guiSessionChangeAndActionTemp.Count} change entities");
                FilterComplicatedEvents(guiSessionChangeAndActionTemp);

                foreach (var changeEntity in guiSessionChangeAndActionTemp)
                {
                    Logger.Debug(LogCyvovelContext.Technology, "Processing entity: Action=" + changeEntity.CommandList[1] + ", ComponentId=" + changeEntity.SAPComponent.Id);

                    bool addedToDictionary = false;
                    var action = changeEntity.CommandList[1].ToString();

                    #region Checking F4
                    if (action == SapGuiCommands.WindowCommands.sendVKey.ToString())
                    {
                        var commandValue = (F_Key)Convert.ToInt32(changeEntity.CommandList[2]);
                        Logger.Debug(LogCyvovelContext.Technology, $"VKey command: {commandValue}");

                        if (commandValue == F_Key.F4 && previousFocusType == "GuiCTextField"
                                                     && changeEntity.SAPComponent.Id.Contains("wnd[0]"))
                        {
                            Logger.Info(LogCyvovelContext.Technology, "Adding VKey F4 to BuildInstructionsDictionary");
                            // F4 pressed while a changeable field in the main window had focus is
                            // deferred. The value chosen in the popup is not known until the
                            // request ends.
                            BuildInstructionsDictionary.Add(changeEntity, null);
                            addedToDictionary = true;
                        }
                    }

                    if (action == SapGuiCommands.GridViewShellCommands.pressF4.ToString() 
                        && previousFocusType == "GuiCTextField" 
                        && changeEntity.SAPComponent.Id.Contains("wnd[0]"))
                    {
                        Logger.Info(LogCyvovelContext.Technology, $"Adding GridViewShellCommand pressF4 to BuildInstructionsDictionary");
                        BuildInstructionsDictionary.Add(changeEntity, null);
                        addedToDictionary = true;
                    }

                    // While a value-help popup is open and not being recorded as an internal
                    // window, every change is deferred to end request.
                    if (_sapGuiVKeyActionHandler.IsF4Clicked && !_sapGuiVKeyActionHandler.FlagRecordInInternalWindow)
                    {
                        Logger.Info(LogCyvovelContext.Technology, "Adding item to BuildInstructionsDictionary due to IsF4Clicked");
                        BuildInstructionsDictionary[changeEntity] = null;
                        addedToDictionary = true;
                    }

                    // An entity can match more than one deferral rule above. The last rule sets
                    // the entry instead of adding it, so a second match keeps one deferred entry.
                    if (!addedToDictionary)
                    {
                        List<SAPGuiAction> instructions = HandleSessionChange(changeEntity);

                        Logger.Debug(LogCyvovelContext.Technology, $"HandleSessionChange returned {instructions?.Count ?? 0} actions");
                        if (instructions != null)
                        {
                            // Last item processing
                            if (changeEntity == guiSessionChangeAndActionTemp.Last())
                            {
                                Logger.Debug(LogCyvovelContext.Technology, "Processing last item in change entities list");

                                if (_screenshotTask != null && !_screenshotTask.IsCompleted)
                                {
                                    Logger.Debug(LogCyvovelContext.Technology, "Waiting for screenshot task to complete");
                                    // Waits at most 2000 ms. If the capture is still running, the
                                    // action keeps whatever SapScreenshot holds at that moment.
                                    _screenshotTask.Wait(2000);
                                }

                                if (SapScreenshot != null)
                                {
                                    instructions.Last().Screenshot = SapScreenshot.Bitmap;
                                    instructions.Last().ScreenshotId = Guid.NewGuid().ToString();
                                    if (instructions.Last().Screenshot != null)
                                    {
                                        instructions.Last().Screenshot = _screenshotManagerForSapGui.DrawHighlightRectangle(SapScreenshot,  changeEntity.SAPComponent.GetHighlightRectangle());
                                    }
                                    Logger.Info(LogCyvovelContext.Technology, "Successfully attached screenshot to last action");
                                }

                                // The task is dropped so a later batch never waits on a capture
                                // that belongs to this one.
                                _screenshotTask = null;
                            }

                            BuildInstructionsDictionary.Add(changeEntity, instructions);
                        }
                    }

                    #endregion
                }

                Logger.Info(LogCyvovelContext.Technology, "===> End ProcessingChangeEvents");
            }
            catch (Exception ex)
            {
                Logger.Error(ex,LogCyvovelContext.Technology, "Exception in ProcessingChangeEvents:");
            }
        }


        private void FilterComplicatedEvents(List<GuiSessionChangeEntity> guiSessionChangeEntitiesTemp)
        {
            try
            {
               
                var selectedNodeEvent =
                    guiSessionChangeEntitiesTemp.FirstOrDefault(x => x.CommandList?[1] == "selectedNode");
                var doubleClickNodeEvent = guiSessionChangeEntitiesTemp.FirstOrDefault(x =>
                    x.CommandList?[1] == "doubleClickNode");
                if (selectedNodeEvent != null && doubleClickNodeEvent != null)
                {
                    guiSessionChangeEntitiesTemp.Remove(selectedNodeEvent);
                }
                
                var pressButtonEvents = guiSessionChangeEntitiesTemp.Where(x =>
                    x.CommandList?.Count > 3 &&
                    x.CommandList[1] == SapGuiCommands.TreeShellCommands.pressButton.ToString()).ToList();
                foreach (var pressButtonEvent in pressButtonEvents)
                {
                    // A tree item selection is removed when a button press in the same request has
                    // the same component, node key and item name.
                    guiSessionChangeEntitiesTemp.RemoveAll(x =>
                    {
                        if (x.CommandList?.Count > 3)
                        {
                            if (x.CommandList[1] == SapGuiCommands.TreeShellCommands.selectItem.ToString())
                            {
                                if (x.SAPComponent?.Id == pressButtonEvent.SAPComponent?.Id
                                    && x.CommandList[2] == pressButtonEvent.CommandList[2])
                                {
                                    return x.CommandList[3] == pressButtonEvent.CommandList[3];
                                }
                            }
                        }

                        return false;
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Technology, "Erorr on filter complicated events");
            }
        }

        private void SortEventAndSendToQueue(GuiSession session)
        {
            try
            {
                Logger.Info(LogCyvovelContext.Technology, "===> Start SortEventAndSendToQueue");
                SAPGuiAction lastFocus = null;

                // After maximize, restore or pane resize, or while a value-help popup is open, no
                // Focus instruction is built. The flag is cleared here so the skip applies to one
                // request only.
                if (isFocusAfterMaximizeOrMinimize == false
                    && _sapGuiVKeyActionHandler.IsF4Clicked == false)
                {
                    bool tabSelected;
                    // The check runs under the same lock that guards the copy-and-clear below, so
                    // it sees the action list of this request only.
                    lock (startRequestLock)
                    {
                        tabSelected = sapGuiActions.Any(a => a.SapGuiComponentType == "GuiTab");
                    }
                    // A tab selected during this request already announced the new
                    // active tab; a Focus replay would switch back to the focused one.
                    if (tabSelected && LastFocusBeforeStartReq != null)
                    {
                        Logger.Debug(LogCyvovelContext.Technology, "Skipping focus instruction: a tab was selected in this request");
                    }
                    else if (LastFocusBeforeStartReq != null && _sapGuiHandler.GuiSession != null)
                    {
                        Logger.Debug(LogCyvovelContext.Technology, "Creating instruction from LastFocusBeforeStartReq");
                        var instruction = _instructionBuilder.CreateInstructionForSystemFocus(
                            LastFocusBeforeStartReq, LastWindowTreeBeforeStartReq, LastTableScrollPositionBeforeStartReq);
                        if (instruction.Screenshot != null)
                        {
                            instruction.Screenshot.Bitmap = _screenshotManagerForSapGui.DrawHighlightRectangle(instruction.Screenshot, LastFocusBeforeStartReq.GetHighlightRectangle());
                        }

                        lastFocus = instruction.ConvertToSapGuiAction();
                        InitTabNameParam(lastFocus);
                    }
                }
                else
                {
                    Logger.Debug(LogCyvovelContext.Technology, "Skipping focus instruction due to maximize/minimize or F4");
                    isFocusAfterMaximizeOrMinimize = false;
                }

                // Waits at most 2000 ms for the pre-request capture started at StartRequest.
                _lastFocusScreenshotTask?.Wait(2000);
                lock (startRequestLock)
                {
                    Logger.Debug(LogCyvovelContext.Technology, "Lock acquired on startRequestLock");

                    var actionFocusTemp = new List<string>(actionFocus);
                    actionFocus.Clear();

                    var sapGuiActionsTemp = new List<SAPGuiAction>(sapGuiActions);
                    sapGuiActions.Clear();

                    Logger.Debug(LogCyvovelContext.Technology, $"Dispatching SortEventChanges with {actionFocusTemp.Count} focus actions and {sapGuiActionsTemp.Count} sapGuiActions");
                    // Sorting and queueing run off the scripting event thread. The lists handed
                    // over are private copies, so events arriving meanwhile go into the cleared
                    // fields and belong to the next request.
                    _ = Task.Run(() =>
                    {
                        SortEventChanges(actionFocusTemp, sapGuiActionsTemp, lastFocus);
                    });
                }
                Logger.Info(LogCyvovelContext.Technology, "===> End SortEventAndSendToQueue");
            }
            catch (Exception ex)
            {
                Logger.Error(ex,LogCyvovelContext.Technology, "Exception in SortEventAndSendToQueue:");
            }
        }


        /// <summary>
        /// fires while showing progress on the current process.
        /// </summary>
        /// <param name="percentage"></param>
        /// <param name="Text"></param>
        private void GuiSession_ProgressIndicator(int percentage, string Text)
        {
            Logger.Debug(LogCyvovelContext.Technology, $"Gui Session Progress Indicator  percentage:{percentage} Text {Text}");
        }

        /// <summary>
        /// Fires when the input history of a field is opened.
        /// </summary>
        private void GuiSession_HistoryOpened(GuiSession Session, GuiVComponent Component)
        {
            Logger.Debug(LogCyvovelContext.Technology, "Gui Session History Opened  id:" + Session.Id + " Component "+Component.Name);
        }
        /// <summary>
        /// Fires when the condext menu is requested and allows to disable it's display.
        /// </summary>
        /// <param name="Session"></param>
        /// <param name="Component"></param>
        private void GuiSession_ContextMenu(GuiSession Session, GuiVComponent Component)
        {
            Logger.Debug(LogCyvovelContext.Technology, "Gui Session Context Menu  id:" + Session.Id + " Component " + Component.Name);
        }
        /// <summary>
        /// Fires when an object requires an event to be executed by our application.
        /// </summary>
        /// <param name="Session"></param>
        /// <param name="FunctionCode"></param>
        private void GuiSession_AutomationFCode(GuiSession Session, string FunctionCode)
        {
            Logger.Debug(LogCyvovelContext.Technology, "Gui Session Automation FCode id:" + Session.Id+ " FunctionCode " + FunctionCode);
        }
        /// <summary>
        /// Fires when the session's status changes from "in background" to "active".
        /// </summary>
        /// <param name="Session"></param>
        private void GuiSession_Activated(GuiSession Session)
        {
            Logger.Debug(LogCyvovelContext.Technology, "Gui Session Activated id:" + Session.Id);
        }

        /// <summary>
        /// Fires when a transaction is called that contains an ABAP element with the appropriate script coding.
        /// </summary>
        /// <param name="param"></param>
        private void GuiSession_AbapScriptingEvent(string param)
        {
            Logger.Debug(LogCyvovelContext.Technology, "Gui Session Abap Scripting Event " + param);
        }

        /// <summary>
        /// fires while the field focus is being changed from one control to another.
        /// </summary>
        /// <param name="Session"></param>
        /// <param name="NewFocusedControl"></param>
        private void GuiSession_FocusChanged(GuiSession Session, GuiVComponent NewFocusedControl)
        {

            try
            {
                if (NewFocusedControl != null)
                {
                    Logger.Info(LogCyvovelContext.Technology, "Focus Event  - Id: " + NewFocusedControl.Id);
                }
                if (!IsCurrentSession)
                {
                    Logger.Debug(LogCyvovelContext.Technology, $"Focus Event of background session {SessionId} ignored");
                    return;
                }
                lock (lastFocusLock)
                {
                    try
                    {
                        if (NewFocusedControl != null && _sapGuiGlobalFunctions.IsGuiComponentToRecordInFocus(NewFocusedControl.Type))
                        {
                            if (overrideStandardRecording)
                            {
                                return;
                            }
                            var currentTransaction = Session.Info.Transaction.ToLower();
                            var isComplexTcode = false;

                            // Complex tcode tables need snapshot-based detection.
                            if (currentTransaction == "ff67" && NewFocusedControl.Id.Contains(","))
                            {
                                isComplexTcode = true;
                            }
                            else if (((currentTransaction == "xk01" || currentTransaction == "xd01") &&
                                      NewFocusedControl.Parent.Name != "usr") ||
                                     currentTransaction == "zc12")
                            {
                                isComplexTcode = true;
                            }

                            if (isComplexTcode)
                            {
                                overrideStandardRecording = true;
                                if (currentTransaction == "ff67")
                                {
                                    // FF67 snapshots the focused cell's parent container. The
                                    // other codes snapshot the whole user area of the active
                                    // window.
                                    overrideStandardRecordingParentId = NewFocusedControl.Parent.Id;
                                }
                                else
                                {
                                    overrideStandardRecordingParentId = Session.ActiveWindow.Id + "/usr";
                                }
                                sapScreenElementsSnapshotBeforeChange = _sapGuiGlobalFunctions.GetObjectTreeSafely(new[] { "Id", "Text" }, overrideStandardRecordingParentId);
                                // In snapshot mode the focus is not tracked as a normal field, and
                                // the previous-focus state stays unchanged.
                                return;
                            }

                            LastChangeBeforeStartReq = _sapGuiGlobalFunctions.CreateSapComponent((GuiComponent)NewFocusedControl);

                            if (previousFocusId != null)
                            {

                                if (_sapGuiGlobalFunctions.IsGuiComponentTextField(previousFocusType) &&
                                    NewFocusedControl.Id != previousFocusId)
                                {
                                    // Leaving a text field for a different control queues its id
                                    // in actionFocus, so its value is sorted first. An empty field
                                    // is queued only when its type holds no text. A field no longer
                                    // on the screen (a new screen or tab) is not queued.
                                    var oldSapGuiComponent = Session.FindById(previousFocusId, false) as GuiVComponent;
                                    if (oldSapGuiComponent != null && (!string.IsNullOrEmpty(oldSapGuiComponent.Text) ||
                                        !_sapGuiGlobalFunctions.IsComponentContainsText(previousFocusType)))
                                    {
                                        actionFocus.Add(previousFocusId);

                                        // The id is read now, because previous focus is updated
                                        // below before the capture runs.
                                        var leftFocusId = previousFocusId;
                                        _ = Task.Run(() =>
                                        {
                                            // The capture runs after focus has moved, under the id
                                            // of the field that was left, and is picked up later
                                            // by HandleSessionChange.
                                            CaptureScreenshot(Session, NewFocusedControl, leftFocusId);
                                        });
                                    }
                                    // Previous focus is updated whether or not the old field was
                                    // queued.
                                    FillPreviousFocus(NewFocusedControl, LastChangeBeforeStartReq);
                                }
                                else
                                {
                                    FillPreviousFocus(NewFocusedControl, LastChangeBeforeStartReq);
                                }
                            }
                            else
                            {
                                FillPreviousFocus(NewFocusedControl, LastChangeBeforeStartReq);
                            }
                        }
                        else if (NewFocusedControl != null && NewFocusedControl.Type != "GuiOkCodeField")
                        {
                            LastChangeBeforeStartReq = null;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        // On any failure the previous-focus state is cleared, so the next focus
                        // event is not compared against a component that may no longer exist. The
                        // type is kept.
                        ResetPreviousFocus();
                        Logger.Error(LogCyvovelContext.Technology, $"XXXXXXXXXXXXXXXXXXXX: {ex}");
                    }
                    catch (Exception ex)
                    {
                        ResetPreviousFocus();
                        Logger.Error(LogCyvovelContext.Technology, $"YYYYYYYYYYY: {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Technology, "Error on focus changed");
            }

        }

        private void ResetPreviousFocus()
        {
            previousFocusId = null;
            previousFocusText = null;
            previousFocusName = null;
            previousFocusComponent = null;
        }

        private void FillPreviousFocus(GuiVComponent newFocus, SAPVComponent sapComponent)
        {
            previousFocusId = newFocus.Id;
            previousFocusText = newFocus.Text;
            previousFocusType = newFocus.Type;
            previousFocusName = newFocus.Name;
            previousFocusComponent = sapComponent;
        }

        private void CaptureScreenshot(GuiSession session , GuiVComponent newFocusedControl, string leftFocusId)
        {
            try
            {
                Cyvovel.SapGui.Screenshot.SapScreenshot sapScreenshot = _screenshotManagerForSapGui.Capture(session);
                // An existing screenshot for the same field is replaced, because Dictionary.Add
                // throws on a duplicate key. The lock keeps this background write apart from
                // HandleSessionChange, which takes the screenshots out on the event thread.
                lock (focusScreenshot)
                {
                    if (focusScreenshot.ContainsKey(leftFocusId))
                    {
                        focusScreenshot.Remove(leftFocusId);
                    }

                    focusScreenshot.Add(leftFocusId, sapScreenshot);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Logger.Error(LogCyvovelContext.Technology, $" -----------   CaptureScreenshot: {ex}"); //possibly containing an error code(e.g.0x8001010E)
            }
            catch (Exception ex)
            {
                Logger.Error(LogCyvovelContext.Technology, $"An error occurred: {ex}");
            }
        }

        private void PrintArray(object obj, int level = 0)
        {
            if (!(obj is object[]))
            {
                // Non-array values are logged with one dash per nesting level.
                Logger.Info(LogCyvovelContext.Technology, $"    " + new string('-', level) + " " +
                                                         obj?.ToString());
                return;
            }

            if (obj is object[] objArray)
            {
                foreach (var subObj in objArray)
                {
                    PrintArray(subObj, level + 1);
                }
            }
        }
        public List<PlayableScriptSapGuiInstruction> GetInstruction(
        GuiSessionChangeEntity guiSessionChangeAndAction)
        {
            Logger.Info(LogCyvovelContext.Technology, "START GetInstruction() : " + guiSessionChangeAndAction.SAPComponent.Id);
            try
            {
                var type = SapGuiTableType.Simple;
                var sapInstructions = new List<PlayableScriptSapGuiInstruction>();
                var action = guiSessionChangeAndAction.CommandList[1].ToString();
                Logger.Info(LogCyvovelContext.Technology, "Action received: " + action);

                if (action == SapGuiCommands.GridViewShellCommands.currentCellColumn.ToString())
                {
                    Logger.Debug(LogCyvovelContext.Technology, "Setting previous focus info based on currentCellColumn action.");
                    // A grid cell change updates the previous-focus values. These values feed the
                    // value-help handling that follows.
                    previousFocusId = guiSessionChangeAndAction.SAPComponent.Id;
                    previousFocusType = guiSessionChangeAndAction.SAPComponent.Type;
                    previousFocusName = guiSessionChangeAndAction.SAPComponent.Name;
                }

                if (action == SapGuiCommands.WindowCommands.sendVKey.ToString())
                {
                    Logger.Debug(LogCyvovelContext.Technology, "Detected sendVKey action.");
                    var commandValue = (F_Key)Convert.ToInt32(guiSessionChangeAndAction.CommandList[2]);
                    Logger.Debug(LogCyvovelContext.Technology, $"VKey value: {commandValue}");

                    if (commandValue == F_Key.F4)
                    {
                        if (previousFocusType == "GuiCTextField" || previousFocusType == "GuiTextField")
                        {
                            if (guiSessionChangeAndAction.SAPComponent.Id.Contains("wnd[0]"))
                            {
                                Logger.Debug(LogCyvovelContext.Technology, "Detected F4 on editable text field in wnd[0]");
                                // Value help is recorded as a popup flow only for a changeable
                                // field. A read-only field, or one no longer known after a focus
                                // failure reset it, leaves the flag as it was.
                                if (previousFocusComponent?.Changeable == true)
                                {
                                    _sapGuiVKeyActionHandler.FlagRecordInInternalWindow = false;
                                }
                            }
                        }
                    }
                }

                if (action == SapGuiCommands.GridViewShellCommands.pressF4.ToString() && guiSessionChangeAndAction.SAPComponent.Id.Contains("wnd[0]"))
                {
                    Logger.Debug(LogCyvovelContext.Technology, "Detected pressF4 on editable component.");
                    if (guiSessionChangeAndAction.SAPComponent.Changeable)
                    {
                        _sapGuiVKeyActionHandler.FlagRecordInInternalWindow = false;
                    }
                }

                // A false flag means a value-help popup from the main window is being tracked. Its
                // actions are turned into a saved field value instead of raw popup steps.
                if (!_sapGuiVKeyActionHandler.FlagRecordInInternalWindow)
                {
                    Logger.Debug(LogCyvovelContext.Technology, "FlagRecordInInternalWindow is false. Handling possible VKey actions.");

                    if (action == SapGuiCommands.WindowCommands.sendVKey.ToString() || action == SapGuiCommands.GridViewShellCommands.pressF4.ToString())
                    {
                        Logger.Debug(LogCyvovelContext.Technology, "Calling HandleVKeyAction...");
                        var (isToCreateInstruction, handledInstructions) = _sapGuiVKeyActionHandler.HandleVKeyAction(
                            guiSessionChangeAndAction, _sapGuiHandler, previousFocusId, previousFocusText, previousFocusType);
                        sapInstructions = handledInstructions;
                        Logger.Debug(LogCyvovelContext.Technology, $"isToCreateInstruction = {isToCreateInstruction}, Instructions count = {handledInstructions?.Count}");

                        // A false result means the key only opened help (F4 or F2), so no step is
                        // recorded for the key itself.
                        if (!isToCreateInstruction)
                        {                      
                            Logger.Info(LogCyvovelContext.Technology, "Send VKey action not recording in case of F4 or F2");
                            return handledInstructions;
                        }
                    }

                    if (_sapGuiVKeyActionHandler.IsF4Clicked)
                    {
                        Logger.Debug(LogCyvovelContext.Technology, "F4 was clicked - checking window state...");

                        // Back in the main window the popup has closed, so the value-help state is
                        // reset and nothing is recorded for this change.
                        if (guiSessionChangeAndAction.SAPSession.ActiveWindow.Id.Contains("wnd[0]"))
                        {
                            _sapGuiVKeyActionHandler.ResetOpenedWindowParameters();
                        }
                        else if (guiSessionChangeAndAction.SAPSession.ActiveWindow.Id.Contains("wnd[1]"))
                        {
                            var componentIconName = guiSessionChangeAndAction.SAPComponent.IconName;
                            Logger.Debug(LogCyvovelContext.Technology, "Component IconName: " + componentIconName);
                            //Pressing OK button on dropdown window
                            if (action == SapGuiCommands.GuiButtonCommands.press.ToString() && componentIconName?.Contains("B_OKAY") == true)
                            {
                                Logger.Debug(LogCyvovelContext.Technology, "OK button pressed in wnd[1], returning instruction...");
                                return _sapGuiVKeyActionHandler.HandleCloseWindowWithSaveValue(guiSessionChangeAndAction, _sapGuiHandler, previousFocusId, previousFocusText, previousFocusType);
                            }
                            //F4 value help
                            else if (action == SapGuiCommands.FilterEventCommands.selectionInterval.ToString())
                            {
                                var dateList = guiSessionChangeAndAction.CommandList[2]
                                    .Trim().Split(",").ToList();
                                Logger.Debug(LogCyvovelContext.Technology, "selectionInterval detected, date range: " + string.Join(" - ", dateList));
                                // Only the first date of the picked interval is written back to
                                // the field.
                                return _sapGuiVKeyActionHandler.HandleCloseWindowWithSaveValue(guiSessionChangeAndAction, _sapGuiHandler, previousFocusId, previousFocusText, previousFocusType, dateList[0]);
                            }
                            else if (action == SapGuiCommands.GuiButtonCommands.press.ToString() && guiSessionChangeAndAction.SAPSession.ActiveWindow.Text.Contains("Calendar"))
                            {
                                Logger.Debug(LogCyvovelContext.Technology, "OK pressed in Calendar popup.");
                                return _sapGuiVKeyActionHandler.HandleCloseWindowWithSaveValue(guiSessionChangeAndAction, _sapGuiHandler, previousFocusId, previousFocusText, previousFocusType);
                            }
                            else if (action == SapGuiCommands.TreeShellCommands.doubleClickItem.ToString()
                                     || action == SapGuiCommands.TreeShellCommands.doubleClickNode.ToString())
                            {
                                // The selection is saved only while the player's active window is wnd[0] or wnd[1].
                                var activeWindowId = _sapGuiHandler.GuiSession.ActiveWindow.Id;
                                if (!activeWindowId.EndsWith("wnd[0]", StringComparison.Ordinal)
                                    && !activeWindowId.EndsWith("wnd[1]", StringComparison.Ordinal))
                                {
                                    Logger.Debug(LogCyvovelContext.Technology, action + " in wnd[1] popup, active window is " + activeWindowId + ", not saving.");
                                    return null;
                                }
                                Logger.Debug(LogCyvovelContext.Technology, action + " in wnd[1] popup, saving selected value...");
                                return _sapGuiVKeyActionHandler.HandleCloseWindowWithSaveValue(guiSessionChangeAndAction, _sapGuiHandler, previousFocusId, previousFocusText, previousFocusType);
                            }
                            else if (action == SapGuiCommands.WindowCommands.close.ToString() || 
                                    (action == SapGuiCommands.GuiButtonCommands.press.ToString() 
                                     && componentIconName?.Contains("B_CANC") == true))
                            {
                                Logger.Debug(LogCyvovelContext.Technology, "Window closed or Cancel pressed. Resetting window state.");
                                _sapGuiVKeyActionHandler.ResetOpenedWindowParameters();
                                return null;
                            }
                            return null;

                        }
                        
                        return null;
                    }
                    //Closing internal window not by OK
                    else if (guiSessionChangeAndAction.SAPSession.ActiveWindow.Id.Contains("wnd[1]"))
                    {
                        Logger.Debug(LogCyvovelContext.Technology, "Window wnd[1] still open - checking component action.");
                        var componentIconName = guiSessionChangeAndAction.SAPComponent.IconName;
                        if (action == SapGuiCommands.GuiButtonCommands.press.ToString() &&
                            componentIconName?.Contains("B_OKAY") == true)
                        {
                            return _sapGuiVKeyActionHandler.HandleCloseWindowWithSaveValue(guiSessionChangeAndAction, _sapGuiHandler, previousFocusId, previousFocusText, previousFocusType);
                        }
                        else if (action == SapGuiCommands.WindowCommands.close.ToString() ||
                                 (action == SapGuiCommands.GuiButtonCommands.press.ToString() 
                                  && componentIconName?.Contains("B_CANC") == true))
                        {
                            _sapGuiVKeyActionHandler.ResetOpenedWindowParameters();
                            return null;
                        }
                    }

                }
                //Handling actions in internal window which is not F4 dropdown
                else if (IsComplicatedTableInternalWindow(guiSessionChangeAndAction))
                {
                    Logger.Debug(LogCyvovelContext.Technology, "Internal window with complicated table detected.");
                    var tableInternalWindow = _sapGuiGlobalFunctions.DeserializeWithLog(guiSessionChangeAndAction.InternalWindowJsonTree);
                    if (tableInternalWindow != null)
                    {
                        if (action == SapGuiCommands.WindowCommands.sendVKey.ToString())
                        {
                            var commandValue = (F_Key)Convert.ToInt32(guiSessionChangeAndAction.CommandList[2]);
                            if (commandValue == F_Key.F2)
                            {
                                Logger.Debug(LogCyvovelContext.Technology, "F2 detected - adding instruction for internal window.");
                                sapInstructions.Add(_instructionBuilder.CreateInstructionForSystemFocusInInternalWindow(
                                    previousFocusComponent, tableInternalWindow,
                                    guiSessionChangeAndAction.SAPSession));
                            }
                        }
                        
                        var componentIconName = guiSessionChangeAndAction.SAPComponent.IconName;
                        if (action == SapGuiCommands.GuiButtonCommands.press.ToString() && !string.IsNullOrEmpty(componentIconName) 
                                                                                         && componentIconName.Contains("B_OKAY"))
                        {
                            //Record in table only if F2 or OK button
                            if (!previousFocusComponent.Id.Contains("wnd[0]"))
                            {
                                sapInstructions.Add(
                                    _instructionBuilder.CreateInstructionForSystemFocusInInternalWindow(previousFocusComponent, tableInternalWindow, guiSessionChangeAndAction.SAPSession));
                            }
                        }
                        else
                        {
                            if (guiSessionChangeAndAction.SAPComponent.Id.EndsWith("]"))
                            {
                                // Any other action on a coordinate cell (an id ending in "]") is
                                // recorded by table coordinate inside the popup.
                                type = SapGuiTableType.TableCoordinateFocus;
                            }
                        }

                    }
                }
                else if (IsMainWindowCoordinateTable(guiSessionChangeAndAction))
                {
                    Logger.Debug(LogCyvovelContext.Technology, "Main window coordinate-based table detected.");
                    if (guiSessionChangeAndAction.SAPComponent.Id.EndsWith("]"))
                    {
                        type = SapGuiTableType.ComplicatedTableInWindow0; // Actual table control
                    }
                }

                if (guiSessionChangeAndAction.SAPSession.ActiveWindow.Id.Contains("wnd[1]"))
                {
                    // Any change coming from a wnd[1] popup turns popup recording back on for the
                    // following changes.
                    _sapGuiVKeyActionHandler.FlagRecordInInternalWindow = true;
                }

                if (sapInstructions == null)
                {
                    Logger.Warn(LogCyvovelContext.Technology, "sapInstructions list was null. Initializing empty list.");
                    sapInstructions = new List<PlayableScriptSapGuiInstruction>();
                }

                // Only the last bracketed part of the id decides the table type. Example:
                // "…/tblT/txtF[2,5]" gives "[2,5]", a cell with a comma, so the table type is
                // kept. "wnd[0]/usr/txtA" gives "[0]/usr/txtA", which has no comma, so the action
                // is recorded as Simple.
                var lastBracketIndex = guiSessionChangeAndAction.SAPComponent.Id.LastIndexOf("[");
                var lastComponentId = guiSessionChangeAndAction.SAPComponent.Id.Substring(lastBracketIndex);
                if (!lastComponentId.Contains(","))
                {
                    type = SapGuiTableType.Simple;
                }

                Logger.Debug(LogCyvovelContext.Technology, "Adding simple action instruction.");
                sapInstructions.Add(_instructionBuilder.CreateInstructionForSimpleAction(
                    guiSessionChangeAndAction, type));
                type = SapGuiTableType.Simple;

                Logger.Info(LogCyvovelContext.Technology, $"Gui Session Change. ScreenNumber: {guiSessionChangeAndAction.SAPSession.ScreenNumber} Program: {guiSessionChangeAndAction.SAPSession.Program} Transaction: {guiSessionChangeAndAction.SAPSession.SapGuiTransaction}");

                Logger.Info(LogCyvovelContext.Technology, "END GetInstruction() : " + guiSessionChangeAndAction.SAPComponent.Name);
                return sapInstructions;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Technology, "Exception in GetInstruction:");
                return null;
            }
        }

        /// <summary>
        /// True when this batch holds a key press (other than keys 0 and 4), a button
        /// press or a menu selection - a command that can navigate away from the
        /// current table.
        /// </summary>
        private bool IsPendingNavigationCommand()
        {
            try
            {
                // This checks the not-yet-processed changes, so it must run before
                // ProcessingChangeEvents empties changeEntities.
                return changeEntities.Any(x =>
                {
                    if (x.CommandList == null || x.CommandList.Count < 2)
                    {
                        return false;
                    }
                    var command = x.CommandList[1];
                    if (command == SapGuiCommands.WindowCommands.sendVKey.ToString())
                    {
                        // Key presses whose code is not a number, and Enter and F4, do not count
                        // as navigation.
                        return x.CommandList.Count > 2
                            && int.TryParse(x.CommandList[2], out var key)
                            && key != (int)F_Key.Enter && key != (int)F_Key.F4;
                    }
                    return command == SapGuiCommands.GuiButtonCommands.press.ToString()
                        || command == SapGuiCommands.GuiMenuCommands.select.ToString();
                });
            }
            catch (Exception ex)
            {
                Logger.Warn(LogCyvovelContext.Technology, "IsPendingNavigationCommand failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Re-reads the visible cells of the focused table so its scroll position and
        /// row identity are captured. Returns the scroll position, or null
        /// when the table cannot be read now.
        /// </summary>
        private int? SnapshotTableStateBeforeStartReq(SAPVComponent focusedComponent)
        {
            if (!(focusedComponent?.Parent is SAPTableControl tableControl))
            {
                return null;
            }
            try
            {
                if (!(_sapGuiGlobalFunctions.GetGuiComponent(tableControl.Id, tableControl.Name, tableControl.Type) is GuiTableControl table))
                {
                    return null;
                }
                int newScrollPosition = 0;
                try
                {
                    // A table without a vertical scrollbar throws here and is read from position
                    // 0.
                    newScrollPosition = table.VerticalScrollbar.Position;
                }
                catch
                {
                    Logger.Info(LogCyvovelContext.Technology, "SnapshotTableStateBeforeStartReq: guiTableControl.VerticalScrollbar = null");
                }
                // Cells are read only if the table was not refreshed yet, so an up-to-date cache
                // is not re-read.
                if (!tableControl.FlagUpdatedContent)
                {
                    tableControl.InitCells(newScrollPosition);
                }
                if (tableControl.CellsByRows == null || tableControl.CellsByRows.Count == 0)
                {
                    // Keep FlagUpdatedContent false so a later event re-reads.
                    tableControl.FlagUpdatedContent = false;
                    Logger.Warn(LogCyvovelContext.Technology, "SnapshotTableStateBeforeStartReq: no cells read for table " + tableControl.Name + ", snapshot discarded");
                    return null;
                }
                Logger.Debug(LogCyvovelContext.Technology, $"SnapshotTableStateBeforeStartReq: table {tableControl.Name} scroll position {newScrollPosition}, {tableControl.CellsByRows.Count} rows cached");
                return newScrollPosition;
            }
            catch (Exception ex)
            {
                Logger.Warn(LogCyvovelContext.Technology, "SnapshotTableStateBeforeStartReq failed: " + ex.Message);
                return null;
            }
        }

        private bool IsMainWindowCoordinateTable(GuiSessionChangeEntity guiSessionChange)
        {
            return IsMainWindowCoordinateTable(guiSessionChange.SAPComponent.Id, guiSessionChange.SAPSession.ActiveWindow.Id);
        }

        /// <summary>
        /// Coordinate-based table component inside the main window of the active session.
        /// </summary>
        private bool IsMainWindowCoordinateTable(string componentId, string activeWindowId)
        {
            return _sapGuiGlobalFunctions.IsMainWindowCoordinateComponent(componentId, activeWindowId);
        }
        private bool IsComplicatedTableInternalWindow(GuiSessionChangeEntity guiSessionChange)
        {
            try
            {
                if (guiSessionChange.SAPSession.ActiveWindow.Id.Contains("wnd[0]"))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(guiSessionChange.InternalWindowJsonTree))
                {
                    var itemTree = _sapGuiGlobalFunctions.DeserializeWithLog(guiSessionChange.InternalWindowJsonTree);

                    if (itemTree != null)
                    {
                        // A popup holding a table control or a grid view is handled by the normal
                        // table logic. It counts as complicated only when it lists labels
                        // addressed by "[col,row]".
                        if (_sapGuiGlobalFunctions.GetAllChildrenWithType(itemTree.children.FirstOrDefault(), "GuiTableControl").Count > 0)
                        {
                            return false;
                        }

                        if (_sapGuiGlobalFunctions.GetAllChildrenWithType(itemTree.children.FirstOrDefault(), "GuiGridView").Count > 0)
                        {
                            return false;
                        }
                        var guiLabelElements = _sapGuiGlobalFunctions.GetAllChildrenWithType(itemTree.children.FirstOrDefault(), "GuiLabel");
                        foreach (var guiLabelChild in guiLabelElements)
                        {
                            var lastBracketIndex = guiLabelChild.properties.Id.LastIndexOf("[");
                            var lastComponentId = guiLabelChild.properties.Id.Substring(lastBracketIndex);
                            if (lastComponentId.Contains(","))
                            {
                                return true;
                            }
                        }
           
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Technology, "Error on IsComplicatedTableInternalWindow");
            }
       
            return false;
        }
        private void SortEventChanges(List<string> actionFocusTemp, List<SAPGuiAction> sapGuiActionsTemp, SAPGuiAction lastFocus = null)
        {
            try
            {
                var sortedEvents = new List<SAPGuiAction>();

                if (sapGuiActionsTemp.Count > 0)
                {
                    if (actionFocusTemp.Count > 0)
                    {
                        // Fields that lost focus during the request are emitted first, in the
                        // order they were left. This matches the order the user filled them in.
                        foreach (var item in actionFocusTemp)
                        {
                            var actionFocusAction =
                                sapGuiActionsTemp.FirstOrDefault(x => x.SapGuiComponentId == item);
                            if (actionFocusAction != null)
                            {
                                sortedEvents.Add(actionFocusAction);
                                sapGuiActionsTemp.Remove(actionFocusAction);
                            }
                        }
                    }
                    // The action on the component that had focus before the request comes next. It
                    // gets the shared change screenshot if it has none of its own.
                    var lastFocusEvent =
                        sapGuiActionsTemp.FirstOrDefault(x => x.SapGuiComponentId == LastFocusBeforeStartReq?.Id);

                    if (lastFocusEvent != null)
                    {
                        if (string.IsNullOrEmpty(lastFocusEvent.Screenshot) && SapScreenshot != null)
                        {
                            lastFocusEvent.Screenshot = SapScreenshot.Bitmap;
                            lastFocusEvent.ScreenshotId = Guid.NewGuid().ToString();
                            if (lastFocusEvent.Screenshot != null)
                            {
                                lastFocusEvent.Screenshot = _screenshotManagerForSapGui.DrawHighlightRectangle(SapScreenshot, LastFocusBeforeStartReq.GetHighlightRectangle());
                            }
                        }
                        sortedEvents.Add(lastFocusEvent);

                        sapGuiActionsTemp.Remove(lastFocusEvent);
                    }

                    var actionsNotRecord = new List<SAPGuiAction>();
                    foreach (var action in sapGuiActionsTemp)
                    {
                        // In complex-table mode every action is kept, text fields included,
                        // because the snapshot comparison is the only thing that produced them.
                        if (_sapGuiGlobalFunctions.IsGuiComponentTextField(action.SapGuiComponentType) == false || overrideStandardRecording)
                        {
                            if (overrideStandardRecording == true && action.SapGuiAction.ToLower() == "text" && action.TableData != null)
                            {
                                // Complex-table text edits are replayed by matching the table's
                                // state, not by row coordinates, because the snapshot does not
                                // carry a stable row position.
                                action.TableData.FindRowStrategy = FindRowStrategy.FindRecordByTableState;
                            }

                            if (action.SapGuiAction != SapGuiCommands.GuiStatusbarCommands.ShowStatusBar.ToString() && 
                                !action.IsCaptureElement)
                            {
                                   sortedEvents.Add(action); 
                            }

                        }
                        else
                        {
                            actionsNotRecord.Add(action);
                            Logger.Info(LogCyvovelContext.Technology, $"Action not recorded: focused before start recording :{action.Evidence} type: {action.SapGuiComponentType}");
                        }
                    }

                    // Text-field actions are normally left out because their field had focus
                    // before the request started. When no Focus was captured, only the newest of
                    // them is restored, so the value the user typed is not lost.
                    if (actionsNotRecord.Count > 0 && LastFocusBeforeStartReq == null)
                    {
                        if (sortedEvents.Count > 0)
                        {
                            var lastAction = actionsNotRecord.Last();
                            if (lastAction.Screenshot == null && SapScreenshot != null)
                            {
                                lastAction.Screenshot = SapScreenshot.Bitmap;
                                lastAction.ScreenshotId = Guid.NewGuid().ToString();
                            }
                            // The held-back text-field action is placed before the last sorted
                            // action, so the field value is set before the command that submits
                            // it. Example: with 3 sorted events it becomes index 2, and the
                            // submitting action moves to index 3.
                            sortedEvents.Insert(sortedEvents.Count - 1, lastAction);
                        }
                        else
                        {
                            sortedEvents.Add(actionsNotRecord.Last());
                        }
                    }


                    // The shared change screenshot is cleared once, after the main ordering, so
                    // the next request cannot attach it to an unrelated action.
                    SapScreenshot = null;

                    // Status-bar validations and capture-element actions are skipped in the loop
                    // above and appended here, so they always come after the user's own steps.
                    foreach (var action in sapGuiActionsTemp)
                    {
                        if (action.SapGuiAction == SapGuiCommands.GuiStatusbarCommands.ShowStatusBar.ToString() || action.IsCaptureElement)
                        {
                            sortedEvents.Add(action);
                        }
                    }

                    // The pre-request screenshot is used and cleared only when it is attached, so
                    // the next request starts without a screenshot from this one.
                    if (lastFocus != null && SapScreenshotLastFocus != null)
                    {
                        lastFocus.Screenshot = SapScreenshotLastFocus.Bitmap;
                        lastFocus.ScreenshotId = Guid.NewGuid().ToString();
                        SapScreenshotLastFocus = null;
                        var count = sortedEvents.Where(x => x.IsSystemMessageAction).ToList().Count();
                        // With a single event the formula would give a negative index once a
                        // message is counted, so the Focus goes first instead.
                        if (sortedEvents.Count > 1)
                        {
                            // The Focus action goes in front of the last ordinary action and the
                            // trailing system-message actions. Example: with 6 sorted events, 2 of
                            // them status-bar messages, the index is 6 - (1 + 2) = 3, so it lands
                            // before the final user action and both messages. With no ordinary
                            // action it goes first, in front of the messages.
                            sortedEvents.Insert(Math.Max(0, sortedEvents.Count - (1 + count)), lastFocus);
                        }
                        else
                        {
                            sortedEvents.Insert(0, lastFocus);
                        }
                    }
                }
                else
                {
                    if (lastFocus != null)
                    {
                        sortedEvents.Add(lastFocus);
                    }
                }

                sapGuiActionsTemp.Clear();
         
                actionFocusTemp.Clear();

                foreach (var action in sortedEvents)
                {
                    // An empty MessageTempInstruction marks a normal action for the main queue.
                    // Any other value goes to the temporary queue as a message.
                    if (action.MessageTempInstruction == string.Empty)
                    {
                        Logger.Debug(LogCyvovelContext.Technology, "SortEventChanges():     value:  " + action.SapGuiComponentValue + " ");

                        _recorderLogic.PassEventToQueue(action);
                    }

                    else
                    {
                        // Pause between sequential status-bar alerts; skipped when there is only one
                        if (sortedEvents.Count > 1)
                        {
                            Thread.Sleep(1000);
                        }

                        _recorderLogic.PassEventToTempQueue(action.MessageTempInstruction);
                    }
                }
                // Standard recording without override resetting
                overrideStandardRecording = false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Technology, "Error on SortEventChanges");
            }
        }
    }
}
