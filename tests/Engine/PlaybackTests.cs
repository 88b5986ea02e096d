using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.IoC;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player;
using CyvovelCommon.Player.PlayableScript;
using Example;
using PlayerLogic.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using SAPFEWSELib;
using Xunit;

namespace Tests.Engine
{
    /// <summary>Playback through ISapGuiPlayer.Execute, with the steps of example/sample-script.json, on the SAP GUI stand-in.</summary>
    [Collection("Engine")]
    public class PlaybackTests : IDisposable
    {
        /// <summary>
        /// The item table on the first tab of the order overview.
        /// </summary>
        private const string Table = "wnd[0]/usr/tabsTAXI_TABSTRIP_OVERVIEW/tabpT01/tblSAPMV45ATCTRL_U_ERF_AUFTRAG";
        /// <summary>
        /// Loaded once and shared by every test. Steps are cloned before they are changed or
        /// played, so no test edits this copy.
        /// </summary>
        private static readonly Script Sample = Program.Load(Path.Combine(EngineFixture.Root, "example", "sample-script.json"));
        private readonly EngineFixture engine;

        public PlaybackTests(EngineFixture engine) => this.engine = engine;

        /// <summary>Closes the session and any other session a step opened in its connection.</summary>
        public void Dispose()
        {
            // The connection is read before CloseApp. Sessions opened with "/o" stay open until
            // the connection itself is closed.
            var connection = engine.Player == null ? null : IocContainer.Resolve<SapGuiHandler>().GuiConnection;
            engine.Player?.CloseApp();
            connection?.CloseConnection();
        }

        private static GuiSession Session => IocContainer.Resolve<SapGuiHandler>().GuiSession;

        private static T Find<T>(string id) => (T)(object)Session.FindById(id);

        private static string Status => Find<GuiStatusbar>("wnd[0]/sbar").Text;

        /// <summary>A copy of the sample step with this display text.</summary>
        private static PlayableScriptWebInstruction Step(string text) => Sample.Instructions.Single(i => i.DisplayText == text).Clone();

        /// <summary>
        /// Each argument is split at '=': "MatchValue=a" gives the name MatchValue and the value
        /// "a", and "command=" gives an empty value. Any text after a second '=' is dropped. The
        /// 1-second timeout keeps the failing cases short.
        /// </summary>
        private static PlayableScriptWebInstruction SubStep(PlayableScriptInstructionSubType subType, params string[] variables) => new PlayableScriptWebInstruction
        {
            SubType = subType, TimeoutSeconds = 1,
            Variables = variables.Select(v => v.Split('=')).Select(v => new PlayableScriptVariable { Name = v[0], Value = v[1] }).ToList()
        };

        private Task<InstructionExecutePluginResult> Play(PlayableScriptWebInstruction step) => engine.Player.Execute(step, Sample.Configuration, CancellationToken.None);

        /// <summary>Logs on with the sample's connection and plays its steps up to (and with) the named one.</summary>
        private async Task<Dictionary<string, InstructionExecutePluginResult>> PlaySampleUntil(string last, Action<string> afterStep = null)
        {
            await engine.LoggedOn(Sample);
            var results = new Dictionary<string, InstructionExecutePluginResult>();
            foreach (var step in Sample.Instructions)
            {
                // Results are keyed by display text, so a repeated text keeps only its latest
                // result. The clone keeps Sample unchanged.
                var result = results[step.DisplayText] = await Play(step.Clone());
                Assert.True(result.Status == InstructionRunStatus.Passed, $"{step.DisplayText}: {result.ErrorCode} {result.ErrorMessage}");
                Assert.False(string.IsNullOrEmpty(result.Screenshot), step.DisplayText);
                afterStep?.Invoke(step.DisplayText);
                // Stops right after the named step. A name that is not in the sample plays the
                // whole script and then throws below.
                if (step.DisplayText == last) return results;
            }
            throw new InvalidOperationException("No sample step " + last);
        }

