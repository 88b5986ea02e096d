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
/// Replays value changes on a chart shell (GuiShell of subtype Chart) with the recorded series,
/// point and new x and y values.
/// </summary>
public class GuiChartPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiChartPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    /// <summary>
    /// Accepts only a GuiShell of subtype Chart with a GuiChartCommands command.
    /// </summary>
    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiShell" || (component as GuiShell)?.SubType != "Chart")
            return false;

        // Case-sensitive parse; a numeric string passes and ends in the unsupported result.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiChartCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        // A wrong component type throws before the chart is touched.
        if (component is not GuiChart guiChart)
            throw new InvalidCastException("Component is not a GuiChart");

        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiChartCommands), instruction.SapGuiCommandType) is GuiChartCommands commandType)
            switch (commandType)
            {
                case GuiChartCommands.valueChange:
                    // Entries 2 and 3 are the series and point, entries 4 and 5 the new x and y
                    // values. A non-numeric index leaves 0.
                    _ = int.TryParse(instruction.SapGuiCommandValue[2], out int series);
                    _ = int.TryParse(instruction.SapGuiCommandValue[3], out int point);
                    // The x and y values go over as the recorded strings, unparsed; a command
                    // value with fewer than six entries throws.
                    guiChart.ValueChange(series, point, instruction.SapGuiCommandValue[4], instruction.SapGuiCommandValue[5]);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached only when the parsed value matches no case.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiChart.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
