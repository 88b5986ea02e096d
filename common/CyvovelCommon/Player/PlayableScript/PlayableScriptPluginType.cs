using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>
    /// Stored in script JSON as the name, so a rename breaks reading existing scripts.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PlayableScriptPluginType
    {
        SapGuiExecution
    }
}
