// Stand-in for SAP GUI's scripting API (SAPFEWSELib): the rarer shell controls some playing handlers act on.
namespace SAPFEWSELib
{
    public class GuiAbapEditor : GuiShell
    {
        internal int First, Line;
        internal bool Caps;
        private List<string> Lines => Text.Split('\n').ToList();
        private void Put(List<string> lines) => Txt = string.Join("\n", lines);
        private void Edit(Func<string, string> f) { var l = Lines; l[Line] = f(l[Line]); Put(l); }

        public void SelectContextMenuItem(string id) => Trip(() => MenuItem(id), "M", "selectContextMenuItem", id);
        public void SortSelectedLines() { Put(Lines.OrderBy(x => x, StringComparer.Ordinal).ToList()); Rec("M", "sortSelectedLines"); }
        /// <summary>
        /// Commenting, uncommenting and tabbing touch only the cursor line in this stub, and
        /// sorting reorders the whole text, while SAP GUI acts on the selected lines.
        /// </summary>
        public void CommentSelectedLines() { Edit(x => "*" + x); Rec("M", "commentSelectedLines"); }
        public void UncommentSelectedLines() { Edit(x => x.StartsWith("*") ? x.Substring(1) : x); Rec("M", "uncommentSelectedLines"); }
        public void InsertTab() { Edit(x => "  " + x); Rec("M", "insertTab"); }

        public void InsertText(string text, int line, int column)
        {
            var l = Lines;
            while (l.Count < line) l.Add("");
            var i = Math.Max(0, line - 1);
            l[i] = l[i].PadRight(Math.Max(0, column - 1)).Insert(Math.Max(0, column - 1), Caps ? text.ToUpper() : text);
            Put(l);
            Line = i;
            Rec("M", "insertText", text, line, column);
        }

        public void SaveToFile(string path) { File.WriteAllText(path, Text); Rec("M", "saveToFile", path); }
        public void ScrollToLine(int line) { First = Line = Math.Max(0, Math.Min(line - 1, Lines.Count - 1)); Rec("M", "scrollToLine", line); }
        public void ToggleCapsLock() { Caps = !Caps; Rec("M", "toggleCapsLock"); }
    }

    public class GuiChart : GuiShell
    {
        internal readonly Dictionary<(int, int), (string, string)> Values = new Dictionary<(int, int), (string, string)>();
        public void ValueChange(int series, int point, string x, string y) { Values[(series, point)] = (x, y); Rec("M", "valueChange", series, point, x, y); }
    }

    public class GuiColorSelector : GuiShell
    {
        internal int Sel = -1;
        public void ChangeSelection(int index) => Trip(() => Sel = index, "M", "changeSelection", index);
    }

    public class GuiEAIViewer2D : GuiShell
    {
        public void AnnotationTextRequest(string text) => Trip(() => Txt = text, "M", "annotationTextRequest", text);
    }

    public class GuiInputFieldControl : GuiShell
    {
        public void Submit() => Trip(() => Ses.Act(this, D), "M", "submit");
    }

    public class GuiNetChart : GuiShell
    {
        internal string Sent = "";
        public void SendData(string data) => Trip(() => Sent = data, "M", "sendData", data);
    }

    public class GuiOfficeIntegration : GuiShell
    {
        internal readonly Dictionary<int, string> Docs = new Dictionary<int, string>();
        internal readonly Dictionary<int, string> Saved = new Dictionary<int, string>();
        public void SetDocument(int cookie, string document) { Docs[cookie] = document; Rec("M", "setDocument", cookie, document); }

        public void CloseDocument(int cookie, bool everything, bool saveChanges)
        {
            foreach (var c in everything ? Docs.Keys.ToList() : new List<int> { cookie })
            {
                if (saveChanges && Docs.ContainsKey(c)) Saved[c] = Docs[c];
                Docs.Remove(c);
            }
            Rec("M", "closeDocument", cookie, everything, saveChanges);
        }

        public void SaveDocument(int cookie, bool everything)
        {
            foreach (var c in everything ? Docs.Keys.ToList() : Docs.Keys.Where(k => k == cookie).ToList()) Saved[c] = Docs[c];
            Rec("M", "saveDocument", cookie, everything);
        }
    }

    public class GuiComboBoxControl : GuiShell
    {
        public void FireSelected() => Trip(() => Ses.Act(this, D), "M", "fireSelected");
    }
}
