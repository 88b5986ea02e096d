using BririTia.Interfaces;

namespace BririTia.Models
{
    public class AiResponse
    {
        /// <summary>
        /// ErrorCode starts as None; Response and ErrorMessage stay null until set.
        /// </summary>
        public string Response { get; set; }
        public AiErrorCode ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
