namespace BririTia.Models
{
    /// <summary>One part of a user message: a text, a base64 JPEG screenshot or a file reference.</summary>
    public class AiMessageContent
    {
        /// <summary>
        /// Setters are private, so only the three factories below build an instance, and each
        /// leaves the fields it does not set as null.
        /// </summary>
        public string? Content { get; private set; }
        public string? Base64Data { get; private set; }
        public string? MimeType { get; private set; }
        public string? FileName { get; private set; }
        public string? FileUri { get; private set; }

        public static AiMessageContent Text(string text) => new AiMessageContent { Content = text };

        /// <summary>
        /// The MIME type is always image/jpeg, so the data passed in must be a JPEG.
        /// </summary>
        public static AiMessageContent Screenshot(string base64) =>
            new AiMessageContent { Base64Data = base64, MimeType = "image/jpeg" };

        public static AiMessageContent File(string fileName, string base64Data, string mimeType, string fileUri) =>
            new AiMessageContent { FileName = fileName, Base64Data = base64Data, MimeType = mimeType, FileUri = fileUri };
    }
}