        [Fact]
        public async Task Standard_and_capture_steps_change_the_stand_in_and_capture_values()
        {
            // Maps a step's display text to a reader of the state after that step and the value it
            // must hold.
            var expected = new Dictionary<string, (Func<object> Actual, object Value)>
            {
                ["Press Enter in window 'SAP Easy Access'"] = (() => Session.Info.Transaction, "VA01"),
                ["Enter \"1000\" in 'Sales Organization'"] = (() => Find<GuiCTextField>("wnd[0]/usr/ctxtVBAK-VKORG").Text, "1000"),
                ["Select Pumps in Division - Value key: \"10\""] = (() => Find<GuiComboBox>("wnd[0]/usr/cmbVBAK-SPART").Key, "10"),
                ["Set the Create with reference checkbox"] = (() => Find<GuiCheckBox>("wnd[0]/usr/chkRV45A-REFERENCE").Selected, true),
                ["Unset the Create with reference checkbox"] = (() => Find<GuiCheckBox>("wnd[0]/usr/chkRV45A-REFERENCE").Selected, false),
                ["Press button \"Continue\""] = (() => Session.ActiveWindow.Text, "Create Standard Order: Overview"),
                // Item 80 is the 8th row of a table showing 5: the player scrolls to it.
                ["Enter \"M-800\" in the 'Material' column of item 80"] = (() =>
                {
                    var table = Find<GuiTableControl>(Table);
                    // Cells are addressed relative to the visible rows. For example, with the
                    // scrollbar at position 3, the 8th row (index 7) is visible row 4.
                    return table.GetCell(7 - table.VerticalScrollbar.Position, 1).Text;
                }, "M-800"),
                ["Select tab \"Item Overview\""] = (() => Find<GuiTab>("wnd[0]/usr/tabsTAXI_TABSTRIP_OVERVIEW/tabpT02").Children.Count > 0, true),
                ["Select 'High priority'"] = (() => Find<GuiRadioButton>("wnd[0]/usr/tabsTAXI_TABSTRIP_OVERVIEW/tabpT02/radRV45A-PRIO_HIGH").Selected, true),
                ["Press button \"Save (Ctrl+S)\""] = (() => Session.ActiveWindow.Text, "Save Document"),
                ["Close window 'Do you want to save the sales order?'"] = (() => Session.ActiveWindow.Text, "Create Standard Order: Overview"),
                ["Press F3 in window 'Create Standard Order: Overview'"] = (() => Session.ActiveWindow.Text, "Create Sales Documents"),
                ["Enter \"95\" in the 'Quantity' column of material M-900"] = (() => Find<GuiGridView>("wnd[0]/usr/cntlGRID1/shell").GetCellValue(8, "MENGE"), "95"),
                ["Click on button \"Set Filter\" in the \"GridView\" toolbar"] = (() => Status, "Filter set"),
                ["Click on button \"Refresh\" in the toolbar"] = (() => Status, "List refreshed"),
                ["Select node \"Production\" in the \"Organization\" tree"] = (() => Find<GuiTree>("wnd[0]/usr/cntlTREE/shell").SelectedNode, "N3"),
                ["Expand node \"Production\" in the \"Organization\" tree"] = (() => Find<GuiTree>("wnd[0]/usr/cntlTREE/shell").GetNodeTop("N4") >= 0, true),
                ["Double-click node \"Sales\" in the \"Organization\" tree"] = (() => Status, "Sales chosen"),
                ["Enter \"New note\" in the text editor"] = (() => Find<GuiTextedit>("wnd[0]/usr/cntlEDITOR/shell").Text, "New note"),
            };
            var checkedSteps = new List<string>();

            var results = await PlaySampleUntil("Enter \"New note\" in the text editor", step =>
            {
                // Steps without an entry are played but not checked.
                if (!expected.TryGetValue(step, out var check)) return;
                Assert.True(Equals(check.Value, check.Actual()), $"{step}: {check.Actual()}");
                checkedSteps.Add(step);
            });

            // Fails if a checked step was renamed or removed from the sample, since its check
            // would then never run.
            Assert.Equal(expected.Count, checkedSteps.Count);
            // Captured values appear in the order the steps were played.
            Assert.Equal(new[] { "1000", "95", "Sales" }, results.Values.OfType<CaptureElementInstructionPlayerResult>().Select(r => r.CaptureValue));
        }

