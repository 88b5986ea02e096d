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
/// Replays document steps on an office integration shell (GuiShell of subtype OfficeIntegration).
/// Entry 2 of the recorded command value is the document cookie; the other arguments follow it.
/// </summary>
public class GuiOfficeIntegrationPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiOfficeIntegrationPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiShell" || (component as GuiShell)?.SubType != "OfficeIntegration")
            return false;

        return Enum.TryParse(instruction.SapGuiCommandType, out GuiOfficeIntegrationCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiOfficeIntegration guiOfficeIntegration)
            throw new InvalidCastException("Component is not a GuiOfficeIntegration");

        // A non-numeric cookie leaves 0, and a flag other than "True" (any case) reads as false.
        _ = int.TryParse(instruction.SapGuiCommandValue[2], out int cookie);
        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiOfficeIntegrationCommands), instruction.SapGuiCommandType) is GuiOfficeIntegrationCommands commandType)
            switch (commandType)
            {
                case GuiOfficeIntegrationCommands.setDocument:
                    // Entry 3 is the document.
                    guiOfficeIntegration.SetDocument(cookie, instruction.SapGuiCommandValue[3]);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiOfficeIntegrationCommands.closeDocument:
                    // Entries 3 and 4 say whether everything is closed and whether changes are saved.
                    _ = bool.TryParse(instruction.SapGuiCommandValue[3], out bool closeEverything);
                    _ = bool.TryParse(instruction.SapGuiCommandValue[4], out bool saveChanges);
                    guiOfficeIntegration.CloseDocument(cookie, closeEverything, saveChanges);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiOfficeIntegrationCommands.saveDocument:
                    // Entry 3 says whether everything is saved.
                    _ = bool.TryParse(instruction.SapGuiCommandValue[3], out bool saveEverything);
                    guiOfficeIntegration.SaveDocument(cookie, saveEverything);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiOfficeIntegration.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
