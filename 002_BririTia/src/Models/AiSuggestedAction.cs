using System.Collections.Generic;

namespace BririTia.Models
{
    /// <summary>
    /// An action the AI suggests, named by its id and shown through its label.
    /// </summary>
    public class AiSuggestedAction
    {
        public string ActionId { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// Null when the action needs no parameters; the values are left untyped.
        /// </summary>
        public Dictionary<string, object>? Params { get; set; }
    }
}