        [Fact]
        public async Task Grid_clicks_tree_keys_and_toggle_buttons_act_on_the_recorded_target()
        {
            await PlaySampleUntil("Press Enter to start ZALV");
            // The recorded row 21 is not in the grid; the cursor stays on M-100's material, whose click shows "Material selected".
            foreach (var command in new[] { "clickCurrentCell", "doubleClickCurrentCell" })
            {
                // Puts the cursor back on M-100's material before each attempt. A click that fell
                // through to the current cell would show "Material selected".
                Find<GuiGridView>("wnd[0]/usr/cntlGRID1/shell").SetCurrentCell(0, "MATNR");
                var click = Step("Enter \"95\" in the 'Quantity' column of material M-900");
                click.SapGuiCommandType = command;
                click.SapGuiCommandValue = new List<string> { "M", command };
                // FindRowNumber is zero-based, so 20 means row 21, which the grid does not have.
                // The step must fail, not act on the current cell.
                click.TableData.FindRowNumber = 20;
                var result = await Play(click);
                Assert.True(result.Status == InstructionRunStatus.Failed, $"{command}: {result.Status} {Status}");
                Assert.NotEqual("Material selected", Status);
            }

            Assert.Equal(InstructionRunStatus.Passed, (await Play(Step("Enter transaction code \"/nZORG\""))).Status);
            Assert.Equal(InstructionRunStatus.Passed, (await Play(Step("Press Enter to start ZORG"))).Status);
            var pressKey = Step("Double-click node \"Sales\" in the \"Organization\" tree");
            pressKey.SapGuiCommandType = "pressKey";
            // Pressing Enter on the recorded node must have the same effect as the recorded
            // double-click.
            pressKey.SapGuiCommandValue = new List<string> { "M", "pressKey", "Enter" };
            var keyResult = await Play(pressKey);
            Assert.True(keyResult.Status == InstructionRunStatus.Passed, $"{keyResult.ErrorCode} {keyResult.ErrorMessage}");
            Assert.Equal("Sales chosen", Status);

            // A toggle step of an old script carries neither the icon name nor a description.
            var toggle = Step("Press button \"Continue\"");
            toggle.Selectors = new List<WebSelector> { new WebSelector { Id = Guid.NewGuid(), Type = SelectorType.SapGuiComponentId, IsEnabled = true, Value = "/app/con[0]/ses[0]/wnd[0]/usr/btnTREE_TOGGLE" } };
            toggle.SapGuiComponentName = "TREE_TOGGLE";
            toggle.SapGuiTransaction = "ZORG";
            // The button must be found from its id, name and transaction alone.
            toggle.SapGuiIconName = null;
            toggle.SapGuiControlVisualDesc = null;
            var toggleResult = await Play(toggle);
            Assert.True(toggleResult.Status == InstructionRunStatus.Passed, $"{toggleResult.ErrorCode} {toggleResult.ErrorMessage}");
        }

