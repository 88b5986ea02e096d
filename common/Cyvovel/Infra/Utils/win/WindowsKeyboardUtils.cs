using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvovel.Infra.Utils.win
{
    /// <summary>
    /// Sends a key chord (for example ["Ctrl","S"]) to a window: the window is brought to the
    /// foreground, the keys are pressed in the given order and released in reverse order.
    /// </summary>
    public static class WindowsKeyboardUtils
    {
        /// <summary>
        /// Flag for a key release; a flags value of 0 sends the key press.
        /// </summary>
        private const uint KEYEVENTF_KEYUP = 0x0002;
        /// <summary>
        /// Pause after bringing the window forward, so the focus change is in place before the
        /// first key goes out.
        /// </summary>
        private const int ForegroundDelayMs = 100;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// Lookup ignores case, so "ctrl" and "CTRL" both match; several aliases share one code.
        /// </summary>
        private static readonly Dictionary<string, byte> NamedKeys = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase)
        {
            { "Ctrl", 0x11 }, { "Control", 0x11 }, { "Shift", 0x10 }, { "Alt", 0x12 }, { "Win", 0x5B },
            { "Enter", 0x0D }, { "Return", 0x0D }, { "Tab", 0x09 }, { "Esc", 0x1B }, { "Escape", 0x1B },
            { "Backspace", 0x08 }, { "Delete", 0x2E }, { "Del", 0x2E }, { "Insert", 0x2D }, { "Ins", 0x2D },
            { "Home", 0x24 }, { "End", 0x23 }, { "PageUp", 0x21 }, { "PgUp", 0x21 }, { "PageDown", 0x22 }, { "PgDn", 0x22 },
            { "Up", 0x26 }, { "Down", 0x28 }, { "Left", 0x25 }, { "Right", 0x27 }, { "Space", 0x20 }
        };

        public static async Task<(bool, string)> SendKeyShortcutToWindow(IntPtr hwnd, string[] keys, CancellationToken token)
        {
            if (keys == null || keys.Length == 0)
            {
                return (false, "No keys to send");
            }

            // Every key is translated before anything is sent, so one unknown key fails the whole
            // chord with no key pressed.
            var virtualKeys = new List<byte>();
            foreach (var key in keys)
            {
                var virtualKey = ToVirtualKey(key);
                if (virtualKey == null)
                {
                    return (false, $"Unknown key: {key}");
                }
                virtualKeys.Add(virtualKey.Value);
            }

            try
            {
                token.ThrowIfCancellationRequested();
                // With IntPtr.Zero no window is activated and the keys go to whichever window has
                // focus.
                if (hwnd != IntPtr.Zero && !SetForegroundWindow(hwnd))
                {
                    return (false, "Could not activate the window");
                }
                await Task.Delay(ForegroundDelayMs, token);

                foreach (var virtualKey in virtualKeys)
                {
                    // ["Ctrl","Shift","S"] goes down as Ctrl, Shift, S and up as S, Shift, Ctrl.
                    // No cancellation check sits between press and release, so a cancel never
                    // leaves a key held down.
                    keybd_event(virtualKey, 0, 0, UIntPtr.Zero);
                }
                for (int i = virtualKeys.Count - 1; i >= 0; i--)
                {
                    keybd_event(virtualKeys[i], 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                }
                return (true, string.Empty);
            }
            catch (OperationCanceledException)
            {
                // A cancel, including one raised by Task.Delay, propagates instead of becoming a
                // (false, message) result.
                throw;
            }
            catch (Exception ex)
            {
                return (false, "Error sending keys: " + ex.Message);
            }
        }

        /// <summary>
        /// Null, blank and unknown names give null.
        /// </summary>
        private static byte? ToVirtualKey(string key)
        {
            var name = key?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (NamedKeys.TryGetValue(name, out var namedKey))
            {
                return namedKey;
            }
            // F1..F24 are 0x70..0x87.
            if ((name[0] == 'F' || name[0] == 'f') && int.TryParse(name.Substring(1), out var functionNumber) && functionNumber >= 1 && functionNumber <= 24)
            {
                // F5 gives 0x70 + 5 - 1 = 0x74; "f5" and "F05" give the same. F0, F25 and a lone
                // "F" fall through.
                return (byte)(0x70 + functionNumber - 1);
            }
            // Letters and digits use their upper-case character code.
            if (name.Length == 1 && char.IsLetterOrDigit(name[0]) && name[0] < 128)
            {
                // ASCII only: "a" gives 0x41 and "7" gives 0x37; a lone "F" ends up here as the
                // letter F.
                return (byte)char.ToUpperInvariant(name[0]);
            }
            return null;
        }
    }
}
