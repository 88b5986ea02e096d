namespace BririTia.Interfaces
{
    public enum AiErrorCode
    {
        /// <summary>
        /// The zero value, so a new AiResponse reports None until ErrorCode is set.
        /// </summary>
        None,
        UnknownRequestType,
        NoResponse,
        RequestFailed,
        FileNotFound
    }
}
