/*
 * Checks the Logic helpers and Feed on their own, with no hooks or windows: key names and combo
 * text, typing versus shortcuts, how Feed joins typing, counts repeats, trims on Backspace, caps
 * and expires bubbles, and Shift mapping for two layouts. SettingsTests round-trips the settings
 * file and feeds it bad lines. That file lives in the user's application-data folder and the
 * program tests also write it, so parallel runs are turned off for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static PelvoLin.Logic;

// 設定ファイルと stand-in のキー状態を共有するので順に走らせる。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvoLin.Tests
{
    public class LogicTests
    {
        /// <summary>
        /// Every Feed call gets an explicit time from this base, so joining and expiry do not
        /// depend on the clock.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 8, 1);
        /// <summary>
        /// Displayed strings in Feed order, oldest first.
        /// </summary>
        static string[] Labels(Feed f) { return f.Items.Select(Label).ToArray(); }

        [Fact]
        public void KeyNamesCombosAndTypingAgainstShortcut()
        {
            // 0xFF has no name and gives an empty string, which Combo also returns for it even
            // with Ctrl held.
            Assert.Equal(new[] { "A", "7", "F1", "F24", "Num7", "Esc", "" }, new[] { 0x41, 0x37, 0x70, 0x87, 0x67, 0x1B, 0xFF }.Select(KeyName));
            Assert.Equal("Ctrl + Alt + Shift + Win + Delete", Combo(Mods.Ctrl | Mods.Alt | Mods.Shift | Mods.Win, 0x2E));
            Assert.Equal("", Combo(Mods.Ctrl, 0xFF));
            // Shift plus a digit counts as typing, but Ctrl plus a letter does not. A bare 0x70 is
            // not typing, bare 0x87 and 0x2C count as shortcuts, and Shift+A does not.
            Assert.True(IsTyping(Mods.Shift, 0x31));
            Assert.False(IsTyping(Mods.Ctrl, 0x41));
            Assert.False(IsTyping(Mods.None, 0x70));
            Assert.True(IsShortcut(Mods.None, 0x87));
            Assert.True(IsShortcut(Mods.None, 0x2C));
            Assert.False(IsShortcut(Mods.Ctrl, 0xFF));
            Assert.False(IsShortcut(Mods.Shift, 0x41));
        }

        [Fact]
        public void FeedJoinsTypingAndCountsARepeatedCombo()
        {
            var f = new Feed();
            Assert.False(f.Add(Mods.Ctrl, 0xA2, T0));                   // 修飾キー単体
            f.Add(Mods.None, 0x48, T0);
            // Space is shown as ␣ inside the joined label.
            f.Add(Mods.None, 0x20, T0.AddSeconds(1));
            f.Add(Mods.Shift, 0x31, T0.AddSeconds(2));                  // 直前から JoinSec 以内なら継ぎ足す
            f.Add(Mods.Shift, 0x32, T0.AddSeconds(2), "\"");            // 印字文字が優先
            Assert.False(f.Add(Mods.Shift, 0x30, T0.AddSeconds(2)));    // Shift+0 は何も打たない
            f.Add(Mods.Ctrl, 0x43, T0.AddSeconds(2.5));
            // Ctrl+C at 2.5 and 3.5 seconds merges into ×2, but at 5 seconds it is 1.5 seconds
            // after the last one. That means the join window is at least 1 and under 1.5 seconds.
            f.Add(Mods.Ctrl, 0x43, T0.AddSeconds(3.5));
            f.Add(Mods.Ctrl, 0x43, T0.AddSeconds(5));                   // JoinSec 過ぎは新しい吹き出し
            f.Add(Mods.None, 0x49, T0.AddSeconds(5.1));
            // h, space, Shift+1 and the supplied quote form one bubble, and Shift+0 added nothing.
            Assert.Equal(new[] { "h␣!\"", "Ctrl + C  ×2", "Ctrl + C", "i" }, Labels(f));
        }

        [Fact]
        public void BackspaceTrimsAndMaxTypedCuts()
        {
            var f = new Feed();
            f.Add(Mods.None, 0x41, T0);
            f.Add(Mods.None, 0x42, T0);
            // Backspace removes the last typed character while one is there.
            f.Add(Mods.None, 0x08, T0);
            Assert.Equal(new[] { "a" }, Labels(f));
            f.Add(Mods.None, 0x08, T0);
            Assert.Empty(f.Items);                                      // 空になった吹き出しは消す
            // Typing 26 letters exceeds the typed-length cap, so the label keeps the last 23
            // behind an ellipsis.
            for (int vk = 0x41; vk <= 0x5A; vk++) f.Add(Mods.None, vk, T0);
            Assert.Equal(new[] { "…defghijklmnopqrstuvwxyz" }, Labels(f));
            f.Add(Mods.None, 0x08, T0);                                 // 切った後は戻せないので Back を見せる
            Assert.Equal(new[] { "…defghijklmnopqrstuvwxyz", "Back" }, Labels(f));
        }

        [Fact]
        public void MaxExpireAndAddTextWithoutCount()
        {
            var f = new Feed();
            // Seven texts go in but only the last five remain, so Feed holds at most five bubbles.
            for (int i = 0; i < 7; i++) f.AddText("t" + i, T0.AddSeconds(i));
            Assert.Equal(new[] { "t2", "t3", "t4", "t5", "t6" }, Labels(f));
            // At 7 seconds with a 2.5 second lifetime, the items stamped 2, 3 and 4 are too old
            // and go, while 5 and 6 stay. Calling again removes nothing and returns false.
            Assert.True(f.Expire(T0.AddSeconds(7), 2.5));
            Assert.Equal(new[] { "t5", "t6" }, Labels(f));
            Assert.False(f.Expire(T0.AddSeconds(7), 2.5));
            // With counting off, a repeat merges silently; with the default, a repeat shows ×2.
            f.AddText("左クリック", T0.AddSeconds(7), false);
            f.AddText("左クリック", T0.AddSeconds(8), false);
            f.AddText("x", T0.AddSeconds(8));
            f.AddText("x", T0.AddSeconds(8));
            Assert.Equal(new[] { "t5", "t6", "左クリック", "x  ×2" }, Labels(f));
        }

        [Fact]
        public void ShiftCharForUsAndJapaneseLayouts()
        {
            // The bool selects the Japanese layout, and letters become uppercase under either
            // layout.
            Assert.Equal("A", ShiftChar(0x41, "a", true));
            Assert.Equal("@", ShiftChar(0x32, "2", false));
            Assert.Equal("\"", ShiftChar(0x32, "2", true));
            // The same key differs by layout: US ';' becomes ':', while Japanese ':' becomes '*'.
            Assert.Equal(":", ShiftChar(0xBA, ";", false));
            Assert.Equal("*", ShiftChar(0xBA, ":", true));
            Assert.Equal("_", ShiftChar(0xE2, "\\", true));
            Assert.Equal("", ShiftChar(0x30, "0", true));              // 日本語配列の Shift+0 は何も無い
            Assert.Equal("*", ShiftChar(0x6A, "*", false));            // 表に無い文字はそのまま
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// The tests write and delete this file directly, so running them touches the real user
        /// settings.
        /// </summary>
        internal static readonly string FILE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolsavikTools", "key-cast.txt");

        [Fact]
        public void SaveThenLoadGivesTheValuesBack()
        {
            // Every field gets a non-default value, so any field that fails to round-trip shows
            // up.
            new Settings { Pos = "lt", Size = 2, Sec = 4.5, OnlyShortcuts = true, Clicks = false, Ring = false, HidePassword = false, Screen = 1, Opacity = 50 }.Save();
            var s = Settings.Load();
            Assert.Equal(new object[] { "lt", 2, 4.5, true, false, false, false, 1, 50 },
                new object[] { s.Pos, s.Size, s.Sec, s.OnlyShortcuts, s.Clicks, s.Ring, s.HidePassword, s.Screen, s.Opacity });
        }

        [Fact]
        public void OutOfRangeAndMalformedValuesKeepTheDefault()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FILE));
            // Each line fails in its own way: an unknown position, a size above 2, seconds and
            // opacity below their ranges, a screen that is not a number, and a line with no '='.
            // 'only=true' is not taken while 'clicks=0' is.
            File.WriteAllLines(FILE, new[] { "pos=xx", "size=5", "sec=0.4", "op=29", "screen=x", "only=true", "ring", "clicks=0" });
            var s = Settings.Load();
            Assert.Equal(new object[] { "rb", 1, 2.5, 90, -1, false, true, false },
                new object[] { s.Pos, s.Size, s.Sec, s.Opacity, s.Screen, s.OnlyShortcuts, s.Ring, s.Clicks });
            // Removed so later tests start from defaults.
            File.Delete(FILE);
        }
    }
}
