using System;
using System.Collections.Generic;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsHandler;
using Cyvovel.SapGui.PlayerLogic.SapGuiComponentsPlayingHandler;
using Cyvovel.SapGui.SapGuiPlayer;

namespace Cyvovel.SapGui.PlayerLogic
{
    /// <summary>
    /// Picks the playback handler for a GUI component. The order of the list is the precedence: the
    /// first handler whose CanHandle accepts wins.
    /// </summary>
    public class ComponentPlayingHandlerFactory
    {
        private readonly List<BaseGuiComponentPlayingHandler> _handlers;

        public ComponentPlayingHandlerFactory(
            SapGuiHandler sapGuiHandler,
            SapGuiGlobalFunctions sapGuiGlobalFunctions,
            GuiComponentLocatorHelper guiComponentLocatorHelper,
            GuiComponentLocatorInTableHelper guiComponentLocatorInTableHelper)
        {
            // A handler inserted earlier in this list takes over any component it accepts from the
            // handlers after it. Only the table-control handler also receives the locator helpers.
            _handlers = new List<BaseGuiComponentPlayingHandler>
            {
                new GuiFrameWindowPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiVComponentPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiAbapEditorPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiButtonPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiChartPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiCheckBoxPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiColorSelectorPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiComboBoxControlPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiComboBoxPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiDialogShellPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiEAIViewer2DPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiInputFieldControlPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiMenuPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiModalWindowPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiNetChartPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiOfficeIntegrationPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiOkCodeFieldPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiRadioButtonPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiScrollbarPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiStagePlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiStatusBarLinkPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiStatusbarPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiTableControlPlayingHandler(
                    sapGuiHandler,
                    sapGuiGlobalFunctions,
                    guiComponentLocatorInTableHelper,
                    guiComponentLocatorHelper),
                new GuiTabPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new GuiUtilsPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new ShellBarChartPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new ShellApoGridPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new ShellGridViewPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new ShellHTMLViewerPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new ShellPicturePlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new ShellTextEditPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new ShellToolbarControlPlayingHandler(sapGuiHandler, sapGuiGlobalFunctions),
                new ShellTreePlayingHandler(sapGuiHandler, sapGuiGlobalFunctions)
            };
        }

        /// <summary>
        /// Asks each handler in list order and returns the first that accepts. It throws
        /// NotSupportedException when none does, so callers never get null.
        /// </summary>
        public BaseGuiComponentPlayingHandler GetHandler(SAPFEWSELib.GuiComponent component, CyvovelCommon.Player.PlayableScript.PlayableScriptWebInstruction instruction)
        {
            foreach (var handler in _handlers)
            {
                if (handler.CanHandle(component, instruction))
                {
                    return handler;
                }
            }

            throw new NotSupportedException($"No handler found for component type {component.Type} with command {instruction.SapGuiCommandType}");
        }

        /// <summary>
        /// Unlike GetHandler, null here means no handler has custom capture logic for the
        /// component, and callers must handle that.
        /// </summary>
        public BaseGuiComponentPlayingHandler? GetHandlerForCapture(SAPFEWSELib.GuiComponent component)
        {
            foreach (var handler in _handlers)
            {
                if (handler.CanHandleCustomCaptureLogic(component))
                {
                    return handler;
                }
            }

            return null;
        }
    }
}
