using NLog;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.EnumsAndConst;
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;
using System.Runtime.InteropServices;
using PlayerLogic.WebPlayer;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler
{
    /// <summary>
    /// Plays press commands on GuiButton components. Expand/collapse toggle buttons get special
    /// handling so that replaying them is idempotent.
    /// </summary>
    public class GuiButtonPlayingHandler : BaseGuiComponentPlayingHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public GuiButtonPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }

        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != "GuiButton")
                return false;

            // Only command types that parse as GuiButtonCommands are claimed by this handler.
            return Enum.TryParse<Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.GuiButtonCommands>(instruction.SapGuiCommandType, out _);
        }

        public override async Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            var guiButton = (GuiButton)component;

            if (guiButton == null)
                throw new InvalidCastException("Component is not a GuiButton");
            
            var commandEnumUserVal = Enum.Parse(typeof(Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.GuiButtonCommands), instruction.SapGuiCommandType);
            if (commandEnumUserVal is Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.GuiButtonCommands guiButtonCommands)
            {
                switch (guiButtonCommands)
                {
                    case Cyvovel.SapGui.EnumsAndConst.SapGuiCommands.GuiButtonCommands.press:
                        // Check if this is an expand/collapse toggle button
                        // SAP uses the same button for both expand and collapse (DAAREX/DAARSO)
                        if (guiButton.IconName == "DAAREX" || guiButton.IconName == "DAARSO")
                        {
                            // This is an expand/collapse toggle button
                            // Simply compare icon names - button STATE is the desired state
                            if (instruction.SapGuiIconName == guiButton.IconName)
                            {
                                // Icon matches - press the button
                                SetStageExecutingHandler();
                                guiButton.Press();
                                return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                            }
                            else if (!string.IsNullOrEmpty(instruction.SapGuiIconName))
                            {
                                // Icon doesn't match and we have a recorded icon name - desired state already achieved
                                logger.Info(LogCyvovelContext.Plugin, "Icon names don't match - desired state already achieved (idempotent). Skipping button press.");
                                return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                            }
                            else if (string.IsNullOrEmpty(instruction.SapGuiIconName))
                            {
                                // No recorded icon name, fall back to old text/tooltip logic for backward compatibility
                                logger.Info(LogCyvovelContext.Plugin, "No SapGuiIconName recorded - using legacy logic for old scripts");
                                
                                // Check ControlVisualDesc to understand the original recording intent
                                // DAAREX = Expand icon, DAARSO = Collapse icon
                                var wantsExpand = instruction.SapGuiControlVisualDesc?.Contains("Expand", StringComparison.OrdinalIgnoreCase) ?? false;
                                var wantsCollapse = instruction.SapGuiControlVisualDesc?.Contains("Collapse", StringComparison.OrdinalIgnoreCase) ?? false;
                                
                                logger.Info(LogCyvovelContext.Plugin, $"Legacy logic - Inferred from ControlVisualDesc: wants Expand={wantsExpand}, wants Collapse={wantsCollapse}");
                                
                                // Determine the expected icon based on ControlVisualDesc
                                string expectedIcon = null;
                                if (wantsExpand)
                                    expectedIcon = "DAAREX"; // Expand icon
                                else if (wantsCollapse)
                                    expectedIcon = "DAARSO"; // Collapse icon
                                
                                // The press happens only when the current icon is the one for the
                                // wanted action. Otherwise the action is taken as already done.
                                if (expectedIcon != null)
                                {
                                    logger.Info(LogCyvovelContext.Plugin, $"Legacy logic - Expected icon: '{expectedIcon}', Current icon: '{guiButton.IconName}'");
                                    
                                    // Check if the button's CURRENT icon matches the icon we expect for this operation
                                    if (expectedIcon == guiButton.IconName)
                                    {
                                        // Icon matches the expected icon - press the button to perform the operation
                                        logger.Info(LogCyvovelContext.Plugin, $"Legacy logic - Expected icon matches current icon, pressing button");
                                        SetStageExecutingHandler();
                                        guiButton.Press();
                                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                                    }
                                    else
                                    {
                                        // Current icon is the OTHER icon (opposite of what we want)
                                        // This means: we want EXPAND (DAAREX) but button shows COLLAPSE (DAARSO)
                                        // OR: we want COLLAPSE (DAARSO) but button shows EXPAND (DAAREX)
                                        // Either way - desired state already achieved (idempotent)
                                        logger.Info(LogCyvovelContext.Plugin, $"Legacy logic - Expected icon doesn't match current icon, desired state already achieved (idempotent). Skipping.");
                                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                                    }
                                }
                                else
                                {
                                    // Can't determine intent from ControlVisualDesc?
                                    // This may happen if ControlVisualDesc doesn't contain "Expand"/"Collapse"
                                    logger.Info(LogCyvovelContext.Plugin, $"Legacy logic - Could not infer expand/collapse from ControlVisualDesc, falling back to text/tooltip matching");
                                    
                                    // Fall back to text/tooltip matching
                                    if ((!string.IsNullOrEmpty(guiButton.Tooltip) && instruction.SapGuiControlVisualDesc?.Contains(guiButton.Tooltip) == true) ||
                                        (!string.IsNullOrEmpty(guiButton.Text) && instruction.SapGuiControlVisualDesc?.Contains(guiButton.Text) == true))
                                    {
                                        logger.Info(LogCyvovelContext.Plugin, $"Legacy logic - Text/Tooltip matches, pressing button");
                                        SetStageExecutingHandler();
                                        guiButton.Press();
                                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Regular button - proceed as normal
                            SetStageExecutingHandler();
                            guiButton.Press();
                            return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                        }
                        // Reached only by a toggle with no recorded icon, no inferable intent and
                        // no text match.
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                }
            }

            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false,
                "Action " + instruction.SapGuiCommandType + " is not supported for GuiButton.",
                Cyvovel.Infra.Data.Enums.ErrorCodes.UNSUPPORTED_COMMAND);
        }
    }
}
