using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>Type of a SAP status bar message. ERROR is another name of Error, Information of Info.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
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
