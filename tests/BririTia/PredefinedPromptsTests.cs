using BririTia.Helpers.Localization;
using BririTia.Interfaces;
using BririTia.Prompts.Predefined;
using Xunit;

namespace Tests.BririTia
{
    public class PredefinedPromptsTests
    {
        /// <summary>
        /// Every concrete AiPromptBase subclass is found by reflection, so a new prompt class is
        /// tested without being listed here.
        /// </summary>
        public static IEnumerable<object[]> Prompts() =>
            typeof(AiPromptBase).Assembly.GetTypes()
                .Where(t => typeof(AiPromptBase).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => new object[] { t.Name });

        [Theory]
        [MemberData(nameof(Prompts))]
        public void Each_prompt_gives_its_text_model_and_token_limit(string className)
        {
            // Each prompt class needs a public parameterless constructor, and class names must be
            // unique in the assembly, or Single throws.
            var prompt = (IAiPrompt)Activator.CreateInstance(typeof(AiPromptBase).Assembly.GetTypes().Single(t => t.Name == className));
            Assert.False(string.IsNullOrWhiteSpace(prompt.GetPromptText()));
            Assert.StartsWith("gemini-", prompt.Model);
            Assert.True(prompt.MaxTokens > 0);
            Assert.Equal(AiType.Gemini, prompt.AiType);
        }

        [Fact]
        public void Unknown_prompt_name_is_an_error()
        {
            Assert.Throws<KeyNotFoundException>(() => PromptsResource.GetPrompt("NoSuchPrompt"));
        }
    }
}
