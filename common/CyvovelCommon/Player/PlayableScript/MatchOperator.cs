using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>
    /// How a recorded value is compared with the value on the screen. Also parsed from user text
    /// ("Equals, Contains, StartsWith or EndsWith"). IsIdentical is another name of Equals.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MatchOperator
    {
        Equals = 0,
        IsIdentical = Equals,
        Contains,
        StartsWith,
        EndsWith
    }
}
