using Cyvovel.Infra.Data.Enums;
using CyvovelCommon.Player;
using Example;
using Xunit;

namespace Tests.Engine
{
    [Collection("Engine")]
    public class ConnectionTests
    {
        private readonly EngineFixture engine;

        public ConnectionTests(EngineFixture engine) => this.engine = engine;

        [Fact]
        public async Task Logon_through_sapshcut_attaches_and_closes()
        {
            var player = await engine.LoggedOn();
            Assert.True(player.IsConnectedToSap());
            Assert.Equal("/app/con[0]/ses[0]", player.GetCurrentSessionId().Substring(0, 18));
            Assert.False(string.IsNullOrEmpty(player.GetCurrentSapScreenshot()));

            player.CloseApp();
            Assert.False(player.IsConnectedToSap());
        }
    }
}
