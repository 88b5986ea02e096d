using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>
    /// How the row of a table instruction is found at playback. Three ways, each with the names
    /// the different recorders and players use (the player's name first):
    /// by the recorded row number (FindRowNumber),
    /// by the value of the key column,
    /// by the values of all enabled cells of the recorded row.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FindRowStrategy
    {
        FindByNumber = 0,
        ByRowNumber = FindByNumber,
        RowNumber = FindByNumber,
        IndexNumber = FindByNumber,
        ByNumber = FindByNumber,
        Index = FindByNumber,
        SelectedCell = FindByNumber,

        FindByKeyColumn,
        ByKeyColumnValue = FindByKeyColumn,
        ByIdColumnValue = FindByKeyColumn,
        ById = FindByKeyColumn,
        KeyColumnUniqueValue = FindByKeyColumn,
        SecondColumnValue = FindByKeyColumn,
        KeyedIndex = FindByKeyColumn,
        FindRow = FindByKeyColumn,

        FindByRowValues,
        ByValues = FindByRowValues,
        ByCoulmns = FindByRowValues,
        FindRecordByTableState = FindByRowValues
    }
}
