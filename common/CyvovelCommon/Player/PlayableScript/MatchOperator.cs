using Cyvovel.Infra.Data.Enums;
using Newtonsoft.Json;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>
    /// How a recorded value is compared with the value on the screen. Also parsed from user text
    /// ("Equals, Contains, StartsWith or EndsWith"). IsIdentical is another name of Equals.
    /// </summary>
    [JsonConverter(typeof(EnumAliasConverter))]
    public enum MatchOperator
    {
        Equals = 0,
        IsIdentical = Equals,
        Contains,
        StartsWith,
        EndsWith
    }
}
