/*
 * Turns Windows virtual-key codes, modifier flags and mouse-button messages into short display
 * strings, and keeps a small list of on-screen bubbles. Feed.Add classifies each key press with
 * IsModifier, IsTyping and IsShortcut. It then either appends plain typing to the latest bubble,
 * trims it on Backspace, folds a repeated combo into a count, or pushes a new bubble built by
 * Combo or TypedChar. Items is ordered oldest first, and it is capped by Max and pruned by Expire.
 */
using System;
using System.Collections.Generic;

namespace PelvoLin
{
    // 純ロジック（UI 非依存・テスト容易）。
    public static class Logic
    {
        /// <summary>
        /// Bit flags, so several modifiers combine in one value and are tested with a bitwise AND.
        /// </summary>
        [Flags] public enum Mods { None = 0, Ctrl = 1, Alt = 2, Shift = 4, Win = 8 }

        public static bool IsModifier(int vk)
        {
            return vk == 0x10 || vk == 0x11 || vk == 0x12
                || (vk >= 0xA0 && vk <= 0xA5) || vk == 0x5B || vk == 0x5C; // Shift/Ctrl/Alt/Win（左右込み）
        }

        // 特殊キーの名前（Keys 列挙に無いもの）。文字/数字/F1..F24 は連番から求めるので不要。
        private static readonly Dictionary<int, string> NAMES = new Dictionary<int, string>
        {
            {0x08,"Back"},{0x09,"Tab"},{0x0D,"Enter"},{0x13,"Pause"},{0x14,"CapsLock"},{0x1B,"Esc"},
            {0x20,"Space"},{0x21,"PageUp"},{0x22,"PageDown"},{0x23,"End"},{0x24,"Home"},
            {0x25,"←"},{0x26,"↑"},{0x27,"→"},{0x28,"↓"},
            {0x2C,"PrintScreen"},{0x2D,"Insert"},{0x2E,"Delete"},{0x5D,"Menu"},
            {0x90,"NumLock"},{0x91,"ScrollLock"},
            {0x1C,"変換"},{0x1D,"無変換"},{0x15,"かな"},{0xF2,"カタカナ/ひらがな"},{0xF3,"半角/全角"},
            {0xF4,"半角/全角"},{0xF0,"英数"},{0x19,"半角/全角"},
            {0x6A,"*"},{0x6B,"+"},{0x6D,"-"},{0x6E,"."},{0x6F,"/"},
            {0xBA,":"},{0xBB,";"},{0xBC,","},{0xBD,"-"},{0xBE,"."},{0xBF,"/"},
            {0xC0,"@"},{0xDB,"["},{0xDC,"\\"},{0xDD,"]"},{0xDE,"^"},{0xE2,"\\"},
            {0xAD,"ミュート"},{0xAE,"音量−"},{0xAF,"音量＋"},{0xB0,"次の曲"},{0xB1,"前の曲"},{0xB3,"再生/停止"},
        };

        /// <summary>
        /// The table is checked first, then fixed code ranges; for example 0x63 gives "Num3" and
        /// 0x87 gives "F" + (0x87 - 0x6F) = "F24". Unknown codes return "".
        /// </summary>
        public static string KeyName(int vk)
        {
            string n;
            if (NAMES.TryGetValue(vk, out n)) return n;
            if (vk >= 0x30 && vk <= 0x39) return ((char)vk).ToString();          // 0-9
            if (vk >= 0x41 && vk <= 0x5A) return ((char)vk).ToString();          // A-Z
            if (vk >= 0x60 && vk <= 0x69) return "Num" + (vk - 0x60);            // Num0-9
            if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x6F);              // F1-F24
            return "";
        }

        // 1 キー入力を表示用文字列に。名前の無いキーなら ""（呼び出し側で無視）。
        public static string Combo(Mods m, int vk)
        {
            // A key with no name yields "", which Add treats as nothing to show.
            string name = KeyName(vk);
            if (name == "") return "";
            // Parts always come out in Ctrl, Alt, Shift, Win order whatever the press order, so
            // Ctrl|Shift with 0x53 gives "Ctrl + Shift + S" and equal combos compare equal.
            var parts = new List<string>();
            if ((m & Mods.Ctrl)  != 0) parts.Add("Ctrl");
            if ((m & Mods.Alt)   != 0) parts.Add("Alt");
            if ((m & Mods.Shift) != 0) parts.Add("Shift");
            if ((m & Mods.Win)   != 0) parts.Add("Win");
            parts.Add(name);
            return string.Join(" + ", parts);
        }

