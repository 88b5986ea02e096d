namespace Cyvovel.SapGui.UI_Connections.ConnectionObjects
{
    /// <summary>
    /// Outcome of a connect attempt to SAP GUI. SapGuiPlaying maps each failure to an error code
    /// for the user.
    /// </summary>
    public enum SapGuiConnectionStatus
    {
        OK,
        FAILED,
        FAILED_ACCESS_DENIED,
        FAILED_CONNECTION_FILE_VALID_DEV_MODE,
        FAILED_CONNECTION_NOT_DEFINED,
        FAILED_CONNECT_FILE_NOT_EXIST,
        FAILED_CONNECT_LOW_VERSION,
        FAILED_FILE_NAME_SAPLOGON,
        FAILED_FILE_NAME_SAPSHCUT,
        FAILED_MULTI_SESSIONS,
        FAILED_NO_SESSION,
        FAILED_REGISTERY_ISSUE,
        FAILED_SCRIPTING_DISABLE
    }
}
