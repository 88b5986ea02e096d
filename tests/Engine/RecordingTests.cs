using Cyvovel.Infra.IoC;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using CyvovelCommon.WebRecorder.Model;
using Example;
using Newtonsoft.Json;
using SAPFEWSELib;
using Xunit;

namespace Tests.Engine
{
    /// <summary>Recording a user's actions on the SAP GUI stand-in into steps, their replay, and capture-element mode.</summary>
    [Collection("Engine")]
    public class RecordingTests : IDisposable
    {
        private readonly EngineFixture engine;

        public RecordingTests(EngineFixture engine) => this.engine = engine;

        /// <summary>
        /// Closes the app after each test so the next LoggedOn starts from a fresh logon. Player is
        /// null when no test has started it.
        /// </summary>
        public void Dispose() => engine.Player?.CloseApp();

        /// <summary>Logs on, performs the actions while recording and returns the recorded steps as script steps.</summary>
        private async Task<List<PlayableScriptWebInstruction>> Record(IEnumerable<UserAction> actions)
        {
            await engine.LoggedOn();
            var handler = IocContainer.Resolve<SapGuiHandler>();
            handler.StartRecording();
            foreach (var action in actions)
            {
                Program.Perform(handler, action);
            }
            // The fixed two-second wait sits between the last action and StopRecording. Anything
            // recorded later than that is not part of the returned steps.
            await Task.Delay(2000);
            handler.StopRecording();
            var selectorBuilder = IocContainer.Resolve<SapGuiSelectorBuilder>();
            // Only SAPGuiAction entries become steps, and they keep the recorder's order. The
            // tests rely on that order when they compare step indexes.
            return engine.Recorder.Actions.OfType<SAPGuiAction>().Select(a => Program.ToInstruction(a, selectorBuilder)).ToList();
        }

        /// <summary>Logs on again and plays the steps; every step must pass.</summary>
        private async Task Replay(List<PlayableScriptWebInstruction> steps)
        {
            // Replay logs on again, so the steps run from the same starting point the recording
            // had.
            var player = await engine.LoggedOn();
            foreach (var step in steps)
            {
                var result = await player.Execute(step, new InstructionConfiguration(), CancellationToken.None);
                // The first failing step ends the replay, and the message names the step with its
                // error code and message.
                Assert.True(result.Status == InstructionRunStatus.Passed, $"{step.DisplayText}: {result.ErrorCode} {result.ErrorMessage}");
            }
        }

        /// <summary>
        /// Returns the first step with the given command whose first selector value ends with
        /// idEnd, so a short suffix like "cntlTREE/shell" matches the full id. Steps without
        /// selectors never match. If nothing matches, it fails and lists every step's display text.
        /// </summary>
        private static PlayableScriptWebInstruction Step(List<PlayableScriptWebInstruction> steps, string command, string idEnd) =>
            steps.FirstOrDefault(s => s.SapGuiCommandType == command && s.Selectors.FirstOrDefault()?.Value.EndsWith(idEnd) == true)
            ?? throw new Xunit.Sdk.XunitException($"no {command} step on {idEnd} in: " + string.Join(" / ", steps.Select(s => s.DisplayText)));

        [Fact]
        public async Task Sample_actions_are_recorded_into_steps_that_replay_to_the_same_end_state()
        {
            var sample = JsonConvert.DeserializeObject<UserActions>(File.ReadAllText(Path.Combine(EngineFixture.Root, "example", "sample-actions.json")));
            var steps = await Record(sample.Actions);

            Assert.Equal("Enter transaction code \"VA01\"", Step(steps, "text", "okcd").DisplayText);
            Assert.Equal("Set the Create with reference checkbox", Step(steps, "selected", "chkRV45A-REFERENCE").DisplayText);
            // The trailing space belongs to the expected display text.
            Assert.Equal("Select Pumps in Division - Value key: \"10\" ", Step(steps, "key", "cmbVBAK-SPART").DisplayText);
            // The first field typed after a screen change, and the first after a tab change.
            Assert.Equal("Enter \"1001\" in 'Sold-To Party'", Step(steps, "text", "ctxtKUAGV-KUNNR").DisplayText);
            Assert.Equal("Enter \"Rush order\" in 'Description'", Step(steps, "text", "txtVBAK-KTEXT").DisplayText);
            Assert.Equal("Enter \"7\" in the 'Order Quantity' column", Step(steps, "text", "txtRV45A-KWMENG[2,1]").DisplayText);
            // A field left for another one keeps the screenshot taken as focus moved.
            Assert.All(new[] { "ctxtKUAGV-KUNNR", "txtVBAK-KTEXT" }, id => Assert.False(string.IsNullOrEmpty(Step(steps, "text", id).Screenshot), id));
            Assert.Equal("Select tab \"Item Overview\"", Step(steps, "select", "tabpT02").DisplayText);
            Assert.Equal("9", Step(steps, "modifyCell", "cntlGRID1/shell").SelectedValue);
            Assert.Contains("Refresh", Step(steps, "pressButton", "cntlTOOLBAR/shell").DisplayText);
            Assert.Equal("Select node \"Production\" in the \"Organization\" tree", Step(steps, "selectNode", "cntlTREE/shell").DisplayText);
            var message = Step(steps, "ShowStatusBar", "sbar");
            Assert.Equal(PlayableScriptInstructionSubType.ValidateMessage, message.SubType);
            Assert.Contains("List refreshed", message.DisplayText);
            // The field's value goes before the press that submits it.
            Assert.True(steps.IndexOf(Step(steps, "text", "ctxtVBAK-VKORG")) < steps.IndexOf(Step(steps, "press", "btnBT_CONT")));

            await Replay(steps);
            var session = IocContainer.Resolve<SapGuiHandler>().GuiSession;
            Assert.Equal("ZORG", session.Info.Transaction);
            Assert.Equal("N3", ((GuiTree)session.FindById("wnd[0]/usr/cntlTREE/shell")).SelectedNode);
        }

