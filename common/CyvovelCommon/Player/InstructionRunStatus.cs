using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player
{
    /// <summary>
    /// Outcome of an instruction. Pass and Success are other names of Passed (same value).
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InstructionRunStatus
    {
        Passed = 0,
        Pass = Passed,
        Success = Passed,
        Failed,
        Warning,
        ConvertedToHardCoded
    }
}
