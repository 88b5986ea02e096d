using System;
using System.Collections.Generic;
using System.Linq;
using Cyvovel.SapGui.EnumsAndConst;

namespace Cyvovel.SapGui.PlayerLogic
{
    /// <summary>
    /// Turns a key combination such as ["Ctrl","S"] or ["Shift","F5"] into the SAP GUI virtual key
    /// number sent with SendVKey. Combinations SAP has no virtual key for give null; the caller then
    /// sends them as Windows keystrokes.
    /// </summary>
    public static class FKeyConverter
    {
        /// <summary>
        /// Ctrl shortcuts that SAP GUI has a virtual key for.
        /// </summary>
        private static readonly Dictionary<string, F_Key> CtrlKeys = new Dictionary<string, F_Key>(StringComparer.OrdinalIgnoreCase)
        {
            { "S", F_Key.F11 },
            { "E", F_Key.CtrlE },
            { "F", F_Key.CtrlF },
            { "/", F_Key.CtrlSlash },
            { "\\", F_Key.CtrlBackslash },
            { "N", F_Key.CtrlN },
            { "O", F_Key.CtrlO },
            { "X", F_Key.CtrlX },
            { "C", F_Key.CtrlC },
            { "V", F_Key.CtrlV },
            { "Z", F_Key.CtrlZ },
            { "PageUp", F_Key.CtrlPageUp },
            { "PgUp", F_Key.CtrlPageUp },
            { "PageDown", F_Key.CtrlPageDown },
            { "PgDn", F_Key.CtrlPageDown },
            { "G", F_Key.CtrlG },
            { "R", F_Key.CtrlR },
            { "P", F_Key.CtrlP },
        };

        /// <summary>
        /// Keys without modifier that SAP GUI has a virtual key for (besides F1-F12).
        /// </summary>
        private static readonly Dictionary<string, F_Key> PlainKeys = new Dictionary<string, F_Key>(StringComparer.OrdinalIgnoreCase)
        {
            { "Enter", F_Key.Enter },
            { "Return", F_Key.Enter },
            { "Esc", F_Key.F12 },
            { "Escape", F_Key.F12 },
            { "PageUp", F_Key.PageUp },
            { "PgUp", F_Key.PageUp },
            { "PageDown", F_Key.PageDown },
            { "PgDn", F_Key.PageDown },
        };

        public static int? GetFKeyCode(string[] keys)
        {
            if (keys == null || keys.Length == 0)
            {
                return null;
            }
            var parts = keys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).ToList();
            bool ctrl = RemoveModifier(parts, "Ctrl", "Control");
            bool shift = RemoveModifier(parts, "Shift");
            bool alt = RemoveModifier(parts, "Alt");
            if (alt || parts.Count != 1)
            {
                return null;
            }
            string key = parts[0];

            int functionKey = ParseFunctionKey(key);
            if (functionKey > 0)
            {
                // F1-F12 = 1-12, Shift 13-24, Ctrl 25-36, Ctrl+Shift 37-48.
                return functionKey + (shift ? 12 : 0) + (ctrl ? 24 : 0);
            }
            if (shift)
            {
                return null;
            }
            if (ctrl)
            {
                return CtrlKeys.TryGetValue(key, out var ctrlKey) ? (int)ctrlKey : null;
            }
            return PlainKeys.TryGetValue(key, out var plainKey) ? (int)plainKey : null;
        }

        private static bool RemoveModifier(List<string> parts, params string[] names)
        {
            return parts.RemoveAll(p => names.Any(n => string.Equals(p, n, StringComparison.OrdinalIgnoreCase))) > 0;
        }

        /// <summary>
        /// 1-12 for "F1"-"F12", else 0.
        /// </summary>
        private static int ParseFunctionKey(string key)
        {
            if (key.Length >= 2 && (key[0] == 'F' || key[0] == 'f') && int.TryParse(key.Substring(1), out int number) && number >= 1 && number <= 12)
            {
                return number;
            }
            return 0;
        }
    }
}
