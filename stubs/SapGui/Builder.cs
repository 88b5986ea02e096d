// Stand-in for SAP GUI's scripting API: builds the component tree of a window from the screen file and lays it out.
using System.Text.RegularExpressions;

namespace SAPFEWSELib
{
    internal static class Builder
    {
        /// <summary>
        /// Any other type gets "txt" here; SAP GUI uses other prefixes, such as "tbl" for a table
        /// control and "tabs" for a tab strip.
        /// </summary>
        internal static string Prefix(string type) => type switch
        {
            "GuiCTextField" => "ctxt", "GuiPasswordField" => "pwd", "GuiCheckBox" => "chk", "GuiRadioButton" => "rad", "GuiComboBox" => "cmb",
            "GuiLabel" => "lbl", "GuiButton" => "btn", _ => "txt",
        };

        internal static GuiFrameWindow Window(GuiSession s, Def d, int n)
        {
            // Main windows are always 1024 by 768 and popups 600 by 400 at one place; SAP GUI
            // sizes and places windows by the screen and the desktop.
            GuiFrameWindow w = n == 0 ? new GuiMainWindow { Type = "GuiMainWindow", W = 1024, H = 768 }
                : (GuiFrameWindow)new GuiModalWindow { Type = "GuiModalWindow", L = 200, T = 150, W = 600, H = 400 };
            w.P = s;
            w.Seg = w.Name = "wnd[" + n + "]";
            if (d != null) Fill(w, d);
            return w;
        }

        /// <summary>Shows a screen in a window: title bar, toolbars with the command field, user area and status bar.</summary>
        internal static void Fill(GuiFrameWindow w, Def d)
        {
            lock (GuiComponent.Gate) Build(w, d);
        }

        private static void Build(GuiFrameWindow w, Def d)
        {
            w.K.Clear();
            w.Screen = d;
            w.D = d;
            w.Txt = d.title;
            int x = w.L, y = w.T;
            if (w is GuiMainWindow)
            {
                Make(w, new Def { id = "titl", type = "GuiTitlebar", text = d.title }, x, ref y);
                var std = new[] { (0, "B_OKAY", "Enter"), (11, "B_SAVE", "Save"), (3, "B_BACK", "Back"), (15, "B_EXIT", "Exit"), (12, "B_CANC", "Cancel") };
                Make(w, new Def
                {
                    id = "tbar[0]", type = "GuiToolbar",
                    children = new[] { new Def { id = "okcd", type = "GuiOkCodeField" } }
                        .Concat(std.Select(b => new Def { id = "btn[" + b.Item1 + "]", type = "GuiButton", vkey = b.Item1, icon = b.Item2, tooltip = b.Item3, std = true })).ToList(),
                }, x, ref y);
                Make(w, new Def { id = "tbar[1]", type = "GuiToolbar", children = d.buttons }, x, ref y);
                Make(w, new Def { id = "usr", type = "GuiUserArea", children = d.children }, x, ref y);
                y = w.T + w.H - 24;
                Make(w, new Def { id = "sbar", type = "GuiStatusbar" }, x, ref y);
            }
            else
            {
                y += 24;
                Make(w, new Def { id = "usr", type = "GuiUserArea", children = d.children }, x, ref y);
                y = Math.Max(y, w.T + w.H - 40);
                Make(w, new Def { id = "tbar[0]", type = "GuiToolbar", children = d.buttons }, x, ref y);
            }
            w.Focus = w.All().OfType<GuiVComponent>().FirstOrDefault(c => (c is GuiTextField || c is GuiComboBox) && c.Changeable && c.P?.Seg != "tbar[0]");
        }

