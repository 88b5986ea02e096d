using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using SAPFEWSELib;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    /// <summary>
    /// Plays recorded bar chart shell instructions; only the sendData command is executed, every
    /// other command that still parses ends in an unsupported result.
    /// </summary>
    public class ShellBarChartPlayingHandler : BaseGuiComponentPlayingHandler
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public ShellBarChartPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions)
            : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        /// <summary>
        /// Accepts a component only when it is a GuiShell of subtype BarChart and the recorded
        /// command name parses as a bar chart shell command.
        /// </summary>
        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != "GuiShell")
                return false;

            var shell = (GuiShell)component;
            if (shell.SubType != "BarChart")
                return false;

            // Enum.TryParse also accepts numeric strings and comma-separated names, so a command
            // text can pass here and still fall through to the unsupported result in Handle.
            return Enum.TryParse(instruction.SapGuiCommandType, out Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.BarChartShellCommands _);
        }

        public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction,
            string selectedValue, CancellationToken token)
        {
            GuiShell guiShell = component as GuiShell;
            if (guiShell == null)
                throw new InvalidCastException("Component is not a guiShell");

            GuiBarChart guiBarChart = guiShell as GuiBarChart;
            if (guiBarChart == null)
                throw new InvalidCastException("Component is not a GuiBarChart");

            SetStageExecutingHandler();

            // Enum.Parse throws on a name that CanHandle would have rejected, so Handle relies on
            // CanHandle having been checked first.
            object parsed = Enum.Parse(typeof(Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.BarChartShellCommands), instruction.SapGuiCommandType);
            if (parsed is Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.BarChartShellCommands cmd)
            {
                switch (cmd)
                {
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.BarChartShellCommands.sendData:
                        // The data sent is the third entry of the recorded command value, so the
                        // recorded value must hold at least three entries or this throws.
                        guiBarChart.SendData(instruction.SapGuiCommandValue[2]);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                }
            }

            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false, $"Action {instruction.SapGuiCommandType} is not supported for GuiBarChart.", ErrorCodes.RunTimeError);
        }
    }
}
