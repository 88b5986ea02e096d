using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.IoC;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using GeminiStub;
using PlayerLogic.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using SAPFEWSELib;
using Xunit;

namespace Tests.Engine
{
    /// <summary>The engine's AI jobs through the registration, against the SAP GUI and model stand-ins.</summary>
    [Collection("Engine")]
    public class AiTests : IDisposable
    {
        private readonly EngineFixture engine;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own stub server
        /// on a free port, and RequestCount starts at zero in every test.
        /// </summary>
        private readonly GeminiStubServer model = new GeminiStubServer(GeminiStubServer.FreePort());

        public AiTests(EngineFixture engine)
        {
            this.engine = engine;
            model.Start();
            // The engine reads the model's base URL from this process-wide variable. The shared
            // "Engine" collection runs these tests one at a time, so no other test sees this
            // value.
            Environment.SetEnvironmentVariable("BRIRITIA_AI_BASE_URL", model.BaseUrl);
        }

        public void Dispose()
        {
            // Player is null when a test failed before logging on. Closing the app here lets the
            // next test log on to a fresh session.
            engine.Player?.CloseApp();
            model.Stop();
            // Cleared so the other engine test classes do not send model requests to a server that
            // has already stopped.
            Environment.SetEnvironmentVariable("BRIRITIA_AI_BASE_URL", null);
        }

        /// <summary>
        /// Every step built here is enabled and executable, with a 30-second timeout. Its display
        /// text is also the value of both its "text" and "Query" variables.
        /// </summary>
        private static PlayableScriptWebInstruction Step(string text, string commandType = null, PlayableScriptInstructionSubType? subType = null) => new PlayableScriptWebInstruction
        {
            Uid = Guid.NewGuid().ToString(), Enabled = true, IsExecutable = true, TimeoutSeconds = 30, DisplayText = text,
            ToolType = ToolType.SAPGUIScripting, Type = PlayableScriptInstructionType.SapGuiExecution, PluginType = PlayableScriptPluginType.SapGuiExecution,
            ActionType = PlayableScriptWebActionType.SapGuiScripting, CommandType = commandType, SubType = subType,
            Variables = new List<PlayableScriptVariable> { new PlayableScriptVariable { Name = "text", Value = text }, new PlayableScriptVariable { Name = "Query", Value = text } }
        };

        /// <summary>
        /// Resolved on every read, not cached, so it follows whichever session the handler holds
        /// after the latest logon.
        /// </summary>
        private static GuiSession Session => IocContainer.Resolve<SapGuiHandler>().GuiSession;

        private async Task<InstructionExecutePluginResult> Play(PlayableScriptWebInstruction step, bool aiFallback = false) =>
            await engine.Player.Execute(step, new InstructionConfiguration { UseAiFallback = aiFallback }, CancellationToken.None);

        private async Task OpenVa01()
        {
            await engine.LoggedOn();
            // The /n prefix leaves the current transaction, so each test starts on the initial
            // VA01 screen.
            Session.SendCommand("/nVA01");
        }

        [Fact]
        public async Task Free_text_step_is_resolved_played_and_hard_coded()
        {
            await OpenVa01();
            var result = await Play(Step("Enter '1000' in Sales Organization", "FREE_TEXT_GENERAL_TEMPLATE"));

            // ConvertedToHardCoded means the model's answer was played and is also returned as a
            // recorded step. The error code and message make a failure readable.
            Assert.True(result.Status == InstructionRunStatus.ConvertedToHardCoded, result.ErrorCode + " " + result.ErrorMessage);
            Assert.Equal("1000", ((GuiTextField)Session.FindById("wnd[0]/usr/ctxtVBAK-VKORG")).Text);
            // The returned step must point at the live field by id. That id is what gets
            // hard-coded.
            Assert.Contains(result.InstructionToUpdate.Selectors, s => s.Value.EndsWith("wnd[0]/usr/ctxtVBAK-VKORG"));
        }

        /// <summary>A recorded step whose id and name no longer exist on the screen.</summary>
        private static PlayableScriptWebInstruction StaleStep(bool selfHealing)
        {
            var step = Step("Enter '2000' in Sales Organization");
            // Without variables, only the recorded component, value and selector describe the
            // step.
            step.Variables.Clear();
            step.UseAiPlaybackSelfHealing = selfHealing;
            step.SapGuiCommandType = "text";
            step.SelectedValue = "2000";
            // The "_OLD" name and the selector below name a field that VA01 does not have. The
            // live field is VBAK-VKORG.
            step.SapGuiComponentName = "VBAK-VKORG_OLD";
            step.SapGuiComponentType = "GuiCTextField";
            step.Selectors.Add(new WebSelector
            {
                Id = Guid.NewGuid(), Type = SelectorType.SapGuiComponentSelector, MustBeRunWith = MustBeRunWith.ByIdSelector, IsEnabled = true,
                Value = "/app/con[0]/ses[0]/wnd[0]/usr/ctxtVBAK-VKORG_OLD", ComponentType = "GuiCTextField"
            });
            return step;
        }

