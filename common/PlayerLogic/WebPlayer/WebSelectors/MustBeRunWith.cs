using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PlayerLogic.WebPlayer.WebSelectors
{
    /// <summary>
    /// How a SAP GUI component locator is resolved. Names that mean the same way share one value
    /// (the player's name first):
    /// by component id (ByIdSelector = SapGui written by the recorder = RecordAndPlayback written by the AI),
    /// by type and name (ByTypeAndNameSelector = SapGui_Name = OnlyPlayback),
    /// by label (ByLabelSelector = SapGui_Label).
    /// MessageExists marks a locator whose Value is an expected message.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MustBeRunWith
    {
        ByIdSelector = 0,
        SapGui = ByIdSelector,
        RecordAndPlayback = ByIdSelector,

        ByTypeAndNameSelector,
        SapGui_Name = ByTypeAndNameSelector,
        OnlyPlayback = ByTypeAndNameSelector,

        ByLabelSelector,
        SapGui_Label = ByLabelSelector,

        ByCurrentFocus,
        SapGui_Location,
        MessageExists
    }
}
