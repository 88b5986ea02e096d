using NLog;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiObjects;
using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.SapGui.SapGuiPlayer;
using PlayerLogic.WebPlayer;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    /// <summary>
    /// Plays recorded tree instructions on a GuiShell whose SubType is "Tree", and captures node or
    /// cell text while recording.
    /// </summary>
    public class ShellTreePlayingHandler : BaseGuiComponentPlayingHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public ShellTreePlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        /// <summary>
        /// Accepts only tree shells whose command type parses as a TreeShellCommands name; any
        /// other command falls through to the next handler.
        /// </summary>
        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != "GuiShell")
                return false;
            var shell = (GuiShell)component;
            if (shell.SubType != "Tree")
                return false;
            return Enum.TryParse<Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands>(instruction.SapGuiCommandType, out _);
        }

        public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            var guiShell = (GuiShell)component;
            if (guiShell == null)
                throw new InvalidCastException("Component is not a guiShell");
            var guiTree = (GuiTree)guiShell;
            if (guiTree == null)
                throw new InvalidCastException("Component is not a GuiTree");

            // SapGuiCommandValue is positional: index 2 holds the node text or key (for pressKey the
            // key name), index 3 the column name. Lists with fewer entries leave these as empty strings.
            var columnName = instruction.SapGuiCommandValue?.Count > 3 ? instruction.SapGuiCommandValue[3] : "";

            var nodeText = "";
            if (instruction.SapGuiCommandValue?.Count > 2)
            {
                nodeText = instruction.SapGuiCommandValue[2];
            }

            string nodeKey;
            // With FindNodeByKey the recorded value is used as the node key as it stands, so an
            // empty value cannot be looked up and fails at once.
            if (instruction.FindNodeByKey)
            {
                nodeKey = nodeText;
                if (string.IsNullOrEmpty(nodeKey))
                {
                    logger.Error(LogCyvovelContext.Plugin, "node key is empty");
                    return InstructionExecutePluginResult.BuildResult(false, "Tree node not found by key", Cyvovel.Infra.Data.Enums.ErrorCodes.ELEMENT_NOT_FOUND);
                }
            }
            else
            {
                // Otherwise the node is searched by its description using the instruction's match
                // operator. NodeSelectFirstMatch decides whether several hits are accepted or
                // reported as MultipleMatches.
                var matchResult = SapTree.FindNodeKeyForDesc(guiTree, selectedValue, nodeText, instruction.NodeMatchOperator, instruction.NodeSelectFirstMatch);
                if (matchResult.Status == CyvovelCommon.Player.PlayableScript.TreeNodeMatchStatus.MultipleMatches)
                {
                    logger.Error(LogCyvovelContext.Plugin, $"node text {selectedValue} ({instruction.NodeMatchOperator}) matched {matchResult.MatchingKeys.Count} nodes and the instruction is set to fail on multiple matches");
                    return InstructionExecutePluginResult.BuildResult(false, "Multiple tree nodes match the node text", Cyvovel.Infra.Data.Enums.ErrorCodes.FIND_ELEMENT_RESULT_TAKE_BEST_GUESS);
                }
                nodeKey = matchResult.Key;

                // An empty key means no node matched. Only ClickTextInNode gets a second,
                // approximate search before the lookup is reported as failed.
                if (nodeKey == "" && instruction.SubType == PlayableScriptInstructionSubType.ClickTextInNode)
                {
                    // try getting approximate node (in case of long nodes text-> in script we have the visible text. in recording the full text!)
                    nodeKey = SapTree.FindNodeKeyByApproximateText(guiTree, selectedValue);
                }

                if (nodeKey == "")
                {
                    logger.Error(LogCyvovelContext.Plugin, $@"node name {selectedValue} not found in tree");
                    return InstructionExecutePluginResult.BuildResult(false, "Tree node not found by name", Cyvovel.Infra.Data.Enums.ErrorCodes.ELEMENT_NOT_FOUND);
                }
            }

            Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands treeShellCommand;
            try
            {
                // The stage is marked as executing before the first call into the client, so a
                // failure from here on is attributed to execution rather than to lookup.
                SetStageExecutingHandler();

                treeShellCommand = (Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands)Enum.Parse(typeof(Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands), instruction.SapGuiCommandType);
                // Item, link and selection commands take the node key themselves and skip the
                // preceding SelectNode. Every other command selects the node first.
                if (RequiresNodeSelection(treeShellCommand))
                {
                    guiTree.SelectNode(nodeKey);
                }
            }
            catch (COMException ex)
            {
                logger.Error(ex, LogCyvovelContext.Plugin);
                // A COMException here comes from parsing or from SelectNode on a key the tree
                // rejects, and it is reported as element-not-found.
                return InstructionExecutePluginResult.BuildResult(false, instruction.FindNodeByKey ? "Tree node not found by key" : "Tree node not found by name", Cyvovel.Infra.Data.Enums.ErrorCodes.ELEMENT_NOT_FOUND);
            }

            // The command type is parsed again here. CanHandle has already checked it, so the type
            // test below always matches.
            var commandEnumUserVal = Enum.Parse(typeof(Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands), instruction.SapGuiCommandType);
            if (commandEnumUserVal is Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands shellTreeCommands)
            {
                switch (shellTreeCommands)
                {
                    // selectedNode and selectNode select the node themselves, because
                    // RequiresNodeSelection excludes them from the SelectNode above.
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.selectedNode:
                        guiTree.SelectedNode = nodeKey;
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.selectNode:
                        guiTree.SelectNode(nodeKey);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.expandNode:
                        guiTree.ExpandNode(nodeKey);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.collapseNode:
                        guiTree.CollapseNode(nodeKey);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.pressKey:
                        // The node is selected above; entry 2 holds the recorded key name.
                        guiTree.PressKey(nodeText);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.doubleClickNode:
                        guiTree.DoubleClickNode(nodeKey);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.doubleClickItem:
                        guiTree.DoubleClickItem(nodeKey, columnName);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.selectItem:
                        guiTree.SelectItem(nodeKey, columnName);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.clickLink:
                        guiTree.ClickLink(nodeKey, columnName);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.nodeContextMenu:
                        guiTree.NodeContextMenu(nodeKey);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.selectContextMenuItem:
                        // Context menu items are chosen by selectedValue, not by the node key; the
                        // menu must already be open from an earlier nodeContextMenu step.
                        guiTree.SelectContextMenuItem(selectedValue);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.changeCheckbox:
                        guiTree.ChangeCheckbox(nodeKey, columnName, true);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.changeCheckboxUnset:
                        guiTree.ChangeCheckbox(nodeKey, columnName, false);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.pressButton:
                        guiTree.PressButton(nodeKey, columnName);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                }
            }

            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false,
                "Action " + instruction.SapGuiCommandType + " is not supported for GuiTree.",
                Cyvovel.Infra.Data.Enums.ErrorCodes.UNSUPPORTED_COMMAND);
        }

        /// <summary>
        /// Returns false for commands that must not trigger SelectNode before they run; all other
        /// commands, including unknown ones, return true.
        /// </summary>
        private static bool RequiresNodeSelection(Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands command)
        {
            switch (command)
            {
                case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.selectedNode:
                case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.selectNode:
                case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.clickLink:
                case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.TreeShellCommands.selectItem:
                    return false;
                default:
                    return true;
            }
        }

        public override bool CanHandleCustomCaptureLogic(GuiComponent component)
        {
            if (component.Type != "GuiShell")
                return false;
            var shell = (GuiShell)component;
            if (shell.SubType != "Tree")
                return false;
            return true;
        }

        /// <summary>
        /// Reads the text under the recorded node key and highlights it. Any failure is logged and
        /// returns null instead of a result.
        /// </summary>
        public override CaptureElementInstructionPlayerResult Capture(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            var result = new CaptureElementInstructionPlayerResult(InstructionRunStatus.Passed);
            try
            {
                result.LocatorRunStatuses = new Dictionary<Guid, FindElementResultStatus>();
                var guiShell = component as GuiShell;
                if (guiShell == null)
                    throw new InvalidCastException("Component is not a guiShell");
                var guiTree = guiShell as GuiTree;
                if (guiTree == null)
                    throw new InvalidCastException("Component is not a GuiTree");

                // need to visualize the component so the user would understand what gui element we are referring to
                guiShell.Visualize(false);

                // A plain node key returns the node text. A key of the form "node?column" returns
                // nothing here and is handled as a cell below.
                result.CaptureValue = guiTree.GetNodeTextByKey(instruction.SapGuiNodeKey);

                if (string.IsNullOrEmpty(result.CaptureValue) && instruction.SapGuiNodeKey.Contains("?"))
                {
                    // we are capturing a table cell , e.g- 000000000000000004?~Hierarchy
                    var columnName = instruction.SapGuiNodeKey.Substring(instruction.SapGuiNodeKey.IndexOf('?')+1);
                    var nodeKey = instruction.SapGuiNodeKey.Substring(0, instruction.SapGuiNodeKey.IndexOf('?'));
                    result.CaptureValue = guiTree.GetItemText(nodeKey, columnName);
                    guiShell.Visualize(true, instruction.SapGuiNodeKey);
                } else
                    guiShell.Visualize(true, instruction.SapGuiNodeKey + "?" + "&Hierarchy");

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.Plugin, "Error on capture");
            }
            return null;
        }
    }
}
