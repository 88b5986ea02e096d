using NLog;
using Cyvovel.SapGui.EnumsAndConst;
using static Cyvovel.SapGui.EnumsAndConst.SapGuiCommands;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.Infra.Data.Enums;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler;

/// <summary>
/// Replays recorded position steps on a SAP GUI scrollbar; every other command is reported as
/// not supported.
/// </summary>
public class GuiScrollbarPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiScrollbarPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiScrollbar")
            return false;

        // Enum.TryParse is case-sensitive here and also accepts numeric strings, so an undefined
        // number passes this check and then reaches the unsupported branch in Handle.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiScrollbarCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiScrollbar guiScrollbar)
            throw new InvalidCastException("Component is not a GuiScrollbar");

        SetStageExecutingHandler();
        int position;

        // Handle relies on CanHandle having accepted the command; Enum.Parse throws
        // ArgumentException for a name it cannot parse.
        if (Enum.Parse(typeof(GuiScrollbarCommands), instruction.SapGuiCommandType) is
            GuiScrollbarCommands commandType)
            switch (commandType)
            {
                case GuiScrollbarCommands.position:

                    // An empty or non-numeric value fails the step and leaves the scrollbar as it is.
                    if (!int.TryParse(selectedValue, out position))
                        return InstructionExecutePluginResult.BuildResult(false,
                            $"Scrollbar position '{selectedValue}' is not a number", ErrorCodes.InvalidInstruction);
                    guiScrollbar.Position = position;
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiScrollbar.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
