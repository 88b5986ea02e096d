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
/// Replays checkbox steps: selected ticks the box and Unselected clears it. The recorder turns a
/// change to "False" into Unselected, so the command alone gives the state to set.
/// </summary>
public class GuiCheckBoxPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiCheckBoxPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    /// <summary>
    /// Accepts only GuiCheckBox components with a GuiCheckBoxCommands command.
    /// </summary>
    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiCheckBox")
            return false;

        // Case-sensitive: the members are "selected" and "Unselected", so "Selected" or
        // "unselected" is rejected here.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiCheckBoxCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        // A wrong component type throws before the checkbox is changed.
        if (component is not GuiCheckBox guiCheckBox)
            throw new InvalidCastException("Component is not a GuiCheckBox");

        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiCheckBoxCommands), instruction.SapGuiCommandType) is GuiCheckBoxCommands commandType)
            switch (commandType)
            {
                case GuiCheckBoxCommands.selected:
                    // Sets the state outright rather than toggling, so replaying the step on an
                    // already ticked box leaves it ticked.
                    guiCheckBox.Selected = true;
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiCheckBoxCommands.Unselected:
                    guiCheckBox.Selected = false;
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached only when the parsed value matches no case, such as a numeric string.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiCheckBox.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
