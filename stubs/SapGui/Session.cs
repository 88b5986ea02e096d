// Stand-in for SAP GUI's scripting API (SAPFEWSELib): the session, its info and its events.
using System.Text.RegularExpressions;

namespace SAPFEWSELib
{
    public delegate void GuiSessionHandler(GuiSession session);
    public delegate void GuiChangeHandler(GuiSession session, GuiComponent component, object commandArray);
    public delegate void GuiFocusHandler(GuiSession session, GuiVComponent control);
    public delegate void GuiProgressHandler(int percentage, string text);
    public delegate void GuiFunctionCodeHandler(GuiSession session, string functionCode);
    public delegate void GuiTextHandler(string param);
    public delegate void GuiSessionErrorHandler(GuiSession session, int errorId, string desc1, string desc2, string desc3, string desc4);

    public class GuiSession : GuiComponent, ISapSessionTarget
    {
        internal GuiConnection Con => (GuiConnection)P;
        internal string Client = "", User = "", Lang = "";
        internal bool Dead, Locked;
        internal readonly List<string> History = new List<string>();
        internal readonly List<string> Errors = new List<string>();
        private readonly List<(GuiComponent, object[])> _pending = new List<(GuiComponent, object[])>();
        private int _depth;

        public event GuiChangeHandler Change;
        public event GuiSessionHandler StartRequest;
        public event GuiSessionHandler EndRequest;
        public event GuiFocusHandler FocusChanged;
        /// <summary>
        /// ProgressIndicator, HistoryOpened, ContextMenu, AutomationFCode, Activated and
        /// AbapScriptingEvent are never raised by this stub, unlike SAP GUI.
        /// </summary>
        public event GuiProgressHandler ProgressIndicator;
        public event GuiFocusHandler HistoryOpened;
        public event GuiFocusHandler ContextMenu;
        public event GuiFunctionCodeHandler AutomationFCode;
        public event GuiSessionHandler Activated;
        public event GuiTextHandler AbapScriptingEvent;
        public event GuiSessionErrorHandler Error;
        public event GuiSessionHandler Destroy;

        public GuiFrameWindow ActiveWindow => (GuiFrameWindow)K.LastOrDefault() ?? throw Err("Action cannot be performed");
        public GuiSessionInfo Info => new GuiSessionInfo(this);
        /// <summary>
        /// Busy is always false while the session lives in this stub, whereas SAP GUI reports true
        /// during a running round trip.
        /// </summary>
        public bool Busy => Dead ? throw Err("The session is no longer available") : false;
        public bool Record { get; set; }
        public int TestToolMode { get; set; }
        public GuiComponentCollection Children => new GuiComponentCollection(K);
        public GuiCollection ErrorList => new GuiCollection(Errors);
        internal GuiMainWindow Main => (GuiMainWindow)K[0];
        internal Def Screen => Main.Screen;

        public GuiComponent FindById(string id, object raise = null)
        {
            var r = Find(id);
            if (r == null && !(raise is bool b && !b)) throw Err("The control could not be found by id: " + id, 619);
            return r;
        }

        /// <summary>Runs an OK code ("" = Enter) on the active window, as typed into the command field.</summary>
        public void SendCommand(string cmd)
        {
            if (!string.IsNullOrEmpty(cmd)) ((GuiVComponent)Main.Find("tbar[0]/okcd")).Text = cmd;
            ActiveWindow.SendVKey(0);
        }

        /// <summary>
        /// Only sets a flag in this stub, while SAP GUI blocks user input until UnlockSessionUI.
        /// </summary>
        public void LockSessionUI() => Locked = true;
        public void UnlockSessionUI() => Locked = false;

        public GuiCollection FindByPosition(int x, int y, object raise = null) =>
            new GuiCollection(ActiveWindow.All().OfType<GuiVComponent>().Where(c => x >= c.L && x < c.L + c.W && y >= c.T && y < c.T + c.H)
                .Reverse().Take(1).Select(c => (object)c.Id));

        public string GetObjectTree(string id, object props = null) => ObjectTree.Json(FindById(id), props);

        // ---- round trips and recording ----

        internal void Queue(GuiComponent c, object[] commandArray)
        {
            if (Record) _pending.Add((c, commandArray));
        }

