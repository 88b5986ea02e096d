namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
    using CyvovelCommon.Player;
    using CyvovelCommon.Player.PlayableScript;
    using SAPFEWSELib;
    using System;
    using System.Threading;
    using Cyvovel.SapGui.SapGuiPlayer;
    using Cyvovel.SapGui.EnumsAndConst;
    using static Cyvovel.SapGui.EnumsAndConst.SapGuiCommands;
    using Cyvovel.Infra.Data.Enums;
    using System.Threading.Tasks;

    /// <summary>
    /// Covers every component type that IsGuiComponentVComponent accepts, for the commands in
    /// GlobalSapGuiCommands.
    /// </summary>
    public class GuiVComponentPlayingHandler : BaseGuiComponentPlayingHandler
    {
        #region Properties

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion
        #region Constructor

        public GuiVComponentPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        #endregion
        #region Methods

        #region OverrideMethods

        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (!_sapGuiGlobalFunctions.IsGuiComponentVComponent(component.Type))
            {
                return false;
            }

            bool success = Enum.TryParse(instruction.SapGuiCommandType, out GlobalSapGuiCommands globalGuiCommand);
            return success ? true : false;
        }

        public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            GuiVComponent? guiVComponent = (GuiVComponent)component;
            if (guiVComponent == null)
            {
                throw new InvalidCastException("Component is not a GuiVComponent");
            }
            SetStageExecutingHandler();
            // Enum.Parse throws if CanHandle did not accept the name first. Numeric strings parse
            // but end in the unsupported result.
            object commandEnum = Enum.Parse(typeof(GlobalSapGuiCommands), instruction.SapGuiCommandType);
            if (commandEnum is GlobalSapGuiCommands)
            {
                GlobalSapGuiCommands globalGuiCommand = (GlobalSapGuiCommands)commandEnum;
                switch (globalGuiCommand)
                {
                    // DumpState and Visualize leave the component untouched and report Pass.
                    case GlobalSapGuiCommands.DumpState:
                    case GlobalSapGuiCommands.Visualize:
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                    case GlobalSapGuiCommands.systemFocus:
                        guiVComponent.SetFocus();
                        // Only Enter actions send key 0. It goes to the session's active window
                        // rather than to the component, so it acts on whichever window holds the
                        // focus after SetFocus.
                        if (instruction.ActionType == PlayableScriptWebActionType.Enter)
                        {
                            _sapGuiHandler.GuiSession.ActiveWindow.SendVKey((int)F_Key.Enter);
                        }
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                    case GlobalSapGuiCommands.text:
                        // The text comes from selectedValue, not from SapGuiCommandValue. It is
                        // assigned as given, with no check for null or empty.
                        guiVComponent.Text = selectedValue;
                        return new InstructionExecutePluginResult(InstructionRunStatus.Pass);
                    default:
                        break;
                }
            }
            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false, $"Action {instruction.SapGuiCommandType} is not supported for GuiVComponent.", ErrorCodes.UnexpectedError, null, null);
        }

        #endregion

        #endregion
    }
}
