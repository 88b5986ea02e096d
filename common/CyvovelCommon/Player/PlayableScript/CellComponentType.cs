using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>Kind of component inside a recorded table cell.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CellComponentType
    {
        Text,
        CheckBox
    }
}
