/*
 * Builds ffmpeg argument lists for three jobs: recording, joining recorded parts and a quick
 * encoder check. Argumenty picks one video input by Snimani: a ddagrab lavfi source for Displej, a
 * gdigrab desktop region for the remaining value, or a BMP pipe for Okna. It then adds two raw
 * audio pipes, stream maps, the filter chain, encoder options and a size-limited matroska output.
 * The order in which inputs are added fixes the input indices that the -map options rely on.
 */
namespace MelraLin.Jadro;

// čisté sestavení argumentů pro ffmpeg — ArgumentList, žádné řetězce, žádné escapování.
// Roura videa je buď a/v zařízení (gdigrab výřezu, ddagrab obrazovky),
// nebo roura snímků BMP pro okna.
// nv12 je rovnou vstup hardwarového kodéru h264_mf, software zůstává na yuv420p.
public sealed record PrikazVidea(
    Snimani Snimani,
    string Koder,
    int Sirka,
    int Vyska,
    // syrová roura systémového zvuku: s16le, vzorkovací kmitočet Frekvence, mono
    string RouraSystem,
    string RouraMic,
    string Vystup,
    int Fps = 15,
    int VystupObrazovky = 0,
    int X = 0,
    int Y = 0,
    string? RouraObrazu = null       // roura BMP snímků
)
{
    /// <summary>
    /// Used as -ar for both raw audio pipes, so whatever writes those pipes must produce samples at
    /// this rate.
    /// </summary>
    public const int Frekvence = 48000;

    /// <summary>
    /// Only h264_mf gets nv12; every other encoder name gets yuv420p.
    /// </summary>
    public static string FormatProKoder(string koder)
        => koder == "h264_mf" ? "nv12" : "yuv420p";

    /// <summary>
    /// Both branches use a 1200k video bitrate; only h264_mf also gets constant-bitrate rate
    /// control.
    /// </summary>
    public static List<string> VolbyKoderu(string koder)
        => koder == "h264_mf"
            ? ["-c:v", "h264_mf", "-b:v", "1200k", "-rate_control", "cbr"]
            : ["-c:v", koder, "-b:v", "1200k"];

    public List<string> Argumenty()
    {
        // -y lets ffmpeg overwrite an existing output file without asking.
        var a = new List<string> { "-hide_banner", "-nostats", "-loglevel", "warning", "-y" };
        string retezec;

        // šířka výstupu nejvýš 1920, rozměry sudé
        var skalovani = $"scale=w='trunc(min(1920,iw)/2)*2':h=-2,format={FormatProKoder(Koder)}";

        // ddagrab is opened as a lavfi source, so the screen becomes input 0.
        if (Snimani == Snimani.Displej)
        {
            a.AddRange([
                "-thread_queue_size", "512",
                "-f", "lavfi", "-i",
                $"ddagrab=output_idx={VystupObrazovky}:framerate={Fps}:draw_mouse=1",
            ]);
            // ddagrab frames are hardware frames, so hwdownload to bgra must come before the
            // software scale and format.
            retezec = $"hwdownload,format=bgra,{skalovani}";
        }
        else if (Snimani == Snimani.Okna)
        {
            // Each window frame is shrunk to fit this size, keeping its aspect ratio, and centred
            // with black padding, so the output size stays fixed.
            var (sirkaVystupu, vyskaVystupu) = RozmerVidea.Vystup(Sirka, Vyska);
            if (RouraObrazu is null) // kontrakt, ne vstup uživatele
                throw new ArgumentException("chybí roura obrazu");
            // okno se zmenší do výstupního rozměru a doplní černou
            retezec =
                $"scale={sirkaVystupu}:{vyskaVystupu}:force_original_aspect_ratio=decrease:flags=bicubic," +
                $"pad={sirkaVystupu}:{vyskaVystupu}:(ow-iw)/2:(oh-ih)/2:black,setsar=1," +
                $"format={FormatProKoder(Koder)}";
        }
        else
        {
            a.AddRange([
                "-thread_queue_size", "512",
                "-f", "gdigrab",
                "-framerate", Fps.ToString(),
                "-draw_mouse", "1",
                "-offset_x", X.ToString(),
                "-offset_y", Y.ToString(),
                "-video_size", $"{Sirka}x{Vyska}",
                "-i", "desktop",
            ]);
            // The scale expression caps width at 1920 and forces it even. For iw=2560 it gives
            // trunc(1920/2)*2=1920; for iw=1365 it gives trunc(682.5)*2=1364. h=-2 keeps the
            // aspect ratio with an even height.
            retezec = skalovani;
        }

        // oba zvuky jako syrové s16le mono
        foreach (var roura in new[] { RouraSystem, RouraMic })
            a.AddRange([
                "-thread_queue_size", "1024", "-f", "s16le",
                "-ar", Frekvence.ToString(), "-ac", "1", "-i", roura,
            ]);

        // The BMP pipe is added after both audio pipes, so it becomes input 2.
        if (Snimani == Snimani.Okna)
            a.AddRange([
                "-thread_queue_size", "16", "-probesize", "32", "-analyzeduration", "0",
                "-fpsprobesize", "0",
                "-f", "bmp_pipe", "-framerate", Fps.ToString(),
                "-i", RouraObrazu!,
            ]);

        // The maps follow the input order: Okna has audio at 0 and 1 and video at 2; the other
        // modes have video at 0 and audio at 1 and 2.
        a.AddRange(Snimani == Snimani.Okna
            ? ["-map", "2:v", "-map", "0:a", "-map", "1:a"]
            : ["-map", "0:v", "-map", "1:a", "-map", "2:a"]);
        a.AddRange(["-vf", retezec, "-r", Fps.ToString()]);

        a.AddRange(VolbyKoderu(Koder));
        if (Snimani == Snimani.Okna)
            a.AddRange(["-cluster_time_limit", "2000", "-flush_packets", "1"]);
        // At the default 15 fps, -g gives a GOP of 60 frames. -fs stops writing once the output
        // reaches 3087007744 bytes.
        a.AddRange([
            "-g", (Fps * 4).ToString(),               // klíčový snímek každé 4 s
            "-c:a", "aac", "-b:a", "64k",
            "-fs", 3087007744L.ToString(),
            "-f", "matroska", Vystup,
        ]);
        return a;
    }

    /// <summary>
    /// Uses the concat demuxer on a list file; -safe 0 accepts any paths in the list. -c copy joins
    /// the parts without re-encoding.
    /// </summary>
    public static List<string> SpojeniDilu(string seznam, string vystup)
        => ["-hide_banner", "-nostats", "-loglevel", "error", "-y",
            "-f", "concat", "-safe", "0", "-i", seznam,
            "-map", "0", "-c", "copy", "-f", "matroska", vystup];

    // syntetická zkouška kodéru: 1 s černého obrazu, bez zvukových rour
    public static List<string> ZkouskaKoderu(string koder)
    {
        // Encodes one second of 1280x720 black at 15 fps to the null muxer with the same pixel
        // format and encoder options as a recording, so only the encoder itself is exercised.
        var a = new List<string>
        {
            "-hide_banner",
            "-nostats",
            "-loglevel",
            "error",
            "-f",
            "lavfi",
            "-i",
            "color=c=black:s=1280x720:r=15:d=1",
            "-vf",
            "format=" + FormatProKoder(koder),
        };
        a.AddRange(VolbyKoderu(koder));
        a.AddRange(["-f", "null", "-"]);
        return a;
    }
}
