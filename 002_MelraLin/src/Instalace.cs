using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MelraLin;

/// <summary>
/// Ave Lišta se vždycky spouští z pevného místa v %LocalAppData%\Programs\MelraLin.
/// Exe spuštěné odjinud se tam zkopíruje, odblokuje a spustí se odtamtud.
/// </summary>
internal static class Instalace
{
    public static string Cil => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "MelraLin", "MelraLin.exe");

    /// <summary>Spustí instalovanou kopii místo sebe a vrací true. Když běžím z instalované,
    /// nedělá nic (false). Z dotnet SDK (vývoj) taky nic — tam by kopie dotnet.exe ničemu nepomohla.</summary>
    public static bool SpustInstalovanou(string argumenty = "")
    {
        var ja = Environment.ProcessPath;
        // Returning false when already running from the target keeps the installed copy from
        // relaunching itself forever. Paths are normalized and compared case-insensitively, as
        // Windows paths are.
        if (ja is null || string.Equals(Path.GetFullPath(ja), Path.GetFullPath(Cil), StringComparison.OrdinalIgnoreCase))
            return false;
        if (!ja.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || ja.Contains("\\dotnet\\", StringComparison.OrdinalIgnoreCase))
            return false;                                 // spuštěno z `dotnet ...` — není co kopírovat

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Cil)!);
            // Cíl může běžet (vícero instancí, restart za běhu): uzamčený soubor nejde kopírovat.
            try { File.Copy(ja, Cil, overwrite: true); } catch (IOException) { /* už běží — stačí ho spustit */ }
            // A failed copy still falls through to this check, so an older copy already at the
            // target gets launched instead; only when nothing exists there does the current
            // process keep running.
            if (!File.Exists(Cil)) return false;          // jestli exe nelze nahradit a ani neexistuje, nemá kam zaskočit
            Uloziste.OdblokujExe(Cil);
            Process.Start(new ProcessStartInfo(Cil, argumenty) { UseShellExecute = true });
            Uloziste.Zapis("instalace: " + ja + " -> " + Cil);
            return true;
        }
        catch (Exception e) { Uloziste.Zapis("instalace: " + e.Message); return false; }
    }
}

