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
/// Replays sendData on a network chart shell (GuiShell of subtype NetChart), the way
/// ShellBarChartPlayingHandler does for the bar chart.
/// </summary>
public class GuiNetChartPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiNetChartPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        // If a GuiShell-typed component does not cast, ?. yields null, so the subtype test fails
        // and CanHandle returns false rather than throwing.
        if (component.Type != "GuiShell" || (component as GuiShell)?.SubType != "NetChart")
            return false;

        return Enum.TryParse(instruction.SapGuiCommandType, out GuiNetChartCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        // CanHandle only tests GuiShell and the NetChart subtype, but here the object must also
        // cast to GuiNetChart, otherwise this throws.
        if (component is not GuiNetChart guiNetChart)
            throw new InvalidCastException("Component is not a GuiNetChart");

        SetStageExecutingHandler();

        // Enum.Parse throws for a name that CanHandle would reject.
        if (Enum.Parse(typeof(GuiNetChartCommands), instruction.SapGuiCommandType) is GuiNetChartCommands commandType)
            switch (commandType)
            {
                // SapGuiCommandValue must hold at least three entries; with fewer the index is out
                // of range and this throws. selectedValue is not used.
                case GuiNetChartCommands.sendData:
                    // The data sent is entry 2 of the recorded command value.
                    guiNetChart.SendData(instruction.SapGuiCommandValue[2]);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiNetChart.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
