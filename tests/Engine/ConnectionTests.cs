using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.IoC;
using Cyvovel.SapGui.UI_Connections;
using CyvovelCommon.Player;
using Example;
using Xunit;

namespace Tests.Engine
{
    /// <summary>
    /// Shares the engine fixture with the other engine tests, and xUnit runs them one at a time.
    /// This class has no Dispose, so each test closes what it opened.
    /// </summary>
    [Collection("Engine")]
    public class ConnectionTests
    {
        private readonly EngineFixture engine;

        public ConnectionTests(EngineFixture engine) => this.engine = engine;

        [Fact]
        public async Task Logon_through_sapshcut_then_connect_attaches_to_the_open_session_and_closes_it()
        {
            var player = await engine.LoggedOn();

            // Attaches to the session that LoggedOn already opened.
            Assert.True(await player.Connect(false, null));
            Assert.True(player.IsConnectedToSap());
            // The id has the form "/app/con[n]/ses[n]", e.g. "/app/con[0]/ses[0]".
            Assert.Matches(@"^/app/con\[\d+\]/ses\[\d+\]$", player.GetCurrentSessionId());
            Assert.False(string.IsNullOrEmpty(player.GetCurrentSapScreenshot()));

            player.CloseApp();
            Assert.False(player.IsConnectedToSap());
            // After CloseApp there is no session left, so Connect returns false.
            Assert.False(await player.Connect(false, null));
        }

        [Fact]
        public async Task Logon_through_SAP_Logon_fills_the_logon_screen_and_the_connection_closes()
        {
            var player = await engine.LoggedOn(EngineFixture.Logon("TESTER", "Test1234", visual: true));
            Assert.True(player.IsConnectedToSap());

            IocContainer.Resolve<SapGuiConnectionHandler>().CloseConnection();
            Assert.False(player.IsConnectedToSap());
        }

        [Fact]
        public async Task Connection_errors_the_code_checks()
        {
            // The engine is started but not logged on. Program.Connect then plays each broken
            // script against it.
            var player = engine.Start();
            async Task<InstructionExecutePluginResult> Failed(Script script)
            {
                var result = await Program.Connect(player, script);
                Assert.Equal(InstructionRunStatus.Failed, result.Status);
                return result;
            }
            async Task<ErrorCodes> Fails(Script script) => (await Failed(script)).ErrorCode;

            var missing = EngineFixture.Logon();
            missing.Connection.ExePath = "/no/such/sapshcut.exe";
            Assert.Equal(ErrorCodes.SapGuiNotExistAtPath, await Fails(missing));

            var oldVersion = EngineFixture.Logon();
            // This file exists but is not the expected program, so the version check rejects it.
            oldVersion.Connection.ExePath = typeof(Program).Assembly.Location;
            Assert.Equal(ErrorCodes.SapGuiPatchVersion, await Fails(oldVersion));

            var fromFile = EngineFixture.Logon();
            // This SID asks for the connection to be read from a file, which is rejected here with
            // ConnectionFromFileInvalidDevMode.
            fromFile.Connection.SID = "TakeConnectionFromFile";
            Assert.Equal(ErrorCodes.ConnectionFromFileInvalidDevMode, await Fails(fromFile));

            var wrongPassword = await Failed(EngineFixture.Logon(password: "wrong"));
            Assert.Equal(ErrorCodes.CannotConnectSapGui, wrongPassword.ErrorCode);
            Assert.Contains("Name or password is incorrect", wrongPassword.ErrorMessage);

            // The visual executable reports major version 7700, build 3. A path that does not
            // exist reports no success.
            Assert.Equal((7700, 3, true), ValueTuple(player.GetSapGuiVersion(missing.Connection.ExePathSapVisually)));
            Assert.False(player.GetSapGuiVersion(missing.Connection.ExePath).isSucess);
        }

        [Fact]
        public async Task Logon_by_connection_name_passes_the_saved_name_as_it_is()
        {
            var byName = EngineFixture.Logon("TRAINER", "Train2024");
            // An empty SID makes the logon go by ConnectionName. The spaces, dash and "&" must
            // reach SAP unchanged.
            byName.Connection.SID = "";
            byName.Connection.ConnectionName = "S4T - Test & Training";
            byName.Connection.Client = "500";

            var player = await engine.LoggedOn(byName);
            Assert.Equal("S4T - Test & Training", IocContainer.Resolve<SapGuiConnectionHandler>().DescribeConnection());
            player.CloseApp();
        }

        /// <summary>
        /// Drops the version string so that only major, build and success are compared.
        /// </summary>
        private static (int, int, bool) ValueTuple((string version, int major, int build, bool ok) version) => (version.major, version.build, version.ok);
    }
}
