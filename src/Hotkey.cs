/*
 * Turns a text hotkey such as "Ctrl+Shift+K" into Win32 modifier flags and a virtual-key code,
 * then registers it system-wide for a window through user32. TryParse logs and returns null on any
 * bad input, so every Hotkey instance holds at least one modifier and a recognised key. Register
 * and Unregister pass the same fixed Id, so Unregister on the same handle removes what Register
 * added.
 */
using System;
using System.Runtime.InteropServices;

namespace TinyShell
{
    internal sealed class Hotkey
    {
        public const int Id = 1;

        public uint Modifiers { get; }
        public uint VirtualKey { get; }
        public string Text { get; }

        private Hotkey(uint modifiers, uint virtualKey, string text)
        {
            Modifiers = modifiers;
            VirtualKey = virtualKey;
            Text = text;
        }

        /// <summary>
        /// Splits on '+', drops empty pieces and matches case-insensitively. For example, "ctrl +
        /// shift + k" gives mods 0x0002 | 0x0004 = 0x0006 and the key "k". Because empty pieces
        /// vanish, '+' can never be the main key. A second non-modifier part, no modifier, no key
        /// or an unknown key each return null, while a repeated modifier just ORs in again.
        /// </summary>
        public static Hotkey? TryParse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008;
            uint mods = 0;
            string key = string.Empty;
            foreach (var raw in text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var part = raw.Trim();
                switch (part.ToLowerInvariant())
                {
                    case "ctrl" or "control": mods |= ModControl; break;
                    case "alt": mods |= ModAlt; break;
                    case "shift": mods |= ModShift; break;
                    case "meta" or "windows" or "win": mods |= ModWin; break;
                    default:
                        if (key.Length > 0) { Log.Write("hotkey 解析失败（出现多个主键）：" + text); return null; }
                        key = part;
                        break;
                }
            }
            if (mods == 0 || key.Length == 0) { Log.Write("hotkey 解析失败（需要至少一个修饰键和一个主键）：" + text); return null; }
            var virtualKey = KeyToVirtualKey(key);
            if (virtualKey == 0) { Log.Write("hotkey 解析失败（不认识的主键 " + key + "）：" + text); return null; }
            return new Hotkey(mods, virtualKey, text.Trim());
        }

        private static uint KeyToVirtualKey(string key)
        {
            if (key.Length == 1)
            {
                var c = char.ToUpperInvariant(key[0]);
                // Letters and digits map onto contiguous code ranges after upper-casing: 'k' gives
                // 0x41 + 10 = 0x4B, and '7' gives 0x30 + 7 = 0x37.
                if (c is >= 'A' and <= 'Z') return 0x41 + (uint)(c - 'A');
                if (c is >= '0' and <= '9') return 0x30 + (uint)(c - '0');
                return c switch
                {
                    '`' => 0xC0,
                    '-' => 0xBD,
                    '=' => 0xBB,
                    ';' => 0xBA,
                    ',' => 0xBC,
                    '.' => 0xBE,
                    _ => 0
                };
            }
            // F1–F24 count up from 0x70: "F5" gives 0x70 + 5 − 1 = 0x74. "F0" or "F25" fail the
            // range check, fall through to the name table and get 0.
            if (key.Length is 2 or 3 && key[0] is 'F' or 'f' && int.TryParse(key.Substring(1), out var f) && f is >= 1 and <= 24)
                return (uint)(0x70 + f - 1);
            return key.ToLowerInvariant() switch
            {
                "space" => 0x20,
                "enter" or "return" => 0x0D,
                "tab" => 0x09,
                "escape" or "esc" => 0x1B,
                "insert" => 0x2D,
                "delete" or "del" => 0x2E,
                "home" => 0x24,
                "end" => 0x23,
                "pageup" or "pgup" => 0x21,
                "pgdn" or "pagedown" => 0x22,
                "up" or "arrowup" => 0x26,
                "down" or "arrowdown" => 0x28,
                "left" or "arrowleft" => 0x25,
                "right" or "arrowright" => 0x27,
                _ => 0u
            };
        }

        /// <summary>
        /// Added at registration so that holding the keys down does not keep firing the hotkey.
        /// </summary>
        const uint ModNoRepeat = 0x4000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public bool Register(IntPtr handle)
        {
            // Returns false and logs when Windows refuses the combination, for example when
            // another program already holds it; what happens next is up to the caller.
            var ok = RegisterHotKey(handle, Id, Modifiers | ModNoRepeat, VirtualKey);
            if (!ok) Log.Write("RegisterHotKey failed: " + Text + " (可能被其他程序占用)");
            return ok;
        }

        public void Unregister(IntPtr handle) => UnregisterHotKey(handle, Id);
    }
}