/// <summary>
/// Cesty k nastavení, nahrávkám, modelům a logu; uložený kód, spouštění po přihlášení
/// a odblokování staženého exe.
/// </summary>
internal static class Uloziste
{
    public static string Slozka { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelraLin");
    public static string Nahravky { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "velveno-nahravky");
    public static string Schuzky => Path.Combine(Nahravky, "schuzky");
    public static string Videa => Path.Combine(Nahravky, "videa");

    public static string SouborNastaveni => Path.Combine(Slozka, "nastaveni.json");
    private static string SouborKodu => Path.Combine(Slozka, "kod.bin");

    /// <summary>Pracovní složka aktualizací.</summary>
    public static string SlozkaAktualizaci => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelraLin", "aktualizace");

    /// <summary>Složka pro zvukové soubory.</summary>
    public static string SlozkaZvuku => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelraLin", "zvuk");

    /// <summary>Kořen modelů pod %LocalAppData%, mimo balíček aktualizace.</summary>
    public static string KorenModelu => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelraLin", "model");

    /// <summary>Složka jednoho modelu pod <see cref="KorenModelu"/>.</summary>
    public static string SlozkaModelu(Jadro.DefiniceModelu m) => Path.Combine(KorenModelu, m.Nazev);

    public static string Log => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelraLin", "MelraLin.log");

    public static long Verze
    {
        get
        {
            // Číslo sestavení z metadat assembly (klíč „VerzeListy“); při lokálním buildu chybí, pak 0.
            foreach (AssemblyMetadataAttribute a in typeof(Uloziste).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                if (a.Key == "VerzeListy" && long.TryParse(a.Value, out long v)) return v;
            // Non-numeric or missing metadata yields 0.
            return 0;
        }
    }

    /// <summary>
    /// These bytes must be identical for Protect and Unprotect; changing them makes every existing
    /// kod.bin unreadable, so the getter returns null.
    /// </summary>
    private static readonly byte[] Entropie = System.Text.Encoding.UTF8.GetBytes("cz.zendeno.lista");

    public static string? Kod
    {
        get
        {
            try
            {
                if (!File.Exists(SouborKodu)) return null;
                var byt = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(SouborKodu), Entropie,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string s = System.Text.Encoding.UTF8.GetString(byt).Trim();
                // A whitespace-only stored value reads back as null, the same as a missing file.
                return s.Length > 0 ? s : null;
            }
            catch { return null; }   // kód z jiného účtu, poškozený soubor apod. — pak jako by nebyl
        }
        set
        {
            Directory.CreateDirectory(Slozka);
            // Null or whitespace deletes the file instead of storing an empty secret. A failed
            // delete is ignored, so the file may remain.
            if (string.IsNullOrWhiteSpace(value)) { try { File.Delete(SouborKodu); } catch { } return; }
            // Šifrovaně přes DPAPI pro aktuálního uživatele.
            File.WriteAllBytes(SouborKodu, System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(value.Trim()), Entropie,
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
    }

    /// <summary>Jednoduchý log; nad 5 MB se odsune do <c>.1</c>.</summary>
    public static void Zapis(string zprava)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Log)!);
            var f = new FileInfo(Log);
            // The size is checked before appending, so the log can pass 5,000,000 bytes by one
            // line. Overwriting .1 keeps only one older generation.
            if (f.Exists && f.Length > 5_000_000) File.Move(Log, Log + ".1", true);
            File.AppendAllText(Log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {zprava}{Environment.NewLine}");
        }
        catch { /* log nesmí nic nikdy shodit */ }
    }

    private const string KlicRun = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Spuštění po přihlášení přes klíč Run. Hodnota se přepíše jen tehdy, když neodpovídá
    /// aktuálnímu exe; při běhu přes `dotnet …` se nic nezapisuje.</summary>
    public static void NastavSpousteni(bool zapnout)
    {
        try
        {
            // CreateSubKey also creates the Run key when it is absent, even when only disabling.
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KlicRun);
            var exe = Environment.ProcessPath;
            if (zapnout && exe is not null && !exe.Contains("\\dotnet\\", StringComparison.OrdinalIgnoreCase))
            {
                var tady = run.GetValue("Ave Lišta") as string;
                var kam = Jadro.SpousteniPoPrihlaseni.Prikaz(exe);
                // Writing only on mismatch avoids a registry write and a log line at every start.
                // Unblocking below still runs every time.
                if (!Jadro.SpousteniPoPrihlaseni.JeAktualni(tady, exe))
                {
                    run.SetValue("Ave Lišta", kam);
                    Zapis($"spouštění po přihlášení: Run přepsáno ({tady ?? "chybělo"} -> {kam})");
                }
                OdblokujExe(exe);   // bez značky stažení ho při spuštění z Run nezastaví SmartScreen
            }
            else if (!zapnout)
                run.DeleteValue("Ave Lišta", false);
        }
        catch (Exception e) { Zapis("spouštění po přihlášení: " + e.Message); }
    }

    private const string KlicSchvaleno = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>Vypnul Windows spouštění <c>Ave Lišta</c> (StartupApproved\Run, např. ve Správci úloh)?</summary>
    public static bool SpousteniVypnutoWindows()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KlicSchvaleno);
            // A missing key or value is passed on as null; any registry error counts as not
            // disabled.
            return Jadro.SpousteniPoPrihlaseni.VypnutoWindows(k?.GetValue("Ave Lišta") as byte[]);
        }
        catch { return false; }
    }

    /// <summary>Windows u stažených souborů přidají skrytý stream <c>Zone.Identifier</c> (zóna internetu)
    /// a takové exe pak blokují. Smaže tu značku u našeho exe.</summary>
    public static void OdblokujExe(string exe)
    {
        try
        {
            string znacka = exe + ":Zone.Identifier";
            // The alternate data stream is addressed through the file path, so File.Exists reports
            // whether the mark is present.
            if (!File.Exists(znacka)) return;      // nestažený exe (instalace z disku, vývoj) -> nic k odblokování
            File.Delete(znacka);
            Zapis("odblokováno: smazána značka stažení (Zone.Identifier) u " + exe);
        }
        catch (Exception e) { Zapis("odblokování exe: " + e.Message); }
    }
}