        [Fact]
        public async Task Failed_steps_carry_the_locator_messages_the_message_check_and_the_checkers_warnings()
        {
            // Ends on the order overview, whose status bar shows the error E 00 055 of an empty required field.
            var results = await PlaySampleUntil("Check the message \"Fill in all required entry fields\"");
            Assert.Equal("Fill in all required entry fields", Status);

            var otherMessage = Step("Check the message \"Fill in all required entry fields\"");
            // The live message is 055, so this expected 056 must not match.
            otherMessage.SapGuiMessageNumber = "056";
            var mismatch = await Play(otherMessage);
            Assert.Equal(ErrorCodes.ActualSapMessageNotMatch, mismatch.ErrorCode);
            Assert.Equal("The actual SAP message doesn't match the expected message", mismatch.ErrorMessage);

            // The sales organization field is not on this screen; at 120 DPI the position locator is
            // skipped and the layout checker warns.
            var handler = IocContainer.Resolve<SapGuiHandler>();
            var missing = Step("Enter \"1000\" in 'Sales Organization'");
            InstructionExecutePluginResult notFound;
            // The handler and the test SAP GUI both switch to 120 DPI. The finally block restores
            // 96 even if Play throws, so later tests run unscaled.
            handler.SapScreenDPI = 120;
            Environment.SetEnvironmentVariable("USER32_STANDIN_DPI", "120");
            try
            {
                notFound = await Play(missing);
            }
            finally
            {
                handler.SapScreenDPI = 96;
                Environment.SetEnvironmentVariable("USER32_STANDIN_DPI", null);
            }
            Assert.Equal(InstructionRunStatus.Failed, notFound.Status);
            Assert.Equal(ErrorCodes.ElementNotFound, notFound.ErrorCode);
            var location = missing.Selectors.Single(s => s.MustBeRunWith == MustBeRunWith.SapGui_Location);
            // The position locator's message names the 96 DPI at which it was recorded.
            Assert.Contains("96 DPI", notFound.LocatorMessages[location.Id.Value]);
            Assert.Contains(notFound.Warnings, w => w.Code == "SapStatusBarMessage" && w.Message.Contains("an error: Fill in all required entry fields"));
            Assert.Contains(notFound.Warnings, w => w.Code == "SapScreenDpiChanged");

            var renamed = Step("Enter \"M-800\" in the 'Material' column of item 80");
            // The table has no 21st row, and its "Material" column is recorded under another title.
            renamed.TableData.FindRowNumber = 20;
            // Changes the header of the recorded cell so it no longer matches the live column
            // title.
            renamed.TableRowData.Single(c => c.Header == "Material").Header = "Material No.";
            var tableFailure = await Play(renamed);
            Assert.Equal(InstructionRunStatus.Failed, tableFailure.Status);
            Assert.Contains(tableFailure.Warnings, w => w.Code == "SapTableColumnMismatch" && w.Details.Contains("missing or renamed: 'Material No.'"));
        }

        [Fact]
        public async Task Screenshot_key_and_command_steps_act_on_the_session()
        {
            await PlaySampleUntil("Press Enter in window 'SAP Easy Access'");

            var screenshot = await Play(Step("Take a screenshot after 1 second"));
            Assert.Equal(InstructionRunStatus.Passed, screenshot.Status);
            Assert.False(string.IsNullOrEmpty(screenshot.Screenshot));

            Assert.Equal(InstructionRunStatus.Passed, (await Play(Step("Send keys F3"))).Status);
            // F3 from VA01 returns to the SAP Easy Access menu.
            Assert.Equal("SESSION_MANAGER", Session.Info.Transaction);
            Assert.Equal(InstructionRunStatus.Passed, (await Play(Step("Send keys Ctrl+Home"))).Status);

            Assert.Equal(InstructionRunStatus.Passed, (await Play(Step("Send command \"/oZALV\""))).Status);
            // "/o" opens a second session in the same connection.
            Assert.Equal(2, ((GuiConnection)Session.Parent).Children.Count);
        }

