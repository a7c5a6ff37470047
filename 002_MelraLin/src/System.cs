using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MelraLin;

/// <summary>
/// Schránka přes WPF: záloha a obnova všech formátů, nastavení a čtení textu.
/// </summary>
internal sealed class WinSchranka : Jadro.ISchranka
{
    // Schránku může mít zrovna otevřenou jiný proces — pak se krátce počká a zkusí znovu (nejvýš 10×).
    private static T Zkus<T>(Func<T> f)
    {
        for (int i = 0; i < 10; i++)
        {
            try { return f(); }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(20); }
            catch (System.Runtime.InteropServices.ExternalException) { Thread.Sleep(20); }
        }
        return default!;
    }

    public object Zalohuj() => Zkus(() =>
    {
        var o = System.Windows.Clipboard.GetDataObject();
        if (o is null) return null!;
        var kopie = new System.Windows.DataObject();
        bool neco = false;
        foreach (var fmt in o.GetFormats(false))
        {
            try
            {
                var d = o.GetData(fmt, false);
                if (d is null) continue;
                kopie.SetData(fmt, d, false);
                neco = true;
            }
            catch { }
        }
        return neco ? kopie : null!;
    });

    public void Obnov(object zaloha) => Zkus(() =>
    {
        if (zaloha is System.Windows.DataObject dob) System.Windows.Clipboard.SetDataObject(dob, true);
        else System.Windows.Clipboard.Clear();
        return true;
    });

    public void NastavText(string text) => Zkus(() =>
    {
        System.Windows.Clipboard.SetDataObject(new System.Windows.DataObject(System.Windows.DataFormats.UnicodeText, text), true);
        return true;
    });

    public string? Text() => Zkus(() => System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null);
}

/// <summary>
/// Okno v popředí: je cizí a dá se do něj psát? Rozhoduje textový kurzor z <c>GetGUIThreadInfo</c>,
/// jinak třída okna s fokusem. Vkládá se přes Ctrl+V.
/// </summary>
internal sealed class WinOkna : Jadro.IOkna
{
    public bool CiziOknoVPopredi()
    {
        var h = Native.GetForegroundWindow();
        if (h == IntPtr.Zero || h == Native.GetShellWindow()) return false;
        Native.GetWindowThreadProcessId(h, out uint pid);
        if (pid == (uint)Environment.ProcessId) return false;           // vlastní okno (schránka, Nastavení…)
        return !Plocha.Contains(Native.TridaOkna(h));                   // ani plocha, ani hlavní panel
    }

