using Cyvovel.Infra.Data.Enums;
using Newtonsoft.Json;

namespace CyvovelCommon.Player
{
    /// <summary>
    /// Outcome of an instruction. Pass and Success are other names of Passed (same value).
    /// </summary>
    [JsonConverter(typeof(EnumAliasConverter))]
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
