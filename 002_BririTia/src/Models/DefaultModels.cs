namespace BririTia.Models
{
    public static class DefaultModels
    {
        /// <summary>
        /// Flash and Pro have different version numbers, so one of them can be changed without the
        /// other.
        /// </summary>
        public const string GeminiFlash = "gemini-3.5-flash";
        public const string GeminiPro = "gemini-2.5-pro";
    }
}
