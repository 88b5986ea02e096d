// Stand-in for SAP GUI's scripting API: the plain JSON screen file (systems and screens) the stand-in serves.
using Newtonsoft.Json;

namespace SAPFEWSELib
{
    /// <summary>One screen or component from the screen file. Fields unused by a kind stay null.</summary>
    internal class Def
    {
        public string id, type, name, text, tooltip, icon, label, subtype, group, key, next, message, msgtype, tcode, title, program;
        public int number, visible, vkey = -1;
        public bool? changeable;
        public bool selected, modal, close, logon, required;
        public List<Def> children, buttons, menu, nodes, columns;
        public List<string[]> entries;
        public List<List<string>> rows;
        public List<string> f4, items;
        public string parent;
        public bool expanded, checkbox, std, @fixed;
    }

    internal class SystemDef
    {
        public string sid, name;
        public List<string> clients;
        public List<UserDef> users;
    }

    internal class UserDef
    {
        public string user, password, language;
    }

    internal class ScreenFile
    {
        public List<SystemDef> systems;
        public List<Def> screens;

        private static ScreenFile _file;

        /// <summary>The screen file: SAPGUI_STANDIN_SCREENS, else screens.json beside the assembly.</summary>
        internal static ScreenFile Get()
        {
            if (_file != null) return _file;
            var path = Environment.GetEnvironmentVariable("SAPGUI_STANDIN_SCREENS");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetDirectoryName(typeof(ScreenFile).Assembly.Location), "screens.json");
            return _file = JsonConvert.DeserializeObject<ScreenFile>(File.ReadAllText(path));
        }

        internal Def Screen(string name) => screens.FirstOrDefault(s => s.name == name);
        internal Def Tcode(string tcode) => screens.FirstOrDefault(s => string.Equals(s.tcode, tcode, StringComparison.OrdinalIgnoreCase));
    }
}
