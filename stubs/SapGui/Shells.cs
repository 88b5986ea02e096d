// Stand-in for SAP GUI's scripting API (SAPFEWSELib): shell controls (grid, tree, toolbar, text edit, HTML viewer, picture and others).
namespace SAPFEWSELib
{
    public class GuiGridView : GuiShell
    {
        internal List<List<string>> Data;
        internal int Row = -1, First;
        internal string Col = "", FirstCol, Sel = "";
        internal bool Modified;
        internal readonly HashSet<string> SelCols = new HashSet<string>();
        internal List<Def> Cols => D.columns;
        internal List<Def> Btns => D.buttons ?? new List<Def>();
        private int Ci(string col) => Cols.FindIndex(c => c.name == col) is var i && i >= 0 ? i : throw Err("Column not found: " + col, 613);
        private Def Cell(int row, string col) => row >= 0 && row < Data.Count ? Cols[Ci(col)] : throw Err("No such row number", 613);

        public string CurrentCellColumn { get => Col; set { Ci(value); Col = value; Rec("SP", "currentCellColumn", value); } }
        public int CurrentCellRow { get => Row; set { Cell(value, Cols[0].name); Row = value; Rec("SP", "currentCellRow", value); } }
        public string FirstVisibleColumn { get => FirstCol ?? Cols[0].name; set { Ci(value); FirstCol = value; Rec("SP", "firstVisibleColumn", value); } }
        public int FirstVisibleRow { get => First; set { First = Math.Max(0, Math.Min(value, Data.Count - 1)); Rec("SP", "firstVisibleRow", value); } }
        public int RowCount => Data.Count;
        public int VisibleRowCount => Math.Min(D.visible > 0 ? D.visible : 10, Data.Count - First);
        public GuiCollection ColumnOrder => new GuiCollection(Cols.Select(c => (object)c.name));
        public int ToolbarButtonCount => Btns.Count;
        public string SelectedRows { get => Sel; set { Sel = value; Rec("SP", "selectedRows", value); } }

        public dynamic GetColumnTitles(string column) => new[] { Cols[Ci(column)].title ?? "" };
        public string GetDisplayedColumnTitle(string column) => Cols[Ci(column)].title ?? "";
        public bool IsColumnKey(string column) => Cols[Ci(column)].@fixed;
        /// <summary>
        /// This always gives -1 in this stub, even after a toolbar button is pressed. SAP GUI gives
        /// the position of the focused button.
        /// </summary>
        public int GetToolbarFocusButton() => -1;
        public string GetToolbarButtonTooltip(int i) => Btns[i].tooltip ?? "";
        public string GetToolbarButtonId(int i) => Btns[i].id;
        public string GetCellValue(int row, string column) { Cell(row, column); return Data[row][Ci(column)]; }
        public string GetCellType(int row, string column) => Cell(row, column).subtype ?? "Normal";
        public string GetCellTooltip(int row, string column) => Cell(row, column).tooltip ?? "";
        public string GetCellIcon(int row, string column) => Cell(row, column).icon ?? "";
        public int GetCellLeft(int row, string column) { Cell(row, column); return 4 + 100 * Ci(column); }
        public int GetCellTop(int row, string column) { Cell(row, column); return row < First || row >= First + VisibleRowCount ? -1 : 44 + 20 * (row - First); }
        /// <summary>
        /// Cell width and height are fixed at 96 and 20 in this stub. SAP GUI reports the cell's
        /// real size on screen.
        /// </summary>
        public int GetCellWidth(int row, string column) { Cell(row, column); return 96; }
        public int GetCellHeight(int row, string column) { Cell(row, column); return 20; }

        public void SetCurrentCell(int row, string column) { Cell(row, column); Row = row; Col = column; Rec("M", "setCurrentCell", row, column); }
        public void ClickCurrentCell() => Trip(() => Ses.Act(this, Cell(Row, Col)), "M", "clickCurrentCell");
        public void DoubleClickCurrentCell() => Trip(() => Ses.Act(this, Cell(Row, Col)), "M", "doubleClickCurrentCell");
        public void PressButtonCurrentCell() => Trip(() => Ses.Act(this, Cell(Row, Col)), "M", "pressButtonCurrentCell");
        public void PressEnter() => Trip(() => Modified = false, "M", "pressEnter");
        public void TriggerModified() => Trip(() => Modified = false, "M", "triggerModified");

        public void PressF4()
        {
            var d = Cell(Row, Col);
            int r = Row, c = Ci(Col);
            Trip(() => Ses.Add(Builder.F4(Ses, new GuiCTextField { D = d, Sync = v => Data[r][c] = v }, Ses.K.Count)), "M", "pressF4");
        }

