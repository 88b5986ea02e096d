using CyvovelCommon.Player;
using Cyvovel.SapGui.Interfaces;
using Cyvovel.SapGui.UI_Connections.ConnectionObjects;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.Engine
{
    /// <summary>
    /// The engine as the example starts it, on the SAP GUI stand-in. The stand-in's SAP Logon
    /// process is shared by every run on the machine and left running.
    /// </summary>
    public class EngineFixture
    {
        public static readonly string Root = FindRoot();
        public static readonly string ExeFolder = Path.Combine(Root, "stubs", "SapGui", "bin", "exe");

        public RecorderLogic Recorder { get; private set; }
        public ISapGuiPlayer Player { get; private set; }

        /// <summary>A fresh registration of the engine.</summary>
        public ISapGuiPlayer Start()
        {
            Recorder = new RecorderLogic();
            Player = Program.Start(Recorder);
            return Player;
        }

        public static Script Logon(string user = "DEVELOPER", string password = "Welcome1", bool visual = false) => new Script
        {
            Visual = visual,
            Connection = new ConnectionSettings
            {
                SID = "S4D", ConnectionName = "S4D - Development", Client = "100", User = user, Password = password, Language = "EN",
                ExePath = Path.Combine(ExeFolder, "sapshcut.exe"), ExePathSapVisually = Path.Combine(ExeFolder, "saplogon.exe")
            }
        };

        /// <summary>Registers the engine and logs on; the connect result must pass.</summary>
        public async Task<ISapGuiPlayer> LoggedOn(Script script = null)
        {
            Start();
            Player.CloseApp();
            var result = await Program.Connect(Player, script ?? Logon());
            Assert.True(result.Status == InstructionRunStatus.Passed, result.ErrorMessage);
            Assert.False(string.IsNullOrEmpty(result.Screenshot));
            return Player;
        }

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "CyvovelSapGui.slnx"))) folder = folder.Parent;
            return folder.FullName;
        }
    }

    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture>
    {
    }
}
