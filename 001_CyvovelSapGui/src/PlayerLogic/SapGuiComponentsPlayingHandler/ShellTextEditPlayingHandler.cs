using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using SAPFEWSELib;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiPlayer;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    /// <summary>
    /// https://help.sap.com/doc/saphelp_nw70/7.0.31/en-us/9b/2402cf48a045b598f57390a774f7fd/frameset.htm?current_toc=/en-US/46/838247ebca266de10000000a114084/plain.htm&amp;node_id=302
    /// https://help.sap.com/docs/ABAP_PLATFORM_NEW/c2ccdaa83b1e411cbb81b59c3c64bd64/220009408e704aed8a7946b371f55da0.html?locale=en-US&amp;version=LATEST
    /// </summary>    
    public class ShellTextEditPlayingHandler : BaseGuiComponentPlayingHandler
    {
        public ShellTextEditPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        /// <summary>
        /// Claims only GuiShell components of subtype TextEdit whose command name parses as
        /// TextEditShellCommands.
        /// </summary>
        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != "GuiShell")
            {
                return false;
            }

            GuiShell guiShellcomponent = component as GuiShell;
            if (guiShellcomponent == null || guiShellcomponent.SubType != "TextEdit")
            {
                return false;
            }

            return Enum.TryParse<SapGuiCommands.TextEditShellCommands>(instruction.SapGuiCommandType, out var sapGuiCommandEnum);
        }
        
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Throws InvalidCastException for a component that is not a GuiTextedit. Enum.Parse throws
        /// for a command name outside TextEditShellCommands.
        /// </summary>
        public async override Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            GuiShell guiShellcomponent = component as GuiShell;
            if (guiShellcomponent == null)
            {
                throw new InvalidCastException("Component is not a guiShell");
            }
            GuiTextedit guiTextedit = guiShellcomponent as GuiTextedit;
            if (guiTextedit == null)
            {
                throw new InvalidCastException("Component is not a GuiTextedit");
            }

            SetStageExecutingHandler();
            int startOffset, endOffset;
            object sapGuiCommand = Enum.Parse(typeof(SapGuiCommands.TextEditShellCommands), instruction.SapGuiCommandType);
            if (sapGuiCommand is SapGuiCommands.TextEditShellCommands sapGuiCommandEnum)
            {
                switch (sapGuiCommandEnum)
                {
                    case SapGuiCommands.TextEditShellCommands.setSelectionIndexes:
                        // The offsets come from entries 2 and 3. For "4" and "9" the selection
                        // runs from offset 4 to 9. A non-numeric entry leaves 0, because
                        // int.TryParse sets its output to 0 on failure.
                        int.TryParse(instruction.SapGuiCommandValue[2], out startOffset);
                        int.TryParse(instruction.SapGuiCommandValue[3], out endOffset);
                        guiTextedit.SetSelectionIndexes(startOffset, endOffset);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                }
            }

            // Reached by a command name that parses but has no case in the switch.
            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false, $"Action {instruction.SapGuiCommandType} is not supported for GuiTextedit.", ErrorCodes.InstructionTypeNotSupportedByGuiComponent);
        }
    }
}