        internal void RoundTrip(GuiComponent c, object[] commandArray, Action work)
        {
            if (_depth > 0) { work(); return; }
            _depth++;
            try
            {
                Queue(c, commandArray);
                var batch = _pending.ToList();
                _pending.Clear();
                if (Record)
                {
                    foreach (var (comp, command) in batch) Change?.Invoke(this, comp, command);
                    StartRequest?.Invoke(this);
                }
                Status("", "");
                var focus = (K.LastOrDefault() as GuiFrameWindow)?.Focus;
                work();
                // A new screen or popup puts the cursor on its first input field, as SAP GUI reports it.
                if (!Dead && (K.LastOrDefault() as GuiFrameWindow)?.Focus is GuiVComponent moved && moved != focus) Focused(moved);
                if (Record && !Dead) EndRequest?.Invoke(this);
            }
            finally { _depth--; }
        }

        internal void Focused(GuiVComponent c) => FocusChanged?.Invoke(this, c);

        internal void Status(string type, string text, string id = "", string no = "", params string[] args)
        {
            if (K.Count > 0 && Main.Find("sbar") is GuiStatusbar s) s.Set(type, text, id, no, args);
        }

        // ---- screen logic ----

        /// <summary>What a button, link or menu item does: close its popup, go to a screen, start a transaction, set the status bar.</summary>
        internal void Act(GuiComponent from, Def d)
        {
            if (d.std) { VKey(from.Wnd, d.vkey); return; }
            var message = d.message == null ? null : Fill(d.message);
            var popup = from.Wnd as GuiModalWindow;
            if (d.close && popup != null)
            {
                Drop(popup);
                if (popup.Target != null && d.icon == "B_OKAY" && popup.Focus is GuiLabel l && l.P?.Seg == "usr") popup.Target.Text = l.Text;
            }
            if (d.tcode != null && d.next == null) Start(d.tcode);
            if (d.next != null) Go(d.next);
            if (message != null) Status(d.msgtype ?? "S", message);
        }

        /// <summary>Replaces {relative id} in a message with that field's text on the main window.</summary>
        private string Fill(string message) =>
            Regex.Replace(message, @"\{([^}]+)\}", m => (Main.Find(m.Groups[1].Value) as GuiVComponent)?.Text ?? "");

        internal void Go(string name, bool keepHistory = true)
        {
            var d = ScreenFile.Get().Screen(name) ?? throw Err("Screen not in the screen file: " + name);
            if (d.modal)
            {
                Add(Builder.Window(this, d, K.Count));
                return;
            }
            lock (Gate) while (K.Count > 1) K.RemoveAt(K.Count - 1);
            if (d.logon) { Client = User = Lang = ""; History.Clear(); }
            if (keepHistory && Screen != null && !Screen.logon) History.Add(Screen.name);
            Builder.Fill(Main, d);
        }

        internal void Start(string tcode)
        {
            var d = ScreenFile.Get().Tcode(tcode);
            if (d == null) { Status("E", $"Transaction {tcode.ToUpper()} does not exist", "00", "343", tcode.ToUpper()); return; }
            History.Clear();
            History.Add("SESSION_MANAGER");
            Go(d.name, false);
        }

        internal void VKey(GuiFrameWindow w, int vkey)
        {
            var buttons = w.All().OfType<GuiButton>().Where(b => !b.D.std && b.D.vkey == vkey).ToList();
            if (w is GuiModalWindow popup)
            {
                if (vkey == 0 && popup.Target != null && popup.Focus is GuiLabel) vkey = 2;
                if (vkey == 2 && popup.Target != null && popup.Focus is GuiLabel l) { Drop(popup); popup.Target.Text = l.Text; }
                else if (buttons.Count > 0) Act(buttons[0], buttons[0].D);
                else if (vkey == 0 || vkey == 3 || vkey == 12 || vkey == 15) Drop(popup);
                else Status("E", "Function code cannot be selected", "00", "002");
                return;
            }
            var okcd = (GuiVComponent)w.Find("tbar[0]/okcd");
            if (vkey == 0 && okcd.Text != "")
            {
                var cmd = okcd.Text.Trim();
                okcd.Txt = "";
                Command(cmd);
            }
            else if (Screen.logon && (vkey == 0 || buttons.Count == 0)) { if (vkey == 0) Logon(); }
            else if (vkey == 0 && w.All().OfType<GuiTextField>().Any(f => f.D.required && f.Text == ""))
                Status("E", "Fill in all required entry fields", "00", "055");
            else if (buttons.Count > 0) Act(buttons[0], buttons[0].D);
            else if (vkey == 4) F4(w.Focus);
            else if (vkey == 3 || vkey == 12 || vkey == 15)
            {
                if (History.Count == 0) return;
                var back = History.Last();
                History.RemoveAt(History.Count - 1);
                Go(back, false);
            }
            else if (vkey != 0) Status("E", "Function code cannot be selected", "00", "002");
        }

