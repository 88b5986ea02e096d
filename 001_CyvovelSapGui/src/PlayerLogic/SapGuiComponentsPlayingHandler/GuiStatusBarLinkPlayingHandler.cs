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
/// Replays press steps on a status bar link; other commands come back as not supported.
/// </summary>
public class GuiStatusBarLinkPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiStatusBarLinkPlayingHandler(SapGuiHandler sapGuiHandler,
        SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiStatusBarLink")
            return false;

        // Case-sensitive name match; numeric strings also parse, so an undefined value is accepted
        // here and rejected as unsupported in Handle.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiStatusBarLinkCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiStatusBarLink guiStatusBarLink)
            throw new InvalidCastException("Component is not a GuiStatusBarLink");
        // The stage is set before the press, so it is already in the executing state if Press
        // throws.
        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiStatusBarLinkCommands), instruction.SapGuiCommandType) is
            GuiStatusBarLinkCommands commandType)
            switch (commandType)
            {
                case GuiStatusBarLinkCommands.press:
                    // Press takes no arguments; selectedValue and SapGuiCommandValue are not read.
                    guiStatusBarLink.Press();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiStatusBarLink.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
