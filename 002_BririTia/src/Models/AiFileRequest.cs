using BririTia.Interfaces;

namespace BririTia.Models
{
    /// <summary>
    /// Unset strings and Images stay null; Type holds its zero value until assigned.
    /// </summary>
    public class AiFileRequest
    {
        public AiRequestType Type { get; set; }
        public string Query { get; set; }
        public string FilePath { get; set; }
        public string[] Images { get; set; }
        public string FeatureName { get; set; }
    }
}
