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
/// Replays annotation text requests on a 2D viewer shell (GuiShell of subtype EAIViewer2D).
/// </summary>
public class GuiEAIViewer2DPlayingHandler : BaseGuiComponentPlayingHandler
{
    public GuiEAIViewer2DPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) :
        base(sapGuiHandler, sapGuiGlobalFunctions)
    {
    }

    /// <summary>
    /// Accepts only a GuiShell of subtype EAIViewer2D with a GuiEAIViewer2DCommands command.
    /// </summary>
    public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
    {
        if (component.Type != "GuiShell" || (component as GuiShell)?.SubType != "EAIViewer2D")
            return false;

        // Case-sensitive parse; a numeric string passes and ends in the unsupported result.
        return Enum.TryParse(instruction.SapGuiCommandType, out GuiEAIViewer2DCommands _);
    }

    public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component,
        PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
    {
        // A wrong component type throws before the viewer is touched.
        if (component is not GuiEAIViewer2D guiEAIViewer2D)
            throw new InvalidCastException("Component is not a GuiEAIViewer2D");

        SetStageExecutingHandler();

        if (Enum.Parse(typeof(GuiEAIViewer2DCommands), instruction.SapGuiCommandType) is GuiEAIViewer2DCommands commandType)
            switch (commandType)
            {
                case GuiEAIViewer2DCommands.annotationTextRequest:
                    // Entry 2 is the recorded annotation text.
                    guiEAIViewer2D.AnnotationTextRequest(instruction.SapGuiCommandValue[2]);
                    // A command value with fewer than three entries throws on the read above.
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

        // Reached only when the parsed value matches no case.
        logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
        return InstructionExecutePluginResult.BuildResult(false,
            $"Action {instruction.SapGuiCommandType} is not supported for GuiEAIViewer2D.",
            ErrorCodes.PlatformActionkNotSupported);
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
}
