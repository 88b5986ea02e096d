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
/// Replays doubleClick and selectItems steps on a SAP GUI stage control; other commands are
/// reported as not supported.
/// </summary>
public class GuiStagePlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiStagePlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler,
            sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiStage")
            return false;

        return Enum.TryParse(instruction.SapGuiCommandType, out GuiStageCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        if (component is not GuiStage guiStage)
            throw new InvalidCastException("Component is not a GuiStage");

        // Both arguments are read before the command is known, so SapGuiCommandValue must hold at
        // least three entries for every command, or an index exception is thrown before anything
        // is played.
        string argument1 = instruction.SapGuiCommandValue[1];
        string selectedItems = instruction.SapGuiCommandValue[2];
        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiStageCommands), instruction.SapGuiCommandType) is
            GuiStageCommands commandType)
            switch (commandType)
            {
                case GuiStageCommands.doubleClick:
                    // doubleClick uses entry 1 and selectItems uses entry 2; the other entry is
                    // ignored and index 0 is never read here.
                    guiStage.DoubleClick(argument1);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                case GuiStageCommands.selectItems:
                    guiStage.SelectItems(selectedItems);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiStage.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
