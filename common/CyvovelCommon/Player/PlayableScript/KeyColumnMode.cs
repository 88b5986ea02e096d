using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>
    /// How the key column of a table is found: by its position (TableData.DefaultIdColumnOrder)
    /// or by the header of the recorded key cell. Each way has several names (the player's name
    /// first).
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum KeyColumnMode
    {
        FirstColumn = 0,
        DefaultColumn = FirstColumn,
        IndexBased = FirstColumn,
        Number = FirstColumn,

        SelectedCellDefaultIDColumn,
        CustomColumn = SelectedCellDefaultIDColumn,
        ByHeader = SelectedCellDefaultIDColumn,
        Title = SelectedCellDefaultIDColumn,
        KeyColumnByValueKeyColumnByTitle = SelectedCellDefaultIDColumn
    }
}
