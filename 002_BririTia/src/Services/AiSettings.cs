using System.Collections.Generic;
using System.IO;

namespace BririTia.Services
{
    /// <summary>
    /// Endpoint and key of the AI model. They come from BririTia.AiSettings.ini beside the BririTia
    /// assembly ("key=value" lines, '#' starts a comment), and the environment variables
    /// BRIRITIA_AI_BASE_URL and BRIRITIA_AI_API_KEY override them.
    /// </summary>
    public class AiSettings
    {
        public const string FileName = "BririTia.AiSettings.ini";

        public string BaseUrl { get; set; }
        public string ApiKey { get; set; }

        public static AiSettings Load()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var path = Path.Combine(Path.GetDirectoryName(typeof(AiSettings).Assembly.Location), FileName);
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    var separator = line.IndexOf('=');
                    if (separator > 0 && !line.TrimStart().StartsWith("#"))
                    {
                        values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
            }

            values.TryGetValue("BaseUrl", out var baseUrl);
            values.TryGetValue("ApiKey", out var apiKey);
            return new AiSettings
            {
                BaseUrl = Environment.GetEnvironmentVariable("BRIRITIA_AI_BASE_URL") ?? baseUrl,
                ApiKey = Environment.GetEnvironmentVariable("BRIRITIA_AI_API_KEY") ?? apiKey
            };
        }
    }
}
