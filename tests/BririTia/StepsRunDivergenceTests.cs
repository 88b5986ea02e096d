using BririTia.Models;
using BririTia.Prompts;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.BririTia
{
    public class StepsRunDivergenceTests
    {
        /// <summary>
        /// Step 2 sets Disabled to false and has table data. Step 1 has a selector and no table
        /// data.
        /// </summary>
        private static FailureDataForAIAnalysis Failure(string log) => new FailureDataForAIAnalysis
        {
            FailureText = "Field not found",
            FailedStepNumber = "3",
            FailedStepComponentName = "CreateOrder",
            FailedStepDisplayText = "Set Material",
            OriginalRecordedSteps = new List<OriginalRecordedStepData>
            {
                new OriginalRecordedStepData { StepNumber = "1", DisplayText = "Log on", FullSelectorsList = new List<SelectorData> { new SelectorData { Type = "ById" } } },
                new OriginalRecordedStepData
                {
                    StepNumber = "2", Disabled = false,
                    TableData = new TableDataForAI { FindRowStrategy = "FindRow", SelectedColumnIndex = 2 },
                    TableRowData = new List<CellDataForAI> { new CellDataForAI { Header = "MATNR", Value = "M-1", IsIdCell = true } }
                }
            },
            CurrentRunSteps = new List<CurrentRunStepData> { new CurrentRunStepData { StepNumber = "3", Status = "Failed" } },
            LastSuccessfulRuns = new List<LastSuccessfulRunStepData> { new LastSuccessfulRunStepData { StepNumber = "3", LastSuccessfulSelector = new SelectorData { Text = "wnd[0]" } } },
            LastRunLog = log
        };

        [Fact]
        public void Summary_names_the_step_and_its_component_only_when_given()
        {
            var failure = Failure(null);
            // With a component name the summary reads "step 3 in CreateOrder". With an empty name
            // the " in ..." part is left out.
            Assert.StartsWith("THE STEP THAT REPORTED THE ERROR is step 3 in CreateOrder: \"Set Material\"\nError: Field not found\n",
                StepsRunDivergenceRequestBuilder.BuildFailedStepSummary(failure));
            failure.FailedStepComponentName = "";
            Assert.StartsWith("THE STEP THAT REPORTED THE ERROR is step 3: \"Set Material\"", StepsRunDivergenceRequestBuilder.BuildFailedStepSummary(failure));
        }

        [Fact]
        public void Prompt_input_keeps_every_key_maps_nulls_and_cuts_the_log()
        {
            // The log has 5002 characters. The cut point 5002 - 4000 = 1002 falls on the second x,
            // since the x line runs from index 1001 to 1030.
            var log = new string('a', 1000) + "\n" + new string('x', 30) + "\n" + new string('b', 3970);
            var json = JObject.FromObject(StepsRunDivergenceRequestBuilder.BuildPromptInput(Failure(log)));

            // Values the failure never set still appear as keys: strings as "", lists as empty
            // arrays, objects as null.
            Assert.Equal("", (string)json["failedStepUid"]);
            Assert.Empty((JArray)json["failedStepLastChanges"]);
            Assert.Empty((JArray)json["currentRunParameters"]);
            Assert.Equal(JTokenType.Null, json["failedStepTableData"].Type);
            var steps = (JArray)json["originalRecordedSteps"];
            Assert.Equal("ById", (string)steps[0]["selectors"][0]["type"]);
            // Selector fields that were not set come out as "", not null.
            Assert.Equal("", (string)steps[0]["selectors"][0]["text"]);
            Assert.Equal(JTokenType.Null, steps[0]["tableData"].Type);
            // Step 2 was built with Disabled = false, yet the prompt input carries null here.
            Assert.Equal(JTokenType.Null, steps[1]["disabled"].Type);
            Assert.Equal("FindRow", (string)steps[1]["tableData"]["findRowStrategy"]);
            Assert.Equal("", (string)steps[1]["tableData"]["findRowNumber"]);
            Assert.True((bool)steps[1]["tableRowData"][0]["isIdCell"]);
            Assert.Equal("wnd[0]", (string)json["lastSuccessfulRuns"][0]["lastSuccessfulSelector"]["text"]);

            // The last 4000 characters start inside the x line; the cut moves to the next whole line.
            Assert.Equal("[truncated] ...\n" + new string('b', 3970), (string)json["lastRunLog"]);
        }

        [Fact]
        public void Short_or_missing_log_is_not_cut()
        {
            // A null log becomes "". A log under the limit passes unchanged, with no [truncated]
            // marker.
            Assert.Equal("", (string)JObject.FromObject(StepsRunDivergenceRequestBuilder.BuildPromptInput(Failure(null)))["lastRunLog"]);
            Assert.Equal("end", (string)JObject.FromObject(StepsRunDivergenceRequestBuilder.BuildPromptInput(Failure("end")))["lastRunLog"]);
        }

        [Fact]
        public void Screenshots_are_collected_in_order_and_added_base64_first()
        {
            var failure = Failure(null);
            failure.ScreenshotsS3Root = "s3://bucket/run/";
            failure.OriginalRecordedSteps[0].RecordingScreenshotS3Path = "/rec/1.jpg";
            // A screenshot of only whitespace counts as none, so step 2 adds no entry.
            failure.OriginalRecordedSteps[1].RecordingScreenshot = "  ";
            failure.CurrentRunSteps[0].CurrentRunScreenshot = "CUR";
            failure.LastSuccessfulRuns[0].LastSuccessfulRunOrigin = "Nightly";
            failure.LastSuccessfulRuns[0].LastSuccessfulRunScreenshotS3Uri = "s3://other/3.jpg";
            failure.FailedStepCurrentRunScreenshot = "FAIL";

            // Collect orders the shots as original recording, current run, last successful run,
            // then failed run.
            var shots = StepsRunDivergenceScreenshots.Collect(failure);

            Assert.Equal(new[]
            {
                "[ORIGINAL RECORDING] Screenshot for step 1: Log on",
                "[CURRENT RUN] Screenshot for step 3",
                "[LAST SUCCESSFUL RUN - Nightly] Screenshot for step 3",
                "[FAILED RUN] Screenshot for step 3: Set Material"
            }, shots.Select(s => s.Label));
            Assert.Equal("s3://bucket/run/rec/1.jpg", shots[0].S3Uri);

            var request = new AiStructuredRequest();
            // Each shot becomes a label part followed by a data part, so 4 shots give 8 parts.
            // Shots with base64 data come first and S3 shots after, each group keeping the
            // collected order.
            StepsRunDivergenceScreenshots.AddTo(request, shots);
            var parts = request.UserMessages;
            Assert.Equal(8, parts.Count);
            Assert.Equal(new[] { "[CURRENT RUN] Screenshot for step 3", "[FAILED RUN] Screenshot for step 3: Set Material", "[ORIGINAL RECORDING] Screenshot for step 1: Log on", "[LAST SUCCESSFUL RUN - Nightly] Screenshot for step 3" },
                new[] { parts[0], parts[2], parts[4], parts[6] }.Select(p => p.Content));
            Assert.Equal(new[] { "CUR", "FAIL" }, new[] { parts[1], parts[3] }.Select(p => p.Base64Data));
            Assert.Equal(new[] { "s3://bucket/run/rec/1.jpg", "s3://other/3.jpg" }, new[] { parts[5], parts[7] }.Select(p => p.FileUri));
            Assert.Equal("image/jpeg", parts[5].MimeType);
        }

        [Fact]
        public void S3_uri_needs_both_parts_and_joins_them_with_one_slash()
        {
            Assert.Null(StepsRunDivergenceScreenshots.ToS3Uri(" ", "a.jpg"));
            Assert.Null(StepsRunDivergenceScreenshots.ToS3Uri("s3://b", null));
            Assert.Equal("s3://b/x/a.jpg", StepsRunDivergenceScreenshots.ToS3Uri("s3://b/x//", "//a.jpg"));
        }
    }
}
