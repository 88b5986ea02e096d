// Stand-in for SAP GUI's scripting API (SAPFEWSELib): windows and containers.
namespace SAPFEWSELib
{
    public class GuiFrameWindow : GuiContainer
    {
        private static int _nextHandle = 0x10010;
        internal readonly int Hwnd = System.Threading.Interlocked.Increment(ref _nextHandle);
        internal GuiVComponent Focus;
        internal Def Screen;

        /// <summary>
        /// Handle is a counter that starts above a fixed base and rises per window in this stub,
        /// not the operating-system window handle SAP GUI returns.
        /// </summary>
        public WindowHandle Handle => new WindowHandle(Hwnd);
        public GuiVComponent SystemFocus => Focus;
        public GuiVComponent GuiFocus => Focus;

        public GuiComponent FindByName(string name, string type) =>
            Named(name, type).FirstOrDefault() ?? throw Err($"The control could not be found by name: {name} {type}", 619);

        public GuiComponentCollection FindAllByName(string name, string type) => new GuiComponentCollection(Named(name, type));

        private IEnumerable<GuiComponent> Named(string name, string type) =>
            All().Where(c => c.Name == name && (string.IsNullOrEmpty(type) || c.Type == type));

        /// <summary>
        /// Maximize only records the call in this stub and leaves the window unchanged, unlike SAP
        /// GUI.
        /// </summary>
        public void Maximize() => Rec("M", "maximize");
        public void SendVKey(int vkey) => Trip(() => Ses.VKey(this, vkey), "M", "sendVKey", vkey);
        public void Close() => Trip(() => Ses.CloseWindow(this), "M", "close");
    }

    public class GuiMainWindow : GuiFrameWindow
    {
        /// <summary>
        /// These four always report true in this stub and cannot be set, whereas SAP GUI reflects
        /// and changes the bars' actual visibility.
        /// </summary>
        public bool ButtonbarVisible => true;
        public bool StatusbarVisible => true;
        public bool TitlebarVisible => true;
        public bool ToolbarVisible => true;
    }

    public class GuiModalWindow : GuiFrameWindow
    {
        internal GuiVComponent Target;
        public string PopupDialogText => All().OfType<GuiLabel>().FirstOrDefault()?.Text ?? "";
        public bool IsPopupDialog => Find("usr")?.K.All(c => c is GuiLabel) ?? false;
    }

    public class GuiUserArea : GuiContainer
    {
        public GuiComponent FindByLabel(string text, string type) =>
            All().OfType<GuiVComponent>().FirstOrDefault(c => c.Type == type && (c as GuiTextField)?.LeftLabel?.Text == text)
            ?? throw Err("The control could not be found by label: " + text, 619);
    }

    public class GuiSimpleContainer : GuiContainer
    {
        public int LoopRowCount => D.rows?.Count ?? 0;
        public int LoopCurrentRow => 0;
        public int LoopCurrentColCount => D.columns?.Count ?? 0;
        public int LoopCurrentCol => 0;
        public int LoopColCount => D.columns?.Count ?? 0;
        public bool IsStepLoopInTableStructure => false;
        public bool IsStepLoop => D.rows != null;
        public bool IsListElement => false;
    }

    public class GuiContainerShell : GuiContainer
    {
        public string AccDescription => D.tooltip ?? Text;
    }

    public class GuiDialogShell : GuiContainer
    {
        public string Title => Text;
        public void Close() => Trip(() => P.Drop(this), "M", "close");
    }


    public class GuiTabStrip : GuiContainer
    {
        internal GuiTab Sel;
    }

    public class GuiTab : GuiContainer
    {
        internal override IEnumerable<GuiComponent> Visible() => ((GuiTabStrip)P).Sel == this ? K : Enumerable.Empty<GuiComponent>();
        public void Select() => Trip(() => ((GuiTabStrip)P).Sel = this, "M", "select");
        public void ScrollToLeft() => Rec("M", "scrollToLeft");
    }

    public class GuiMenu : GuiContainer
    {
        public void Select() => Trip(() => Ses.Act(this, D), "M", "select");
    }

    public class GuiContextMenu : GuiMenu { }

    public class GuiShell : GuiContainer
    {
        internal GuiContextMenu Cm;
        public string SubType => D.subtype ?? "";
        public GuiContextMenu CurrentContextMenu => Cm;

        /// <summary>Opens the shell's context menu (items from the screen file's "menu").</summary>
        internal void OpenMenu(List<Def> items)
        {
            Cm = new GuiContextMenu { P = this, Seg = "menu", Name = "menu", Type = "GuiContextMenu", D = new Def { menu = items ?? new List<Def>() } };
            foreach (var m in Cm.D.menu) Cm.K.Add(new GuiMenu { P = Cm, Seg = "menu[" + Cm.K.Count + "]", Name = m.id, Type = "GuiMenu", Txt = m.text, D = m });
        }

        /// <summary>Runs an item of the open context menu (or of the shell's own menu).</summary>
        internal void MenuItem(string id)
        {
            var m = (Cm?.D.menu ?? D.menu ?? new List<Def>()).FirstOrDefault(x => x.id == id || x.text == id) ?? throw Err("Menu name does not exist: " + id, 613);
            Cm = null;
            Ses.Act(this, m);
        }
    }
}
