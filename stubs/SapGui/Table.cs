// Stand-in for SAP GUI's scripting API (SAPFEWSELib): table control, its rows, columns and cells.
namespace SAPFEWSELib
{
    public class GuiTableControl : GuiVComponent
    {
        internal List<List<string>> Data;
        internal int Top;
        internal readonly HashSet<int> Sel = new HashSet<int>();
        internal readonly HashSet<int> SelCols = new HashSet<int>();
        internal List<Def> Cols => D.columns;
        internal int Page => D.visible > 0 ? D.visible : 5;
        private int Shown => Math.Max(0, Math.Min(Page, Data.Count - Top));

        public int RowCount => Data.Count;
        public GuiScrollbar VerticalScrollbar => new GuiScrollbar
        {
            P = this, Seg = "verticalScrollbar", Name = "verticalScrollbar", Type = "GuiScrollbar",
            Get = () => Top, Max = () => Math.Max(0, Data.Count - 1), Page = () => Page,
            Put = v => Trip(() => Top = v, "SP", "verticalScrollbar", v),
        };
        /// <summary>
        /// The horizontal bar never moves in this stub: its position and maximum stay 0, and
        /// setting it only records the call. In SAP GUI it scrolls the columns.
        /// </summary>
        public GuiScrollbar HorizontalScrollbar => new GuiScrollbar
        {
            P = this, Seg = "horizontalScrollbar", Name = "horizontalScrollbar", Type = "GuiScrollbar",
            Get = () => 0, Max = () => 0, Page = () => Cols.Count, Put = v => Rec("SP", "horizontalScrollbar", v),
        };
        public GuiCollection Columns => new GuiCollection(Cols.Select((c, i) => (object)new GuiTableColumn(this, i)));
        public GuiCollection Rows => new GuiCollection(Enumerable.Range(0, Shown).Select(r => (object)new GuiTableRow(this, Top + r)));

        public GuiVComponent GetCell(int row, int column) =>
            row >= 0 && row < Shown && column >= 0 && column < Cols.Count ? Cell(column, row) : throw Err("No such cell", 613);

        public GuiTableRow GetAbsoluteRow(int row) => row >= 0 && row < Data.Count ? new GuiTableRow(this, row) : throw Err("No such row number", 613);
        public void DeselectAllColumns() { SelCols.Clear(); Rec("M", "deselectAllColumns"); }
        public void SelectAllColumns() { SelCols.UnionWith(Enumerable.Range(0, Cols.Count)); Rec("M", "selectAllColumns"); }
        public void ConfigureLayout() => Trip(() => Ses.Info2("Table Settings", string.Join(", ", Cols.Select(c => c.title))), "M", "configureLayout");

        internal override IEnumerable<GuiComponent> Visible() =>
            Enumerable.Range(0, Shown).SelectMany(r => Enumerable.Range(0, Cols.Count).Select(c => (GuiComponent)Cell(c, r)));

        /// <summary>The cell at a column and a visible row, bound to the table's data.</summary>
        internal GuiVComponent Cell(int col, int row)
        {
            var d = Cols[col];
            var abs = Top + row;
            var type = d.type ?? "GuiTextField";
            GuiVComponent c = type == "GuiCheckBox" ? new GuiCheckBox { On = Data[abs][col] == "X" } : type == "GuiCTextField" ? new GuiCTextField() : new GuiTextField();
            c.P = this;
            c.Seg = Builder.Prefix(type) + d.name + "[" + col + "," + row + "]";
            c.Name = d.name;
            c.Type = type;
            c.D = d;
            c.Txt = type == "GuiCheckBox" ? "" : Data[abs][col];
            c.Sync = v => Data[abs][col] = v;
            c.L = L + 4 + 100 * col;
            c.T = T + 20 * (row + 1);
            c.W = 96;
            return c;
        }
    }

    public class GuiTableColumn : GuiComponentCollection
    {
        private readonly GuiTableControl _t;
        private readonly int _i;
        internal GuiTableColumn(GuiTableControl t, int i) : base(t.Visible().Where((c, n) => n % t.Cols.Count == i)) { _t = t; _i = i; }
        // A column without a title answers null, as the scripting API hands an empty title over.
        public string Title => _t.Cols[_i].title;
        public bool Fixed => _t.Cols[_i].@fixed;
        public string IconName => _t.Cols[_i].icon ?? "";
        public string Tooltip => _t.Cols[_i].tooltip ?? "";
        public string DefaultTooltip => _t.Cols[_i].tooltip ?? "";

        public bool Selected
        {
            get => _t.SelCols.Contains(_i);
            set
            {
                if (value) _t.SelCols.Add(_i); else _t.SelCols.Remove(_i);
                _t.Ses?.Queue(_t, new object[] { new object[] { "SP", "columns" }, new object[] { "M", "elementAt", _i }, new object[] { "SP", "selected", value } });
            }
        }
    }

    public class GuiTableRow : GuiComponentCollection
    {
        private readonly GuiTableControl _t;
        private readonly int _r;
        internal GuiTableRow(GuiTableControl t, int r)
            : base(r >= t.Top && r < t.Top + t.Page ? t.Cols.Select((c, i) => (GuiComponent)t.Cell(i, r - t.Top)) : Enumerable.Empty<GuiComponent>()) { _t = t; _r = r; }

        public bool Selected
        {
            get => _t.Sel.Contains(_r);
            set
            {
                if (value) _t.Sel.Add(_r); else _t.Sel.Remove(_r);
                _t.Ses?.Queue(_t, new object[] { new object[] { "M", "getAbsoluteRow", _r }, new object[] { "SP", "selected", value } });
            }
        }
    }
}