        [Fact]
        public async Task Screenshot_key_and_command_steps_reject_bad_values()
        {
            await engine.LoggedOn(Sample);
            var cases = new (PlayableScriptWebInstruction Step, ErrorCodes Code, string Message)[]
            {
                (SubStep(PlayableScriptInstructionSubType.TakeScreenshot), ErrorCodes.InvalidTakesCreenshotInstruction, "TakeScreenshot command is missing the delay (Seconds) parameter"),
                (SubStep(PlayableScriptInstructionSubType.TakeScreenshot, "Seconds=1.5"), ErrorCodes.InvalidTakesCreenshotInstruction, "TakeScreenshot delay must be a whole number of seconds"),
                (SubStep(PlayableScriptInstructionSubType.SendKeys, "keys=[]"), ErrorCodes.InvalidInstruction, "Invalid keys"),
                (SubStep(PlayableScriptInstructionSubType.SendKeys, "keys=F3"), ErrorCodes.ExceptionOccurredWhileExecutingInstruction, "Error sending keys"),
                (SubStep(PlayableScriptInstructionSubType.SendKeys, "keys=[\"Ctrl\",\"Foo\"]"), ErrorCodes.ExceptionOccurredWhileExecutingInstruction, "Unknown key: Foo"),
                (SubStep(PlayableScriptInstructionSubType.SendCommand, "command="), ErrorCodes.SendCommandInvalidInstruction, "Invalid command"),
            };
            foreach (var (step, code, message) in cases)
            {
                var result = await Play(step);
                Assert.Equal(InstructionRunStatus.Failed, result.Status);
                Assert.Equal((code, message), (result.ErrorCode, result.ErrorMessage));
            }
            // None of the rejected steps moved the session off the Easy Access menu.
            Assert.Equal("SESSION_MANAGER", Session.Info.Transaction);
        }

        [Fact]
        public async Task Switch_session_matches_by_title_number_program_and_transaction()
        {
            await engine.LoggedOn(Sample);
            Assert.Equal(InstructionRunStatus.Passed, (await Play(Step("Send command \"/oZALV\""))).Status);
            // ses[0] shows SAP Easy Access (SAPLSMTR_NAVIGATION), ses[1] the material list (ZALV, ZMATLIST).
            var cases = new (string MatchBy, string Value, string Operator, string Session)[]
            {
                ("Title", "Material List", "Equals", "ses[1]"), ("Title", "SAP Easy", "StartsWith", "ses[0]"), ("Title", "List", "EndsWith", "ses[1]"),
                ("Title", "Easy", "", "ses[0]"), ("SessionNumber", "2", "", "ses[1]"), ("Program", "SAPLSMTR_NAVIGATION", "", "ses[0]"), ("Transaction", "ZALV", "", "ses[1]"),
            };
            foreach (var (matchBy, value, op, session) in cases)
            {
                var result = await Play(SubStep(PlayableScriptInstructionSubType.SwitchSession, "MatchBy=" + matchBy, "MatchValue=" + value, "MatchOperator=" + op));
                Assert.True(result.Status == InstructionRunStatus.Passed, $"{matchBy} {op} {value}: {result.ErrorMessage}");
                // Each switch starts from the session the previous case left active.
                Assert.Contains(session, engine.Player.GetCurrentSessionId());
            }

            // Without MatchOperator the match is also "contains", as the message shows.
            var none = await Play(SubStep(PlayableScriptInstructionSubType.SwitchSession, "MatchBy=Title", "MatchValue=Nothing"));
            Assert.Equal(ErrorCodes.SwitchSessionNotFound, none.ErrorCode);
            Assert.StartsWith("SAP session where Title contains 'Nothing' was not found in connection", none.ErrorMessage);
            // Both titles contain "a". An ambiguous match is reported with the same code as no
            // match.
            var ambiguous = await Play(SubStep(PlayableScriptInstructionSubType.SwitchSession, "MatchBy=Title", "MatchValue=a"));
            Assert.Equal(ErrorCodes.SwitchSessionNotFound, ambiguous.ErrorCode);
            Assert.StartsWith("More than one SAP session where Title contains 'a'", ambiguous.ErrorMessage);
            var invalid = await Play(SubStep(PlayableScriptInstructionSubType.SwitchSession, "MatchBy=Color", "MatchValue=red"));
            Assert.Equal(ErrorCodes.SwitchSessionInvalidInstruction, invalid.ErrorCode);
            // The failed switches leave the last matched session, ses[1], active.
            Assert.Contains("ses[1]", engine.Player.GetCurrentSessionId());
        }

