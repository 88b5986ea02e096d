using System.Reflection;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.IoC;
using Cyvovel.SapGui.Interfaces;
using Cyvovel.SapGui.RecorderLogic;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.SapGuiPlayer;
using Cyvovel.SapGui.UI_Connections.ConnectionObjects;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.Recorder.Model;
using CyvovelCommon.WebRecorder.Model;
using Newtonsoft.Json;
using PlayerLogic.Interfaces;
using PlayerLogic.WebPlayer.WebSelectors;
using SAPFEWSELib;

namespace Example
{
    /// <summary>A script: how to log on (exe paths relative to the script file) and the steps.</summary>
    public class Script
    {
        public ConnectionSettings Connection { get; set; }
        public bool Visual { get; set; }
        public bool DevMode { get; set; }
        public InstructionConfiguration Configuration { get; set; } = new InstructionConfiguration();
        public List<PlayableScriptWebInstruction> Instructions { get; set; } = new List<PlayableScriptWebInstruction>();
    }

    /// <summary>What a user does on SAP GUI: a member of the component with this id is set or called.</summary>
    public class UserAction
    {
        /// <summary>The session of the connection the user works in, by its index.</summary>
        public int Session { get; set; }
        public string Id { get; set; }
        public string Member { get; set; }
        public List<object> Args { get; set; } = new List<object>();
    }

    public class UserActions
    {
        /// <summary>
        /// Resolved against the folder of the user-actions file, and saved as the header of the
        /// recorded script.
        /// </summary>
        public Script Logon { get; set; }
        public List<UserAction> Actions { get; set; } = new List<UserAction>();
    }

    /// <summary>The agent's recorder: keeps what it is given.</summary>
    public class RecorderLogic : IRecorderLogic
    {
        /// <summary>
        /// PassEventToQueue locks on the list itself, so adds from more than one thread don't
        /// interleave.
        /// </summary>
        public List<RecordedAction> Actions { get; } = new List<RecordedAction>();

        public void PassEventToQueue(RecordedAction action)
        {
            lock (Actions) Actions.Add(action);
        }

        /// <summary>
        /// Temporary instructions are dropped, so only queued actions reach the recorded script.
        /// </summary>
        public void PassEventToTempQueue(string messageTempInstruction)
        {
        }
    }

    public class InstructionExecuteManager : IInstructionExecuteManager
    {
        /// <summary>
        /// Never reports a cancellation for any instruction.
        /// </summary>
        public bool IsExecutionCancelledByUser(string instructionId) => false;
    }

    public class InstructionVariableHelper : IInstructionVariableHelper
    {
    }

    public class VariablesStringFormatter : IVariablesStringFormatter
    {
    }

    /// <summary>
    /// The host agent's part: implements what the agent hands the engine, registers the engine and
    /// plays or records a script.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Passed to the connection step only; each step uses its own TimeoutSeconds.
        /// </summary>
        private const int InstructionTimeoutMs = 30000;
        /// <summary>
        /// The default for a recorded step whose own timeout is zero or less.
        /// </summary>
        private const int StepTimeoutSeconds = 30;
        /// <summary>A user's pause between two actions; the recorder queues a round trip's steps meanwhile.</summary>
        private const int UserPauseMs = 300;

        public static async Task<int> Main(string[] args)
        {
            // Exit codes: 0 when every step passed, 1 on any failure, 2 for wrong arguments.
            if (args.Length == 2 && args[0] == "play") return await Play(args[1]);
            if (args.Length == 3 && args[0] == "record") return await Record(args[1], args[2]);
            Console.Error.WriteLine("usage: example play <script.json> | record <user-actions.json> <script.json>");
            return 2;
        }

        public static ISapGuiPlayer Start(IRecorderLogic recorderLogic)
        {
            // The engine must be registered before the player or the handler is resolved from the
            // container.
            SapGuiRegistration.Register(recorderLogic, new InstructionExecuteManager(), new InstructionVariableHelper(), new VariablesStringFormatter());
            return IocContainer.Resolve<ISapGuiPlayer>();
        }

