using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace ProdDashViewer
{
    /// <summary>
    /// Plain P/Invoke. No interop assembly is involved, which keeps the build working without any extra NuGet
    /// packages.
    /// </summary>
    static class Native
    {
        // Window attributes.
        public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        public const int DWMWA_SYSTEMBACKDROP_TYPE = 38;

        public const int DWMWCP_DEFAULT = 0;
        public const int DWMWCP_DONOTROUND = 1;

        public const int DWMSBT_MAINWINDOW = 2;

        // Window messages and commands acted on by the owner-drawn client-side title bar.
        public const int WM_SETTINGCHANGE = 0x001A;
        public const int WM_INITMENUPOPUP = 0x0117;
        public const int WM_SYSCOMMAND = 0x0112;
        public const uint MF_STRING = 0x0000;
        public const uint MF_SEPARATOR = 0x0800;
        public const uint MF_BYCOMMAND = 0x0000;
        public const uint MF_ENABLED = 0x0000;
        public const uint MF_GRAYED = 0x0001;
        public const uint MF_UNCHECKED = 0x0000;
        public const uint MF_CHECKED = 0x0008;
        /// <summary>
        /// GetMenuState returns this value when the menu has no item with the given ID.
        /// </summary>
        public const uint MENU_ITEM_MISSING = 0xFFFFFFFF;
        public const int SW_RESTORE = 9;
        /// <summary>
        /// Passed to AllowSetForegroundWindow to let any process take the foreground.
        /// </summary>
        public const int ASFW_ANY = -1;

        public const uint GA_ROOT = 2;

        // Hit-testing. Returning HTTOP from the non-client area puts the resize cursor on the window's
        // own border, independently of -- and ahead of -- the page's cursor.
        public const int WM_NCCALCSIZE = 0x0083;
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_NCACTIVATE = 0x0086;
        public const int WM_NCMOUSEMOVE = 0x00A0;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int WM_NCLBUTTONUP = 0x00A2;
        public const int WM_NCLBUTTONDBLCLK = 0x00A3;
        public const int WM_NCRBUTTONDOWN = 0x00A4;
        public const int WM_NCRBUTTONUP = 0x00A5;
        public const int WM_NCMOUSELEAVE = 0x02A2;
        /// <summary>
        /// Returned from WM_NCHITTEST, this sends the hit to the window underneath in the same
        /// thread.
        /// </summary>
        public const int HTTRANSPARENT = -1;
        public const int HTCLIENT = 1;
        public const int HTCAPTION = 2;
        public const int HTMAXBUTTON = 9;
        public const int HTTOP = 12;
        public const int HTTOPLEFT = 13;
        public const int HTTOPRIGHT = 14;

        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOMOVE = 0x0002;
        public const uint SWP_NOZORDER = 0x0004;
        public const uint SWP_NOACTIVATE = 0x0010;
        public const uint SWP_FRAMECHANGED = 0x0020;
        public const uint SWP_NOOWNERZORDER = 0x0200;

        public const int SC_MINIMIZE = 0xF020;
        public const int SC_MAXIMIZE = 0xF030;
        public const int SC_RESTORE = 0xF120;
        public const int WM_WINDOWPOSCHANGED = 0x0047;
        public const uint SC_SIZE = 0xF000;
        public const uint SC_MOVE = 0xF010;
        public const uint SC_CLOSE = 0xF060;
        public const uint TPM_RIGHTBUTTON = 0x0002;
        public const uint TPM_RETURNCMD = 0x0100;

        // The window frame (resize border) width for the monitor the caption button is on.
        private const int SM_CYFRAME = 33;
        private const int SM_CXPADDEDBORDER = 92;

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool revert);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool AppendMenu(IntPtr hMenu, uint flags, nuint id, string text);
        [DllImport("user32.dll")]
        public static extern bool EnableMenuItem(IntPtr hMenu, uint id, uint enable);
        [DllImport("user32.dll")]
        public static extern uint CheckMenuItem(IntPtr hMenu, uint id, uint check);
        [DllImport("user32.dll")]
        public static extern uint GetMenuState(IntPtr hMenu, uint id, uint flags);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int command);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string message);
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int processId);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(POINT point);
        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        public static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern uint TrackPopupMenuEx(IntPtr hMenu, uint flags, int x, int y, IntPtr hWnd, IntPtr parameters);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int index, uint dpi);
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        struct TRACKMOUSEEVENT
        {
            public int cbSize;
            public uint dwFlags;
            public IntPtr hwndTrack;
            public uint dwHoverTime;
        }

        private const uint TME_LEAVE = 0x00000002;
        private const uint TME_NONCLIENT = 0x00000010;

        [DllImport("user32.dll")]
        private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT track);
        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint winIni);

        private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

        /// <summary>
        /// Whether window and menu animations are on, as the shell renders them.
        /// </summary>
        public static bool AnimationsEnabled()
        {
            bool value = true;
            // If the query itself fails, animations count as on, so the animated path is the
            // default.
            return !SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref value, 0) || value;
        }

        public static void SetWindowAttribute(IntPtr hwnd, int attribute, int value)
        {
            // The returned HRESULT is ignored, so an attribute this Windows build doesn't know
            // leaves the window unchanged instead of throwing.
            DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));
        }

        /// <summary>
        /// Asks the window a system command to perform, the way the system menu would.
        /// </summary>
        public static void SystemCommand(IntPtr hWnd, int command)
        {
            // Posted rather than sent, so the command runs after the current message handler
            // returns instead of re-entering it.
            PostMessage(hWnd, WM_SYSCOMMAND, (IntPtr)command, IntPtr.Zero);
        }

        /// <summary>
        /// The window frame (resize border) width at the window's current monitor.
        /// </summary>
        public static int FrameThickness(IntPtr hWnd)
        {
            uint dpi = GetDpiForWindow(hWnd);
            // A zero DPI is treated as the 96 DPI baseline, so the metrics still come back at 100%
            // scale.
            if (dpi == 0) dpi = 96;
            // The resize border is the frame plus the padded border, both at this window's DPI. At
            // 96 DPI with typical metrics, 4 + 4 gives 8 pixels.
            return GetSystemMetricsForDpi(SM_CYFRAME, dpi) + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi);
        }

        /// <summary>
        /// Screen coordinates carried by a window message, which can be negative on a monitor to the left
        /// of the primary one and are themselves signed there.
        /// </summary>
        public static System.Drawing.Point PointFromLParam(IntPtr lParam)
        {
            // The low word is X and the high word is Y.
            long value = lParam.ToInt64();
            // The casts to short sign-extend each word. A monitor to the left of the primary gives
            // 0xFFF6 for X, which becomes -10 rather than 65526.
            return new System.Drawing.Point((short)(value & 0xFFFF), (short)((value >> 16) & 0xFFFF));
        }

        /// <summary>
        /// Asks for the WM_NCMOUSELEAVE that follows WM_NCMOUSEMOVE. The OS client-area tracking does not
        /// extend into the non-client region, so this is what tells the owner-drawn caption button that the
        /// pointer has gone.
        /// </summary>
        public static void TrackNonClientLeave(IntPtr hWnd)
        {
            var track = new TRACKMOUSEEVENT
            {
                cbSize = Marshal.SizeOf(typeof(TRACKMOUSEEVENT)),
                dwFlags = TME_LEAVE | TME_NONCLIENT,
                hwndTrack = hWnd,
            };
            // The request is one-shot: the system cancels tracking once it posts WM_NCMOUSELEAVE,
            // so it has to be armed again on a later WM_NCMOUSEMOVE.
            TrackMouseEvent(ref track);
        }

        // ----- Per-pixel-alpha layered windows (the animated cross-fade toasts) -----

        // Window styles the toast uses, and the fallback used when animation is off.
        public const int WS_EX_LAYERED = 0x00080000;
        public const int WS_EX_TRANSPARENT = 0x00000020;
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// Broadcast target for WM_SETTINGCHANGE, the message the system sends when the user flips between
        /// light and dark mode.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        const uint LWA_ALPHA = 2;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct BLENDFUNCTION
        {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }
        struct SIZE { public int cx, cy; }

        [DllImport("user32.dll")]
        static extern bool SetLayeredWindowAttributes(IntPtr hwnd, int crKey, byte alpha, uint flags);
        [DllImport("user32.dll")]
        static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
                                               IntPtr hdcSrc, ref POINT pptSrc, int crKey,
                                               ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")]  static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll")]  static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]  static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll")]  static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Sets a whole-window opacity, for the cross-fade toasts when animation is off.
        /// </summary>
        public static void SetOpacity(IntPtr hwnd, byte alpha)
        {
            SetLayeredWindowAttributes(hwnd, 0, alpha, LWA_ALPHA);
        }

        /// <summary>
        /// Blits a 32-bit ARGB bitmap (with premultiplied alpha) as a per-pixel-alpha layered window.
        /// </summary>
        public static void ShowLayered(IntPtr hwnd, Bitmap bitmap, System.Drawing.Point at)
        {
            // The screen DC from GetDC(IntPtr.Zero) has to be released against the same null
            // window, which the finally block does.
            IntPtr screenDC = GetDC(IntPtr.Zero);
            IntPtr memoryDC = CreateCompatibleDC(screenDC);
            IntPtr symbol = IntPtr.Zero, previous = IntPtr.Zero;
            try
            {
                // Assigned inside the try so that, if GetHbitmap throws, the finally block sees a
                // zero handle and skips the restore and delete.
                symbol = bitmap.GetHbitmap(System.Drawing.Color.FromArgb(0));
                previous = SelectObject(memoryDC, symbol);
                var size = new SIZE { cx = bitmap.Width, cy = bitmap.Height };
                var source = new POINT();
                var position = new POINT { X = at.X, Y = at.Y };
                // AC_SRC_ALPHA blends with each pixel's own alpha, which the system takes as
                // premultiplied. SourceConstantAlpha 255 adds no extra fade on top.
                var blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 /* AC_SRC_ALPHA */ };
                // ULW_ALPHA. The destination point is in screen coordinates, and the size comes
                // from the bitmap, so a bitmap of a new size resizes the window.
                UpdateLayeredWindow(hwnd, screenDC, ref position, ref size, memoryDC, ref source, 0,
                                    ref blend, 2 /* ULW_ALPHA */);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screenDC);
                // The previous bitmap is put back before the HBITMAP is deleted, because a bitmap
                // still selected into a DC cannot be deleted.
                if (symbol != IntPtr.Zero) { SelectObject(memoryDC, previous); DeleteObject(symbol); }
                // The memory DC goes last, after the bitmap has been deselected from it.
                DeleteDC(memoryDC);
            }
        }

        /// <summary>
        /// Keeps the display from sleeping while a dashboard is up. A dashboard that blanks overnight isn't
        /// of much use as one.
        /// </summary>
        public const uint ES_CONTINUOUS = 0x80000000;
        public const uint ES_SYSTEM_REQUIRED = 0x00000001;
        public const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint flags);

    }

    /// <summary>
    /// The colours the shell itself uses, for both light and dark mode.
    /// </summary>
    static class Theme
    {
        /// <summary>
        /// The family if it is installed, otherwise null.
        /// </summary>
        private static string Installed(string family)
        {
            // Font substitutes a fallback family for one that isn't installed, so a mismatched
            // Name means the family is absent.
            using (var probe = new Font(family, 10f))
                return string.Equals(probe.Name, family, StringComparison.OrdinalIgnoreCase) ? family : null;
        }

        public static event Action Changed;

        public static void Refresh()
        {
            // Both values are re-read before Changed fires, so handlers see the new mode and
            // accent together.
            Dark = ReadDark();
            palette = ReadAccentPalette();
            Changed?.Invoke();
        }

        static bool ReadDark()
        {
            using (var personalize = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
            {
                var value = personalize?.GetValue("AppsUseLightTheme");
                // Only an integer 0 means dark. A missing key, a missing value or any other value
                // gives light.
                return value is int t && t == 0;
            }
        }

        // WinUI tints the accent itself and stores the result in AccentPalette: seven swatches from light
        // to dark, the tints Windows 11 uses for its accent.
        static Color[] ReadAccentPalette()
        {
            using (var accent = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent"))
            {
                var data = accent?.GetValue("AccentPalette") as byte[];
                // Seven swatches of four bytes each need at least 28 bytes. Anything shorter falls
                // back to the default palette.
                if (data != null && data.Length >= 28)
                {
                    var colours = new Color[7];
                    for (int i = 0; i < 7; i++)
                        colours[i] = Color.FromArgb(data[i * 4], data[i * 4 + 1], data[i * 4 + 2]);
                    return colours;
                }
            }
            return DefaultPalette();
        }

        static Color[] DefaultPalette()
        {
            return new[]
            {
                Color.FromArgb(153, 235, 255),
                Color.FromArgb(76, 194, 255),
                Color.FromArgb(0, 145, 248),
                Color.FromArgb(0, 120, 212),
                Color.FromArgb(0, 95, 184),
                Color.FromArgb(0, 71, 149),
                Color.FromArgb(0, 61, 146)
            };
        }

        static readonly string TextFamily = Installed("Segoe UI Variable Text") ?? "Segoe UI";
        static readonly string DisplayFamily = Installed("Segoe UI Variable Display") ?? "Segoe UI";
        static readonly string IconFamily = Installed("Segoe Fluent Icons") ?? Installed("Segoe MDL2 Assets") ?? "Segoe UI Symbol";

        // Private-use-area codes, which the icon font supplies in either family.
        public const string GlyphWarning = "\uE7BA";
        public const string GlyphMinimize = "\uE921";
        public const string GlyphMaximize = "\uE922";
        public const string GlyphRestore = "\uE923";
        public const string GlyphClose = "\uE8BB";
        public const string GlyphExitFullScreen = "\uE73F";
        public const string GlyphPin = "\uE718";
        public const string GlyphPinFilled = "\uE841";
        /// <summary>
        /// Static initializers run in textual order, so the font families are probed before the
        /// mode and palette are read.
        /// </summary>
        public static bool Dark { get; private set; } = ReadDark();
        private static Color[] palette = ReadAccentPalette();

        public static Color Background => Dark ? Color.FromArgb(32, 32, 32) : Color.FromArgb(243, 243, 243);
        public static Color Surface => Dark ? Color.FromArgb(44, 44, 44) : Color.FromArgb(251, 251, 251);
        public static Color Text => Dark ? Color.White : Color.FromArgb(26, 26, 26);
        public static Color SecondaryText => Dark ? Color.FromArgb(197, 197, 197) : Color.FromArgb(93, 93, 93);
        public static Color TertiaryText => Dark ? Color.FromArgb(157, 157, 157) : Color.FromArgb(138, 138, 138);
        public static Color Divider => Dark ? Color.FromArgb(58, 58, 58) : Color.FromArgb(225, 225, 225);

        /// <summary>
        /// A warning that needs the eye rather than just a line.
        /// </summary>
        public static Color Caution => Dark ? Color.FromArgb(252, 225, 0) : Color.FromArgb(157, 93, 0);

        // Windows 11's accent is lighter in dark mode and darker in light mode.
        public static Color Accent => Dark ? palette[1] : palette[4];
        public static Color OnAccent => Dark ? Color.Black : Color.White;
        public static Color AccentBase => palette[3];

        /// <summary>
        /// The owner-drawn client-side caption's colours.
        /// </summary>
        public static Color TitleBar => Background;

        public static Color CaptionHover => Dark ? Blend(Background, Color.White, 0.08)
                                                 : Blend(Background, Color.Black, 0.06);
        public static Color CaptionPressed => Dark ? Blend(Background, Color.White, 0.05)
                                                   : Blend(Background, Color.Black, 0.04);
        public static readonly Color CloseHover = Color.FromArgb(196, 43, 28);
        public static readonly Color ClosePressed = Color.FromArgb(200, 60, 48);

        // Mixes the given amount of one colour into another.
        public static Color Blend(Color under, Color over, double amount)
        {
            // Each channel is truncated. For the dark hover, 32 + (255 - 32) × 0.08 = 49.84, which
            // gives 49. An amount outside 0 to 1 can push a channel past 0 to 255, and
            // Color.FromArgb then throws.
            return Color.FromArgb((int)(under.R + (over.R - under.R) * amount),
                                  (int)(under.G + (over.G - under.G) * amount),
                                  (int)(under.B + (over.B - under.B) * amount));
        }

        /// <summary>
        /// The colour as an HTML hex string.
        /// </summary>
        public static string Html(Color c)
        {
            // Alpha is dropped, and a colour with red 0, green 120 and blue 212 gives "#0078D4".
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        /// <summary>
        /// Keeps a window's native title bar and backdrop in step with the current mode.
        /// </summary>
        public static void ApplyTo(Form form)
        {
            // Before the handle exists nothing is applied, so callers apply it again once the
            // handle is created, as SettingsForm.OnHandleCreated does.
            if (!form.IsHandleCreated) return;
            Native.SetWindowAttribute(form.Handle, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, Dark ? 1 : 0);
            Native.SetWindowAttribute(form.Handle, Native.DWMWA_SYSTEMBACKDROP_TYPE, Native.DWMSBT_MAINWINDOW);
        }

        /// <summary>
        /// Font pixel sizes for a control's current DPI.
        /// </summary>
        public static Font TextFont(Control c, float points, FontStyle style = FontStyle.Regular)
        {
            // Points are converted to pixels at DeviceDpi / 72. For example, 10 pt at 144 DPI
            // gives a 20-pixel font.
            return new Font(TextFamily, points * c.DeviceDpi / 72f, style, GraphicsUnit.Pixel);
        }

        public static Font DisplayFont(Control c, float points, FontStyle style = FontStyle.Regular)
        {
            return new Font(DisplayFamily, points * c.DeviceDpi / 72f, style, GraphicsUnit.Pixel);
        }

        public static Font IconFont(Control c, float points)
        {
            return new Font(IconFamily, points * c.DeviceDpi / 72f, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Scales a design-time pixel value (defined at 96 DPI) to the control's current DPI.
        /// </summary>
        public static int Scale(Control c, int pixels)
        {
            // At 144 DPI, 720 design pixels become 1080, and at 120 DPI they become 900. Halves
            // are rounded to even.
            return (int)Math.Round(pixels * c.DeviceDpi / 96.0);
        }
    }
}
