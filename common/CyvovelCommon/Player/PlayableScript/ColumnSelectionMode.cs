using Cyvovel.Infra.Data.Enums;
using Newtonsoft.Json;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>
    /// How the target column of a table instruction is found: by the header of the selected
    /// recorded cell, or by its position (TableData.SelectedColumnIndex; ByIndex = Index).
    /// </summary>
    [JsonConverter(typeof(EnumAliasConverter))]
    public enum ColumnSelectionMode
    {
        ByHeader = 0,
        ByIndex,
        Index = ByIndex
    }
}
