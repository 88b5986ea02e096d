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
    /// Replays tab commands on GuiTab components. Names defined in GuiTabCommands but not handled
    /// in the switch fail at run time.
    /// </summary>
    public class GuiTabPlayingHandler : BaseGuiComponentPlayingHandler
    {
        #region Properties

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region Constructor

        public GuiTabPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        #endregion
        #region Methods

        #region OverrideMethods

        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            // The type name is compared exactly, so only components that report "GuiTab" reach the
            // command check.
            if (component.Type != "GuiTab")
            {
                return false;
            }

            // Enum.TryParse is case-sensitive here and also accepts numeric strings, so "1" passes
            // even if no member has that value.
            bool success = Enum.TryParse(instruction.SapGuiCommandType, out GuiTabCommands guiTabCommand);
            return success ? true : false;
        }

        public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            // A null component casts to null and is caught by the check below. A non-null
            // component of another type throws at the cast itself.
            GuiTab? guiTab = (GuiTab)component;
            if (guiTab == null)
            {
                throw new InvalidCastException("Component is not a GuiTab");
            }
            SetStageExecutingHandler();
            // This depends on CanHandle having accepted the name, because Enum.Parse throws
            // otherwise.
            object commandEnum = Enum.Parse(typeof(GuiTabCommands), instruction.SapGuiCommandType);
            if (commandEnum is GuiTabCommands)
            {
                GuiTabCommands guiTabCommand = (GuiTabCommands)commandEnum;
                switch (guiTabCommand)
                {
                    case GuiTabCommands.scrollToLeft:
                        guiTab.ScrollToLeft();
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                    case GuiTabCommands.select:
                        guiTab.Select();
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                    default:
                        break;
                }
            }
            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false, $"Action {instruction.SapGuiCommandType} is not supported for GuiTab.", ErrorCodes.PlatformActionkNotSupported, null, null);
        }

        #endregion

        #endregion

    }
}