        public void ModifyCell(int row, string column, string value) { Cell(row, column); Data[row][Ci(column)] = value; Modified = true; Rec("M", "modifyCell", row, column, value); }
        public void ModifyCheckBox(int row, string column, bool value) { Cell(row, column); Data[row][Ci(column)] = value ? "X" : ""; Modified = true; Rec("M", "modifyCheckbox", row, column, value); }
        public void SelectAll() { Sel = Data.Count == 0 ? "" : "0-" + (Data.Count - 1); Rec("M", "selectAll"); }
        public void ClearSelection() { Sel = ""; Rec("M", "clearSelection"); }
        public void SelectColumn(string column) { Ci(column); SelCols.Add(column); Rec("M", "selectColumn", column); }
        public void DeselectColumn(string column) { SelCols.Remove(column); Rec("M", "deselectColumn", column); }

        public void DeleteRows(string rows)
        {
            var del = new HashSet<int>();
            foreach (var part in rows.Split(','))
            {
                var ab = part.Split('-').Select(int.Parse).ToArray();
                for (var i = ab[0]; i <= ab[ab.Length - 1]; i++) del.Add(i);
            }
            Data = Data.Where((r, i) => !del.Contains(i)).ToList();
            Rec("M", "deleteRows", rows);
        }

        public void PressToolbarButton(string id) { var b = Btn(id); Trip(() => Ses.Act(this, b), "M", "pressToolbarButton", id); }
        public void PressToolbarContextButton(string id) { var b = Btn(id); Trip(() => OpenMenu(b.menu), "M", "pressToolbarContextButton", id); }
        public void SelectContextMenuItem(string id) => Trip(() => MenuItem(id), "M", "selectContextMenuItem", id);
        public void ContextMenu() => Trip(() => OpenMenu(D.menu), "M", "contextMenu");
        private Def Btn(string id) => Btns.FirstOrDefault(b => b.id == id) ?? throw Err("Toolbar button not found: " + id, 613);
    }

    public class GuiTree : GuiShell
    {
        internal readonly Dictionary<string, bool> Exp = new Dictionary<string, bool>();
        internal readonly Dictionary<string, bool> Chk = new Dictionary<string, bool>();
        internal string Selected = "", Top0, SelKey = "", Focus0 = "";
        internal int HeaderWidth = 200;
        internal List<Def> Nodes => D.nodes;
        private Def Node(string key) => Nodes.FirstOrDefault(n => n.key == key) ?? throw Err("Node not found: " + key, 613);
        private IEnumerable<Def> Kids(string parent) => Nodes.Where(n => n.parent == parent);
        private int Depth(Def n) => n.parent == null ? 0 : 1 + Depth(Node(n.parent));

        /// <summary>Nodes currently shown: roots and the children of expanded nodes, in display order.</summary>
        private IEnumerable<Def> Shown(string parent = null) => Kids(parent).SelectMany(n => new[] { n }.Concat(Exp[n.key] ? Shown(n.key) : Enumerable.Empty<Def>()));

        /// <summary>
        /// This gives 2 for a tree with columns and 0 otherwise. SAP GUI also gives 1 for a list
        /// tree, which this stub never does.
        /// </summary>
        public int GetTreeType() => D.columns != null ? 2 : 0;
        /// <summary>
        /// This is always 0 in this stub, whatever the tree. SAP GUI reports the tree's own
        /// selection mode.
        /// </summary>
        public int GetSelectionMode() => 0;
        public int HierarchyHeaderWidth { get => HeaderWidth; set { HeaderWidth = value; Rec("SP", "hierarchyHeaderWidth", value); } }
        public string SelectedNode { get => Selected; set { Node(value); Selected = Focus0 = value; Rec("SP", "selectedNode", value); } }
        public string TopNode { get => Top0 ?? Nodes.FirstOrDefault()?.key ?? ""; set { Node(value); Top0 = value; Rec("SP", "topNode", value); } }
        public string SelectedItemNode() => SelKey;
        public string GetFocusedNodeKey() => Focus0;
        public string GetHierarchyTitle() => D.title ?? "";
        public string GetNodeTextByKey(string key) => key.Contains("?") ? "" : Node(key).text ?? "";
        public GuiCollection GetColumnNames() => new GuiCollection((D.columns ?? new List<Def>()).Select(c => (object)c.name).Concat(D.columns != null ? new object[] { "&Hierarchy" } : new object[0]));
        public GuiCollection GetAllNodeKeys() => new GuiCollection(Nodes.Select(n => (object)n.key));

