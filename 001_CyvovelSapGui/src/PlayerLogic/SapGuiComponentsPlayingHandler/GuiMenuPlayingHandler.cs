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
/// Replays select steps on menu entries. SapGuiPlaying skips SetFocus for GuiMenu before calling
/// this handler, because a menu has none.
/// </summary>
public class GuiMenuPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiMenuPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    /// <summary>
    /// True only for a component typed GuiMenu and a command name GuiMenuCommands can parse;
    /// Enum.TryParse here is case-sensitive and also accepts a number string.
    /// </summary>
    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiMenu")
            return false;

        return Enum.TryParse(instruction.SapGuiCommandType, out GuiMenuCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiMenu guiMenu)
            throw new InvalidCastException("Component is not a GuiMenu");

        SetStageExecutingHandler();

        // Enum.Parse throws for a name that CanHandle would reject, so Handle must only run after
        // CanHandle returned true.
        if (Enum.Parse(typeof(GuiMenuCommands), instruction.SapGuiCommandType) is GuiMenuCommands commandType)
            switch (commandType)
            {
                case GuiMenuCommands.select:
                    // selectedValue is not read; the select acts on the menu entry itself.
                    guiMenu.Select();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached by a parsed command with no case above, such as a number string or any other
        // GuiMenuCommands member.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiMenu.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
