// Stand-in for SAP GUI's scripting API (SAPFEWSELib): base component, visual component, containers and collections.
using System.Collections;
using System.Runtime.InteropServices;

namespace SAPFEWSELib
{
    public class GuiComponent
    {
        internal GuiComponent P;
        internal string Seg;
        internal Def D = new Def();
        internal readonly List<GuiComponent> K = new List<GuiComponent>();

        public virtual string Id => P == null ? Seg : P.Id + "/" + Seg;
        public string id => Id;
        public string Name { get; internal set; }
        public string Type { get; internal set; }
        public bool ContainerType => this is GuiContainer || this is GuiSession || this is GuiConnection;
        public dynamic Parent => P;

        internal GuiSession Ses { get { var c = this; while (c != null && !(c is GuiSession)) c = c.P; return (GuiSession)c; } }
        internal GuiFrameWindow Wnd { get { var c = this; while (c != null && !(c is GuiFrameWindow)) c = c.P; return (GuiFrameWindow)c; } }

        /// <summary>Queues a local change (no round trip), reported at the next round trip while recording.</summary>
        internal void Rec(params object[] cmd) => Ses?.Queue(this, new object[] { cmd });

        /// <summary>A user action that goes to the server: queued changes, StartRequest, the work, EndRequest.</summary>
        internal void Trip(Action work, params object[] cmd) { var s = Ses; if (s == null) work(); else s.RoundTrip(this, new object[] { cmd }, work); }

        internal static COMException Err(string msg, int code = unchecked((int)0x80004005)) => new COMException(msg, code);

        internal GuiComponent Find(string id)
        {
            var full = id.StartsWith("/app") ? id : (id.StartsWith("wnd[") && Ses != null ? Ses.Id : Id) + "/" + id.TrimStart('/');
            return All().FirstOrDefault(c => c.Id == full);
        }

        /// <summary>Guards the component lists: the engine reads them from background threads while a round trip changes them.</summary>
        internal static readonly object Gate = new object();

        internal void Add(GuiComponent c) { lock (Gate) K.Add(c); }
        internal void Drop(GuiComponent c) { lock (Gate) K.Remove(c); }
        internal IEnumerable<GuiComponent> All() { lock (Gate) return Walk().ToList(); }
        private IEnumerable<GuiComponent> Walk() { yield return this; foreach (var k in Visible()) foreach (var d in k.Walk()) yield return d; }
        internal virtual IEnumerable<GuiComponent> Visible() => K;
    }

    public class GuiVComponent : GuiComponent
    {
        internal string Txt;
        internal Action<string> Sync;
        internal int L, T, W = 120, H = 20;

        public virtual string Text { get => Txt ?? ""; set { Txt = value; Sync?.Invoke(value); Rec("SP", "text", value); } }
        public string Tooltip => D.tooltip ?? "";
        public string DefaultTooltip => D.tooltip ?? "";
        public string AccTooltip => D.tooltip ?? "";
        public string IconName => D.icon ?? "";
        public bool Changeable => D.changeable ?? true;
        public int Height => H;
        public int Width => W;
        public int ScreenLeft => L;
        public int ScreenTop => T;

        public void SetFocus()
        {
            var w = Wnd;
            if (w != null) w.Focus = this;
            Ses?.Focused(this);
        }

        /// <summary>
        /// Only a flag is set here; SAP GUI draws a red frame round the component.
        /// </summary>
        public bool Visualize(bool on, object innerObject = null) { Visualized = on; return true; }
        internal bool Visualized;
    }

    public class GuiContainer : GuiVComponent
    {
        public GuiComponentCollection Children => new GuiComponentCollection(Visible());

        public GuiComponent FindById(string id, object raise = null)
        {
            var r = Find(id);
            if (r == null && !(raise is bool b && !b)) throw Err("The control could not be found by id.", 619);
            return r;
        }

    }

    public class GuiComponentCollection : IEnumerable
    {
        internal List<GuiComponent> L;
        internal GuiComponentCollection(IEnumerable<GuiComponent> items) { lock (GuiComponent.Gate) L = items.ToList(); }
        public int Count => L.Count;
        public int Length => L.Count;
        public GuiComponent ElementAt(int i) => i >= 0 && i < L.Count ? L[i] : throw GuiComponent.Err("Index out of range", 613);
        public GuiComponent Item(object i) => ElementAt(Convert.ToInt32(i));
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public class GuiCollection : IEnumerable
    {
        internal List<object> L;
        internal GuiCollection(IEnumerable<object> items) { L = items.ToList(); }
        public int Count => L.Count;
        public int Length => L.Count;
        public dynamic ElementAt(int i) => i >= 0 && i < L.Count ? L[i] : throw GuiComponent.Err("Index out of range", 613);
        public dynamic Item(object i) => ElementAt(Convert.ToInt32(i));
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public interface ISapSessionTarget
    {
        GuiComponent FindById(string id, object raise = null);
    }

    /// <summary>Component type codes (the code uses only the member names).</summary>
    public enum GuiComponentType
    {
        GuiShell = 122,
    }

    /// <summary>A window handle: usable as an IntPtr and through new IntPtr(handle).</summary>
    public struct WindowHandle
    {
        private readonly int _h;
        internal WindowHandle(int h) { _h = h; }
        public static implicit operator int(WindowHandle h) => h._h;
        public static implicit operator IntPtr(WindowHandle h) => new IntPtr(h._h);
        public override string ToString() => _h.ToString();
    }
}