        public string GetItemText(string key, string item)
        {
            var n = Node(key);
            var i = (D.columns ?? new List<Def>()).FindIndex(c => c.name == item);
            return i >= 0 && n.items != null && i < n.items.Count ? n.items[i] : n.text ?? "";
        }

        public string GetItemToolTip(string key, string item) => Node(key).tooltip ?? "";
        public string GetColumnTitleFromName(string name) => D.columns?.FirstOrDefault(c => c.name == name)?.title ?? "";
        public int GetNodeLeft(string key) => 4 + 16 * Depth(Node(key));
        public int GetNodeTop(string key) => Shown().ToList().FindIndex(n => n.key == key) is var i && i >= 0 ? 4 + 20 * i : -1;
        public int GetNodeWidth(string key) => GetNodeTop(key) < 0 ? 0 : 200;
        public int GetNodeHeight(string key) => GetNodeTop(key) < 0 ? 0 : 20;

        public void SelectNode(string key) { Node(key); Selected = Focus0 = key; Rec("M", "selectNode", key); }
        public void ExpandNode(string key) { Node(key); Trip(() => Exp[key] = true, "M", "expandNode", key); }
        public void CollapseNode(string key) { Node(key); Trip(() => Exp[key] = false, "M", "collapseNode", key); }
        private static readonly string[] KeyNames = { "F1", "F2", "F4", "Enter", "Delete", "Insert", "Up", "Down", "Left", "Right", "Home", "End", "PageUp", "PageDown", "Space" };
        public void PressKey(string key) { if (!KeyNames.Contains(key)) throw Err("Invalid key: " + key, 613); Trip(() => { if (Selected != "") Ses.Act(this, Node(Selected)); }, "M", "pressKey", key); }
        public void DoubleClickNode(string key) { var n = Node(key); Trip(() => Ses.Act(this, n), "M", "doubleClickNode", key); }
        public void DoubleClickItem(string key, string item) { var n = Node(key); Trip(() => Ses.Act(this, n), "M", "doubleClickItem", key, item); }
        public void ClickLink(string key, string item) { var n = Node(key); Trip(() => Ses.Act(this, n), "M", "clickLink", key, item); }
        public void PressButton(string key, string item) { var n = Node(key); Trip(() => Ses.Act(this, n), "M", "pressButton", key, item); }
        public void SelectItem(string key, string item) { Node(key); SelKey = Focus0 = key; Rec("M", "selectItem", key, item); }
        public void NodeContextMenu(string key) { Node(key); Trip(() => OpenMenu(D.menu), "M", "nodeContextMenu", key); }
        public void SelectContextMenuItem(string id) => Trip(() => MenuItem(id), "M", "selectContextMenuItem", id);
        public void ChangeCheckbox(string key, string item, bool value) { Node(key); Chk[key] = value; Rec("M", "changeCheckbox", key, item, value); }
    }

    public class GuiToolbarControl : GuiShell
    {
        internal List<Def> Btns => D.buttons ?? new List<Def>();
        private Def Btn(string id) => Btns.FirstOrDefault(b => b.id == id) ?? throw Err("Toolbar button not found: " + id, 613);
        internal int Fb = -1;
        public int FocusedButton => Fb;
        public int ButtonCount => Btns.Count;
        public string GetButtonText(int i) => Btns[i].text ?? "";
        public string GetButtonTooltip(int i) => Btns[i].tooltip ?? "";
        public string GetButtonType(int i) => Btns[i].subtype ?? "Button";
        public string GetButtonId(int i) => Btns[i].id;
        public void PressButton(string id) { var b = Btn(id); Fb = Btns.IndexOf(b); Trip(() => Ses.Act(this, b), "M", "pressButton", id); }
        public void PressContextButton(string id) { var b = Btn(id); Fb = Btns.IndexOf(b); Trip(() => OpenMenu(b.menu), "M", "pressContextButton", id); }
        public void SelectMenuItem(string id) => Trip(() => MenuItem(id), "M", "selectContextMenuItem", id);
    }

    public class GuiCalendar : GuiShell
    {
        public string FocusDate { get => Txt ?? DateTime.Today.ToString("yyyyMMdd"); set { Txt = value; Rec("SP", "focusDate", value); } }
    }

