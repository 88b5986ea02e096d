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
/// Replays radio button steps. Both select (the method) and selected (the property set to true)
/// select the button; a radio button cannot be cleared on its own.
/// </summary>
public class GuiRadioButtonPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiRadioButtonPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiRadioButton")
            return false;

        // True only for a GuiRadioButton and a command name GuiRadioButtonCommands can parse; the
        // match is case-sensitive.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiRadioButtonCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiRadioButton guiRadioButton)
            throw new InvalidCastException("Component is not a GuiRadioButton");

        SetStageExecutingHandler();

        // Enum.Parse throws for a name that CanHandle would reject, so Handle must only run after
        // CanHandle returned true.
        if (Enum.Parse(typeof(GuiRadioButtonCommands), instruction.SapGuiCommandType) is GuiRadioButtonCommands commandType)
            switch (commandType)
            {
                case GuiRadioButtonCommands.select:
                // selected lands here too and selectedValue is never read, so a selected step
                // recorded as false still selects the button.
                case GuiRadioButtonCommands.selected:
                    guiRadioButton.Select();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached by any other parsed GuiRadioButtonCommands value.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiRadioButton.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
