namespace Cyvovel.SapGui.DataModels.SapTableObjects
{
    /// <summary>
    /// Answer of the AI table detection: whether an instruction targets a table.
    /// </summary>
    public class SapGuiTableDetectionResult
    {
        public bool IsTable { get; set; }
    }
}
