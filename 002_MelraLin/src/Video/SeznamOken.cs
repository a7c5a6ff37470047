/*
 * Lists top-level desktop windows that can be offered as a recording source. EnumWindows walks
 * every top-level window, and Popis turns each one into a Jadro.OknoNaPlose record. That record
 * holds the title, frame size, visibility, minimized, tool and owned flags, a hidden flag, and
 * whether the window belongs to this process. Jadro.OknaVidea.Seznam receives the whole list, and
 * each handle and title pair it returns becomes an OknoKNahrani. An icon is looked up for each
 * pair only when requested.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace MelraLin.Video;

/// <summary>
/// Okno na ploše pro nabídku zdroje záznamu.
///
/// Ikona se bere tam, kde ji okno samo drží — okno na to samo odpoví, ledaže neodpoví
/// (zamrzlé), a pak se sáhne k ikoně třídy okna a nakonec k ikoně programu.
/// </summary>
internal sealed record OknoKNahrani(nint Hwnd, string Nazev, ImageSource? Ikona);

internal static class SeznamOken
{
    internal const int GWL_EXSTYLE = -20;
    internal const int GW_OWNER = 4;
    internal const int GCLP_HICONSM = -34;
    internal const int GCLP_HICON   = -14;

    private const uint WM_GETICON = 0x7F;
    private const uint SMTO_ABORTIFHUNG = 0x2;
    private const int ICON_SMALL = 0, ICON_BIG = 1, ICON_SMALL2 = 2;

    /// <summary>
    /// WS_EX_APPWINDOW takes precedence in Popis: it clears both the tool-window flag and the owned
    /// flag.
    /// </summary>
    internal const long WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000;
    internal const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    internal const int DWMWA_CLOAKED = 14;

    public static List<OknoKNahrani> Seznam(bool sIkonami = true)
    {
        // The own process id lets Popis flag windows that belong to this application.
        var ja = (uint)Environment.ProcessId;
        nint shell = GetShellWindow();
        var vse = new List<Jadro.OknoNaPlose>();
        // An exception while describing one window skips only that window. The callback always
        // returns true, so enumeration continues to the end.
        EnumWindows((h, _) => { try { vse.Add(Popis(h, ja, shell)); } catch { } return true; }, nint.Zero);
        // Icons are fetched only for windows in the returned list. Passing sIkonami = false avoids
        // up to three 100 ms message timeouts per window.
        return Jadro.OknaVidea.Seznam(vse)
            .Select(n => new OknoKNahrani((nint)n.Item1, n.Item2, sIkonami ? Ikona((nint)n.Item1) : null))
            .ToList();
    }

    /// <summary>Existuje to okno ještě?</summary>
    public static bool Existuje(nint h) => h != nint.Zero && IsWindow(h);

    private static Jadro.OknoNaPlose Popis(nint h, uint ja, nint shell)
    {
        GetWindowThreadProcessId(h, out var pid);
        var sb = new System.Text.StringBuilder(512); GetWindowText(h, sb, sb.Capacity);
        var r = Ramecek(h);
        long ex = GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64();
        // With ex = 0x40080 both bits are set, so appwindow is true and toolwindow ends up false.
        bool appwindow = (ex & WS_EX_APPWINDOW) != 0, toolwindow = (ex & WS_EX_TOOLWINDOW) != 0 && !appwindow;
        bool vlastnik = GetWindow(h, GW_OWNER) != nint.Zero && !appwindow;
        // The shell window always counts as hidden. A window also counts as hidden when DWM
        // reports a nonzero cloaked value. If the DWM call fails, the window is not treated as
        // hidden.
        bool skryte = h == shell || (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int schovane, 4) == 0 && schovane != 0);
        // Size comes from Ramecek. For example, Left 100 and Right 900 give a width of 800.
        return new Jadro.OknoNaPlose(h.ToInt64(), sb.ToString(), r.Right - r.Left, r.Bottom - r.Top,
            IsWindowVisible(h), IsIconic(h), toolwindow, vlastnik, skryte, pid == ja);
    }

    /// <summary>Rámeček okna bez stínu; když ho DWM nevydá, celý obdélník okna.</summary>
    public static RECT Ramecek(nint h)
    {
        // The DWM frame is used only if the call succeeds and yields a positive width. Otherwise
        // GetWindowRect supplies the rectangle.
        if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r,
            Marshal.SizeOf<RECT>()) == 0 && r.Right > r.Left) return r;
        GetWindowRect(h, out r);
        return r;
    }

    private static ImageSource? Ikona(nint h)
    {
        try
        {
            nint ikona = nint.Zero;
            // The loop tries ICON_SMALL2, then ICON_SMALL, then ICON_BIG. A zero return means a
            // timeout or failure, and a hung window is skipped after 100 ms. On a miss the handle
            // is reset, so the next fallback sees zero.
            foreach (int typ in new[] { ICON_SMALL2, ICON_SMALL, ICON_BIG })
                if (SendMessageTimeout(h, WM_GETICON, typ, nint.Zero,
                    SMTO_ABORTIFHUNG, 100, out ikona) != nint.Zero && ikona != nint.Zero) break;
                else ikona = nint.Zero;
            // The window's class icons are checked next, small before big.
            if (ikona == nint.Zero) ikona = GetClassLongPtr(h, GCLP_HICONSM);
            if (ikona == nint.Zero) ikona = GetClassLongPtr(h, GCLP_HICON);
            if (ikona != nint.Zero) return ZIkony(ikona);

            // The last resort is the icon associated with the process executable. The Icon is
            // disposed on scope exit, after ZIkony has built the bitmap.
            GetWindowThreadProcessId(h, out var pid);
            string? exe = CestaProcesu(pid);
            if (exe == null) return null;
            using var icon = Icon.ExtractAssociatedIcon(exe);
            return icon == null ? null : ZIkony(icon.Handle);
        }
        catch { return null; }
    }

    private static ImageSource ZIkony(nint ikona)
    {
        // Every icon is rendered at 16×16. Freezing the bitmap makes it read-only, so other
        // threads can use it.
        var n = Imaging.CreateBitmapSourceFromHIcon(ikona, Int32Rect.Empty,
            BitmapSizeOptions.FromWidthAndHeight(16, 16));
        n.Freeze(); return n;
    }

    private static string? CestaProcesu(uint pid)
    {
        // Returns null when the process cannot be opened; otherwise the handle is closed in
        // finally.
        nint p = OpenProcess(0x1000, false, pid);
        if (p == nint.Zero) return null;
        try
        {
            // n goes in as the buffer capacity and comes back as the written length. Failure
            // yields null.
            var sb = new System.Text.StringBuilder(1024); int n = sb.Capacity;
            return QueryFullProcessImageName(p, 0, sb, ref n) ? sb.ToString() : null;
        }
        finally { CloseHandle(p); }
    }

    // --- user32 / dwmapi / kernel32 ---

    private delegate bool EnumProc(nint h, nint p);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, nint p);
    [DllImport("user32.dll")] private static extern nint GetShellWindow();
    [DllImport("user32.dll")] internal static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] internal static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] internal static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint h, int cmd);
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint h, System.Text.StringBuilder s, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint h, int i);
    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")] private static extern nint GetClassLongPtr(nint h, int i);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint SendMessageTimeout(nint h, uint msg, nint w, nint l, uint flags, uint ms, out nint vysledek);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint h, int a, out int v, int velikost);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint h, int a, out RECT v, int velikost);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint pristup, bool dedit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint p, int f, System.Text.StringBuilder s, ref int n);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

    /// <summary>
    /// Sequential int fields matching the Win32 RECT layout, so it can be passed directly to user32
    /// and DWM calls.
    /// </summary>
    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
