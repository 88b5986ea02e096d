using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using SAPFEWSELib;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.EnumsAndConst;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    /// <summary>
    /// https://help.sap.com/doc/saphelp_nw70/7.0.31/en-us/9b/2402cf48a045b598f57390a774f7fd/frameset.htm?current_toc=/en-US/46/838247ebca266de10000000a114084/plain.htm&amp;node_id=842
    /// https://help.sap.com/docs/ABAP_PLATFORM_NEW/c2ccdaa83b1e411cbb81b59c3c64bd64/03eb7079f0a7473fa7a415bbb4da6640.html?locale=en-US&amp;version=LATEST
    /// </summary>
    public class ShellToolbarControlPlayingHandler : BaseGuiComponentPlayingHandler
    {
        public ShellToolbarControlPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        /// <summary>
        /// Claims only GuiShell components of subtype Toolbar whose command name parses as
        /// ToolbarShellCommands.
        /// </summary>
        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != "GuiShell")
            {
                return false;
            }

            GuiShell guiShellcomponent = component as GuiShell;
            if (guiShellcomponent == null || guiShellcomponent.SubType != "Toolbar")
            {
                return false;
            }

            return Enum.TryParse<SapGuiCommands.ToolbarShellCommands>(instruction.SapGuiCommandType, out _);
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs one toolbar command. Throws InvalidCastException for a component that is not a
        /// GuiToolbarControl. Enum.Parse throws for an unknown command name.
        /// </summary>
        public async override Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            GuiShell guiShellcomponent = component as GuiShell;
            if (guiShellcomponent == null)
            {
                throw new InvalidCastException("Component is not a guiShell");
            }
            GuiToolbarControl guiToolbarControl = guiShellcomponent as GuiToolbarControl;
            if (guiToolbarControl == null)
            {
                throw new InvalidCastException("Component is not a GuiToolbarControl");
            }

            SapToolbar sapToolbarComponent = new SapToolbar(guiToolbarControl, "", false);

            object sapGuiCommand = Enum.Parse(typeof(SapGuiCommands.ToolbarShellCommands), instruction.SapGuiCommandType);
            if (sapGuiCommand is SapGuiCommands.ToolbarShellCommands sapGuiCommandEnum)
            {
                switch (sapGuiCommandEnum)
                {
                    case SapGuiCommands.ToolbarShellCommands.pressContextButton:
                        // selectedValue may be button text or a button ID. When a button with that
                        // text is found, its ID is pressed. Otherwise the value is passed on as
                        // given.
                        string id = sapToolbarComponent.FindButtonIDByTooltip(guiToolbarControl, selectedValue);
                        if (!string.IsNullOrEmpty(id))
                        {
                            selectedValue = id;
                        }
                        SetStageExecutingHandler();
                        guiToolbarControl.PressContextButton(selectedValue);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case SapGuiCommands.ToolbarShellCommands.selectContextMenuItem:
                        // The menu item is selected by node key, looked up from its display name.
                        // A name with no key fails before the toolbar is touched.
                        string menuItemKey = sapToolbarComponent.GetNodeKeyByName(selectedValue);
                        if (string.IsNullOrEmpty(menuItemKey))
                        {
                            return InstructionExecutePluginResult.BuildResult(false, "Menu name does not exist", ErrorCodes.NoItemWithGivenIndex);
                        }
                        // Any exception from SelectMenuItem is reported as the same missing-menu
                        // failure.
                        try
                        {
                            SetStageExecutingHandler();
                            guiToolbarControl.SelectMenuItem(menuItemKey);
                        }
                        catch
                        {
                            return InstructionExecutePluginResult.BuildResult(false, "Menu name does not exist", ErrorCodes.NoItemWithGivenIndex);
                        }

                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);

                    case SapGuiCommands.ToolbarShellCommands.pressButton:
                        // Without recorded values, selectedValue is pressed directly as a button
                        // ID.
                        if (instruction.SapGuiCommandValue == null)
                        {
                            SetStageExecutingHandler();
                            guiToolbarControl.PressButton(selectedValue);
                        }
                        else
                        {
                            // When selectedValue equals the recorded ID in entry 2, that ID is
                            // pressed as it is.
                            bool differsFromRecordedId = !selectedValue.Equals(instruction.SapGuiCommandValue[2].ToString());
                            if (!differsFromRecordedId)
                            {
                                SetStageExecutingHandler();
                                guiToolbarControl.PressButton(instruction.SapGuiCommandValue[2].ToString());
                            }
                            else
                            {
                                // Otherwise selectedValue is read as button text, and only a
                                // single match replaces the recorded ID. If "Save" matches two
                                // buttons, or none, the recorded ID from entry 2 is pressed.
                                List<string> buttonIDs = sapToolbarComponent.FindButtonIDs(guiToolbarControl, selectedValue);
                                string buttonKey = buttonIDs.Count == 1 ? buttonIDs[0] : instruction.SapGuiCommandValue[2].ToString();

                                logger.Info(LogCyvovelContext.DoNotPrint, $"Toolbar pressButton '{selectedValue}': {buttonIDs.Count} button(s) with that name -> pressing '{buttonKey}'");

                                SetStageExecutingHandler();
                                guiToolbarControl.PressButton(buttonKey);
                            }                              
                        }
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);

                }
            }
            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false, $"Action {instruction.SapGuiCommandType} is not supported for GuiToolbarControl.", ErrorCodes.InstructionTypeNotSupportedByGuiComponent);
        }
    }
}
