using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>
    /// How the target column of a table instruction is found: by the header of the selected
    /// recorded cell, or by its position (TableData.SelectedColumnIndex; ByIndex = Index).
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ColumnSelectionMode
    {
        ByHeader = 0,
        ByIndex,
        Index = ByIndex
    }
}
