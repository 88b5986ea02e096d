namespace CyvovelCommon.Utils
{
    /// <summary>First version compared with the second. Smaller and Lower are the same result.</summary>
    public enum VersionComparisonResult
    {
        VersionsAreEqual,
        Smaller,
        Lower = Smaller,
        Bigger
    }
}
