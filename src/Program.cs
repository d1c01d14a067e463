/*
 * Runs a tray-resident key and click caster. Low-level keyboard and mouse hooks turn input events
 * into Feed entries, and each reported change is redrawn as a stack of rounded labels on one
 * Layer, while a second Layer briefly shows a ring at each click. A 100 ms timer expires old
 * entries and clears the ring. Tray menu items write straight into the shared Settings, then save
 * and redraw. The Program is built before Application.Run so its hooks and timer live on the
 * thread that pumps messages, and Stop removes the hooks and hides the icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Forms;

namespace PelvoLin
{
    // 起動と結線：低レベルフック → Feed → 吹き出しを Layer に描く。設定はトレイメニューから。
    class Program
    {
        /// <summary>
        /// GAP is added below every pill and subtracted once from the total height. The ring bitmap
        /// is RING * 2 pixels square, so 48 x 48 centred on the click.
        /// </summary>
        const int MARGIN = 16, GAP = 6, RING = 24;          // 画面端の余白 / 吹き出しの間隔 / リングの半径
        /// <summary>
        /// Indexed directly by S.Size, so Size must be 0, 1 or 2 whenever Frame runs.
        /// </summary>
        static readonly float[] FONT = { 11f, 15f, 20f };   // size 0..2（小・中・大）

        public readonly Settings S;
        public readonly Logic.Feed Feed = new Logic.Feed();
        public readonly NotifyIcon Tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "PelvoLin" };
        /// <summary>
        /// layer holds only the label stack and ring holds only the click ring, so clearing one
        /// never disturbs the other.
        /// </summary>
        readonly Layer layer = new Layer(), ring = new Layer();
        /// <summary>
        /// A Forms timer ticks on the message-loop thread, the same thread that receives the
        /// low-level hook callbacks, so Tick and the hooks do not run at once.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 100 };
        // SetWindowsHookEx に渡したデリゲートはフックの間ずっと参照を保つ。
        readonly NativeMethods.HookProc keyProc, mouseProc;
        readonly IntPtr keyHook, mouseHook;
        DateTime ringAt;                                      // リングを描いた時刻（default = 出ていない）

        public Program(Settings settings)
        {
            S = settings;
            // Feed keeps its own copy of this flag, and Apply copies it again after every menu
            // change.
            Feed.ShortcutsOnly = S.OnlyShortcuts;
            layer.Show(); ring.Show();                        // 一度だけ。以後は透明フレームで消す
            keyProc = KeyHook; mouseProc = MouseHook;
            var mod = NativeMethods.GetModuleHandle(null);
            // Thread id 0 makes the hook system-wide. If installation fails the handle is zero and
            // no keys arrive.
            keyHook = NativeMethods.SetWindowsHookEx(13, keyProc, mod, 0);       // WH_KEYBOARD_LL
            mouseHook = NativeMethods.SetWindowsHookEx(14, mouseProc, mod, 0);   // WH_MOUSE_LL
            // Tick takes the time as an argument so tests can pass a later moment instead of
            // waiting.
            timer.Tick += (o, e) => Tick(DateTime.Now);
            timer.Start();
            Tray.ContextMenuStrip = TrayMenu();
            Tray.Visible = true;
        }

        [STAThread]
        static void Main()
        {
            NativeMethods.SetProcessDpiAwarenessContext(new IntPtr(-4));   // 最初の Handle より前に
            new Program(Settings.Load());
            // Runs a message loop with no main form. It ends through the exit item's
            // Application.Exit.
            Application.Run();
        }

        // フックを外し、アイコンを消す。
        public void Stop()
        {
            // The timer stops first so no late Tick redraws after the hooks are gone.
            timer.Stop();
            NativeMethods.UnhookWindowsHookEx(keyHook);
            NativeMethods.UnhookWindowsHookEx(mouseHook);
            Tray.Visible = false;
        }

        /// <summary>
        /// GetAsyncKeyState sets the high bit while the key is down, which makes the short
        /// negative.
        /// </summary>
        static bool Held(int vk) { return NativeMethods.GetAsyncKeyState(vk) < 0; }

        // フォーカスがパスワード欄か（UI Automation IsPassword）。例外は「違う」とみなす。
        static bool InPassword()
        {
            try { return AutomationElement.FocusedElement.Current.IsPassword; }
            catch { return false; }
        }

        public IntPtr KeyHook(int code, IntPtr w, IntPtr l)
        {
            // WM_KEYDOWN / WM_SYSKEYDOWN。パスワード欄では何も積まない。
            if (code >= 0 && (w == (IntPtr)0x100 || w == (IntPtr)0x104) && !(S.HidePassword && InPassword()))
            {
                // Only the virtual-key code of the hook's key record is used.
                var k = (NativeMethods.KeyboardHookData)Marshal.PtrToStructure(l, typeof(NativeMethods.KeyboardHookData));
                int vk = (int)k.VirtualKey;
                // Modifiers are read live rather than from the event. Pressing Ctrl alone
                // therefore arrives as Ctrl plus the Ctrl key's own code, and Feed rejects that.
                var m = (Held(0x11) ? Logic.Mods.Ctrl : 0) | (Held(0x12) ? Logic.Mods.Alt : 0)
                      | (Held(0x10) ? Logic.Mods.Shift : 0) | (Held(0x5B) || Held(0x5C) ? Logic.Mods.Win : 0);
                // Mode 2 gives the unshifted character, or 0 for keys with none. Lowercasing makes
                // a letter key report 'a', and Shift is applied separately below.
                uint c = NativeMethods.MapVirtualKey((uint)vk, 2);   // MAPVK_VK_TO_CHAR
                string ch = c == 0 ? null : ((char)c).ToString().ToLowerInvariant();
                if (ch != null && (m & Logic.Mods.Shift) != 0)
                {
                    // Shift の記号は前面ウィンドウの配列で決まる（下位ワード 0x0411 = 日本語配列）。
                    var hkl = NativeMethods.GetKeyboardLayout(NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), IntPtr.Zero));
                    // With Shift held, key 0x32 maps to '2'. ShiftChar then gives '"' under a
                    // Japanese layout and '@' under others, as the Logic tests show.
                    ch = Logic.ShiftChar(vk, ch, (hkl.ToInt64() & 0xFFFF) == 0x0411);
                }
                // Redraws only when Add reports a change to the bubble list.
                if (Feed.Add(m, vk, DateTime.Now, ch)) Redraw();
            }
            // Every event is passed on, including those in password fields, so casting never
            // swallows input.
            return NativeMethods.CallNextHookEx(keyHook, code, w, l);
        }

        public IntPtr MouseHook(int code, IntPtr w, IntPtr l)
        {
            // ClickName gives an empty string for mouse messages that are not button presses, such
            // as the move 0x200 in the tests, so moves never reach the Feed.
            string name = Logic.ClickName(w.ToInt32());
            if (code >= 0 && name != "" && S.Clicks)
            {
                var p = (NativeMethods.MouseHookData)Marshal.PtrToStructure(l, typeof(NativeMethods.MouseHookData));
                // The false argument means repeated identical clicks share one bubble without a ×N
                // count.
                if (Feed.AddText(name, DateTime.Now, false)) Redraw();
                // The ring follows every click that got past the checks above, whatever AddText
                // returned.
                if (S.Ring) Ring(p.X, p.Y);
            }
            return NativeMethods.CallNextHookEx(mouseHook, code, w, l);
        }

        // 表示切れを捨てて描き直す。空になった時に一度だけ作業セットを縮める。リングは少し後に消す。
        public void Tick(DateTime now)
        {
            // Trim runs only on the tick whose expiry empties the feed, because later ticks find
            // nothing to expire and Expire returns false.
            if (Feed.Expire(now, S.Sec)) { Redraw(); if (Feed.Items.Count == 0) NativeMethods.Trim(); }
            // With 100 ms ticks, the ring is cleared between 0.4 and about 0.5 seconds after the
            // click.
            if (ringAt != default(DateTime) && (now - ringAt).TotalSeconds > 0.4)
            {
                ringAt = default(DateTime);
                // Painting a transparent 1x1 bitmap is how the ring is hidden, since both layers
                // stay shown.
                using (var clear = new Bitmap(1, 1, PixelFormat.Format32bppPArgb)) ring.Paint(clear, Point.Empty, Alpha);
            }
        }

        /// <summary>
        /// Converts the opacity percentage to a byte using integer division. 50 gives 50 * 255 /
        /// 100 = 127, and 100 gives 255.
        /// </summary>
        public byte Alpha { get { return (byte)(S.Opacity * 255 / 100); } }

        public void Redraw() { Point at; using (var bmp = Frame(out at)) layer.Paint(bmp, at, Alpha); }

        // 吹き出しを丸いピルで積んだフレームと、その画面上の位置。新しいものほど画面端寄り。無ければ透明な 1px。
        public Bitmap Frame(out Point at)
        {
            // A valid S.Screen index picks that monitor. The value -1, or an index past the
            // current monitor count, falls back to the monitor under the cursor.
            var area = (S.Screen >= 0 && S.Screen < Screen.AllScreens.Length ? Screen.AllScreens[S.Screen] : Screen.FromPoint(Cursor.Position)).WorkingArea;
            // Pos is two letters: r, l or c for the horizontal side, then t or b. Any second
            // letter other than t counts as bottom.
            bool top = S.Pos[1] == 't';
            var labels = Feed.Items.Select(Logic.Label).ToList();
            // Feed lists items oldest first. A bottom stack therefore ends with the newest at the
            // screen edge, and a top stack is reversed so the newest sits at the top edge.
            if (top) labels.Reverse();
            using (var font = new Font(SystemFonts.MessageBoxFont.FontFamily, FONT[S.Size]))
            {
                Size[] pills;
                using (var scratch = new Bitmap(1, 1)) using (var g = Graphics.FromImage(scratch))
                    pills = labels.Select(t => { var z = g.MeasureString(t, font); int h = (int)z.Height + 8; return new Size((int)z.Width + h, h); }).ToArray();
                // Max(1, ...) turns an empty feed into a transparent 1x1 frame. Height counts a
                // GAP between each pair of pills, so two 26 px pills give 26 + 6 + 26 = 58.
                int w = Math.Max(1, pills.Select(p => p.Width).DefaultIfEmpty(0).Max()), height = Math.Max(1, pills.Sum(p => p.Height + GAP) - GAP);
                var bmp = new Bitmap(w, height, PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(bmp)) using (var back = new SolidBrush(Color.FromArgb(224, 24, 24, 24)))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    for (int i = 0, y = 0; i < pills.Length; y += pills[i].Height + GAP, i++)
                    {
                        // Aligning inside the frame's own width lines shorter pills up with the
                        // stack's side, for example right-aligned for 'r'.
                        int h = pills[i].Height, x = Align(0, w, pills[i].Width);
                        using (var path = new GraphicsPath())
                        {
                            // The left cap sweeps from 90 to 270 degrees and the right cap from
                            // 270 through 90. CloseFigure joins them with straight edges, and h -
                            // 1 keeps the antialiased edge inside the bitmap.
                            path.AddArc(x, y, h - 1, h - 1, 90, 180);
                            path.AddArc(x + pills[i].Width - h, y, h - 1, h - 1, 270, 180);
                            path.CloseFigure();
                            g.FillPath(back, path);
                        }
                        // Text starts half a height in, past the left cap, and 4 px down, which is
                        // half the vertical padding.
                        g.DrawString(labels[i], font, Brushes.White, x + h / 2, y + 4);
                    }
                }
                // Aligns within the working area less MARGIN on each side. 'lt' lands at Left +
                // 16, Top + 16, and 'rb' at Right - 16 - w, Bottom - 16 - height.
                at = new Point(Align(area.Left + MARGIN, area.Width - 2 * MARGIN, w), top ? area.Top + MARGIN : area.Bottom - MARGIN - height);
                return bmp;
            }
        }

        // 幅 width を left から span の中で pos の左右（r 右寄せ / l 左寄せ / c 中央）に置いた x。
        int Align(int left, int span, int width) { return left + (S.Pos[0] == 'r' ? span - width : S.Pos[0] == 'l' ? 0 : (span - width) / 2); }

        // クリック位置を中心にリングを描く（Tick が少し後に消す）。
        void Ring(int x, int y)
        {
            using (var bmp = new Bitmap(RING * 2, RING * 2, PixelFormat.Format32bppPArgb))
            {
                using (var g = Graphics.FromImage(bmp)) using (var pen = new Pen(Color.Gold, 4))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The 4 px pen straddles its path, so an inset of 2 and a size of RING * 2 - 5
                    // keep the whole stroke inside the 48 px bitmap.
                    g.DrawEllipse(pen, 2, 2, RING * 2 - 5, RING * 2 - 5);
                }
                // Offsetting by RING centres the bitmap on the click point.
                ring.Paint(bmp, new Point(x - RING, y - RING), Alpha);
            }
            // A new click restarts the 0.4 second clear delay.
            ringAt = DateTime.Now;
        }

        // トレイメニュー。選ぶとすぐ反映して保存する。
        ContextMenuStrip TrayMenu()
        {
            var m = new ContextMenuStrip();
            // Names and values pair up by index, so both arrays need the same length and order.
            Choice(m, "位置", new[] { "右下", "左下", "中央下", "右上", "左上" }, new[] { "rb", "lb", "cb", "rt", "lt" }, () => S.Pos, v => S.Pos = v);
            Choice(m, "サイズ", new[] { "小", "中", "大" }, new[] { 0, 1, 2 }, () => S.Size, v => S.Size = v);
            // The value 2.5 makes this a double[], which matches Sec.
            Choice(m, "表示秒数", new[] { "1 秒", "2.5 秒", "5 秒", "10 秒" }, new[] { 1, 2.5, 5, 10 }, () => S.Sec, v => S.Sec = v);
            Choice(m, "不透明度", new[] { "50%", "70%", "90%", "100%" }, new[] { 50, 70, 90, 100 }, () => S.Opacity, v => S.Opacity = v);
            // Entry 0 has the value -1, and monitor i gets the value i, so the names line up with
            // Range(-1, count + 1). The list shows the monitors present when the menu was built.
            Choice(m, "画面", new[] { "カーソルのある画面" }.Concat(Screen.AllScreens.Select((d, i) => "画面 " + (i + 1))).ToArray(),
                Enumerable.Range(-1, Screen.AllScreens.Length + 1).ToArray(), () => S.Screen, v => S.Screen = v);
            Toggle(m, "ショートカットのみ", () => S.OnlyShortcuts, v => S.OnlyShortcuts = v);
            Toggle(m, "クリック表示", () => S.Clicks, v => S.Clicks = v);
            Toggle(m, "クリックリング", () => S.Ring, v => S.Ring = v);
            Toggle(m, "パスワード保護", () => S.HidePassword, v => S.HidePassword = v);
            // Stop runs before Exit so the hooks come off before the loop ends.
            m.Items.Add("終了", null, (o, e) => { Stop(); Application.Exit(); });
            return m;
        }

        void Choice<T>(ContextMenuStrip m, string title, string[] names, T[] values, Func<T> get, Action<T> set)
        {
            var sub = new ToolStripMenuItem(title);
            for (int i = 0; i < names.Length; i++)
            {
                // Copied per iteration so each click handler captures its own value rather than
                // the shared i.
                T v = values[i];
                // Equals compares the boxed values, so each array's element type must match its
                // setting; an int never equals a double.
                var item = new ToolStripMenuItem(names[i]) { Checked = Equals(get(), v) };
                // The sender o is checked and every sibling is unchecked, which gives radio-style
                // behaviour before Apply.
                item.Click += (o, e) => { set(v); foreach (ToolStripMenuItem x in sub.DropDownItems) x.Checked = x == o; Apply(); };
                sub.DropDownItems.Add(item);
            }
            m.Items.Add(sub);
        }

        void Toggle(ContextMenuStrip m, string title, Func<bool> get, Action<bool> set)
        {
            // CheckOnClick flips Checked itself, and CheckedChanged then copies the new state into
            // Settings.
            var item = new ToolStripMenuItem(title) { Checked = get(), CheckOnClick = true };
            item.CheckedChanged += (o, e) => { set(item.Checked); Apply(); };
            m.Items.Add(item);
        }

        /// <summary>
        /// Shared end of every menu change. It redraws so position, size or opacity changes show at
        /// once.
        /// </summary>
        void Apply() { Feed.ShortcutsOnly = S.OnlyShortcuts; S.Save(); Redraw(); }
    }
}
