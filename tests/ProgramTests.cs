/*
 * Drives the real Program end to end. stub_event lines set layout and focus or deliver key and
 * mouse events to the installed hooks. Each test then checks the Feed labels, the count of frame
 * files in the LAYER_FRAMES folder, the frame placement or the tray menu. Run resets layout and
 * focus, builds a Program, and calls Stop in a finally block so one test's hooks cannot catch the
 * next test's events.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace PelvoLin.Tests
{
    // プログラム自身の結線を通す：stand-in がフックを呼び、Feed に積み、Layer に描く。
    public class ProgramTests
    {
        // The win32 stand-in's event line, as its reader thread takes it from standard input.
        [DllImport("user32.dll")] static extern void stub_event(string line);

        static void Run(Settings s, Action<Program> test)
        {
            // Set first because an earlier test may leave the jp layout or a password focus
            // behind.
            Events("layout us", "focus text");
            var p = new Program(s);
            try { test(p); } finally { p.Stop(); }
        }
        static void Events(params string[] lines) { foreach (var l in lines) stub_event(l); }
        static string[] Labels(Program p) { return p.Feed.Items.Select(Logic.Label).ToArray(); }
        /// <summary>
        /// Each painted frame adds a file, so tests compare counts before and after rather than
        /// absolute numbers.
        /// </summary>
        static int Frames() { return Directory.GetFiles(Environment.GetEnvironmentVariable("LAYER_FRAMES")).Length; }
        static ToolStripMenuItem Item(Program p, params string[] path)
        {
            var items = p.Tray.ContextMenuStrip.Items;
            ToolStripMenuItem item = null;
            // Walks the menu by exact text. Single throws if a name is missing or repeated.
            foreach (var text in path) { item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text); items = item.DropDownItems; }
            return item;
        }

        [Fact]
        public void KeyHookCastsCombosAndTyping()
        {
            Run(new Settings(), p =>
            {
                // Ctrl held over two C presses gives one ×2 bubble. Pressing and releasing 0xA2
                // alone adds nothing, 0xFF has no name, and h, i, then jp Shift+2 join into 'hi"'.
                Events("down 0x11", "key 0x43", "key 0x43", "up 0x11", "down 0x5C", "key 0x44", "up 0x5C", "down 0xA2", "up 0xA2", "key 0xFF", "key 0x48", "key 0x49",
                       "layout jp", "down 0x10", "key 0x32", "up 0x10");
                Assert.Equal(new[] { "Ctrl + C  ×2", "Win + D", "hi\"" }, Labels(p));
            });
        }

        [Fact]
        public void ShortcutsOnlyHidesTyping()
        {
            Run(new Settings { OnlyShortcuts = true }, p =>
            {
                // The typed 'a' and the Backspace are dropped, and only Alt+F4 remains.
                Events("key 0x41", "down 0x12", "key 0x73", "up 0x12", "key 0x08");
                Assert.Equal(new[] { "Alt + F4" }, Labels(p));
            });
        }

        [Fact]
        public void PasswordFieldShowsNothingWhileProtected()
        {
            Run(new Settings(), p =>
            {
                // Even Ctrl+C is hidden while focus is in a password field; only the 'b' typed
                // after focus moves counts.
                Events("focus password", "key 0x41", "down 0x11", "key 0x43", "up 0x11", "focus text", "key 0x42");
                Assert.Equal(new[] { "b" }, Labels(p));
            });
            Run(new Settings { HidePassword = false }, p =>
            {
                Events("focus password", "key 0x41");
                Assert.Equal(new[] { "a" }, Labels(p));
            });
        }

        [Fact]
        public void ClicksLandOnceWithARingUnlessTurnedOff()
        {
            Run(new Settings(), p =>
            {
                int before = Frames();
                // Two left clicks share one bubble, the move is ignored, and the right click adds
                // another. Three clicks give three bubble frames and three rings.
                Events("mouse 0x201 400 300", "mouse 0x201 400 300", "mouse 0x200 410 300", "mouse 0x204 400 300");
                Assert.Equal(new[] { "左クリック", "右クリック" }, Labels(p));
                Assert.Equal(6, Frames() - before);                     // 吹き出しとリングを 1 枚ずつ
                // One second later is past the 0.4 second ring delay but within the default bubble
                // lifetime, so the only new frame is the ring clear.
                p.Tick(DateTime.Now.AddSeconds(1));
                Assert.Equal(7, Frames() - before);                     // リングを消す透明フレーム
            });
            Run(new Settings { Ring = false }, p =>
            {
                int before = Frames();
                // With the ring off, a middle click costs just its bubble frame.
                Events("mouse 0x207 400 300");
                Assert.Equal(new[] { "中クリック" }, Labels(p));
                Assert.Equal(1, Frames() - before);
            });
            Run(new Settings { Clicks = false }, p =>
            {
                int before = Frames();
                // With clicks off, the click adds nothing and only the key causes a redraw.
                Events("mouse 0x201 400 300", "key 0x41");
                Assert.Equal(new[] { "a" }, Labels(p));
                Assert.Equal(1, Frames() - before);
            });
        }

        [Fact]
        public void BubblesExpireAfterSec()
        {
            Run(new Settings { Sec = 1 }, p =>
            {
                Events("key 0x41");
                // 0.5 and 1.5 seconds ahead are checked against Sec = 1 without waiting.
                p.Tick(DateTime.Now.AddSeconds(0.5));
                Assert.Single(p.Feed.Items);
                p.Tick(DateTime.Now.AddSeconds(1.5));
                Assert.Empty(p.Feed.Items);
            });
        }

        [Fact]
        public void FrameIsPlacedByPosAndSizedBySize()
        {
            Run(new Settings { Pos = "lt", Size = 0, Opacity = 50 }, p =>
            {
                var area = Screen.FromPoint(Cursor.Position).WorkingArea;
                Point at;
                // An empty feed gives the transparent 1-pixel frame.
                using (var empty = p.Frame(out at)) Assert.Equal(Color.FromArgb(0), empty.GetPixel(0, 0));
                Events("key 0x41", "down 0x11", "key 0x43", "up 0x11");
                int small;
                // 'lt' places the frame MARGIN = 16 in from the left and top of the working area.
                using (var b = p.Frame(out at)) { Assert.Equal(new Point(area.Left + 16, area.Top + 16), at); small = b.Height; }
                p.S.Pos = "rb"; p.S.Size = 2;
                using (var b = p.Frame(out at))
                {
                    Assert.Equal(new Point(area.Right - 16 - b.Width, area.Bottom - 16 - b.Height), at);
                    // Size 2 uses a 20 pt font against 11 pt, so the stack is taller.
                    Assert.True(b.Height > small);
                }
                p.S.Pos = "cb";
                // Centring halves the spare width with integer division.
                using (var b = p.Frame(out at)) Assert.Equal(area.Left + (area.Width - b.Width) / 2, at.X);
                Assert.Equal(127, p.Alpha);
            });
        }

        [Fact]
        public void MenuChoiceTakesEffectAndIsSaved()
        {
            // Deleted first so Load can only see what the menu saved.
            File.Delete(SettingsTests.FILE);
            Run(new Settings(), p =>
            {
                Assert.True(Item(p, "位置", "右下").Checked);
                Item(p, "位置", "左上").PerformClick();
                // PerformClick flips this CheckOnClick item, and Apply pushes ShortcutsOnly into
                // Feed, which is why the plain 'a' below adds nothing.
                Item(p, "ショートカットのみ").PerformClick();
                Assert.Equal(new[] { false, true }, new[] { Item(p, "位置", "右下").Checked, Item(p, "位置", "左上").Checked });
                Events("key 0x41");
                Assert.Empty(p.Feed.Items);
                var s = Settings.Load();
                Assert.Equal("lt", s.Pos);
                Assert.True(s.OnlyShortcuts);
            });
        }

        [Fact]
        public void ExitRemovesTheHooksAndTheIcon()
        {
            Run(new Settings(), p =>
            {
                Item(p, "終了").PerformClick();
                // After exit the hooks are gone, so neither the key nor the click reaches the
                // Feed.
                Events("key 0x41", "mouse 0x201 1 1");
                Assert.Empty(p.Feed.Items);
                Assert.False(p.Tray.Visible);
            });
        }
    }
}
