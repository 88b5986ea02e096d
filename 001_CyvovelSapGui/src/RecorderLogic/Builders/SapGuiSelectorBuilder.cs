using System;
using System.Collections.Generic;
using CyvovelCommon;
using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.Recorder;
using CyvovelCommon.Recorder.Model;
using CyvovelCommon.WebRecorder.Model;
using PlayerLogic.WebPlayer.WebSelectors;

namespace Cyvovel.SapGui.RecorderLogic.Builders
{
    public class SapGuiSelectorBuilder
    {
        public List<WebSelector> BuildSelectors(RecordedAction action)
        {
            // The cast throws for any action that is not a SAPGuiAction.
            var sapGuiAction = (SAPGuiAction)action;

            // A GuiTab component is the tab itself, so its own name serves as the tab id; other
            // components take it from their id path.
            var byId = new WebSelector
            {
                Id = Guid.NewGuid(),
                Type = SelectorType.SapGuiAccess,
                MustBeRunWith = MustBeRunWith.SapGui,
                Value = sapGuiAction.SapGuiComponentId,
                IsEnabled = true,
                TextCondition = "",
                ComponentType = sapGuiAction.SapGuiComponentType,
                SapTabName = sapGuiAction.SapGuiTabName,
                SapTabId = sapGuiAction.SapGuiComponentType == "GuiTab" ? sapGuiAction.SapGuiComponentName : GetTabIdByComponentId(sapGuiAction.SapGuiComponentId),
                ComponentInternalKey = sapGuiAction.SapGuiNodeKey,
                ComponentContainerName = sapGuiAction.SapGuiContainerName
            };

            WebSelector byName = new WebSelector()
            {
                Id = Guid.NewGuid(),
                Type = SelectorType.SapGuiAccess,
                MustBeRunWith = MustBeRunWith.SapGui_Name,
                ComponentName = sapGuiAction.SapGuiComponentName,
                ComponentType = sapGuiAction.SapGuiComponentType,
                ComponentInternalKey = sapGuiAction.SapGuiNodeKey,
                ComponentSubType = sapGuiAction.SapGuiComponentSubType,
                ComponentContainerName = sapGuiAction.SapGuiContainerName,
                Value = $"ComponentType: *{sapGuiAction.SapGuiComponentType}_{sapGuiAction.SapGuiComponentSubType}*  ComponentName: *{sapGuiAction.SapGuiComponentName}* InternalKey: *{sapGuiAction.SapGuiNodeKey}*",
                IsEnabled = true,
                TextCondition = "",
                SapTabId = sapGuiAction.SapGuiComponentType == "GuiTab" ? sapGuiAction.SapGuiComponentName : GetTabIdByComponentId(sapGuiAction.SapGuiComponentId),
                SapTabName = sapGuiAction.SapGuiTabName
            };

            // The id and name selectors are always returned, in this order, ahead of any optional
            // ones. Each selector gets a new Guid.
            var retWebSelectors = new List<WebSelector>() { byId, byName };

            // The label selector is added only when requested and a label was recorded.
            if (sapGuiAction.isToAddFindByLabelLocator && !string.IsNullOrEmpty(sapGuiAction.SapGuiLabelText))
            {
                WebSelector byLabel = new WebSelector()
                {
                    Id = Guid.NewGuid(),
                    Type = SelectorType.SapGuiLabel,
                    MustBeRunWith = MustBeRunWith.SapGui_Label,
                    ComponentLabel = sapGuiAction.SapGuiLabelText,
                    ComponentType = sapGuiAction.SapGuiComponentType,
                    ComponentInternalKey = sapGuiAction.SapGuiNodeKey,
                    ComponentSubType = sapGuiAction.SapGuiComponentSubType,
                    ComponentContainerName = sapGuiAction.SapGuiContainerName,
                    Value = $"ComponentType: *{sapGuiAction.SapGuiComponentType}*  ComponentLabel: *{sapGuiAction.SapGuiLabelText}* ",
                    IsEnabled = true,
                    TextCondition = "",
                    SapTabId = sapGuiAction.SapGuiComponentType == "GuiTab" ? sapGuiAction.SapGuiComponentName : GetTabIdByComponentId(sapGuiAction.SapGuiComponentId),
                    SapTabName = sapGuiAction.SapGuiTabName
                };

                retWebSelectors.Add(byLabel);
            }


            // A zero or negative width or height means no usable position was recorded, so no
            // location selector is added.
            if (sapGuiAction.ElementLocationData != null &&
                sapGuiAction.ElementLocationData.ElementWidth > 0 &&
                sapGuiAction.ElementLocationData.ElementHeight > 0)
            {
                WebSelector byLocation = new WebSelector
                {
                    Id = Guid.NewGuid(),
                    Type = SelectorType.SapGuiLocation,
                    MustBeRunWith = MustBeRunWith.SapGui_Location,
                    IsEnabled = true,
                    LocationData = sapGuiAction.ElementLocationData,
                    Value = $"ScreenPosition: ({sapGuiAction.ElementLocationData.ElementX},{sapGuiAction.ElementLocationData.ElementY}) " +
                             $"Size: {sapGuiAction.ElementLocationData.ElementWidth}x{sapGuiAction.ElementLocationData.ElementHeight}"
                };

                retWebSelectors.Add(byLocation);
            }

            return retWebSelectors;
        }

        /// <summary>
        /// Returns an empty string when the id is null, empty, or has no tab segment.
        /// </summary>
        public string GetTabIdByComponentId(string sapGuiComponentId)
        {
            if (string.IsNullOrEmpty(sapGuiComponentId)) { return string.Empty; }

            int tabIndex = sapGuiComponentId.IndexOf("tabp");
            if (tabIndex != -1)
            {
                int slashAfterTab = sapGuiComponentId.IndexOf('/', tabIndex);
                // A "tabp" segment with no slash after it, at the end of the id, yields an empty
                // tab id.
                if (slashAfterTab != -1)
                {
                    // Skips the four characters of "tabp" and keeps the text up to the next slash,
                    // so "wnd[0]/usr/tabpTAB1/ssub" gives "TAB1". Only the first "tabp" is used.
                    return sapGuiComponentId.Substring(tabIndex + 4, slashAfterTab - tabIndex - 4);
                }
            }
            return string.Empty;
        }
    }
}