        public static Script Load(string path) => Resolve(JsonConvert.DeserializeObject<Script>(File.ReadAllText(path)), path);

        /// <summary>Makes the exe paths, given relative to the file, whole.</summary>
        private static Script Resolve(Script script, string path)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // A rooted path in the file is kept, since Path.Combine returns a rooted second part
            // as is. A missing path becomes the folder itself. A null Connection throws here.
            script.Connection.ExePath = Path.Combine(folder, script.Connection.ExePath ?? "");
            script.Connection.ExePathSapVisually = Path.Combine(folder, script.Connection.ExePathSapVisually ?? "");
            return script;
        }

        public static Task<InstructionExecutePluginResult> Connect(ISapGuiPlayer player, Script script) =>
            player.ExecuteSapGuiConnection(script.Connection, script.Connection.ExePath, script.DevMode, CancellationToken.None,
                script.Visual, script.Connection.ExePathSapVisually, false, InstructionTimeoutMs);

        private static async Task<int> Play(string scriptPath)
        {
            var script = Load(scriptPath);
            var player = Start(new RecorderLogic());
            // A failed connection skips every step, but the app is still closed.
            var failed = Print("Connect", await Connect(player, script)) ? 0 : 1;
            if (failed == 0)
            {
                foreach (var instruction in script.Instructions)
                {
                    var step = instruction.DisplayText;
                    var result = await player.Execute(instruction, script.Configuration, CancellationToken.None);
                    // A failed step doesn't stop the run; each step is printed and counted.
                    failed += Print(step, result) ? 0 : 1;
                }
            }
            player.CloseApp();
            return failed == 0 ? 0 : 1;
        }

        private static bool Print(string step, InstructionExecutePluginResult result)
        {
            var passed = result.Status == InstructionRunStatus.Passed;
            Console.WriteLine($"{(passed ? "Passed" : result.Status.ToString())} | {result.ErrorCode} | {step} | {result.ErrorMessage} | screenshot: {!string.IsNullOrEmpty(result.Screenshot)}");
            // A step converted to a hard-coded value counts as passed, though it is printed with
            // its own status.
            return passed || result.Status == InstructionRunStatus.ConvertedToHardCoded;
        }

        private static async Task<int> Record(string actionsPath, string scriptPath)
        {
            var userActions = JsonConvert.DeserializeObject<UserActions>(File.ReadAllText(actionsPath));
            // Exe paths in the logon part are relative to the user-actions file, not to the output
            // script.
            var script = Resolve(userActions.Logon, actionsPath);
            var recorder = new RecorderLogic();
            var player = Start(recorder);
            if (!Print("Connect", await Connect(player, script))) return 1;

            // Resolved only after Start has registered the engine.
            var handler = IocContainer.Resolve<SapGuiHandler>();
            handler.StartRecording();
            foreach (var action in userActions.Actions)
            {
                Perform(handler, action);
            }
            // The recorder queues its steps after each round trip.
            await Task.Delay(2000);
            handler.StopRecording();
            player.CloseApp();

            var selectorBuilder = IocContainer.Resolve<SapGuiSelectorBuilder>();
            // Only SAP GUI actions become steps, in the order they were queued; other recorded
            // actions are dropped.
            script.Instructions = recorder.Actions.OfType<SAPGuiAction>().Select(action => ToInstruction(action, selectorBuilder)).ToList();
            File.WriteAllText(scriptPath, JsonConvert.SerializeObject(script, Formatting.Indented));
            Console.WriteLine($"Recorded {script.Instructions.Count} steps into {scriptPath}");
            return 0;
        }

        /// <summary>Does on SAP GUI what a user would: sets a property or calls a method of a component.</summary>
        public static void Perform(SapGuiHandler handler, UserAction action)
        {
            // Waits before every action, the first one included, so the recorder can queue the
            // previous round trip.
            Thread.Sleep(UserPauseMs);
            // Session is an index into the connection's sessions. An index out of range, or an id
            // that is not found, throws.
            object component = ((GuiSession)handler.GuiConnection.Sessions.ElementAt(action.Session)).FindById(action.Id);
            var property = component.GetType().GetProperty(action.Member);
            // A writable property of that name wins over any method. Its value is Args[0], so Args
            // must not be empty.
            if (property != null && property.CanWrite)
            {
                // JSON integers arrive as Int64; ChangeType turns 1L into the Int32 1 that an int
                // property needs.
                property.SetValue(component, Convert.ChangeType(action.Args[0], property.PropertyType));
                return;
            }
            // The first method with that name and argument count is taken, so among same-count
            // overloads the first wins; if none matches, First throws.
            var method = component.GetType().GetMethods().First(m => m.Name == action.Member && m.GetParameters().Length == action.Args.Count);
            method.Invoke(component, method.GetParameters().Select((p, i) => Convert.ChangeType(action.Args[i], p.ParameterType)).ToArray());
        }

        /// <summary>The agent's copy of a recorded step into a script step, with the engine's selectors.</summary>
        public static PlayableScriptWebInstruction ToInstruction(SAPGuiAction action, SapGuiSelectorBuilder selectorBuilder)
        {
            // Each call gives a new Uid, so recording the same actions twice gives different ids.
            // A timeout of zero or less falls back to 30 seconds. SubType is tested in order: a
            // session switch, then a capture, then a system message, so an action that is both a
            // capture and a message is a capture. A session switch gets no selectors. DisplayText
            // is the step name that Play prints.
            return new PlayableScriptWebInstruction
            {
                Uid = Guid.NewGuid().ToString(),
                Enabled = true,
                IsExecutable = true,
                TimeoutSeconds = action.TimeoutSeconds > 0 ? action.TimeoutSeconds : StepTimeoutSeconds,
                ToolType = ToolType.SAPGUIScripting,
                Type = PlayableScriptInstructionType.SapGuiExecution,
                PluginType = PlayableScriptPluginType.SapGuiExecution,
                ActionType = PlayableScriptWebActionType.SapGuiScripting,
                SubType = action is SapGuiSwitchSessionAction switchSession ? switchSession.SubType
                    : action.IsCaptureElement ? PlayableScriptInstructionSubType.CaptureScreenElement
                    : action.IsSystemMessageAction ? PlayableScriptInstructionSubType.ValidateMessage
                    : (PlayableScriptInstructionSubType?)null,
                // A captured element is kept as a check of its value, the agent's default for a capture.
                CommandType = action.IsCaptureElement ? "VALIDATE_ELEMENT" : null,
                Selectors = action is SapGuiSwitchSessionAction ? new List<WebSelector>() : selectorBuilder.BuildSelectors(action),
                DisplayText = action.Evidence,
                SapGuiCommandType = action.SapGuiAction,
                SapGuiCommandValue = action.SapGuiCommandValue,
                SapGuiComponentName = action.SapGuiComponentName,
                SapGuiComponentType = action.SapGuiComponentType,
                SapGuiComponentSubType = action.SapGuiComponentSubType,
                SapGuiNodeKey = action.SapGuiNodeKey,
                SapGuiTabName = action.SapGuiTabName,
                SapGuiControlVisualDesc = action.SapGuiControlVisualDesc,
                SapGuiLabelText = action.SapGuiLabelText,
                SapGuiIconName = action.SapGuiIconName,
                SapGuiTransaction = action.SapGuiTransaction,
                IsNewTransaction = action.IsNewTransaction,
                SelectedValue = action.SapGuiComponentValue,
                SapGuiIsCaptureElement = action.IsCaptureElement,
                SapGuiSystemMessageType = action.SystemMessageType,
                SapGuiMessageId = action.SapGuiMessageId,
                SapGuiMessageNumber = action.SapGuiMessageNumber,
                Variables = action.Variables,
                TableData = action.TableData,
                TableRowData = action.TableRowData,
                Screenshot = action.Screenshot
            };
        }
    }
}
