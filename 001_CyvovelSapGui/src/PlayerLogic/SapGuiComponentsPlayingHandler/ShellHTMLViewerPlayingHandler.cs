using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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
using PlayerLogic.WebPlayer;

namespace Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler
{
    /// <summary>
    /// https://help.sap.com/doc/saphelp_nw70/7.0.31/en-us/9b/2402cf48a045b598f57390a774f7fd/frameset.htm?current_toc=/en-US/46/838247ebca266de10000000a114084/plain.htm&amp;node_id=501
    /// https://help.sap.com/docs/ABAP_PLATFORM_NEW/c2ccdaa83b1e411cbb81b59c3c64bd64/71064eef7c00404cbf215c607f4bc81e.html?locale=en-US&amp;version=LATEST
    /// </summary>
    public class ShellHTMLViewerPlayingHandler : BaseGuiComponentPlayingHandler
    {
        public ShellHTMLViewerPlayingHandler(SapGuiHandler sapGuiHandler, SapGuiGlobalFunctions sapGuiGlobalFunctions) : base(sapGuiHandler, sapGuiGlobalFunctions)
        {
        }


        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs one recorded HTML viewer command. Enum.Parse throws for a name outside
        /// HTMLViewerShellCommands, so only names that CanHandle accepted should reach it. A name
        /// that parses but has no case below ends as an unsupported-action failure.
        /// </summary>
        public async override Task<InstructionExecutePluginResult> Handle(GuiComponent component, PlayableScriptWebInstruction instruction, string selectedValue, CancellationToken token)
        {
            // A wrong component type throws InvalidCastException instead of returning a failed
            // result.
            GuiShell guiShellcomponent = component as GuiShell;
            if (guiShellcomponent == null)
            {
                throw new InvalidCastException("Component is not a guiShell");
            }
            GuiHTMLViewer guiHtmlViewer = guiShellcomponent as GuiHTMLViewer;
            if (guiHtmlViewer == null)
            {
                throw new InvalidCastException("Component is not a GuiHTMLViewer");
            }

            object sapGuiCommand = Enum.Parse(typeof(SapGuiCommands.HTMLViewerShellCommands), instruction.SapGuiCommandType);
            if (sapGuiCommand is SapGuiCommands.HTMLViewerShellCommands sapGuiCommandEnum)
            {
                switch (sapGuiCommandEnum)
                {
                    case SapGuiCommands.HTMLViewerShellCommands.contextMenu:
                        SetStageExecutingHandler();
                        guiHtmlViewer.ContextMenu();
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case SapGuiCommands.HTMLViewerShellCommands.sapEvent:
                        SetStageExecutingHandler();
                        // SapEvent takes entries 2, 3 and 4 of the recorded value list. Entries 0
                        // and 1 are never passed to the event.
                        guiHtmlViewer.SapEvent(instruction.SapGuiCommandValue[2], instruction.SapGuiCommandValue[3], instruction.SapGuiCommandValue[4]);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                    case SapGuiCommands.HTMLViewerShellCommands.sapEventEnterValue:
                        var selectedValueVar = instruction.Variables?.FirstOrDefault(v => v.Name == "selectedValue");
                        var fieldIdVar = instruction.Variables?.FirstOrDefault(v => v.Name == "fieldId");

                        // Both variables must be present and non-empty. Otherwise the recorded
                        // event is replayed unchanged.
                        if (selectedValueVar != null && !string.IsNullOrEmpty(selectedValueVar.Value) && fieldIdVar != null && !string.IsNullOrEmpty(fieldIdVar.Value))
                        {
                            string newValue = selectedValueVar.Value;
                            string fieldName = fieldIdVar.Value;

                            // Each name=value pair for the field (the name at the start or after
                            // '&' or '?') is replaced up to the next '&'.
                            // For field "qty" and value "5", "a=1&qty=3&b=2" becomes
                            // "a=1&qty=5&b=2". The list is rewritten in place, so the instruction
                            // keeps the new value afterwards.
                            for (int i = 2; i < instruction.SapGuiCommandValue.Count; i++)
                            {
                                if (instruction.SapGuiCommandValue[i].Contains(fieldName + "="))
                                {
                                    instruction.SapGuiCommandValue[i] = Regex.Replace(instruction.SapGuiCommandValue[i],
                                        "(?<![^&?])" + Regex.Escape(fieldName) + "=[^&]*",
                                        fieldName + "=" + newValue);
                                }
                            }
                        }
                        SetStageExecutingHandler();
                        guiHtmlViewer.SapEvent(instruction.SapGuiCommandValue[2], instruction.SapGuiCommandValue[3], instruction.SapGuiCommandValue[4]);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
                }
            }
            logger.Warn("Unsupported command: {0}", instruction.SapGuiCommandType);
            return InstructionExecutePluginResult.BuildResult(false, $"Action {instruction.SapGuiCommandType} is not supported for GuiHTMLViewer.", ErrorCodes.InstructionTypeNotSupportedByGuiComponent);
        }

        /// <summary>
        /// Claims only GuiShell components of subtype HTMLViewer whose command name parses as
        /// HTMLViewerShellCommands. The type string is checked before the cast.
        /// </summary>
        public override bool CanHandle(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component.Type != "GuiShell")
            {
                return false;
            }

            GuiShell guiShellcomponent = component as GuiShell;
            if (guiShellcomponent == null || guiShellcomponent.SubType != "HTMLViewer")
            {
                return false;
            }

            return Enum.TryParse<SapGuiCommands.HTMLViewerShellCommands>(instruction.SapGuiCommandType, out _);

        }

        /// <summary>
        /// Unlike CanHandle, the command is not checked, so every HTML viewer shell uses the custom
        /// capture.
        /// </summary>
        public override bool CanHandleCustomCaptureLogic(GuiComponent component)
        {
            if (component.Type != "GuiShell")
            {
                return false;
            }

            GuiShell guiShellcomponent = component as GuiShell;
            if (guiShellcomponent == null || guiShellcomponent.SubType != "HTMLViewer")
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Captures the viewer's content through SAP_HTMLViewer. Any failure, including the cast
        /// checks, is logged and returns null instead of a result.
        /// </summary>
        public override CaptureElementInstructionPlayerResult Capture(GuiComponent component, PlayableScriptWebInstruction instruction)
        {
            try
            {
                // LocatorRunStatuses starts empty because this capture records no locator
                // statuses.
                var result = new CaptureElementInstructionPlayerResult(InstructionRunStatus.Passed)
                {
                    LocatorRunStatuses = new Dictionary<Guid, FindElementResultStatus>()
                };

                GuiShell? guiShellcomponent = component as GuiShell;
                if (guiShellcomponent == null)
                {
                    throw new InvalidCastException("Component is not a guiShell");
                }
                GuiHTMLViewer guiHtmlViewer = guiShellcomponent as GuiHTMLViewer;
                if (guiHtmlViewer == null)
                {
                    throw new InvalidCastException("Component is not a GuiHTMLViewer");
                }
                SAP_HTMLViewer sapHtmlViewerComponent = new SAP_HTMLViewer(guiHtmlViewer);
                result.CaptureValue = sapHtmlViewerComponent.ComponentValue;
                return result;
            } catch (Exception e)
            {
                logger.Error(e, LogCyvovelContext.DoNotPrint, "Error on capture");
            }
            return null;



        }

    }
}