        [Fact]
        public async Task Highlight_reports_each_locator_found_or_not()
        {
            await PlaySampleUntil("Press Enter in window 'SAP Easy Access'");
            var step = Step("Enter \"1000\" in 'Sales Organization'");

            var (found, result) = engine.Player.HighlightElementsByLocators(step, CancellationToken.None);
            Assert.True(found);
            // When a locator finds the element, the result belongs to the first selector.
            Assert.Equal(step.Selectors[0].Id, result.LocatorId);
            Assert.Equal("Found GuiCTextField /app/con[0]/ses[0]/wnd[0]/usr/ctxtVBAK-VKORG", result.Message);

            var label = step.Selectors.Single(s => s.MustBeRunWith == MustBeRunWith.ByLabelSelector);
            Assert.True(engine.Player.HighlightElementsByLocator(step, label, CancellationToken.None).Item2.IsFound);

            var wrong = new WebSelector { Id = Guid.NewGuid(), Type = SelectorType.SapGuiComponentId, IsEnabled = true, Value = "/app/con[0]/ses[0]/wnd[0]/usr/ctxtNOTHERE" };
            var (ran, missing) = engine.Player.HighlightElementsByLocator(step, wrong, CancellationToken.None);
            Assert.True(ran);
            Assert.False(missing.IsFound);
            Assert.StartsWith("Element not found", missing.Message);

            step.Selectors = new List<WebSelector> { wrong };
            // When nothing is found, the result belongs to the last locator tried.
            var (anyFound, last) = engine.Player.HighlightElementsByLocators(step, CancellationToken.None);
            Assert.False(anyFound);
            Assert.Equal(wrong.Id, last.LocatorId);
        }

        /// <summary>A copy of the sample step with this display text, pointed at another component with its recorded table.</summary>
        private static PlayableScriptWebInstruction TableStep(string text, string id, string type, string command, TableData table, params CellData[] cells)
        {
            var step = Step(text);
            // Replaces all recorded locators, so the step can only reach the given component.
            step.Selectors = new List<WebSelector> { new WebSelector { Id = Guid.NewGuid(), Type = SelectorType.SapGuiComponentSelector, IsEnabled = true, Value = "/app/con[0]/ses[0]/" + id, ComponentType = type } };
            step.SapGuiComponentType = type;
            step.SapGuiCommandType = command;
            step.TableData = table;
            step.TableRowData = cells.ToList();
            return step;
        }