        [Fact]
        public async Task Stale_step_is_healed_only_when_ai_fallback_is_allowed()
        {
            await OpenVa01();
            // Healing needs both the run's UseAiFallback and the step's UseAiPlaybackSelfHealing.
            // With either one off, the step fails with ElementNotFound.
            var notAllowed = await Play(StaleStep(true), aiFallback: false);
            Assert.Equal(ErrorCodes.ElementNotFound, notAllowed.ErrorCode);
            var notEnabled = await Play(StaleStep(false), aiFallback: true);
            Assert.Equal(ErrorCodes.ElementNotFound, notEnabled.ErrorCode);
            // Neither refused attempt may have reached the model.
            Assert.Equal(0, model.RequestCount);

            // Only now are both switches on, so only this attempt asks the model and lands on the
            // live field.
            var healed = await Play(StaleStep(true), aiFallback: true);
            Assert.True(healed.Status == InstructionRunStatus.Passed, healed.ErrorCode + " " + healed.ErrorMessage);
            Assert.Equal("2000", ((GuiTextField)Session.FindById("wnd[0]/usr/ctxtVBAK-VKORG")).Text);
        }

        [Fact]
        public async Task Capture_by_description_returns_the_value()
        {
            await OpenVa01();
            var result = await Play(Step("Capture the Distribution Channel", "FREE_TEXT_GENERAL_TEMPLATE", PlayableScriptInstructionSubType.CaptureScreenElement));

            Assert.True(result.Status == InstructionRunStatus.Passed, result.ErrorCode + " " + result.ErrorMessage);
            Assert.Equal("10", ((CaptureElementInstructionPlayerResult)result).CaptureValue);
        }

        [Fact]
        public async Task Ai_prompt_runs_each_step_and_a_refusal_fails()
        {
            await OpenVa01();
            var result = await Play(Step("Enter '2000' in Sales Organization. Check Create with reference", subType: PlayableScriptInstructionSubType.WsAction));

            Assert.True(result.Status == InstructionRunStatus.ConvertedToHardCoded, result.ErrorCode + " " + result.ErrorMessage);
            // Unlike the free-text step, an AI prompt step returns no step to update.
            Assert.Null(result.InstructionToUpdate);
            Assert.Equal("2000", ((GuiTextField)Session.FindById("wnd[0]/usr/ctxtVBAK-VKORG")).Text);
            Assert.True(((GuiCheckBox)Session.FindById("wnd[0]/usr/chkRV45A-REFERENCE")).Selected);

            // An empty prompt must fail with AIDidntGeneratedAction and carry the model's refusal
            // text.
            var refused = await Play(Step("", subType: PlayableScriptInstructionSubType.WsAction));
            Assert.Equal(ErrorCodes.AIDidntGeneratedAction, refused.ErrorCode);
            Assert.StartsWith("Insufficient data", refused.ErrorMessage);

            // The AI's "Next" marker first: no step runs on this screen.
            var nextFirst = await Play(Step("Next. Uncheck Create with reference", subType: PlayableScriptInstructionSubType.WsAction));
            Assert.Equal((InstructionRunStatus.Failed, "AI didn't generate any actions from the given prompt"), (nextFirst.Status, nextFirst.ErrorMessage));
            // The checkbox is still selected from the first prompt, so the "Uncheck" part never
            // ran.
            Assert.True(((GuiCheckBox)Session.FindById("wnd[0]/usr/chkRV45A-REFERENCE")).Selected);
        }

        [Fact]
        public async Task Screenshot_extract_and_validate_return_their_results()
        {
            await OpenVa01();
            var extracted = await Play(Step("Read the order type 'OR'", subType: PlayableScriptInstructionSubType.WsExtractValueScreenshot));
            Assert.Equal(InstructionRunStatus.Passed, extracted.Status);
            Assert.Equal("OR", ((CaptureElementInstructionPlayerResult)extracted).CaptureValue);
            var notFound = await Play(Step("Read the order type", subType: PlayableScriptInstructionSubType.WsExtractValueScreenshot));
            Assert.Equal(ErrorCodes.ElementNotFound, notFound.ErrorCode);

            var validated = await Play(Step("The screen shows 'Create Sales Documents'", subType: PlayableScriptInstructionSubType.WsValidateScreenshot));
            Assert.Equal(InstructionRunStatus.Passed, validated.Status);
            var invalid = await Play(Step("The screen shows an error", subType: PlayableScriptInstructionSubType.WsValidateScreenshot));
            Assert.Equal(InstructionRunStatus.Failed, invalid.Status);
        }

        [Fact]
        public async Task With_the_endpoint_down_each_ai_step_fails_with_a_message()
        {
            // Nothing listens on this free port, so every model request fails to connect. This
            // overrides the URL the constructor set, and Dispose clears it.
            Environment.SetEnvironmentVariable("BRIRITIA_AI_BASE_URL", $"http://127.0.0.1:{GeminiStubServer.FreePort()}");
            await OpenVa01();
            var steps = new[]
            {
                Step("Enter '1000' in Sales Organization", "FREE_TEXT_GENERAL_TEMPLATE"),
                StaleStep(true),
                Step("Capture the Distribution Channel", "FREE_TEXT_GENERAL_TEMPLATE", PlayableScriptInstructionSubType.CaptureScreenElement),
                Step("Enter '2000' in Sales Organization. Check Create with reference", subType: PlayableScriptInstructionSubType.WsAction),
                Step("Read the order type 'OR'", subType: PlayableScriptInstructionSubType.WsExtractValueScreenshot),
                Step("The screen shows 'Create Sales Documents'", subType: PlayableScriptInstructionSubType.WsValidateScreenshot)
            };
            foreach (var step in steps)
            {
                var result = await Play(step, aiFallback: true);
                // Each kind of AI step must come back Failed with a message, not throw.
                Assert.True(result.Status == InstructionRunStatus.Failed, step.DisplayText + ": " + result.Status);
                Assert.False(string.IsNullOrEmpty(result.ErrorMessage), step.DisplayText);
            }
        }
    }
}
