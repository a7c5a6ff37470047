using System.Diagnostics;

namespace MelraLin.Video;

/// <summary>Videonahrávač je zabalený uvnitř lišty a lišta ho rozbaluje sama, aby uživatel nic neinstaloval a nehledal.</summary>
internal static class Ffmpeg
{
    const string Zdroj = "MelraLin.ffmpeg.exe.br";
    private static string? cesta;
    private static string? koder;
    private static readonly object zamek = new();

    /// <summary>Jde videonahrávač vůbec nabídnout — je v téhle verzi sestavený.</summary>
    public static bool Pribaleny => typeof(Ffmpeg).Assembly.GetManifestResourceInfo(Zdroj) != null;

    /// <summary>Cesta k ffmpegu. Rozbalí ho pod Uloziste.Log, takže opakované video ho z lišty netahá zbytečně znovu.</summary>
    public static string Cesta()
    {
        lock (zamek)
        {
            if (cesta != null && File.Exists(cesta)) return cesta;
            using var z = typeof(Ffmpeg).Assembly.GetManifestResourceStream(Zdroj)
                ?? throw new VideoNejde("V téhle verzi lišty chybí nahrávač videa (ffmpeg).");
            // Jméno nese otisk obsahu: jiná podoba lišty rozbalí ffmpeg jiného jména a ten starý se po ní uklidí.
            var ot = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(z)).Substring(0, 12).ToLowerInvariant();
            var slozka = Path.Combine(Path.GetDirectoryName(Uloziste.Log)!, "ffmpeg");
            var exe = Path.Combine(slozka, "ffmpeg-" + ot + ".exe");
            if (!File.Exists(exe))
            {
                // Paralelní běh by do jednoho souboru psal zároveň; rozbalí se vedle a přejmenuje, ať vznikne jen hotový soubor.
                Directory.CreateDirectory(slozka);
                var tmp = exe + ".tmp";
                z.Position = 0;
                using (var br = new System.IO.Compression.BrotliStream(z, System.IO.Compression.CompressionMode.Decompress))
                using (var fs = File.Create(tmp)) br.CopyTo(fs);
                File.Move(tmp, exe, true);
                Uloziste.Zapis($"video: ffmpeg rozbalen ({new FileInfo(exe).Length / 1048576} MB) -> {exe}");
                // Staré kopie z dřívějších podob lišty uklidíme.
                foreach (var d in Directory.GetFiles(slozka, "ffmpeg-*.exe"))
                    if (!string.Equals(d, exe, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(d); } catch { }
            }
            return cesta = exe;
        }
    }

    public static (int Kod, string Vystup) Spust(List<string> args, TimeSpan limit)
    {
        var psi = new ProcessStartInfo(Cesta()) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Výstupy se čtou průběžně, aby se ffmpeg nezasekl na plné rouře a chyba se dala ukázat.
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit((int)limit.TotalMilliseconds)) { try { p.Kill(true); } catch { } return (-1, "vypršel čas"); }
        return (p.ExitCode, err.Wait(2000) ? err.Result.Trim() : "");
    }

    /// <summary>Hardwarové kódování Mediafoundation dělá, když to počítač umí; když ne, vezme se knihovna OpenH264 zabalená v ffmpegu.</summary>
    public static string Koder()
    {
        lock (zamek) if (koder != null) return koder;
        foreach (var k in new[] { "h264_mf", "libopenh264" })
        {
            var (kod, chyba) = Spust(Jadro.PrikazVidea.ZkouskaKoderu(k), TimeSpan.FromSeconds(30));
            Uloziste.Zapis($"video: zkouška kodéru {k}: " + (kod == 0 ? "ok" : $"kód {kod} {Zkrat(chyba)}"));
            if (kod == 0) { lock (zamek) koder = k; return k; }
        }
        throw new VideoNejde("Počítač neumí zakódovat video (H.264).");
    }

    /// <summary>Začátek chyby mívá poznámky z knihovny, které neříkají nic; konec říká, který parametr neseděl.</summary>
    public static string Zkrat(string s) => s.Length <= 400 ? s : s[^400..];
}
