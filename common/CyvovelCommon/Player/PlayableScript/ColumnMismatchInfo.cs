namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>A column whose value in a searched row differs from the recorded value.</summary>
    public class ColumnMismatchInfo
    {
        public string ColumnName { get; set; }
        public string RecordedValue { get; set; }
        public string CurrentValue { get; set; }
    }
}
