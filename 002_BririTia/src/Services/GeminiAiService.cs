using BririTia.Interfaces;
using BririTia.Models;
using BririTia.Prompts.Predefined;
using Google.GenAI;
using Google.GenAI.Types;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BririTia.Services
{
    /// <summary>
    /// Sends AI requests to the Gemini generateContent endpoint named in <see cref="AiSettings"/>.
    /// The predefined prompt of the request type gives the system instruction, model, temperature
    /// and token limit. Every failure comes back as an <see cref="AiResponse"/> with an error code,
    /// never as an exception.
    /// </summary>
    public class GeminiAiService : IAiService, IAiPromptService
    {
        /// <summary>
        /// One instance of each predefined prompt class, by the request type it serves.
        /// </summary>
        private static readonly Dictionary<AiRequestType, IAiPrompt> Prompts = typeof(AiPromptBase).Assembly.GetTypes()
            .Where(t => typeof(AiPromptBase).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (IAiPrompt)Activator.CreateInstance(t))
            .ToDictionary(p => p.RequestType);

        private readonly AiSettings settings;

        public GeminiAiService() : this(AiSettings.Load())
        {
        }

        public GeminiAiService(AiSettings settings)
        {
            this.settings = settings;
        }

        public Task<AiResponse> AskWithPromptAsync(AiRequestType requestType, List<AiMessageContent> userMessages, string featureName, CancellationToken token)
        {
            return SendAsync(requestType, () => userMessages.Select(ToPart).ToList(), token);
        }

        /// <summary>
        /// Sends the query, the text of the file and the images (base64 JPEG) under the prompt of
        /// the request type.
        /// </summary>
        public Task<AiResponse> AnalyzeFileAsync(AiFileRequest request, CancellationToken token)
        {
            if (!System.IO.File.Exists(request.FilePath))
            {
                return Task.FromResult(Error(AiErrorCode.FileNotFound, $"File not found: '{request.FilePath}'"));
            }

            return SendAsync(request.Type, () =>
            {
                var parts = new List<Part> { new Part { Text = request.Query }, new Part { Text = System.IO.File.ReadAllText(request.FilePath) } };
                parts.AddRange((request.Images ?? Array.Empty<string>()).Where(image => !string.IsNullOrEmpty(image)).Select(image => ToPart(AiMessageContent.Screenshot(image))));
                return parts;
            }, token);
        }

        private async Task<AiResponse> SendAsync(AiRequestType requestType, Func<List<Part>> buildParts, CancellationToken token)
        {
            if (!Prompts.TryGetValue(requestType, out var prompt))
            {
                return Error(AiErrorCode.UnknownRequestType, $"No prompt is defined for request type '{requestType}'");
            }

            if (string.IsNullOrEmpty(settings.BaseUrl))
            {
                // Without a configured endpoint the client would fall back to its built-in address.
                return Error(AiErrorCode.RequestFailed, $"No AI endpoint is configured: set BaseUrl in {AiSettings.FileName} or BRIRITIA_AI_BASE_URL");
            }

            try
            {
                var config = new GenerateContentConfig
                {
                    SystemInstruction = new Content { Parts = new List<Part> { new Part { Text = prompt.GetPromptText() } } },
                    Temperature = prompt.Temperature,
                    MaxOutputTokens = prompt.MaxTokens
                };
                var contents = new List<Content> { new Content { Role = "user", Parts = buildParts() } };

                using var client = new Client(apiKey: settings.ApiKey, httpOptions: new HttpOptions { BaseUrl = settings.BaseUrl });
                var response = await client.Models.GenerateContentAsync(prompt.Model, contents, config, token);

                var text = response?.Text;
                if (string.IsNullOrEmpty(text))
                {
                    return Error(AiErrorCode.NoResponse, $"The model gave no reply for request type '{requestType}'");
                }
                return new AiResponse { Response = text, ErrorCode = AiErrorCode.None };
            }
            catch (Exception ex)
            {
                return Error(AiErrorCode.RequestFailed, $"AI request '{requestType}' to '{settings.BaseUrl}' failed: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Inline data (a base64 image) is sent as is, a reference without data as file data, and
        /// anything else as text.
        /// </summary>
        private static Part ToPart(AiMessageContent message)
        {
            if (!string.IsNullOrEmpty(message.Base64Data))
            {
                return new Part { InlineData = new Blob { Data = Convert.FromBase64String(message.Base64Data), MimeType = message.MimeType } };
            }
            if (!string.IsNullOrEmpty(message.FileUri))
            {
                return new Part { FileData = new FileData { FileUri = message.FileUri, MimeType = message.MimeType } };
            }
            return new Part { Text = message.Content };
        }

        private static AiResponse Error(AiErrorCode code, string message) =>
            new AiResponse { Response = null, ErrorCode = code, ErrorMessage = message };
    }
}