        // 通常の文字キー入力か（a-z 0-9 スペース 記号は真、修飾付き/特殊キーは偽）。
        public static bool IsTyping(Mods m, int vk)
        {
            if ((m & (Mods.Ctrl | Mods.Alt | Mods.Win)) != 0) return false;   // Shift-only（＋記号/ドル等）は文字扱い
            return (vk >= 0x30 && vk <= 0x39) || (vk >= 0x41 && vk <= 0x5A) || vk == 0x20
                || (vk >= 0x60 && vk <= 0x69) || (vk >= 0xBA && vk <= 0xC0)
                || (vk >= 0xDB && vk <= 0xDE) || vk == 0xE2;
        }

        // 作業ショートカット相当か（ShortcutsOnly の既定フィルタ判定）。
        // 修飾付き、または F1-F24・Esc・PrintScreen 単体。Shift 単/文字キー・矢印等は false。
        public static bool IsShortcut(Mods m, int vk)
        {
            // With Ctrl, Alt or Win held, any named key counts; Shift alone does not make a key a
            // shortcut.
            if ((m & (Mods.Ctrl | Mods.Alt | Mods.Win)) != 0) return KeyName(vk) != "";
            if (vk >= 0x70 && vk <= 0x87) return true; // F1-F24
            return vk == 0x1B || vk == 0x2C;           // Esc / PrintScreen
        }

        // タイピングキーの表示文字（修飾なし小文字 / Shift なら印字記号。US 配列ベース）。
        public static string TypedChar(Mods m, int vk)
        {
            bool shift = (m & Mods.Shift) != 0;
            // Adding 32 maps an uppercase letter code to its lowercase character.
            if (vk >= 0x41 && vk <= 0x5A) return (shift ? (char)vk : (char)(vk + 32)).ToString();
            if (vk == 0x20) return "␣";
            if (vk >= 0x30 && vk <= 0x39)
                return shift ? " !\"#$%&'()".Substring(vk - 0x30, 1).Trim() : ((char)vk).ToString();
            return KeyName(vk); // 記号系は仮想キー名
        }

        // 吹き出し 1 つ。Count は 1 から（ラベルは 2 以上で ×n）。
        public class Bubble { public string Text, Combo; public bool Typing; public DateTime Last; public int Count = 1; }

        // 吹き出しの積み上げ（テスト可能）。
        public class Feed
        {
            /// <summary>
            /// When true, typing keys are always filtered, because none of them falls in the F-key,
            /// Esc or PrintScreen cases that IsShortcut accepts without Ctrl, Alt or Win.
            /// </summary>
            public bool ShortcutsOnly = false;
            // キー入力を吹き出しに積む。重複時は回数を増やす。
            // 通常入力は１文字ずつ結合して１つの吹き出しにする（Backspace で末尾を削る）。
            // ch は WM_CHAR 由来の印字文字（日本語 IME 含む）。無ければ仮想キーから推定。
            public bool Add(Mods m, int vk, DateTime now, string ch = null)
            {
                if (IsModifier(vk)) return false;                      // 修飾キー単体
                bool typing = IsTyping(m, vk);
                if (ShortcutsOnly && !IsShortcut(m, vk)) return false; // 文字入力は見せない
                Bubble last = Items.Count > 0 ? Items[Items.Count - 1] : null;
                // Joining only applies when the newest bubble was touched within JoinSec seconds
                // (1.2 by default).
                bool join = last != null && (now - last.Last).TotalSeconds <= JoinSec;

                if (typing)
                {
                    // Printable text from ch wins over the key-code guess; control characters such
                    // as a backspace character fall back to TypedChar.
                    string text = (!string.IsNullOrEmpty(ch) && !char.IsControl(ch[0])) ? (ch == " " ? "␣" : ch) : TypedChar(m, vk);
                    if (text == "") return false;
                    if (join && last.Typing)
                    {
                        last.Text += text;                              // 直前の吹き出しに継ぎ足す
                        // With MaxTyped 24, a 25-character text keeps its last 23 characters
                        // behind "…", so the bubble stays at 24 characters.
                        if (last.Text.Length > MaxTyped)
                            last.Text = "…" + last.Text.Substring(last.Text.Length - MaxTyped + 1);
                        last.Last = now;
                        return true;
                    }
                    Push(new Bubble { Text = text, Typing = true, Last = now });
                    return true;
                }
                // Backspace trims only a joined typing bubble that has not been truncated;
                // otherwise it falls through and shows as a "Back" combo.
                if (vk == 0x08 && join && last.Typing && last.Text.Length > 0 && !last.Text.StartsWith("…"))
                {
                    last.Text = last.Text.Substring(0, last.Text.Length - 1);  // Backspace で末尾を削る
                    // A bubble emptied by Backspace is removed rather than left blank.
                    if (last.Text == "") Items.Remove(last);
                    else last.Last = now;
                    return true;
                }
                string s = Combo(m, vk);
                if (s == "") return false;
                // Repeating the same combo within the join window raises Count instead of adding a
                // bubble.
                if (join && !last.Typing && last.Combo == s) { last.Count++; last.Last = now; return true; }
                Push(new Bubble { Text = s, Combo = s, Last = now });
                return true;
            }

