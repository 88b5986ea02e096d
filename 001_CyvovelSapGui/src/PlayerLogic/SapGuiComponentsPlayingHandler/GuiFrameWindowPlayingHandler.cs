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
/// Replays close and sendVKey steps on main and modal windows. The popup-only commands of a modal
/// window are left to GuiModalWindowPlayingHandler, which comes later in the factory list.
/// </summary>
public class GuiFrameWindowPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiFrameWindowPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (!_sapGuiGlobalFunctions.IsGuiComponentFrameWindow(component.Type))
            return false;

        if (!Enum.TryParse(instruction.SapGuiCommandType, out WindowCommands command))
            return false;

        // This handler is first in the factory list, so it lets the popup commands of a modal
        // window through to the modal-window handler.
        return component.Type != "GuiModalWindow"
            || (command != WindowCommands.popupDialogText && command != WindowCommands.isPopupDialog);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiFrameWindow guiFrameWindow)
            throw new InvalidCastException("Component is not a GuiFrameWindow");

        SetStageExecutingHandler();

        if (Enum.Parse(typeof(WindowCommands), instruction.SapGuiCommandType) is WindowCommands commandType)
            switch (commandType)
            {
                case WindowCommands.close:
                    guiFrameWindow.Close();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case WindowCommands.sendVKey:
                    // The recorded key number is entry 2, e.g. "0" for Enter or "4" for F4. A
                    // non-numeric entry leaves 0 and sends Enter.
                    _ = int.TryParse(instruction.SapGuiCommandValue[2], out int vKey);
                    guiFrameWindow.SendVKey(vKey);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for {component.Type}.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
