namespace CyvovelCommon.Player
{
    /// <summary>Result of one locator of a capture instruction.</summary>
    public enum FindElementResultStatus
    {
        NotFound,
        Found
    }
}
