using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player.PlayableScript;
using NLog;
using PlayerLogic.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using SAPFEWSELib;

namespace Cyvovel.SapGui.PlayerLogic
{
    /// <summary>
    /// Shows the user which SAP element a step's locators find: each locator is resolved in the
    /// current session and the element found is highlighted in SAP GUI.
    /// </summary>
    public class HighlightLocators
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly SapGuiHandler _sapGuiHandler;
        private readonly GuiComponentLocatorHelper _guiComponentLocatorHelper;

        /// <summary>
        /// The element highlighted last; its highlight is removed before the next one is shown.
        /// </summary>
        private GuiVComponent _highlighted;

        public HighlightLocators(SapGuiHandler sapGuiHandler, GuiComponentLocatorHelper guiComponentLocatorHelper)
        {
            _sapGuiHandler = sapGuiHandler;
            _guiComponentLocatorHelper = guiComponentLocatorHelper;
        }

        /// <summary>
        /// Tries the enabled locators of the step in order and highlights the element of the first
        /// one that finds it. True with that locator's result when one was found; false with the
        /// last locator's result (or null when the step has no locator) otherwise.
        /// </summary>
        public (bool, HighlightElementByLocatorRunResult?) HighlightElementsByLocators(PlayableScriptWebInstruction instruction, CancellationToken token)
        {
            HighlightElementByLocatorRunResult? lastResult = null;
            foreach (var selector in instruction.Selectors?.Where(s => s.IsEnabled) ?? Enumerable.Empty<WebSelector>())
            {
                token.ThrowIfCancellationRequested();
                lastResult = HighlightElementsByLocator(instruction, selector, token);
                if (lastResult?.IsFound == true)
                {
                    return (true, lastResult);
                }
            }
            return (false, lastResult);
        }

        /// <summary>
        /// Resolves one locator and highlights the element it finds.
        /// </summary>
        public HighlightElementByLocatorRunResult? HighlightElementsByLocator(PlayableScriptWebInstruction instruction, WebSelector selector, CancellationToken token)
        {
            var result = new HighlightElementByLocatorRunResult { LocatorId = selector.Id };
            try
            {
                token.ThrowIfCancellationRequested();
                ClearHighlight();
                var component = _guiComponentLocatorHelper.GetGuiComponentBySelector(selector, instruction);
                if (component is GuiVComponent vComponent)
                {
                    Highlight(vComponent, instruction);
                    result.IsFound = true;
                    result.Message = $"Found {component.Type} {component.Id}";
                }
                else
                {
                    result.Message = component == null ? "Element not found" : $"Element {component.Id} cannot be highlighted";
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, $"Highlight by locator {selector.Type} '{selector.Value}' failed: {ex.Message}");
                result.Message = "Element not found: " + ex.Message;
            }
            logger.Info(LogCyvovelContext.SapGui, $"Highlight by locator {selector.Type} '{selector.Value}': {result.Message}");
            return result;
        }

        /// <summary>
        /// Highlights the element, or the grid cell / tree node the step names inside it.
        /// </summary>
        private void Highlight(GuiVComponent component, PlayableScriptWebInstruction instruction)
        {
            WindowUtils.ActivateSap(_sapGuiHandler.GuiSession);
            if (!string.IsNullOrEmpty(instruction.SapGuiNodeKey) && (component is GuiTree || component is GuiGridView))
            {
                component.Visualize(true, instruction.SapGuiNodeKey);
            }
            else
            {
                component.Visualize(true);
            }
            _highlighted = component;
        }

        private void ClearHighlight()
        {
            var previous = _highlighted;
            _highlighted = null;
            try
            {
                previous?.Visualize(false);
            }
            catch (Exception ex)
            {
                logger.Debug(LogCyvovelContext.SapGui, "Previous highlight not removed: " + ex.Message);
            }
        }
    }
}
