using NLog;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using SAPFEWSELib;
using System;
using System.Threading;
using System.Threading.Tasks;
using static Cyvovel.SapGui.EnumsAndConst.SapGuiCommands;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler;

/// <summary>
/// Replays ABAP editor shell steps (GuiShell of subtype AbapEditor). The arguments are the
/// recorded ones, from entry 2 of the command value onwards.
/// </summary>
public class GuiAbapEditorPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiAbapEditorPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    /// <summary>
    /// Accepts only a GuiShell whose subtype is AbapEditor and whose command names a
    /// GuiAbapEditorCommands member.
    /// </summary>
    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        // A component that is not a GuiShell gives a null subtype here, which never equals
        // "AbapEditor".
        if (component.Type != "GuiShell" || (component as GuiShell)?.SubType != "AbapEditor")
            return false;

        // Case-sensitive, so "InsertTab" is rejected. A numeric string such as "42" parses even
        // with no member of that value; Handle then reaches the unsupported result.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiAbapEditorCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        // A wrong component type throws before anything is done to the editor.
        if (component is not GuiAbapEditor guiAbapEditor)
            throw new InvalidCastException("Component is not a GuiAbapEditor");

        SetStageExecutingHandler();

        // Cannot fail for a command that CanHandle accepted; a direct call with any other text
        // throws here.
        if (Enum.Parse(typeof(GuiAbapEditorCommands), instruction.SapGuiCommandType) is GuiAbapEditorCommands commandType)
            switch (commandType)
            {
                case GuiAbapEditorCommands.selectContextMenuItem:
                    // Entry 2 holds the menu item; a command value with fewer than three entries
                    // throws.
                    guiAbapEditor.SelectContextMenuItem(instruction.SapGuiCommandValue[2]);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiAbapEditorCommands.sortSelectedLines:
                    guiAbapEditor.SortSelectedLines();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiAbapEditorCommands.commentSelectedLines:
                    guiAbapEditor.CommentSelectedLines();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiAbapEditorCommands.uncommentSelectedLines:
                    guiAbapEditor.UncommentSelectedLines();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiAbapEditorCommands.insertTab:
                    guiAbapEditor.InsertTab();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiAbapEditorCommands.insertText:
                    // Entry 2 is the text, entries 3 and 4 the line and column it goes to. A
                    // non-numeric position leaves 0.
                    _ = int.TryParse(instruction.SapGuiCommandValue[3], out int line);
                    // Needs at least five entries: a shorter command value throws before any text
                    // is inserted.
                    _ = int.TryParse(instruction.SapGuiCommandValue[4], out int column);
                    guiAbapEditor.InsertText(instruction.SapGuiCommandValue[2], line, column);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiAbapEditorCommands.saveToFile:
                    guiAbapEditor.SaveToFile(instruction.SapGuiCommandValue[2]);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiAbapEditorCommands.scrollToLine:
                    // A non-numeric line leaves 0.
                    _ = int.TryParse(instruction.SapGuiCommandValue[2], out int scrollLine);
                    guiAbapEditor.ScrollToLine(scrollLine);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiAbapEditorCommands.toggleCapsLock:
                    guiAbapEditor.ToggleCapsLock();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached only for a value that parses but matches no case, such as a numeric string.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiAbapEditor.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
