using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;

namespace PelvoLin
{
    // Win32 API + struct definitions.
    static class NativeMethods
    {
        // Low-level keyboard + mouse hooks.
        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint tid);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
        // GetModuleHandle(null) = the process's own module handle. Required for a hook on the
        // UI thread: NULL hModule fails with GetLastError = 126, and hotkeys die silently.
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] public static extern IntPtr GetModuleHandle(string n);
        /// <summary>
        /// A negative result (high bit set) means the key is down right now.
        /// </summary>
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
        // Keyboard layout so MapVirtualKey can return the correct character.
        [DllImport("user32.dll")] public static extern uint MapVirtualKey(uint code, uint type);
        [DllImport("user32.dll")] public static extern IntPtr GetKeyboardLayout(uint tid);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);

        // Premultiplied-alpha layered rendering. Per-pixel translucency cannot be set via Opacity.
        [StructLayout(LayoutKind.Sequential, Pack = 1)] public struct BLEND { public byte BlendOp, Flags, Alpha, Format; }
        [DllImport("user32.dll")] public static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst, ref Point pt, ref Size sz, IntPtr src, ref Point sp, int key, ref BLEND b, int flags);
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr o);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint f);

        // Ask for a DPI-correct layer before the first Handle exists.
        // -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        // Shrink the working set. This does not release reserved heap pages to Windows.
        [DllImport("kernel32.dll")] public static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);
        public static void Trim()
        {
            // Collecting first lets the freed managed objects leave the working set, and (-1, -1)
            // asks Windows to trim it. Any failure is ignored.
            try { GC.Collect(); SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); }
            catch { }
        }
        /// <summary>
        /// The delegate passed to SetWindowsHookEx must stay referenced for as long as the hook is
        /// installed, because the GC cannot see the native copy.
        /// </summary>
        public delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);
        /// <summary>
        /// The field order must match the Win32 low-level hook structs, since lParam is read
        /// straight into these types.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct KeyboardHookData { public uint VirtualKey, scan, flags, time; public IntPtr extra; }
        [StructLayout(LayoutKind.Sequential)] public struct MouseHookData { public int X, Y; public uint data, flags, time; public IntPtr extra; }
    }

    // Click-through topmost layered window carrying a premultiplied-alpha ARGB32 bitmap.
    // Implemented as a borderless Form because CreateParams gives direct control of
    // WS_EX_LAYERED|WS_EX_TRANSPARENT|WS_EX_NOACTIVATE|WS_EX_TOOLWINDOW, which is the whole
    // trick of this program. Painted with UpdateLayeredWindow.
    class Layer : Form
    {
        public Layer()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
        }
        // 0x080800A8 = WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_TOPMOST:
        // never activated, per-pixel alpha, not in Alt-Tab, click-through, always on top.
        protected override CreateParams CreateParams
        {
            // OR keeps the base Form styles and only adds the extended bits.
            get { var p = base.CreateParams; p.ExStyle |= 0x080800A8; return p; }
        }
        /// <summary>
        /// Show() would otherwise activate the form and take focus from the app being recorded.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        // bmp is premultiplied ARGB32.
        public void Paint(Bitmap bmp, Point at, byte alpha)
        {
            var screenDC = NativeMethods.GetDC(IntPtr.Zero);
            var mem = NativeMethods.CreateCompatibleDC(screenDC);
            // GetHbitmap makes a new GDI bitmap that this method owns, and the finally block
            // deletes it. Color.FromArgb(0) is the background used under transparent pixels, so
            // they stay fully transparent.
            var hbmp = bmp.GetHbitmap(Color.FromArgb(0));
            // The old object is kept so it can be selected back in before DeleteObject, because a
            // bitmap still selected into a DC cannot be deleted.
            var old = NativeMethods.SelectObject(mem, hbmp);
            // Re-assert TOPMOST on every paint. UpdateLayeredWindow alone does not keep a window in
            // the topmost band when another topmost window appears later. SWP_NOACTIVATE keeps focus elsewhere.
            NativeMethods.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001);
            try
            {
                Size sz = bmp.Size;
                Point src = Point.Empty;
                // Alpha scales the whole window on top of the per-pixel alpha. 255 leaves pixels
                // unchanged and 128 halves every one. With AC_SRC_ALPHA the source must already be
                // premultiplied, or light edges turn into halos.
                var blend = new NativeMethods.BLEND { BlendOp = 0, Flags = 0, Alpha = alpha, Format = 1 };   // AC_SRC_ALPHA
                // With ULW_ALPHA the colour key is ignored. The window moves to at and is resized
                // to the bitmap on every paint.
                NativeMethods.UpdateLayeredWindow(Handle, screenDC, ref at, ref sz, mem, ref src, 0, ref blend, 2);  // ULW_ALPHA
            }
            finally { NativeMethods.SelectObject(mem, old); NativeMethods.DeleteObject(hbmp); NativeMethods.DeleteDC(mem); NativeMethods.ReleaseDC(IntPtr.Zero, screenDC); }
        }
    }

    class Settings
    {
        // UserScope equivalent: %AppData%\SolsavikTools survives reinstall.
        static readonly string FILE = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolsavikTools", "key-cast.txt");
        // pos = rt | lt | cb | rb | lb      size = 0..2
        public string Pos = "rb";
        public int Size = 1;
        public double Sec = 2.5;
        public bool OnlyShortcuts;
        public bool Clicks = true;           // false = keymap (keys + modifiers only, no mouse)
        public bool Ring = true;
        // Password-field protection (default ON). UI Automation IsPassword is the same flag
        // browsers, password managers, RDP and terminals set for text they will not reveal, so a
        // masked field is recognised without special-casing any vendor.
        public bool HidePassword = true;
        // Which display to mount on. -1 = the one the cursor is on.
        public int Screen = -1;
        public int Opacity = 90;             // percent; the pill's transparency control

        /// <summary>
        /// A missing or unreadable file gives defaults. If reading fails partway, the values
        /// already parsed are kept.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!System.IO.File.Exists(FILE)) return s;
                foreach (var line in System.IO.File.ReadAllLines(FILE))
                {
                    // A count of 2 keeps any later '=' in the value, so "pos=a=b" gives the key
                    // "pos" and the value "a=b".
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length < 2) continue;
                    string v = kv[1];
                    switch (kv[0])
                    {
                        case "pos":
                            // An unknown value keeps the default rather than falling back to
                            // something else.
                            if (new[] { "rb", "lb", "cb", "rt", "lt" }.Contains(v)) s.Pos = v;
                            break;
                        // Out-of-range numbers keep the default instead of being clamped, so
                        // size=5 stays 1.
                        case "size":   int si;   if (int.TryParse(v, out si) && si >= 0 && si <= 2) s.Size = si; break;
                        case "sec":    double se; if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out se) && se >= 0.5 && se <= 10) s.Sec = se; break;
                        // Only "1" means true. "true" reads as false, and a missing key keeps the
                        // default.
                        case "only":   s.OnlyShortcuts = v == "1"; break;
                        case "clicks": s.Clicks = v == "1"; break;
                        case "ring":   s.Ring   = v == "1"; break;
                        case "pw":     s.HidePassword = v == "1"; break;
                        // The screen value is not range-checked here.
                        case "screen": int sc; if (int.TryParse(v, out sc)) s.Screen = sc; break;
                        // op=29 is rejected and stays 90, so the overlay cannot be made nearly
                        // invisible.
                        case "op":     int o;   if (int.TryParse(v, out o) && o >= 30 && o <= 100) s.Opacity = o; break;
                    }
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Write failures are swallowed, so the settings then live only in memory.
        /// </summary>
        public void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FILE));
                // Invariant culture: a fresh machine with a comma decimal separator wrote "sec=2,5",
                // which the reader then silently rejected and the value fell back to the default.
                System.IO.File.WriteAllLines(FILE, new[] { "pos=" + Pos, "size=" + Size,
                    "sec=" + Sec.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "only=" + (OnlyShortcuts ? 1 : 0),
                    "clicks=" + (Clicks ? 1 : 0), "ring=" + (Ring ? 1 : 0), "pw=" + (HidePassword ? 1 : 0),
                    "screen=" + Screen, "op=" + Opacity });
            }
            catch { }
        }
    }
}
