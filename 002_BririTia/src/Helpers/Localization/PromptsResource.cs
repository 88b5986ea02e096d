using System.IO;

namespace BririTia.Helpers.Localization
{
    /// <summary>
    /// Gives the text of a prompt by its name. Each text ships as an embedded resource named
    /// "BririTia.Prompts.{name}".
    /// </summary>
    public static class PromptsResource
    {
        public static string GetPrompt(string promptName)
        {
            var assembly = typeof(PromptsResource).Assembly;
            using var stream = assembly.GetManifestResourceStream("BririTia.Prompts." + promptName)
                ?? throw new KeyNotFoundException($"No prompt text named '{promptName}'");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
