// Stand-in for SAP GUI's scripting API (SAPFEWSELib): simple screen controls.
namespace SAPFEWSELib
{
    public class GuiLabel : GuiVComponent { }

    public class GuiTextField : GuiVComponent
    {
        internal GuiVComponent Lbl;
        public GuiVComponent LeftLabel => Lbl;
    }

    public class GuiCTextField : GuiTextField { }

    public class GuiPasswordField : GuiTextField { }

    public class GuiOkCodeField : GuiVComponent
    {
        public void PressF1() => Trip(() => Ses.Info2("Help", Tooltip != "" ? Tooltip : "Command field: enter a transaction code, /n<code> or /o<code>"), "M", "pressF1");
    }

    public class GuiButton : GuiVComponent
    {
        internal GuiVComponent Lbl;
        public GuiVComponent LeftLabel => Lbl;
        public void Press() => Trip(() => Ses.Act(this, D), "M", "press");
    }

    public class GuiCheckBox : GuiVComponent
    {
        internal GuiVComponent Lbl;
        internal bool On;
        public GuiVComponent LeftLabel => Lbl;
        public bool Selected { get => On; set { On = value; Sync?.Invoke(value ? "X" : ""); Rec("SP", "selected", value); } }
    }

    public class GuiRadioButton : GuiVComponent
    {
        internal GuiVComponent Lbl;
        internal bool On;
        public GuiVComponent LeftLabel => Lbl;
        public bool Selected { get => On; set { if (value) Select(); else On = false; } }
        public void Select() { foreach (GuiRadioButton r in GroupMembers) r.On = r == this; Rec("M", "select"); }
        public int CharHeight => 1;
        /// <summary>
        /// Character positions are pixel values divided by a fixed 8 by 20 cell in this stub, so
        /// left 96 gives CharLeft 12, and CharHeight is always 1.
        /// </summary>
        public int CharLeft => L / 8;
        public int CharTop => T / 20;
        public int CharWidth => W / 8;
        public bool Flushing => false;
        public bool IsLeftLabel => false;
        public GuiComponentCollection GroupMembers => new GuiComponentCollection(P.K.OfType<GuiRadioButton>().Where(r => r.D.group == D.group));
        public int GroupCount => GroupMembers.Count;
        public int GroupPos => GroupMembers.L.IndexOf(this) + 1;
    }

    public class GuiComboBox : GuiVComponent
    {
        public class Entry
        {
            public string Key { get; internal set; }
            public string Value { get; internal set; }
            public string key => Key;
            public string value => Value;
        }

        internal GuiVComponent Lbl;
        internal string K0;
        internal bool KeySpace;
        public GuiVComponent LeftLabel => Lbl;
        internal IEnumerable<Entry> All0 => (D.entries ?? new List<string[]>()).Select(e => new Entry { Key = e[0], Value = e[1] });
        public GuiCollection Entries => new GuiCollection(All0);

        public string Key
        {
            get => K0 ?? "";
            set { var e = All0.FirstOrDefault(x => x.Key == value) ?? throw Err("Entry not found: " + value, 613); K0 = e.Key; Rec("SP", "key", value); }
        }

        public string Value
        {
            get => All0.FirstOrDefault(x => x.Key == K0)?.Value ?? "";
            set { var e = All0.FirstOrDefault(x => x.Value == value) ?? throw Err("Entry not found: " + value, 613); K0 = e.Key; Rec("SP", "value", value); }
        }

        public override string Text { get => KeySpace && K0 != null ? K0 + " " + Value : Value; set => Value = value; }
        public void SetKeySpace() { KeySpace = true; Rec("M", "setKeySpace"); }
    }

    public class GuiStatusbar : GuiVComponent
    {
        internal string Mt = "", Mid = "", Mno = "";
        internal string[] Args = new string[0];
        public string MessageType => Mt;
        public string MessageId => Mid;
        public string MessageNumber => Mno;
        public string this[int i] => i >= 0 && i < Args.Length ? Args[i] : "";
        public void DoubleClick() => Show("Performance Assistant", "doubleClick");
        public void CreateSupportMessageClick() => Show("Create Support Message", "createSupportMessageClick");
        public void ServiceRequestClick() => Show("Service Request", "serviceRequestClick");

        /// <summary>Opens a popup about the current message (read before the round trip clears the status bar).</summary>
        private void Show(string title, string command) { var text = Text; Trip(() => Ses.Info2(title, text), "M", command); }

        internal void Set(string type, string text, string id = "", string no = "", params string[] args)
        {
            Mt = type ?? ""; Txt = text ?? ""; Mid = id ?? ""; Mno = no ?? ""; Args = args;
        }
    }

    public class GuiStatusBarLink : GuiVComponent
    {
        public void Press() => Trip(() => Ses.Act(this, D), "M", "press");
    }

    public class GuiScrollbar : GuiVComponent
    {
        internal Func<int> Get;
        internal Action<int> Put;
        internal Func<int> Max, Page;
        public int Minimum => 0;
        public int Maximum => Max();
        public int PageSize => Page();
        public int Range => Max() + 1;
        public int Position
        {
            get => Get();
            set
            {
                Put(Math.Max(0, Math.Min(value, Max())));
                if (!(P is GuiTableControl)) Rec("SP", "position", value);
            }
        }
    }

    public class GuiUtils : GuiVComponent
    {
        private readonly Dictionary<int, StreamWriter> _files = new Dictionary<int, StreamWriter>();
        public int OpenFile(string name) { var n = _files.Count == 0 ? 1 : _files.Keys.Max() + 1; _files[n] = new StreamWriter(name, true); return n; }
        public void CloseFile(int n) { _files[n].Dispose(); _files.Remove(n); }
        public void Write(int n, string text) => _files[n].Write(text);
        public void WriteLine(int n, string text) => _files[n].WriteLine(text);
    }
}