            // 任意の文字列を吹き出しに積む。直前と同じなら畳み込む。
            // count=false（クリック）ならラベルを増やさず印だけ更新する。
            public bool AddText(string t, DateTime now, bool count = true)
            {
                if (string.IsNullOrEmpty(t)) return false;
                Bubble last = Items.Count > 0 ? Items[Items.Count - 1] : null;
                // Only non-typing bubbles are folded, and the match is on Text within the same
                // JoinSec window that Add uses.
                if (last != null && !last.Typing && last.Text == t && (now - last.Last).TotalSeconds <= JoinSec)
                {
                    if (count) last.Count++;
                    last.Last = now;
                    return true;
                }
                Push(new Bubble { Text = t, Combo = t, Last = now });
                return true;
            }

            // 積みの書き方を 1 箇所に集約（Max 超過分を先頭から捨てる）。
            private void Push(Bubble b)
            {
                Items.Add(b);
                while (Items.Count > Max) Items.RemoveAt(0);
            }

            // 表示切れを捨てる。
            public bool Expire(DateTime now, double sec)
            {
                // The result is true when at least one bubble was removed, which lets a caller
                // redraw only on change.
                return Items.RemoveAll(b => (now - b.Last).TotalSeconds > sec) > 0;
            }

            /// <summary>
            /// Index 0 is the oldest bubble and the last index is the newest, which is the one Add
            /// and AddText join into.
            /// </summary>
            public readonly List<Bubble> Items = new List<Bubble>();
            public int Max = 5;
            public double JoinSec = 1.2;
            public int MaxTyped = 24;
        }

        /// <summary>
        /// Letters return the uppercase letter regardless of unshifted. Other keys are looked up in
        /// a string of unshifted/shifted pairs, scanned only at even positions. For example, "2"
        /// gives "@" in the US table and "\"" in the jp table. A space as the shifted half, as for
        /// jp "0", gives "". Keys not in the table come back unchanged.
        /// </summary>
        public static string ShiftChar(int vk, string unshifted, bool jp)
        {
            if (vk >= 0x41 && vk <= 0x5A) return ((char)vk).ToString();
            if (jp && vk == 0xE2) return "_";
            string u = jp ? "1!2\"3#4$5%6&7'8(9)0 -=^~\\|@`[{;+:*]},<.>/?" : "1!2@3#4$5%6^7&8*9(0)-_=+[{]}\\|;:'\",<.>/?`~";
            for (int i = 0; i + 1 < u.Length; i += 2) if (u[i].ToString() == unshifted) return u[i + 1] == ' ' ? "" : u[i + 1].ToString();
            return unshifted;
        }
        /// <summary>
        /// For example, Count 3 on "Ctrl + C" gives "Ctrl + C  ×3"; a single press shows the bare
        /// text.
        /// </summary>
        public static string Label(Bubble b)       { return b.Count > 1 ? b.Text + "  ×" + b.Count : b.Text; }
        /// <summary>
        /// Maps mouse button-down message codes to labels; any other code gives "", which AddText
        /// rejects.
        /// </summary>
        public static string ClickName(int msg)
        {
            switch (msg)
            {
                case 0x0201: return "左クリック";
                case 0x0204: return "右クリック";
                case 0x0207: return "中クリック";
                case 0x020B: return "サイドボタン";
                default: return "";
            }
        }
    }
}
