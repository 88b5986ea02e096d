// Stand-in for SAP GUI's scripting API: GuiSession.GetObjectTree, the component tree as compact JSON.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SAPFEWSELib
{
    internal static class ObjectTree
    {
        private static readonly string[] Standard = { "Id", "Type", "Name", "Text" };

        /// <summary>{"children":[node]}: node = {"properties":{requested properties, Id first},"children":[...]}.</summary>
        internal static string Json(GuiComponent c, object props)
        {
            var names = (props as IEnumerable<object>)?.Select(p => p.ToString()).ToArray() ?? (props as string[]) ?? Standard;
            names = new[] { "Id" }.Concat(names.Where(n => n != "Id")).ToArray();
            return new JObject(new JProperty("children", new JArray(Node(c, names)))).ToString(Formatting.None);
        }

        private static JObject Node(GuiComponent c, string[] names)
        {
            var o = new JObject(new JProperty("properties", new JObject(names.Select(n => new JProperty(n, Prop(c, n))).Where(p => p.Value.Type != JTokenType.Null))));
            List<GuiComponent> kids;
            lock (GuiComponent.Gate) kids = c.Visible().ToList();
            if (kids.Count > 0 || (c is GuiTab t && ((GuiTabStrip)t.P).Sel == t)) o.Add("children", new JArray(kids.Select(k => Node(k, names))));
            return o;
        }

        private static JToken Prop(GuiComponent c, string name)
        {
            var v = c as GuiVComponent;
            switch (name.ToLower())
            {
                case "id": return c.Id;
                case "type": return c.Type;
                case "name": return c.Name;
                case "text": return v?.Text ?? "";
                case "value": return c is GuiComboBox cb ? cb.Value : v?.Text ?? "";
                case "subtype": return (c as GuiShell)?.SubType ?? "";
                case "iconname": return v?.IconName ?? "";
                case "tooltip": case "defaulttooltip": return v?.Tooltip ?? "";
                case "changeable": return v?.Changeable ?? false;
                case "containertype": return c.ContainerType;
                case "screenleft": return v?.ScreenLeft ?? 0;
                case "screentop": return v?.ScreenTop ?? 0;
                case "width": return v?.Width ?? 0;
                case "height": return v?.Height ?? 0;
                case "selected": return c is GuiCheckBox k ? k.Selected : c is GuiRadioButton r ? r.Selected : (JToken)null;
                default: return null;
            }
        }
    }
}
