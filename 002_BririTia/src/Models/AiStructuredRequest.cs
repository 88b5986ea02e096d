using System.Collections.Generic;

namespace BririTia.Models
{
    public class AiStructuredRequest
    {
        /// <summary>
        /// Starts as an empty list, so parts can be added without a null check; the public setter
        /// can still replace it with null.
        /// </summary>
        public List<AiMessageContent> UserMessages { get; set; } = new List<AiMessageContent>();
    }
}