    public bool JeKamPsat()
    {
        var okno = Native.GetForegroundWindow();
        var info = new Native.GUITHREADINFO { cbSize = Marshal.SizeOf<Native.GUITHREADINFO>() };
        uint vlakno = Native.GetWindowThreadProcessId(okno, out _);
        if (!Native.GetGUIThreadInfo(vlakno, ref info)) return false;

        if (info.hwndCaret != IntPtr.Zero) return true;                 // textový kurzor v poli

        string tridaOvladace = Native.TridaOkna(info.hwndFocus != IntPtr.Zero ? info.hwndFocus : okno);
        foreach (var t in TextoveTridy)
            if (tridaOvladace.StartsWith(t, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public void PosliCtrlV()
    {
        Native.PosliKlavesy(new[]
        {
            Native.Klavesa(Native.VK_CONTROL, pustit: false),
            Native.Klavesa(Native.VK_V,       pustit: false),
            Native.Klavesa(Native.VK_V,       pustit: true),
            Native.Klavesa(Native.VK_CONTROL, pustit: true),
        });
    }

    private static readonly HashSet<string> Plocha = new() { "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "" };

    // Třídy, do kterých se typicky píše — Win32 Edit, RichEdit, Scintilla, Chromium, Firefox, Word, Excel, UWP.
    private static readonly string[] TextoveTridy = { "Edit", "RichEdit", "Scintilla", "Chrome_RenderWidgetHostHWND",
        "Chrome_WidgetWin", "MozillaWindowClass", "_WwG", "OpusApp", "EXCEL7", "Windows.UI.Core.CoreWindow" };
}

/// <summary>
/// Nízkoúrovňový klávesový háček. Vyhodnocování je v <c>KlavesaDiktovani</c> (Jadro) — tady je
/// jen napojení na Windows. Čas měří <c>Stopwatch</c>.
/// </summary>
internal sealed class KlavesnicovyHak : IDisposable
{
    private const int VkMaska = 0xE8;
    private const int VkF8 = 0x77, VkF9 = 0x78;

    private readonly Native.LowLevelKeyboardProc proc;
    private IntPtr hak;
    private readonly Stopwatch hodiny = Stopwatch.StartNew();

    public event Action<Jadro.AkceKlavesy>? Akce;
    public Jadro.KlavesaDiktovani Stav { get; } = new();

    public KlavesnicovyHak()
    {
        proc = Zpracuj;   // delegát musí žít v poli, jinak by ho GC uvolnil a háček by volal do prázdna
        hak = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0);
    }

    /// <summary>Jestli se háček podařilo nainstalovat.</summary>
    public bool Bezi => hak != IntPtr.Zero;

    private IntPtr Zpracuj(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var s = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            // Injektované klávesy (i naše vlastní) se propouštějí bez vyhodnocení.
            if ((s.flags & Native.LLKHF_INJECTED) == 0)
            {
                var zprava = wParam.ToInt32();
                long ms = hodiny.ElapsedMilliseconds;
                bool dolu = zprava is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
                bool nahoru = zprava is Native.WM_KEYUP or Native.WM_SYSKEYUP;
                int vk = (int)s.vkCode;

                IReadOnlyList<Jadro.AkceKlavesy> akce = Array.Empty<Jadro.AkceKlavesy>();
                bool castZkratky = Stav.JeCastiZkratky(vk);
                if (dolu)
                {
                    akce = Stav.Dolu(vk, ms);
                    // Po dokončené zkratce se pošle neutrální klávesa, aby se držený modifikátor neprojevil samostatně.
                    if (Stav.Maskovat && Stav.PosledniDokoncilaZkratku)
                    {
                        Native.PosliKlavesy(new[] { Native.Klavesa(VkMaska, pustit: false), Native.Klavesa(VkMaska, pustit: true) });
                    }
                }
                else if (nahoru) akce = Stav.Nahoru(vk, ms);
                foreach (var a in akce)
                {
                    Akce?.Invoke(a);
                }
                if (castZkratky && vk is VkF8 or VkF9) return (IntPtr)1;
            }
        }
        return Native.CallNextHookEx(hak, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        if (hak != IntPtr.Zero) Native.UnhookWindowsHookEx(hak);
        hak = IntPtr.Zero;
    }
}

/// <summary>
/// Oprávnění mikrofonu v nastavení Windows (Soukromí): čte se globální stav, stav uživatele
/// a stav pro nebalíčkované aplikace. Umí otevřít systémový panel.
/// </summary>
internal static class OpravneniWin
{
    private const string Klic = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    // Hodnota „Value“ v daném klíči, nebo null.
    private static string? Hodnota(Microsoft.Win32.RegistryKey koren, string cesta)
    {
        try { using var k = koren.OpenSubKey(cesta); return k?.GetValue("Value") as string; }
        catch { return null; }   // nepřístupný klíč = nezjištěno
    }

    /// <summary>Je mikrofon povolen? <c>null</c>, když se to zjistit nepodaří.</summary>
    public static bool? Mikrofon()
    {
        try
        {
            return Jadro.Opravneni.MikrofonPovolen(
                Hodnota(Microsoft.Win32.Registry.LocalMachine, Klic),
                Hodnota(Microsoft.Win32.Registry.CurrentUser, Klic),
                Hodnota(Microsoft.Win32.Registry.CurrentUser, Klic + @"\NonPackaged"));
        }
        catch { return null; }   // nezjištěno, ne „nepovoleno“
    }

    public static void Otevri(string adresa)
    {
        try { Process.Start(new ProcessStartInfo(adresa) { UseShellExecute = true }); }
        catch (Exception e) { Uloziste.Zapis("otevřít " + adresa + ": " + e.Message); }
    }
}