        [Fact]
        public async Task Table_rows_are_found_by_the_key_cell_when_its_column_moved_or_was_renamed()
        {
            await engine.LoggedOn(Sample);
            Session.SendCommand("/nZAPO");
            // Recorded when the grid had a leading column: the key "Product" was column 1, now it is column 0.
            var apo = TableStep("Enter \"95\" in the 'Quantity' column of material M-900", "wnd[0]/usr/cntlAPO/shell", "GuiShell", "setCellValue",
                new TableData { SapGuiTableType = SapGuiTableType.ApoGrid, FindRowStrategy = FindRowStrategy.ByIdColumnValue, KeyColumnMode = KeyColumnMode.Title, FindRowNumber = 1, ShouldReturnFirstRow = true },
                new CellData { Id = "1", Header = "Product", Value = "P-200", IsIdCell = true, IsEnabled = true },
                new CellData { Id = "2", Header = "Location", Value = "L1", IsEnabled = true },
                new CellData { Id = "3", Header = "Demand", Value = "20", IsEnabled = true, IsSelected = true });
            apo.SapGuiComponentSubType = "ApoGrid";
            apo.SapGuiCommandValue = new List<string> { "M", "setCellValue", "3", "1", "25" };
            apo.SelectedValue = "25";
            var played = await Play(apo);
            Assert.True(played.Status == InstructionRunStatus.Passed, played.ErrorCode + " " + played.ErrorMessage);
            var grid = Find<GuiApoGrid>("wnd[0]/usr/cntlAPO/shell");
            Assert.Equal(("10", "25"), (grid.GetCellValue(2, 0), grid.GetCellValue(2, 1)));

            // Found by all its values, recorded in the live layout, the row differs from P-200's only in its location.
            apo.TableData.FindRowStrategy = FindRowStrategy.FindByRowValues;
            // Keeps each recorded header and numbers the cells from their position: "0", "1", "2".
            apo.TableRowData = new[] { "P-200", "L2", "25" }.Select((v, i) => new CellData { Id = i.ToString(), Header = apo.TableRowData[i].Header, Value = v, IsEnabled = true }).ToList();
            var mismatch = await Play(apo);
            Assert.Equal((ErrorCodes.RowValuesMismatch, "Value mismatch detected in the 'Location' column"), (mismatch.ErrorCode, mismatch.ErrorMessage));

            // A popup list recorded two characters further right: no recorded cell lies in the live "Plant" column.
            Find<GuiButton>("wnd[0]/tbar[1]/btn[8]").Press();
            var popup = TableStep("Enter \"95\" in the 'Quantity' column of material M-900", "wnd[1]/usr/lbl[12,4]", "GuiLabel", "setFocus",
                new TableData { SapGuiTableType = SapGuiTableType.ModalWindows, FindRowStrategy = FindRowStrategy.FindByKeyColumn, KeyColumnMode = KeyColumnMode.SelectedCellDefaultIDColumn, ShouldReturnFirstRow = true },
                new CellData { Id = "/app/con[0]/ses[0]/wnd[1]/usr/lbl[3,4]", Header = "Plant", Value = "1100", IsIdCell = true, IsEnabled = true },
                new CellData { Id = "/app/con[0]/ses[0]/wnd[1]/usr/lbl[14,4]", Header = "Name", Value = "Berlin", IsEnabled = true, IsSelected = true });
            var notFound = await Play(popup);
            Assert.Equal((InstructionRunStatus.Failed, ErrorCodes.TABLE_ROW_NOT_FOUND, "Table found but cell not found"), (notFound.Status, notFound.ErrorCode, notFound.ErrorMessage));
            // Closes the popup so the commands below reach the main window.
            Find<GuiButton>("wnd[1]/tbar[0]/btn[0]").Press();

            // A table control whose key column has no title: no title matches, and all values find the row.
            Session.SendCommand("/nZBIN");
            const string bin = "/app/con[0]/ses[0]/wnd[0]/usr/tblZBINSTOCK_TC";
            var untitled = TableStep("Enter \"M-800\" in the 'Material' column of item 80", "wnd[0]/usr/tblZBINSTOCK_TC/txtZBIN-MENGE[1,1]", "GuiTextField", "text",
                new TableData { TableName = "ZBINSTOCK_TC", TableXpath = bin, SapGuiTableType = SapGuiTableType.TableSample, FindRowStrategy = FindRowStrategy.FindByKeyColumn, KeyColumnMode = KeyColumnMode.SelectedCellDefaultIDColumn, ShouldReturnFirstRow = true },
                new CellData { Id = bin + "/txtZBIN-LGPLA[0,1]", Header = "", Value = "B-02", IsIdCell = true, IsEnabled = true },
                new CellData { Id = bin + "/txtZBIN-MENGE[1,1]", Header = "Quantity", Value = "7", IsEnabled = true, IsSelected = true });
            untitled.SapGuiComponentName = "ZBIN-MENGE";
            untitled.SapGuiTransaction = "ZBIN";
            // Sets both to "8". Single throws if the sample step has more than one variable.
            untitled.SelectedValue = untitled.Variables.Single().Value = "8";
            var typed = await Play(untitled);
            Assert.True(typed.Status == InstructionRunStatus.Passed, typed.ErrorCode + " " + typed.ErrorMessage);
            Assert.Equal("8", Find<GuiTextField>("wnd[0]/usr/tblZBINSTOCK_TC/txtZBIN-MENGE[1,1]").Text);

            // The grid's key column "Material" is recorded under another title; its recorded column still names it.
            Session.SendCommand("/nZALV");
            var renamed = Step("Enter \"95\" in the 'Quantity' column of material M-900");
            renamed.TableData.FindRowStrategy = FindRowStrategy.FindByKeyColumn;
            renamed.TableRowData.Single(c => c.IsIdCell).Header = "Material No.";
            renamed.SelectedValue = "42";
            var modified = await Play(renamed);
            Assert.True(modified.Status == InstructionRunStatus.Passed, modified.ErrorCode + " " + modified.ErrorMessage);
            var alv = Find<GuiGridView>("wnd[0]/usr/cntlGRID1/shell");
            // Row 0 keeps its "5". Row 8, M-900's row, gets the new quantity even though the key
            // header was renamed.
            Assert.Equal(("5", "42"), (alv.GetCellValue(0, "MENGE"), alv.GetCellValue(8, "MENGE")));
        }