        internal static GuiComponent Make(GuiComponent parent, Def d, int x, ref int y)
        {
            var type = d.type ?? "GuiTextField";
            GuiVComponent c = type switch
            {
                "GuiTextField" => new GuiTextField(), "GuiCTextField" => new GuiCTextField(), "GuiPasswordField" => new GuiPasswordField(),
                "GuiOkCodeField" => new GuiOkCodeField(), "GuiButton" => new GuiButton(), "GuiCheckBox" => new GuiCheckBox { On = d.selected },
                "GuiRadioButton" => new GuiRadioButton { On = d.selected }, "GuiComboBox" => new GuiComboBox { K0 = d.key ?? d.entries?.FirstOrDefault()?[0] },
                "GuiLabel" => new GuiLabel(), "GuiStatusbar" => new GuiStatusbar(), "GuiStatusBarLink" => new GuiStatusBarLink(),
                "GuiUserArea" => new GuiUserArea(), "GuiSimpleContainer" => new GuiSimpleContainer(), "GuiContainerShell" => new GuiContainerShell(),
                "GuiDialogShell" => new GuiDialogShell(), "GuiTabStrip" => new GuiTabStrip(), "GuiTab" => new GuiTab(), "GuiMenu" => new GuiMenu(),
                "GuiTableControl" => new GuiTableControl { Data = Copy(d.rows) }, "GuiScrollbar" => new GuiScrollbar(), "GuiUtils" => new GuiUtils(),
                "GuiStage" => new GuiStage(), "GuiToolbar" => new GuiContainer(),
                "GuiShell" => d.subtype switch
                {
                    "GridView" => new GuiGridView { Data = Copy(d.rows), Col = d.columns[0].name }, "Tree" => new GuiTree(), "Toolbar" => new GuiToolbarControl(),
                    "TextEdit" => new GuiTextedit(), "HTMLViewer" => new GuiHTMLViewer(), "Picture" => new GuiPicture(), "Calendar" => new GuiCalendar(),
                    "BarChart" => new GuiBarChart(), "ApoGrid" => new GuiApoGrid { Data = Copy(d.rows) }, "Splitter" => new GuiSplit(),
                    "AbapEditor" => new GuiAbapEditor(), "Chart" => new GuiChart(), "ColorSelector" => new GuiColorSelector(), "EAIViewer2D" => new GuiEAIViewer2D(),
                    "InputFieldControl" => new GuiInputFieldControl(), "NetChart" => new GuiNetChart(), "OfficeIntegration" => new GuiOfficeIntegration(),
                    "ComboBoxControl" => new GuiComboBoxControl(), _ => new GuiShell(),
                },
                _ => type.EndsWith("bar") ? new GuiVComponent() : new GuiContainer(),
            };
            if (d.label != null)
            {
                var l = (GuiVComponent)Make(parent, new Def { id = "lbl" + Name(d), name = "lbl" + Name(d), type = "GuiLabel", text = d.label }, x, ref y);
                y -= 24;
                x += 160;
                c.GetType().GetField("Lbl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(c, l);
            }
            c.P = parent;
            c.Seg = d.id;
            c.Name = Name(d);
            c.Type = type;
            c.D = d;
            c.Txt = d.text;
            c.L = x;
            c.T = y;
            parent.K.Add(c);
            if (c is GuiTree tree)
                foreach (var n in d.nodes) { tree.Exp[n.key] = n.expanded; tree.Chk[n.key] = n.selected; }
            var top = y;
            if (c is GuiContainer && !(c is GuiShell) && d.children != null)
            {
                int cx = x + 10, cy = y + (c is GuiTabStrip ? 24 : 4);
                foreach (var k in d.children)
                {
                    var kid = (GuiVComponent)Make(c, k, cx, ref cy);
                    if (c is GuiTabStrip ts)
                    {
                        ts.Sel ??= (GuiTab)kid;
                        if (k.selected) ts.Sel = (GuiTab)kid;
                        kid.T = y; kid.H = 22; kid.W = 100; cx += 104; cy = y + 24;
                    }
                    if (parent is GuiContainer && c.Type == "GuiToolbar" && c.P is GuiFrameWindow) { kid.T = y; kid.W = kid is GuiOkCodeField ? 200 : 24; cx += kid.W + 4; cy = y; }
                }
                var y0 = y;
                y = Math.Max(cy, c is GuiTabStrip ? c.K.Max(t => t.K.Select(k => ((GuiVComponent)k).T + ((GuiVComponent)k).H).DefaultIfEmpty(y0 + 24).Max()) : cy);
                c.W = Math.Max(c.W, 600);
            }
            c.H = c is GuiTableControl t ? 20 * (t.Page + 1) : c is GuiShell ? (d.subtype == "Tree" ? 20 * d.nodes.Count + 24 : 24 + 20 * Math.Max(1, Math.Min(d.visible > 0 ? d.visible : 10, d.rows?.Count ?? 4)))
                : c is GuiContainer ? Math.Max(24, y - top) : 20;
            if (c is GuiShell || c is GuiTableControl) c.W = 600;
            if (!(c is GuiContainer) || c is GuiShell) y = top + c.H + 4;
            if (c.Type == "GuiToolbar") { c.H = 24; y = top + 26; }
            if (parent is GuiFrameWindow w) c.W = w.W;
            return c;
        }

        private static List<List<string>> Copy(List<List<string>> rows) => rows?.Select(r => r.ToList()).ToList() ?? new List<List<string>>();

        /// <summary>Name from the id segment: the type prefix is dropped ("txtRSYST-BNAME" gives "RSYST-BNAME"; "btn[0]" stays).</summary>
        private static string Name(Def d)
        {
            var m = Regex.Match(d.id, @"^[a-z]+([A-Z0-9_%&/].*)$");
            return d.name ?? (m.Success ? m.Groups[1].Value : d.id);
        }

        /// <summary>The value help popup of a field: a list of its values (rows 3.. under headers), OK and Cancel.</summary>
        internal static GuiModalWindow F4(GuiSession s, GuiVComponent target, int n)
        {
            var rows = new List<Def> { new Def { id = "lbl[1,1]", type = "GuiLabel", text = target.D.label ?? target.D.name ?? "Value" } };
            rows.AddRange(target.D.f4.Select((v, i) => new Def { id = "lbl[1," + (i + 3) + "]", type = "GuiLabel", text = v }));
            var w = (GuiModalWindow)Window(s, new Def { title = "Restrict Value Range", children = rows, buttons = Buttons(true) }, n);
            w.Target = target;
            return w;
        }

        /// <summary>A popup showing a text, closed with OK.</summary>
        internal static GuiModalWindow Message(GuiSession s, string title, string text, int n) =>
            (GuiModalWindow)Window(s, new Def { title = title, children = new List<Def> { new Def { id = "lbl[1,1]", type = "GuiLabel", text = text } }, buttons = Buttons(false) }, n);

        private static List<Def> Buttons(bool cancel) =>
            new[] { new Def { id = "btn[0]", type = "GuiButton", icon = "B_OKAY", tooltip = "Continue (Enter)", vkey = 0, close = true } }
                .Concat(cancel ? new[] { new Def { id = "btn[12]", type = "GuiButton", icon = "B_CANC", tooltip = "Cancel (F12)", vkey = 12, close = true } } : new Def[0]).ToList();
    }
}
