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
    /// https://help.sap.com/doc/saphelp_nw70/7.0.31/en-us/9b/2402cf48a045b598f57390a774f7fd/frameset.htm?current_toc=/en-US/46/838247ebca266de10000000a114084/plain.htm&amp;node_id=224
    /// https://help.sap.com/docs/ABAP_PLATFORM_NEW/c2ccdaa83b1e411cbb81b59c3c64bd64/e66f276f5c184105885ed7464bf4abe9.html?locale=en-US&amp;version=LATEST
    /// </summary>
    public class ShellPicturePlayingHandler : BaseGuiComponentPlayingHandler
    {
        public ShellPicturePlayingHandler(SapGuiHandler sapGuiHandler,
            SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        /// <summary>
        /// Claims only GuiShell components of subtype Picture whose command name parses as
        /// PictureShellCommands.
        /// </summary>
        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != "GuiShell")
            {
                return false;
            }

            GuiShell guiShellcomponent = component as GuiShell;
            if (guiShellcomponent == null || guiShellcomponent.SubType != "Picture")
            {
                return false;
            }

            return
                Enum.TryParse<SapGuiCommands.PictureShellCommands>(instruction.SapGuiCommandType,
                    out var sapGuiCommandEnum);
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Throws InvalidCastException for a component that is not a GuiPicture. Enum.Parse throws
        /// for a command name outside PictureShellCommands.
        /// </summary>
        public async override Task<InstructionExecutePluginResult> Handle(GuiComponent component,
            PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            GuiShell guiShellcomponent = component as GuiShell;
            if (guiShellcomponent == null)
            {
                throw new InvalidCastException("Component is not a guiShell");
            }

            GuiPicture guiPicture = guiShellcomponent as GuiPicture;
            if (guiPicture == null)
            {
                throw new InvalidCastException("Component is not a GuiPicture");
            }

            SetStageExecutingHandler();
            int x, y;
            object sapGuiCommand =
                Enum.Parse(typeof(SapGuiCommands.PictureShellCommands), instruction.SapGuiCommandType);
            if (sapGuiCommand is SapGuiCommands.PictureShellCommands sapGuiCommandEnum)
            {
                switch (sapGuiCommandEnum)
                {
                    case SapGuiCommands.PictureShellCommands.doubleClickPictureArea:
                        // The coordinates come from entries 2 and 3. int.TryParse leaves 0 when an
                        // entry is not a number, so the double click then goes to 0, 0. For "120"
                        // and "45" the click goes to x 120, y 45.
                        int.TryParse(instruction.SapGuiCommandValue[2], out x);
                        int.TryParse(instruction.SapGuiCommandValue[3], out y);
                        guiPicture.DoubleClickPictureArea(x, y);
                        return new InstructionExecutePluginResult(InstructionRunStatus
                            .Passed);
                }
            }

            // Reached by a command name that parses but has no case in the switch.
            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false,
                $"Action {instruction.SapGuiCommandType} is not supported for GuiPicture.",
                ErrorCodes.InstructionTypeNotSupportedByGuiComponent);
        }
    }
}
