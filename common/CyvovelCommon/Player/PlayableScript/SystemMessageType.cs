using Cyvovel.Infra.Data.Enums;
using Newtonsoft.Json;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>Type of a SAP status bar message. ERROR is another name of Error, Information of Info.</summary>
    [JsonConverter(typeof(EnumAliasConverter))]
    public enum SystemMessageType
    {
        Unknown = 0,
        Error,
        ERROR = Error,
        Warn,
        Success,
        Info,
        Information = Info
    }
}
