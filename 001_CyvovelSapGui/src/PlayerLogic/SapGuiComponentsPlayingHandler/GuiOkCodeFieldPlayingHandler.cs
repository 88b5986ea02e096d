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
/// Replays OK-code field steps. pressF1 opens the help for the field; text enters a transaction
/// code, but GuiVComponentPlayingHandler comes first in the factory list and takes text itself.
/// </summary>
public class GuiOkCodeFieldPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiOkCodeFieldPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiOkCodeField")
            return false;

        // True only for a GuiOkCodeField and a command name GuiOkCodeFieldCommands can parse; the
        // match is case-sensitive, and a number string also parses.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiOkCodeFieldCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiOkCodeField guiOkCodeField)
            throw new InvalidCastException("Component is not a GuiOkCodeField");

        SetStageExecutingHandler();

        // Enum.Parse throws for a name that CanHandle would reject, so Handle must only run after
        // CanHandle returned true.
        if (Enum.Parse(typeof(GuiOkCodeFieldCommands), instruction.SapGuiCommandType) is GuiOkCodeFieldCommands commandType)
            switch (commandType)
            {
                case GuiOkCodeFieldCommands.pressF1:
                    // pressF1 ignores selectedValue.
                    guiOkCodeField.PressF1();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiOkCodeFieldCommands.text:
                    // selectedValue is written unchanged, with no trimming, so surrounding blanks
                    // reach the field too.
                    guiOkCodeField.Text = selectedValue;
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached by any parsed command without a case above.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiOkCodeField.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
