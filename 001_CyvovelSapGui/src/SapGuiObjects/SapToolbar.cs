using NLog;
using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;
using System.Collections.Generic;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Wraps a toolbar control, taking the focused button's text as its value and its button type
    /// as its description.
    /// </summary>
    internal class SapToolbar : SapShell
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public int FocusedButton { get; set; }
        public string FocusedButtonText { get; set; }

        public SapToolbar(GuiToolbarControl guiToolbarControl, string nodeKey = "", bool isSelectContextMenu = false) : base(guiToolbarControl as GuiShell)
        {
            try
            {
                this.FocusedButton = guiToolbarControl.FocusedButton;
                this.FocusedButtonText = guiToolbarControl.GetButtonText(this.FocusedButton);
                //получаем описание кнопки
                if ((string.IsNullOrEmpty(this.FocusedButtonText) || this.FocusedButtonText.StartsWith("&") || this.FocusedButtonText.StartsWith("$")))
                {
                    this.FocusedButtonText = guiToolbarControl.GetButtonTooltip(this.FocusedButton);
                    if (string.IsNullOrEmpty(this.FocusedButtonText)) this.FocusedButtonText = nodeKey;
                }
                if (isSelectContextMenu) // при выборе из контест мен дерева
                {
                    // For a context menu choice the node name for the key wins over any button
                    // text, and the key itself is used if no name is found.
                    var nodeName = this.GetNodeNameByKey(guiToolbarControl as GuiShell, nodeKey);
                    this.FocusedButtonText = string.IsNullOrEmpty(nodeName)?nodeKey: nodeName;
                }
                this.ComponentValue = this.FocusedButtonText;
                this.ControlVisualDesc = guiToolbarControl.GetButtonType(this.FocusedButton);


            }
            catch (Exception ex)
            {
                // Исключение здесь близко к игнорируемому, т.к. ошибка возникает если мы клацаем по элементу, который не является кнопкой/иконкой
                // Случается при клике куда-либо в области панели выше
                logger.Error(LogCyvovelContext.SapGui, $"GuiToolbarControl: nodeKey {nodeKey} isSelectContextMenu {isSelectContextMenu} {ex}");
            }
        }

        /// <summary>
        /// Returns the ids of all buttons whose tooltip exactly equals the value, in button order;
        /// the list is empty when nothing matches.
        /// </summary>
        internal List<string> FindButtonIDs(GuiToolbarControl guiToolbarControl, string selectedValue)
        {
            var buttonIds = new List<string>();
            for (var ind = 0; ind < guiToolbarControl.ButtonCount; ind++)
            {
                var toolTip = guiToolbarControl.GetButtonTooltip(ind);
                if (!string.IsNullOrEmpty(toolTip) && toolTip.Equals(selectedValue))
                {
                    buttonIds.Add(guiToolbarControl.GetButtonId(ind));
                }
            }
            return buttonIds;
        }

        /// <summary>
        /// Returns the first button whose tooltip matches exactly, or an empty string when none
        /// does; a null tooltip here throws.
        /// </summary>
        internal string FindButtonIDByTooltip(GuiToolbarControl guiToolbarControl, string selectedValue)
        {
            for (var ind = 0; ind < guiToolbarControl.ButtonCount; ind++)
            {
                var toolTip = guiToolbarControl.GetButtonTooltip(ind);
                if (toolTip.Equals(selectedValue))
                {
                    return guiToolbarControl.GetButtonId(ind);
                }
            }
            return "";
        }
    }
}