        private void F4(GuiVComponent field)
        {
            if (!(field is GuiCTextField f) || !f.Changeable || f.D.f4 == null) { Status("S", "No input help is available", "00", "349"); return; }
            Add(Builder.F4(this, f, K.Count));
        }

        internal void CloseWindow(GuiFrameWindow w)
        {
            if (w is GuiModalWindow) Drop(w);
            else Con.CloseSession(Id);
        }

        internal void Command(string cmd)
        {
            var lc = cmd.ToLower();
            if (lc == "/nex") { Con.CloseConnection(); return; }
            if (lc == "/nend" || lc == "/i") { Con.CloseSession(Id); return; }
            if (Screen.logon) { Status("E", "Log on first", "00", "002"); return; }
            if (lc.StartsWith("/o")) { Con.NewSession(this, cmd.Substring(2)); return; }
            var tcode = lc.StartsWith("/n") ? cmd.Substring(2) : cmd;
            if (tcode == "") { History.Clear(); Go("SESSION_MANAGER", false); }
            else Start(tcode);
        }

        private void Logon()
        {
            var w = Main;
            string Field(string name) => w.All().OfType<GuiTextField>().FirstOrDefault(f => f.Name == name)?.Text.Trim() ?? "";
            var sys = Con.Sys;
            var client = Field("RSYST-MANDT");
            if (client == "") client = sys.clients[0];
            var user = sys.users.FirstOrDefault(u => string.Equals(u.user, Field("RSYST-BNAME"), StringComparison.OrdinalIgnoreCase));
            if (!sys.clients.Contains(client)) Fail($"Client {client} is not available in this system", "00", "150", client);
            else if (user == null || user.password != Field("RSYST-BCODE")) Fail("Name or password is incorrect (repeat logon)", "00", "152");
            else
            {
                Client = client;
                User = user.user.ToUpper();
                Lang = Field("RSYST-LANGU") is var l && l != "" ? l.ToUpper() : user.language;
                History.Clear();
                Go("SESSION_MANAGER", false);
                var others = GuiApplication.Instance.Sessions.Where(s => s != this && s.Con.Sys == sys && s.Client == Client && s.User == User);
                if (others.Any() && ScreenFile.Get().Screen("MULTI_LOGON") != null) Go("MULTI_LOGON");
            }
        }

        private void Fail(string text, string id, string no, params string[] args)
        {
            Errors.Add(text);
            Status("E", text, id, no, args);
            Error?.Invoke(this, 1, text, id, no, "");
        }

        /// <summary>An information popup showing the given text, closed with OK.</summary>
        internal void Info2(string title, string text) => Add(Builder.Message(this, title, text, K.Count));

        internal void Kill()
        {
            Dead = true;
            Destroy?.Invoke(this);
        }
    }

    public class GuiSessionInfo
    {
        private readonly GuiSession _s;
        internal GuiSessionInfo(GuiSession s) { _s = s; }
        /// <summary>
        /// In this stub the server name is the system id in lower case plus "app", not the server
        /// the session actually uses.
        /// </summary>
        public string ApplicationServer => _s.Con.Sys.sid.ToLower() + "app";
        public string Client => _s.Client;
        /// <summary>
        /// Codepages, round trips, flushes, response and interpretation times and the system number
        /// are fixed values in this stub, while SAP GUI reports measured or configured ones.
        /// </summary>
        public int Codepage => 4103;
        public int Flushes => 0;
        public string Group => "";
        public int GuiCodepage => 4110;
        public bool I18NMode => false;
        public int InterpretationTime => 0;
        public bool IsLowSpeedConnection => false;
        public string Language => _s.Lang;
        public string MessageServer => "";
        public string Program => _s.Screen.program ?? "";
        public int ResponseTime => 0;
        public int RoundTrips => 0;
        public int ScreenNumber => _s.Screen.number;
        public bool ScriptingModeReadOnly => false;
        public bool ScriptingModeRecordingDisabled => false;
        public int SessionNumber => int.Parse(Regex.Match(_s.Id, @"ses\[(\d+)\]").Groups[1].Value) + 1;
        public string SystemName => _s.Con.Sys.sid;
        public int SystemNumber => 0;
        public string SystemSessionId => _s.Id;
        public string Transaction => _s.Screen.tcode ?? "";
        public int UI_GUIDELINE => 1;
        public string User => _s.User;
    }
}