    public class GuiApoGrid : GuiShell
    {
        internal List<List<string>> Data;
        internal readonly HashSet<string> Sel = new HashSet<string>();
        internal int Row, Col, First, FirstCol;
        internal bool CutOn;
        public int RowCount => Data.Count;
        public int ColumnCount => D.columns.Count;
        public int FixedColumnsLeft => D.columns.Count(c => c.@fixed);
        public int CurrentCellColumn { get => Col; set { Col = value; Rec("SP", "currentCellColumn", value); } }
        public int CurrentCellRow { get => Row; set { Row = value; Rec("SP", "currentCellRow", value); } }
        public int FirstVisibleRow { get => First; set { First = value; Rec("SP", "firstVisibleRow", value); } }
        public int FirstVisibleColumn { get => FirstCol; set { FirstCol = value; Rec("SP", "firstVisibleColumn", value); } }
        public void PressEnter() => Trip(() => CutOn = false, "M", "pressEnter");

        /// <summary>A cell's text; row -1 is the column title line, rows above it do not exist.</summary>
        public string GetCellValue(int column, int row) =>
            column < 0 || column >= ColumnCount || row < -1 || row >= Data.Count ? throw Err("No such cell", 613) : row == -1 ? D.columns[column].title ?? "" : Data[row][column];

        public string SetCellValue(int column, int row, string value)
        {
            if (row < 0 || row >= Data.Count || column < 0 || column >= ColumnCount) throw Err("No such cell", 613);
            Data[row][column] = value;
            Rec("M", "setCellValue", column, row, value);
            return value;
        }

        public void SelectAll() { Pick("A"); Rec("M", "selectAll"); }
        public void ClearSelection() { Sel.Clear(); Rec("M", "clearSelection"); }
        public void Cut() { CutOn = true; Rec("M", "cut"); }
        public void CancelCut() { CutOn = false; Rec("M", "cancelCut"); }
        public void ShowContextMenu() => Trip(() => OpenMenu(D.menu), "M", "showContextMenu");
        public void SelectContextMenuItem(string id) => Trip(() => MenuItem(id), "M", "selectContextMenuItem", id);
        public void SelectContextMenuItemByText(string text) => Trip(() => MenuItem(text), "M", "selectContextMenuItemByText", text);
        public void SelectContextMenuItemByPosition(string pos) => Trip(() => MenuItem(D.menu[int.Parse(pos.Split('|')[0])].id), "M", "selectContextMenuItemByPosition", pos);
        public void SelectRow(int row) { Pick("R" + row); Rec("M", "selectRow", row); }
        public void DeselectRow(int row) { Sel.Remove("R" + row); Rec("M", "deselectRow", row); }
        public void SelectColumn(int col) { Pick("C" + col); Rec("M", "selectColumn", col); }
        public void DeselectColumn(int col) { Sel.Remove("C" + col); Rec("M", "deselectColumn", col); }
        public void SelectCell(int column, int row) { Pick(column + "," + row); Rec("M", "selectCell", column, row); }
        public void DeselectCell(int column, int row) { Sel.Remove(column + "," + row); Rec("M", "deselectCell", column, row); }
        public void DoubleClickCell(int column, int row) => Trip(() => { Col = column; Row = row; Ses.Act(this, D.columns[column]); }, "M", "doubleClickCell", column, row);
        public void ContextMenu(int column, int row) => Trip(() => { Col = column; Row = row; OpenMenu(D.menu); }, "M", "contextMenu", column, row);
        private void Pick(string what) => Sel.Add(what);
    }

    public class GuiBarChart : GuiShell
    {
        internal string Sent = "";
        public void SendData(string data) => Trip(() => Sent = data, "M", "sendData", data);
    }

    public class GuiHTMLViewer : GuiShell
    {
        public void ContextMenu() => Trip(() => OpenMenu(D.menu), "M", "contextMenu");

        /// <summary>A SAPEVENT from the page: runs the page link whose id is the event's URL.</summary>
        public void SapEvent(string frameName, string postData, string url) =>
            Trip(() => { var l = D.buttons?.FirstOrDefault(b => b.id == url); if (l != null) Ses.Act(this, l); }, "M", "sapEvent", frameName, postData, url);
    }

    public class GuiPicture : GuiShell
    {
        public void DoubleClickPictureArea(int x, int y) => Trip(() => Ses.Act(this, D), "M", "doubleClickPictureArea", x, y);
    }

    public class GuiTextedit : GuiShell
    {
        internal int SelStart, SelEnd;
        public void SetSelectionIndexes(int start, int end) { SelStart = start; SelEnd = end; Rec("M", "setSelectionIndexes", start, end); }
    }

    public class GuiStage : GuiShell
    {
        internal string Items = "";
        public void DoubleClick(string arg) => Trip(() => Ses.Act(this, D), "M", "doubleClick", arg);
        public void SelectItems(string items) { Items = items; Rec("M", "selectItems", items); }
    }

    public class GuiSplit : GuiShell { }
}
