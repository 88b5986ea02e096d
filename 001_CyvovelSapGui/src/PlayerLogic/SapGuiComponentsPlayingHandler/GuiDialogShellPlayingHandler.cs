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
/// Replays close steps on a dialog shell. A dialog that is already gone never gets here:
/// SapGuiPlaying passes that case before looking for a handler.
/// </summary>
public class GuiDialogShellPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiDialogShellPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    /// <summary>
    /// Accepts only GuiDialogShell components with a GuiDialogShellCommands command.
    /// </summary>
    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiDialogShell")
            return false;

        // Case-sensitive parse; a numeric string passes and ends in the unsupported result.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiDialogShellCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        // A wrong component type throws before the dialog is closed.
        if (component is not GuiDialogShell guiDialogShell)
            throw new InvalidCastException("Component is not a GuiDialogShell");

        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiDialogShellCommands), instruction.SapGuiCommandType) is GuiDialogShellCommands commandType)
            switch (commandType)
            {
                case GuiDialogShellCommands.close:
                    // Takes no arguments, so the command value's length does not matter here.
                    guiDialogShell.Close();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached only when the parsed value matches no case.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiDialogShell.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
