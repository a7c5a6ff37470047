using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using WF = System.Windows.Forms;

namespace MelraLin.Okna;

/// <summary>
/// Pamatuje si, kde okno naposledy bylo (podle typu okna, v pixelech obrazovky), a při dalším
/// otevření ho tam vrátí — jen když to místo leží na některé z obrazovek.
/// Ukládá se do <c>pozice-oken.json</c> vedle souboru nastavení.
/// </summary>
public static class PoziceOken
{
    sealed record Pozice(int X, int Y, int Sirka, int Vyska);

    static string Soubor => Path.Combine(Path.GetDirectoryName(Uloziste.SouborNastaveni)!, "pozice-oken.json");

    /// <summary>Volá se v konstruktoru okna, před jeho zobrazením.</summary>
    public static void Nastav(Window okno)
    {
        var klic = okno.GetType().Name;
        if (Nacti().TryGetValue(klic, out var p) && NaObrazovce(p))
        {
            okno.WindowStartupLocation = WindowStartupLocation.Manual;
            // poloha se dá v pixelech až s HWND, ještě před zobrazením
            okno.SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(okno).Handle;
                Native.SetWindowPos(hwnd, IntPtr.Zero, p.X, p.Y, 0, 0, SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
            };
        }
        okno.Closing += (_, _) =>
        {
            if (okno.WindowState != WindowState.Normal) return;    // minimalizované okno nemá smysluplnou polohu
            var hwnd = new WindowInteropHelper(okno).Handle;
            if (hwnd == IntPtr.Zero || !Native.GetWindowRect(hwnd, out var r)) return;
            var vse = Nacti();
            vse[klic] = new Pozice(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            Uloz(vse);
        };
    }

    const uint SWP_NOSIZE = 1;

    // Horní pruh okna (za který se táhne) musí být aspoň zčásti vidět na pracovní ploše některé obrazovky.
    static bool NaObrazovce(Pozice p)
    {
        var pruh = new System.Drawing.Rectangle(p.X, p.Y, Math.Max(p.Sirka, 1), 40);
        foreach (var s in WF.Screen.AllScreens)
        {
            var prunik = System.Drawing.Rectangle.Intersect(s.WorkingArea, pruh);
            if (prunik.Width >= Math.Min(pruh.Width, 100) && prunik.Height >= 20) return true;
        }
        return false;
    }

    static Dictionary<string, Pozice> Nacti()
    {
        try
        {
            if (File.Exists(Soubor))
                return JsonSerializer.Deserialize<Dictionary<string, Pozice>>(File.ReadAllText(Soubor)) ?? [];
        }
        catch (Exception e) { Uloziste.Zapis("pozice oken: " + e.Message); }
        return [];
    }

    static void Uloz(Dictionary<string, Pozice> vse)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Soubor)!);
            File.WriteAllText(Soubor, JsonSerializer.Serialize(vse));
        }
        catch (Exception e) { Uloziste.Zapis("pozice oken: " + e.Message); }
    }
}
