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
/// Replays fireSelected on a combo box control shell (GuiShell of subtype ComboBoxControl). Unlike
/// GuiComboBoxPlayingHandler it sets no key: it fires the selection event of the current entry.
/// </summary>
public class GuiComboBoxControlPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiComboBoxControlPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    /// <summary>
    /// Accepts only a GuiShell of subtype ComboBoxControl with a GuiComboBoxControlCommands
    /// command.
    /// </summary>
    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiShell" || (component as GuiShell)?.SubType != "ComboBoxControl")
            return false;

        // Case-sensitive parse; a numeric string passes and ends in the unsupported result.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiComboBoxControlCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        // A wrong component type throws before any event is fired.
        if (component is not GuiComboBoxControl guiComboBoxControl)
            throw new InvalidCastException("Component is not a GuiComboBoxControl");

        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiComboBoxControlCommands), instruction.SapGuiCommandType) is GuiComboBoxControlCommands commandType)
            switch (commandType)
            {
                case GuiComboBoxControlCommands.fireSelected:
                    // Reads nothing from the command value, so its length does not matter for this
                    // command.
                    guiComboBoxControl.FireSelected();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached only when the parsed value matches no case.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiComboBoxControl.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
