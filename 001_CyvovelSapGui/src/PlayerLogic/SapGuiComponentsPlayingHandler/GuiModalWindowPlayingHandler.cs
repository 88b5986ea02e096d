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
/// Replays the popup commands of a modal window: popupDialogText checks the popup's message text
/// against the selected value, and isPopupDialog checks that the window is a popup dialog. close
/// and sendVKey are taken earlier by GuiFrameWindowPlayingHandler.
/// </summary>
public class GuiModalWindowPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiModalWindowPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiModalWindow")
            return false;

        // Accepts any WindowCommands name, not only the two played below; the others end in the
        // unsupported result.
        return Enum.TryParse(instruction.SapGuiCommandType, out WindowCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiModalWindow guiModalWindow)
            throw new InvalidCastException("Component is not a GuiModalWindow");

        SetStageExecutingHandler();

        // Enum.Parse throws for a name that CanHandle would reject, so Handle must only run after
        // CanHandle returned true.
        if (Enum.Parse(typeof(WindowCommands), instruction.SapGuiCommandType) is WindowCommands commandType)
            switch (commandType)
            {
                // == is ordinal and case-sensitive, so "Saved" does not match "saved".
                // selectedValue must not be null, because Trim is called on it.
                case WindowCommands.popupDialogText:
                    // Surrounding blanks are ignored on both sides; the rest must match exactly.
                    if (guiModalWindow.PopupDialogText.Trim() == selectedValue.Trim())
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    // A mismatch gives a failed result rather than an exception, coded as a SAP
                    // message mismatch.
                    return InstructionExecutePluginResult.BuildResult(false,
                        "The popup dialog text doesn't match the expected text",
                        ErrorCodes.ActualSapMessageNotMatch);
                // selectedValue is ignored; the step passes or fails on the window's IsPopupDialog
                // flag alone.
                case WindowCommands.isPopupDialog:
                    if (guiModalWindow.IsPopupDialog)
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    return InstructionExecutePluginResult.BuildResult(false,
                        "The window is not a popup dialog", ErrorCodes.PlatformActionFailed);
            }

        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiModalWindow.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