        [Fact]
        public async Task Row_mismatches_of_a_scrolled_table_name_their_absolute_rows()
        {
            // The item 80 step scrolls the table down to its 8th row.
            await PlaySampleUntil("Enter \"M-800\" in the 'Material' column of item 80");
            var step = Step("Enter \"M-800\" in the 'Material' column of item 80");
            step.TableData.FindRowStrategy = FindRowStrategy.FindByRowValues;
            step.TableRowData.Single(c => c.Header == "Material").Value = "M-999";

            var result = await Play(step);
            Assert.Equal(InstructionRunStatus.Failed, result.Status);
            // Item 80 differs only in its material; it is the 8th row.
            var single = result.MismatchColumns.Where(r => r.Value.Count == 1).ToList();
            Assert.Equal(new[] { "8" }, single.Select(r => r.Key));
            Assert.Equal("M-800", single[0].Value["Material"].CurrentValue);
        }

        [Fact]
        public async Task Ai_fallback_on_a_table_step_keeps_the_recorded_table_type()
        {
            // Disposed at the end of the test. The finally block clears the URL so later tests
            // never reach this server.
            using var model = new GeminiStub.GeminiStubServer(GeminiStub.GeminiStubServer.FreePort());
            model.Start();
            Environment.SetEnvironmentVariable("BRIRITIA_AI_BASE_URL", model.BaseUrl);
            try
            {
                await engine.LoggedOn(Sample);
                Session.SendCommand("/nVA01");
                // The table is not on this screen; the model answers with a text field, a type that
                // has no table lookup, so the lookup fails.
                var step = Step("Enter \"M-800\" in the 'Material' column of item 80");
                // The display text is the prompt that the model receives.
                step.DisplayText = "Enter '2000' in Sales Organization";
                step.UseAiPlaybackSelfHealing = true;
                var result = await engine.Player.Execute(step, new InstructionConfiguration { UseAiFallback = true }, CancellationToken.None);
                Assert.Equal(InstructionRunStatus.Failed, result.Status);
                Assert.True(model.RequestCount > 0);
                // The failed fallback must not overwrite the recorded table type with the type of
                // the model's answer.
                Assert.Equal(SapGuiTableType.TableSample, step.TableData.SapGuiTableType);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRIRITIA_AI_BASE_URL", null);
            }
        }

        [Fact]
        public void Object_tree_text_wrapped_in_extra_quotes_is_repaired()
        {
            // Here Text is ""Controls"", which is not valid JSON. The result must parse, with Text
            // equal to "Controls".
            var repaired = SapGuiGlobalFunctions.FixBrokenJson("{\"children\":[{\"properties\":{\"Id\":\"/app/con[0]\",\"Text\":\"\"Controls\"\",\"Name\":\"x\"}}]}");
            Assert.Equal("Controls", Newtonsoft.Json.Linq.JObject.Parse(repaired)["children"][0]["properties"]["Text"].ToString());
        }
    }
}
