using CyvovelCommon.Player.PlayableScript;
using System;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>One locator of an instruction.</summary>
    public class WebSelector
    {
        /// <summary>Identifies the locator in per-locator results; locators made on the fly have none.</summary>
        public Guid? Id { get; set; }
        public SelectorType Type { get; set; }
        public MustBeRunWith MustBeRunWith { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>Component id, or a readable description of the locator.</summary>
        public string Value { get; set; }
        public string TextCondition { get; set; }

        public string ComponentName { get; set; }
        public string ComponentType { get; set; }
        public string ComponentSubType { get; set; }
        public string ComponentContainerName { get; set; }
        public string ComponentLabel { get; set; }
        public string ComponentInternalKey { get; set; }
        public string SapTabName { get; set; }
        public string SapTabId { get; set; }
        public ElementLocationData LocationData { get; set; }
    }
}
