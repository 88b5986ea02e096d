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
/// Replays a selection change on a color selector shell (GuiShell of subtype ColorSelector).
/// </summary>
public class GuiColorSelectorPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiColorSelectorPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    /// <summary>
    /// Accepts only a GuiShell of subtype ColorSelector with a GuiColorSelectorCommands command.
    /// </summary>
    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiShell" || (component as GuiShell)?.SubType != "ColorSelector")
            return false;

        // Case-sensitive parse; a numeric string passes and ends in the unsupported result.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiColorSelectorCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        // A wrong component type throws before the selector is touched.
        if (component is not GuiColorSelector guiColorSelector)
            throw new InvalidCastException("Component is not a GuiColorSelector");

        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiColorSelectorCommands), instruction.SapGuiCommandType) is GuiColorSelectorCommands commandType)
            switch (commandType)
            {
                case GuiColorSelectorCommands.changeSelection:
                    // Entry 2 is the index of the selected color; a non-numeric entry leaves 0.
                    _ = int.TryParse(instruction.SapGuiCommandValue[2], out int index);
                    // Needs at least three entries in the command value, or the read above throws.
                    guiColorSelector.ChangeSelection(index);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached only when the parsed value matches no case.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiColorSelector.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
