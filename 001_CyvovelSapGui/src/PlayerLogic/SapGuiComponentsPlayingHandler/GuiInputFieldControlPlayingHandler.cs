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
/// Replays submit on an input field control shell (GuiShell of subtype InputFieldControl).
/// </summary>
public class GuiInputFieldControlPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiInputFieldControlPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    /// <summary>
    /// Accepts only a GuiShell of subtype InputFieldControl with a GuiInputFieldControlCommands
    /// command.
    /// </summary>
    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiShell" || (component as GuiShell)?.SubType != "InputFieldControl")
            return false;

        // Case-sensitive parse; a numeric string passes and ends in the unsupported result.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiInputFieldControlCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        // A wrong component type throws before submit is called.
        if (component is not GuiInputFieldControl guiInputFieldControl)
            throw new InvalidCastException("Component is not a GuiInputFieldControl");

        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiInputFieldControlCommands), instruction.SapGuiCommandType) is GuiInputFieldControlCommands commandType)
            switch (commandType)
            {
                case GuiInputFieldControlCommands.submit:
                    // Takes no arguments, so the command value's length does not matter here.
                    guiInputFieldControl.Submit();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached only when the parsed value matches no case.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiInputFieldControl.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
