namespace CyvovelCommon.Player
{
    /// <summary>A test parameter handed in by the host.</summary>
    public class ParameterDetails
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
