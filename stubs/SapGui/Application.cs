// Stand-in for SAP GUI's scripting API (SAPFEWSELib, SapROTWr): application, connections and the running-object-table entry.
using System.Diagnostics;
using SAPFEWSELib;

namespace SAPFEWSELib
{
    public delegate void GuiHandleHandler(int sessionMainWindowHandle);
    public delegate void GuiErrorHandler(int errorId, string desc1, string desc2, string desc3, string desc4);

    public class GuiApplication
    {
        internal static readonly GuiApplication Instance = new GuiApplication();
        internal readonly List<GuiConnection> Cons = new List<GuiConnection>();

        public event GuiSessionHandler CreateSession;
        public event GuiSessionHandler DestroySession;
        public event GuiHandleHandler IgnoreSession;
        public event GuiErrorHandler Error;

        public int MajorVersion => 7700;
        public int Patchlevel => 3;

        public GuiComponentCollection Connections
        {
            // Reading Connections here also opens the connections that spool files request, which
            // SAP GUI's Connections property does not do.
            get { Spool.Take(this); return new GuiComponentCollection(Cons); }
        }

        internal IEnumerable<GuiSession> Sessions => Cons.SelectMany(c => c.K.Cast<GuiSession>());

        /// <summary>Opens the SAP Logon entry with this description (or system id) on its logon screen. With sync false it
        /// returns at once and the session appears a moment later.</summary>
        public GuiConnection OpenConnection(string description, object sync = null, object raise = null)
        {
            var sys = ScreenFile.Get().systems.FirstOrDefault(s => s.name == description || s.sid == description);
            if (sys == null)
            {
                Error?.Invoke(1, "SAP Logon connection entry not found", description, "", "");
                throw GuiComponent.Err("SAP Logon connection entry not found: " + description);
            }
            var con = new GuiConnection { Name = "con", Type = "GuiConnection", Sys = sys };
            lock (GuiComponent.Gate)
            {
                var n = 0;
                while (Cons.Any(c => c.Seg == "/app/con[" + n + "]")) n++;
                con.Seg = "/app/con[" + n + "]";
                Cons.Add(con);
            }
            if (sync is bool b && !b) Task.Delay(500).ContinueWith(_ => con.NewSession(null, null));
            else con.NewSession(null, null);
            return con;
        }

        internal void Created(GuiSession s) => CreateSession?.Invoke(s);
        internal void Destroyed(GuiSession s) => DestroySession?.Invoke(s);
    }

    public class GuiConnection : GuiComponent
    {
        internal SystemDef Sys;
        public override string Id => Seg;
        public GuiComponentCollection Children => new GuiComponentCollection(K);
        public GuiComponentCollection Sessions => new GuiComponentCollection(K);
        public string Description => Sys.name;

        /// <summary>A new session: on the logon screen, or (from a logged-on session) on the main menu or a transaction.</summary>
        internal GuiSession NewSession(GuiSession from, string tcode)
        {
            if (K.Count >= 6) { from?.Status("E", "Maximum number of sessions reached", "14", "008"); return null; }
            var n = 0;
            while (K.Any(s => s.Seg == "ses[" + n + "]")) n++;
            var s = new GuiSession { P = this, Seg = "ses[" + n + "]", Name = "ses[" + n + "]", Type = "GuiSession" };
            Add(s);
            s.Add(Builder.Window(s, null, 0));
            if (from == null) s.Go("LOGON", false);
            else
            {
                s.Client = from.Client; s.User = from.User; s.Lang = from.Lang;
                s.Go("SESSION_MANAGER", false);
                if (!string.IsNullOrEmpty(tcode)) s.Start(tcode);
            }
            GuiApplication.Instance.Created(s);
            return s;
        }

        public void CloseSession(string sessionId)
        {
            var s = K.Cast<GuiSession>().FirstOrDefault(x => x.Id == sessionId) ?? throw Err("Session not found: " + sessionId);
            Drop(s);
            s.Kill();
            GuiApplication.Instance.Destroyed(s);
            if (K.Count == 0) lock (Gate) GuiApplication.Instance.Cons.Remove(this);
        }

        public void CloseConnection()
        {
            foreach (var s in K.Cast<GuiSession>().ToList()) CloseSession(s.Id);
            lock (Gate) GuiApplication.Instance.Cons.Remove(this);
        }
    }

    /// <summary>Connection requests that the sapshcut stand-in leaves in a spool folder for the running application.</summary>
    internal static class Spool
    {
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "sapgui-standin", "spool");

        internal static void Take(GuiApplication app)
        {
            if (!Directory.Exists(Dir)) return;
            foreach (var file in Directory.GetFiles(Dir, "*.txt").OrderBy(f => f))
            {
                var args = new Dictionary<string, string>();
                foreach (var line in File.ReadAllLines(file))
                {
                    var i = line.IndexOf('=');
                    if (line.StartsWith("-") && i > 0) args[line.Substring(1, i - 1).ToLower()] = line.Substring(i + 1).Trim('"');
                    else if (!line.StartsWith("-") && line != "") args["desc"] = line.Trim('"');
                }
                File.Delete(file);
                string Arg(string k) => args.TryGetValue(k, out var v) ? v : "";
                var desc = Arg("system") != "" ? Arg("system") : Arg("sysname") != "" ? Arg("sysname") : Arg("desc");
                var con = app.OpenConnection(desc);
                var w = ((GuiSession)con.K[0]).Main;
                ((GuiVComponent)w.FindByName("RSYST-MANDT", "GuiTextField")).Text = Arg("client");
                ((GuiVComponent)w.FindByName("RSYST-BNAME", "GuiTextField")).Text = Arg("user");
                ((GuiVComponent)w.FindByName("RSYST-BCODE", "GuiPasswordField")).Text = Arg("pw");
                ((GuiVComponent)w.FindByName("RSYST-LANGU", "GuiTextField")).Text = Arg("language");
                if (Arg("user") != "") w.SendVKey(0);
            }
        }
    }
}

namespace SapROTWr
{
    /// <summary>The running-object-table entry "SAPGUI": present only while SAP Logon (a process named saplogon) runs.</summary>
    public class CSapROTWrapper
    {
        public object GetROTEntry(string name) =>
            name == "SAPGUI" && Process.GetProcessesByName("saplogon").Length > 0 ? new RotEntry() : null;
    }

    public class RotEntry
    {
        public GuiApplication GetScriptingEngine() => GuiApplication.Instance;
    }
}
