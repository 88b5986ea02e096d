using CyvovelCommon;
using CyvovelCommon.Player.PlayableScript;

namespace Cyvovel.SapGui.EnumsAndConst
{
    /// <summary>
    /// Maps SAP's one-letter status bar message type to the message type the player reports.
    /// The letters are the ones SapGuiGlobalFunctions.GetTypeStatus knows, plus "A" (abort),
    /// which SAP shows as an error.
    /// </summary>
    public static class SapStatusMessageType
    {
        /// <summary>
        /// False for an empty or unknown letter; the caller then keeps its own value.
        /// </summary>
        public static bool TryGetByMessageType(string sapMessageType, out SystemMessageType messageType)
        {
            switch ((sapMessageType ?? "").Trim().ToLower())
            {
                case "e":
                case "a":
                    messageType = SystemMessageType.Error;
                    return true;
                case "w":
                    messageType = SystemMessageType.Warn;
                    return true;
                case "s":
                    messageType = SystemMessageType.Success;
                    return true;
                case "i":
                    messageType = SystemMessageType.Info;
                    return true;
                default:
                    messageType = SystemMessageType.Unknown;
                    return false;
            }
        }
    }
}
