using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Wraps a SAP GUI shell so the recorder can map context menu entries between their technical
    /// names and visible texts.
    /// </summary>
    public class SapShell : SAPVComponent
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the current context menu from the SAP shell.
        /// </summary>
        GuiContextMenu contextMenu { get; }

        /// <summary>
        /// Any failure while reading shell properties is logged and leaves the remaining members
        /// unset, so construction never throws from this block.
        /// </summary>
        public SapShell(GuiShell shell, string componentType = null) : base(shell as GuiVComponent, true, componentType)
        {
            try
            {
                SubType = shell.SubType;

                ComponentValue = Text.Trim();
                ControlVisualDesc = SubType;
                // Captured once here; later lookups search this snapshot, not the menu open at
                // lookup time.
                contextMenu = shell.CurrentContextMenu;
            }
            catch (Exception e)
            {
                logger.Error(LogCyvovelContext.SapGui, $"GuiShell:{e}");
            }
        }


        /// <summary>
        /// Flattens hierarchical menu into single sequence
        /// Keeps iteration simple and avoids nested loops.
        /// </summary>
        static IEnumerable<GuiComponent> FlattenMenu(GuiComponentCollection items)
        {
            // Depth-first pre-order: a parent entry is yielded before its nested entries, so
            // FirstOrDefault prefers the shallower match.
            foreach (GuiComponent item in items)
            {
                yield return item;

                GuiComponentCollection subMenu = GetSubMenu(item);
                if (subMenu == null) continue;

                foreach (GuiComponent nested in FlattenMenu(subMenu))
                {
                    yield return nested;
                }
            }
        }


        /// <summary>
        /// Safely retrieves child menu collection.
        /// </summary>
        static GuiComponentCollection GetSubMenu(GuiComponent item)
        {
            try
            {
                // Only menu and container types can have children; every other component ends the
                // recursion.
                return item switch
                {
                    GuiContextMenu c => c.Children,
                    GuiMenu m => m.Children,
                    GuiContainer cont => cont.Children,
                    _ => null
                };
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Retrieves technical component name safely.
        /// </summary>
        static string SafeName(GuiComponent item)
        {
            try
            {
                // Empty string on failure keeps key comparisons from throwing inside the LINQ
                // search.
                return item.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Retrieves visible text if component is visual.
        /// </summary>
        static string SafeText(GuiComponent item)
        {
            try
            {
                // Non-visual components have no Text and yield an empty string.
                return (item as GuiVComponent)?.Text ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Converts internal node key to visible menu text.
        /// </summary>
        public string GetNodeNameByKey(GuiShell shell, string nodeKey)
        {
            string result = string.Empty;

            try
            {
                if ((contextMenu?.Children?.Count ?? 0) > 0)
                {
                    result = nodeKey;

                    GuiComponent match =
                        FlattenMenu(contextMenu.Children)
                        .FirstOrDefault(item => SafeName(item) == nodeKey);

                    if (match != null)
                    {
                        result = SafeText(match);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Error in GetNodeNameByKey: " + ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Converts visible menu text back to internal node key.
        /// </summary>
        public string GetNodeKeyByName(string selectedValue)
        {
            string result = string.Empty;

            try
            {
                if ((contextMenu?.Children?.Count ?? 0) > 0)
                {
                    GuiComponent match =
                        FlattenMenu(contextMenu.Children)
                        .FirstOrDefault(item =>
                             SafeText(item) == selectedValue ||
                             SafeName(item) == selectedValue);

                    if (match != null)
                    {
                        result = SafeName(match);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogCyvovelContext.SapGui, "Error in GetNodeKeyByName: " + ex.Message);
            }

            return result;
        }
    }

    internal class SapSplit : SapShell
    {
        /// <summary>
        /// A split is read through the shell base, then its value and description are overwritten
        /// from Text.
        /// </summary>
        public SapSplit(GuiSplit guisplit) : base(guisplit as GuiShell, null)
        {
            ComponentValue = Text.Trim();
            ControlVisualDesc = Text;
        }
    }
}
