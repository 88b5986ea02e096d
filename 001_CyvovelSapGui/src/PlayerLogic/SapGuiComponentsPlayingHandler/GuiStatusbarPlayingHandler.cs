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
/// Replays double-clicks and the support-message and service-request clicks on the SAP GUI status
/// bar.
/// </summary>
public class GuiStatusbarPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiStatusbarPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(
        sapGuiHandler,
        sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiStatusbar")
            return false;

        return Enum.TryParse(instruction.SapGuiCommandType, out GuiStatusbarCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiStatusbar guiStatusBar)
            throw new InvalidCastException("Component is not a GuiStatusbar");
        string objectTreeStringStandardPropertiesInitial;
        string objectTreeStringStandardPropertiesFinal;
        if (Enum.Parse(typeof(GuiStatusbarCommands), instruction.SapGuiCommandType) is
            GuiStatusbarCommands commandType)
            switch (commandType)
            {
                case GuiStatusbarCommands.doubleClick:
                    // The session's object tree is captured before and after the double-click;
                    // equal snapshots mean the click changed nothing on screen.
                    objectTreeStringStandardPropertiesInitial =
                        _sapGuiGlobalFunctions.GetObjectTreeStringStandardPropertiesSafely(
                                _sapGuiHandler.GuiSession.Id, "", "");
                    // Marked after the first snapshot, so only the click and the second snapshot
                    // happen in the executing stage.
                    SetStageExecutingHandler();
                    guiStatusBar.DoubleClick();
                    objectTreeStringStandardPropertiesFinal =
                        _sapGuiGlobalFunctions.GetObjectTreeStringStandardPropertiesSafely(
                                _sapGuiHandler.GuiSession.Id, "", "");
                    // Plain string equality of the two snapshots; with no change the bar is
                    // focused and virtual key 2 (F2, the double-click key) is sent to the active
                    // window in place of the double-click. The step passes in both branches.
                    if (objectTreeStringStandardPropertiesInitial == objectTreeStringStandardPropertiesFinal)
                    {
                        guiStatusBar.SetFocus();
                        _sapGuiHandler.GuiSession.ActiveWindow.SendVKey((int)F_Key.F2);
                    }

                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiStatusbarCommands.createSupportMessageClick:
                    // Unlike doubleClick, these clicks are not checked for an effect; the step
                    // passes whenever the call does not throw.
                    SetStageExecutingHandler();
                    guiStatusBar.CreateSupportMessageClick();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiStatusbarCommands.serviceRequestClick:

                    SetStageExecutingHandler();
                    guiStatusBar.ServiceRequestClick();
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiStatusbar.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