        [Fact]
        public async Task A_table_with_an_untitled_key_column_and_a_grid_row_with_an_empty_cell_record_their_row_data()
        {
            const string table = "wnd[0]/usr/tblZBINSTOCK_TC/txtZBIN-MENGE[1,0]";
            var steps = await Record(new[]
            {
                new UserAction { Id = "wnd[0]/tbar[0]/okcd", Member = "SetFocus" },
                new UserAction { Id = "wnd[0]/tbar[0]/okcd", Member = "Text", Args = { "/nZBIN" } },
                new UserAction { Id = "wnd[0]", Member = "SendVKey", Args = { 0 } },
                new UserAction { Id = table, Member = "SetFocus" },
                new UserAction { Id = table, Member = "Text", Args = { "5" } },
                new UserAction { Id = "wnd[0]", Member = "SendVKey", Args = { 0 } },
                new UserAction { Id = "wnd[0]/usr/cntlGRID2/shell", Member = "SetCurrentCell", Args = { 0, "MENGE" } },
                new UserAction { Id = "wnd[0]/usr/cntlGRID2/shell", Member = "ModifyCell", Args = { 0, "MENGE", "6" } },
                new UserAction { Id = "wnd[0]/usr/cntlGRID2/shell", Member = "PressEnter" },
            });

            foreach (var step in new[] { Step(steps, "text", "txtZBIN-MENGE[1,0]"), Step(steps, "modifyCell", "cntlGRID2/shell") })
            {
                // Each step needs table data and at least one row entry.
                Assert.True(step.TableData != null && step.TableRowData?.Count > 0, step.DisplayText);
            }
            await Replay(steps);
        }

        [Fact]
        public async Task Work_in_a_second_session_records_a_switch_first_and_the_replay_switches()
        {
            var steps = await Record(new[]
            {
                new UserAction { Id = "wnd[0]/tbar[0]/okcd", Member = "SetFocus" },
                new UserAction { Id = "wnd[0]/tbar[0]/okcd", Member = "Text", Args = { "/oZORG" } },
                new UserAction { Id = "wnd[0]", Member = "SendVKey", Args = { 0 } },
                new UserAction { Session = 1, Id = "wnd[0]/usr/cntlTREE/shell", Member = "SelectNode", Args = { "N3" } },
                new UserAction { Session = 1, Id = "wnd[0]", Member = "SendVKey", Args = { 0 } },
            });

            // FindIndex gives -1 when there is no switch step, hence the lower bound.
            var switchStep = steps.FindIndex(s => s.SubType == PlayableScriptInstructionSubType.SwitchSession);
            Assert.True(switchStep >= 0 && switchStep < steps.IndexOf(Step(steps, "selectNode", "cntlTREE/shell")), string.Join(" / ", steps.Select(s => s.DisplayText)));

            await Replay(steps);
            // The session id carries more path after the session part, so only its start is
            // compared.
            Assert.StartsWith("/app/con[0]/ses[1]", engine.Player.GetCurrentSessionId());
        }

        [Fact]
        public async Task Capture_mode_starts_only_on_a_connection_and_a_click_captures_the_element()
        {
            var player = engine.Start();
            // With the app closed there is no connection. StartCapture must then refuse and never
            // call the callback.
            player.CloseApp();
            var called = false;
            Assert.False(player.StartCapture(() => called = true));
            Assert.False(called);

            await engine.LoggedOn();
            var field = (GuiVComponent)IocContainer.Resolve<SapGuiHandler>().GuiSession.FindById("wnd[0]/tbar[0]/okcd");
            Assert.True(engine.Player.StartCapture(() => called = true));
            // The callback has already run by the time StartCapture returns true.
            Assert.True(called);
            try
            {
                // The user moves the mouse onto the field and clicks it (the user32 stand-in's mouse).
                var at = $"{field.ScreenLeft + field.Width / 2},{field.ScreenTop + field.Height / 2}";
                // The three button states, each held for 400 ms at the same position, make up the
                // click.
                foreach (var buttons in new[] { "0", "1", "0" })
                {
                    Environment.SetEnvironmentVariable("USER32_STANDIN_MOUSE", at + "," + buttons);
                    await Task.Delay(400);
                }
            }
            finally
            {
                // Clears the mouse variable and stops capture even when the click loop throws, so
                // later tests see no mouse input.
                Environment.SetEnvironmentVariable("USER32_STANDIN_MOUSE", null);
                engine.Player.StopCapture();
            }
            // Capture records exactly one action, the clicked element.
            var captured = Assert.IsType<SAPGuiAction>(Assert.Single(engine.Recorder.Actions));
            Assert.True(captured.IsCaptureElement);
            Assert.Equal(field.Id, captured.SapGuiComponentId);
        }
    }
}
