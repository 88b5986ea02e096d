using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>
    /// Kind of a locator. Names that mean the same kind share one value (the player's name first):
    /// a SAP GUI component found as its MustBeRunWith says (SapGuiComponentSelector = SapGuiAccess
    /// written by the recorder = WithGUID written by the AI = SapGuiComponentId),
    /// a label (LabelSelector = SapGuiLabel), a screen position (LocationSelector = SapGuiLocation).
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SelectorType
    {
        None = 0,
        XPath,
        StandardPropertiesSelector,
        GridStandardPropertiesSelector,
        ColumnCollectionIndex,

        SapGuiComponentSelector,
        SapGuiAccess = SapGuiComponentSelector,
        WithGUID = SapGuiComponentSelector,
        SapGuiComponentId = SapGuiComponentSelector,

        LabelSelector,
        SapGuiLabel = LabelSelector,

        LocationSelector,
        SapGuiLocation = LocationSelector,

        /// <summary>A locator that stands for an AI request and is dropped once the AI resolved the instruction.</summary>
        AiSapGuiComponent
    }
}
