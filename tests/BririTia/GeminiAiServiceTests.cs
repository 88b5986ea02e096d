using BririTia.Interfaces;
using BririTia.Models;
using BririTia.Services;
using GeminiStub;
using Xunit;

namespace Tests.BririTia
{
    public class GeminiAiServiceTests
    {
        /// <summary>
        /// This screen has two components, the material field and the Save button, so each request
        /// can be checked for naming the id of the one that matches the action.
        /// </summary>
        private const string Screen = "{\"children\":[{\"properties\":{\"Id\":\"/app/con[0]/ses[0]/wnd[0]\",\"Type\":\"GuiMainWindow\"},\"children\":[" +
            "{\"properties\":{\"Id\":\"/app/con[0]/ses[0]/wnd[0]/usr/ctxtRMMG1-MATNR\",\"Type\":\"GuiCTextField\",\"Name\":\"RMMG1-MATNR\",\"ToolTip\":\"Material\"}}," +
            "{\"properties\":{\"Id\":\"/app/con[0]/ses[0]/wnd[0]/tbar[0]/btn[11]\",\"Type\":\"GuiButton\",\"Name\":\"btn[11]\",\"ToolTip\":\"Save (Ctrl+S)\"}}]}]}";

        [Fact]
        public async Task Execution_request_and_file_analysis_name_the_matching_component_and_fail_with_a_code_when_the_endpoint_is_down()
        {
            AiSettings settings;
            using (var server = new GeminiStubServer(GeminiStubServer.FreePort()))
            {
                server.Start();
                settings = new AiSettings { BaseUrl = server.BaseUrl, ApiKey = "key" };
                var service = new GeminiAiService(settings);

                var asked = await service.AskWithPromptAsync(AiRequestType.SapGuiExecutionAnalysis,
                    new List<AiMessageContent> { AiMessageContent.Text("Action Description: Enter 'MAT-001' in Material\nJSON:" + Screen) },
                    "Create AI selectors as fallback in SAP GUI", CancellationToken.None);
                Assert.Equal(AiErrorCode.None, asked.ErrorCode);
                Assert.Contains("\"id\":\"/app/con[0]/ses[0]/wnd[0]/usr/ctxtRMMG1-MATNR\"", asked.Response);
                Assert.Contains("\"value\":\"MAT-001\"", asked.Response);

                var file = Path.GetTempFileName();
                File.WriteAllText(file, Screen);
                var analyzed = await service.AnalyzeFileAsync(new AiFileRequest { Type = AiRequestType.SapGuiExecutionAnalysis, Query = "Action Description: Press Save", FilePath = file }, CancellationToken.None);
                Assert.Equal(AiErrorCode.None, analyzed.ErrorCode);
                Assert.Contains("\"id\":\"/app/con[0]/ses[0]/wnd[0]/tbar[0]/btn[11]\"", analyzed.Response);

                // With the server stopped and the service still pointing at it, the next request
                // must fail. The service reports RequestFailed with a null response instead of
                // throwing.
                server.Stop();
                var down = await service.AnalyzeFileAsync(new AiFileRequest { Type = AiRequestType.SapGuiExecutionAnalysis, Query = "Press Save", FilePath = file }, CancellationToken.None);
                Assert.Equal(AiErrorCode.RequestFailed, down.ErrorCode);
                Assert.Null(down.Response);
            }
        }

        [Fact]
        public async Task Missing_file_and_request_type_without_prompt_are_error_codes()
        {
            // No stub server is started here, so both codes must come from checks made before any
            // request is sent.
            var service = new GeminiAiService(new AiSettings { BaseUrl = "http://127.0.0.1:9", ApiKey = "key" });
            var missing = await service.AnalyzeFileAsync(new AiFileRequest { Type = AiRequestType.SapGuiExecutionAnalysis, FilePath = "/no/such/file" }, CancellationToken.None);
            Assert.Equal(AiErrorCode.FileNotFound, missing.ErrorCode);
            // 999 is not a defined request type. The cast lets the call reach the service's
            // unknown-type branch.
            var unknown = await service.AskWithPromptAsync((AiRequestType)999, new List<AiMessageContent>(), "f", CancellationToken.None);
            Assert.Equal(AiErrorCode.UnknownRequestType, unknown.ErrorCode);
        }
    }
}
