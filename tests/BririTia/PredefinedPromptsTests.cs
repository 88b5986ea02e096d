using BririTia.Helpers.Localization;
using BririTia.Interfaces;
using BririTia.Prompts.Predefined;
using Xunit;

namespace Tests.BririTia
{
    public class PredefinedPromptsTests
    {
        public static IEnumerable<object[]> Prompts() =>
            typeof(AiPromptBase).Assembly.GetTypes()
                .Where(t => typeof(AiPromptBase).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => new object[] { t.Name });

        [Theory]
        [MemberData(nameof(Prompts))]
        public void Each_prompt_gives_its_text_model_and_token_limit(string className)
        {
            var prompt = (IAiPrompt)Activator.CreateInstance(typeof(AiPromptBase).Assembly.GetTypes().Single(t => t.Name == className));
            Assert.False(string.IsNullOrWhiteSpace(prompt.GetPromptText()));
            Assert.StartsWith("gemini-", prompt.Model);
            Assert.True(prompt.MaxTokens > 0);
            Assert.Equal(AiType.Gemini, prompt.AiType);
        }

        [Fact]
        public void Overrides_of_the_defaults_hold()
        {
            var sapScript = new CreateSapScriptCodePrompt();
            Assert.Equal(("gemini-2.5-pro", 8192, AiRequestType.Create_SAP_Script_Code), (sapScript.Model, sapScript.MaxTokens, sapScript.RequestType));
            Assert.Equal("gemini-3.5-flash", new FindScrollbarPrompt().Model);
            Assert.Equal(0.2f, new GenerateActionsFromPromptSapGuiPrompt().Temperature);
            Assert.Contains("JSON array", new GenerateActionsFromPromptSapGuiPrompt().GetPromptText());
        }

        [Fact]
        public void Unknown_prompt_name_is_an_error()
        {
            Assert.Throws<KeyNotFoundException>(() => PromptsResource.GetPrompt("NoSuchPrompt"));
        }
    }
}
