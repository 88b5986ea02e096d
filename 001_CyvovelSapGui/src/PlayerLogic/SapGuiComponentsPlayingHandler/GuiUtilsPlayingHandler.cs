namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    using Cyvovel.Infra.Data.Enums;
    using static Cyvovel.SapGui.EnumsAndConst.SapGuiCommands;
    using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
    using Cyvovel.SapGui.SapGuiPlayer;
    using CyvovelCommon.Player;
    using CyvovelCommon.Player.PlayableScript;
    using SAPFEWSELib;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Replays file commands through the client's GuiUtils object. File numbers come from the
    /// recorded script.
    /// </summary>
    public class GuiUtilsPlayingHandler : BaseGuiComponentPlayingHandler
    {
        #region Properties

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region Constructor

        public GuiUtilsPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        #endregion
        #region Methods

        #region OverrideMethods

        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != "GuiUtils")
            {
                return false;
            }

            bool success = Enum.TryParse(instruction.SapGuiCommandType, out GuiUtilsCommands guiUtilCommand);
            return success ? true : false;
        }

        public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            GuiUtils? guiUtils = (GuiUtils)component;
            if (guiUtils == null)
            {
                throw new InvalidCastException("Component is not a GuiUtils");
            }
            // Entries 1 to 3 are read for every command, so the value list needs at least four
            // entries even for openFile or closeFile. A missing or non-numeric number, such as
            // "abc", fails every command but openFile, which takes no number.
            if (!int.TryParse(instruction.SapGuiCommandValue[1], out int fileNumber) && instruction.SapGuiCommandType != nameof(GuiUtilsCommands.openFile))
            {
                return InstructionExecutePluginResult.BuildResult(false, $"File number '{instruction.SapGuiCommandValue[1]}' is not a number", ErrorCodes.InvalidInstruction, null, null);
            }
            // Only write and writeLine use content, and only openFile uses openfilename.
            string content = instruction.SapGuiCommandValue[2];
            string openfilename = instruction.SapGuiCommandValue[3];
            // The stage is marked only after the cast check and the value reads succeed.
            SetStageExecutingHandler();
            object commandEnum = Enum.Parse(typeof(GuiUtilsCommands), instruction.SapGuiCommandType);
            if (commandEnum is GuiUtilsCommands)
            {
                GuiUtilsCommands guiUtilCommand = (GuiUtilsCommands)commandEnum;
                switch (guiUtilCommand)
                {
                    case GuiUtilsCommands.closeFile:
                        guiUtils.CloseFile(fileNumber);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                    case GuiUtilsCommands.write:
                        guiUtils.Write(fileNumber, content);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                    case GuiUtilsCommands.writeLine:
                        guiUtils.WriteLine(fileNumber, content);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                    case GuiUtilsCommands.openFile:
                        guiUtils.OpenFile(openfilename);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                }
            }
            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false, $"Action {instruction.SapGuiCommandType} is not supported for GuiUtils.", ErrorCodes.PlatformActionkNotSupported, null, null);
        }

        #endregion

        #endregion
    }
}
