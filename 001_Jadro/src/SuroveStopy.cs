/*
 * Picks the raw audio tracks of recent meetings and videos that the server asks for, encodes or
 * extracts them with ffmpeg argument lists, uploads them, and records progress in a small marker
 * file beside each recording. The marker holds "hotovo", "nechce" or a count of failed runs.
 * Vyrizeno reads the marker, and both upload loops skip recordings it reports as settled or that
 * are seven or more days old. PosliSchuzky relies on the priprav delegate to write the m4a files
 * into the meeting folder and removes them once the marker is settled. PosliVidea has vytahni
 * write tracks into a temporary folder, which it deletes afterwards.
 */
using System.Text.Json;

namespace MelraLin.Jadro;

/// <summary>
/// Surové zvukové stopy schůzek a videí, které si server vyžádá.
///
/// Zdrojové stopy se kódují tady do m4a a posílají se jen u čerstvých nahrávek;
/// stav odeslání se drží ve značce vedle nahrávky.
/// </summary>
public static class SuroveStopy
{
    /// <summary>Po tolika neúspěšných pokusech se odesílání vzdá.</summary>
    public const int MaxPokusu = 3;

    /// <summary>Jak staré nahrávky se ještě posílají.</summary>
    public static readonly TimeSpan Dni = TimeSpan.FromDays(7);

    /// <summary>Názvy stop.</summary>
    public static readonly string[] Jmena = { "mic", "system" };

    /// <summary>
    /// A video's marker is a sibling file named after the video, while a meeting's marker lives
    /// inside its folder.
    /// </summary>
    public static string ZnackaVidea(string video) => video + ".stopy-na-server";

    public static string ZnackaSchuzky(string slozka) => Path.Combine(slozka, "stopy-na-server");

    public static string Soubor(string slozka, string stopa) => Path.Combine(slozka, stopa + ".m4a");

    public static string Zdroj(string slozka, string stopa) => Path.Combine(slozka, stopa + ".wav");

    /// <summary>
    /// A missing or unreadable marker reads as "", which Vyrizeno treats as pending and Pokusy as
    /// zero attempts.
    /// </summary>
    private static string Cti(string znacka)
    {
        try
        {
            return File.Exists(znacka) ? File.ReadAllText(znacka).Trim() : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Write failures are ignored, so the marker keeps its old content and the recording is simply
    /// tried again on a later run.
    /// </summary>
    private static void Zapis(string znacka, string text)
    {
        try
        {
            File.WriteAllText(znacka, text);
        }
        catch
        {
        }
    }

    /// <summary>Hotovo, server stopy nechce, nebo došly pokusy.</summary>
    public static bool Vyrizeno(string znacka)
    {
        var s = Cti(znacka);
        // With MaxPokusu 3, "3" or "5" is settled, "2" is not, and any other non-numeric text is
        // settled only if it is "hotovo" or "nechce".
        return s is "hotovo" or "nechce" || (int.TryParse(s, out var n) && n >= MaxPokusu);
    }

    /// <summary>
    /// Non-numeric content, including "hotovo", counts as zero attempts.
    /// </summary>
    private static int Pokusy(string znacka) => int.TryParse(Cti(znacka), out var n) ? n : 0;

    /// <summary>Přečte odpověď serveru: chce stopy, a které už má.</summary>
    public static (bool chce, List<string> ma) Precti(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var koren = doc.RootElement;
            // Only a JSON true enables sending; a missing property, false or the string "true" all
            // give false, and non-string entries in "ma" are dropped.
            bool chce = koren.TryGetProperty("chce", out var c) && c.ValueKind == JsonValueKind.True;
            var ma = koren.TryGetProperty("ma", out var pole) && pole.ValueKind == JsonValueKind.Array
                ? pole.EnumerateArray()
                      .Where(x => x.ValueKind == JsonValueKind.String)
                      .Select(x => x.GetString()!)
                      .ToList()
                : new List<string>();
            return (chce, ma);
        }
        catch (JsonException)
        {
            return (false, new List<string>());
        }
    }

    /// <summary>Argumenty ffmpeg pro zakódování zdrojové stopy do m4a.</summary>
    public static List<string> PrikazKodovani(string wav, string m4a) => new()
    {
        "-hide_banner", "-nostdin", "-loglevel", "error", "-y", "-i", wav,
        "-ac", "1", "-ar", "48000", "-c:a", "aac", "-b:a", "96k", "-movflags", "+faststart", "-f", "mp4", m4a,
    };

    /// <summary>Argumenty ffmpeg pro vytažení nejvýš dvou zvukových stop z videa.</summary>
    public static (List<string> argumenty, List<(string stopa, string soubor)> vystupy) PrikazVidea(string video, int pocetStop, string prac)
    {
        var argumenty = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error", "-y", "-i", video };
        var vystupy = new List<(string stopa, string soubor)>();
        // Output is capped at two tracks: audio stream 0 becomes "system" and stream 1 becomes
        // "mic". With pocetStop 3 there are two outputs, and with 0 the list holds only the input
        // arguments and no outputs.
        for (int i = 0; i < Math.Min(2, pocetStop); i++)
        {
            var stopa = i == 0 ? "system" : "mic";
            var soubor = Path.Combine(prac, stopa + ".m4a");
            argumenty.AddRange(new[]
            {
                "-map", $"0:a:{i}", "-ac", "1", "-ar", "48000", "-c:a", "aac", "-b:a", "96k",
                "-movflags", "+faststart", "-f", "mp4", soubor,
            });
            vystupy.Add((stopa, soubor));
        }
        return (argumenty, vystupy);
    }

    private static DateTime? Vznik(string slozka, MetadataSchuzky m)
    {
        // A start time without an offset is taken as UTC. If it cannot be parsed, the folder's
        // creation time is used, and if that fails too, null makes Cerstva false.
        if (DateTime.TryParse(m.Zacatek, null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var zacatek))
            return zacatek;
        try
        {
            return Directory.GetCreationTimeUtc(slozka);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Freshness is strict: exactly seven days old is already too old, and an unknown age is never
    /// fresh.
    /// </summary>
    private static bool Cerstva(string slozka, MetadataSchuzky m, DateTime tedUtc)
        => Vznik(slozka, m) is DateTime vznik && tedUtc - vznik < Dni;

    /// <summary>Které stopy schůzky se mají zakódovat.</summary>
    public static List<string> CoPripravit(string slozka, MetadataSchuzky m, DateTime tedUtc)
    {
        // Only completed, fresh, unsettled meetings qualify. A track needs a wav longer than 44
        // bytes (the size of a canonical WAV header, so it holds audio data) and no m4a yet.
        if (m.Stav != "completed" || !Cerstva(slozka, m, tedUtc) || Vyrizeno(ZnackaSchuzky(slozka)))
            return new List<string>();
        return Jmena
            .Where(s => new FileInfo(Zdroj(slozka, s)) is { Exists: true, Length: > 44 }
                        && !new FileInfo(Soubor(slozka, s)).Exists)
            .ToList();
    }

    /// <summary>Mají se zakódované stopy smazat?</summary>
    public static bool SmazatM4a(string slozka, MetadataSchuzky? m, DateTime tedUtc)
        => Jmena.Any(s => File.Exists(Soubor(slozka, s)))
           && (m is null || Vyrizeno(ZnackaSchuzky(slozka)) || !Cerstva(slozka, m, tedUtc));

    /// <summary>
    /// Deletes both m4a tracks. A missing file or a failed delete is ignored, so this can be called
    /// repeatedly.
    /// </summary>
    public static void UklidM4a(string slozka)
    {
        foreach (var s in Jmena)
        {
            try
            {
                File.Delete(Soubor(slozka, s));
            }
            catch
            {
            }
        }
    }

    /// <summary>Pošle serveru stopy schůzek, které si vyžádal. Vrací počet odeslaných stop.</summary>
    public static async Task<int> PosliSchuzky(string koren, ServerKlient server, Action<string> priprav, Action<string> log,
        Func<DateTime>? ted = null, CancellationToken ct = default)
    {
        if (!Directory.Exists(koren)) return 0;
        var hodiny = ted ?? (() => DateTime.UtcNow);
        int poslano = 0;
        // Folders are processed in descending ordinal name order.
        foreach (var s in Directory.GetDirectories(koren).OrderByDescending(x => x, StringComparer.Ordinal))
        {
            // Cancellation or an inactive subscription ends the whole pass, and the remaining
            // meetings wait for a later run with their markers untouched.
            if (ct.IsCancellationRequested || Predplatne.Neaktivni) break;

            var m = MetadataSchuzky.Nacti(s);
            var znacka = ZnackaSchuzky(s);
            if (m is null || m.Stav != "completed" || !m.Odeslano || m.Soukroma) continue;
            if (!Cerstva(s, m, hodiny()) || Vyrizeno(znacka)) continue;

            try
            {
                // A failure here skips the meeting without writing the marker, so it costs no
                // attempt.
                priprav(s);
            }
            catch (Exception e)
            {
                log($"schůzka {Path.GetFileName(s)}: stopy nejde připravit ({e.Message})");
                continue;
            }

            var stopy = Jmena.Where(x => File.Exists(Soubor(s, x))).ToList();
            if (stopy.Count == 0) continue;

            // An empty metadata Id falls back to the folder name.
            var id = m.Id.Length > 0 ? m.Id : Path.GetFileName(s);
            using (OrgNahravky.Pro(OrgNahravky.Org(s)))
            {
                var (kod, chce, ma) = await server.StopySchuzky(id, ct);
                // Any status other than 200 leaves the marker unchanged, so the meeting is retried
                // without using up an attempt.
                if (kod != 200) continue;
                if (!chce)
                {
                    Zapis(znacka, "nechce");
                    UklidM4a(s);
                    continue;
                }

                bool ok = true;
                // Only tracks missing from the server's "ma" list are uploaded, and 403 counts as
                // acceptable. Example: mic returns 200 and system returns 500, so ok is false and
                // the marker goes from "" to "1". After the third such run it reads "3", Vyrizeno
                // holds, and the m4a files are removed.
                foreach (var stopa in stopy.Where(x => !ma.Contains(x)))
                {
                    int vysledek = await server.NahrajStopuSchuzky(id, stopa, Soubor(s, stopa), ct);
                    log($"schůzka {id}: stopa {stopa} -> server {vysledek}");
                    if (vysledek == 200) poslano++;
                    if (vysledek is not (200 or 403)) ok = false;
                }

                // If the server already has every track, the loop does nothing and ok stays true,
                // so the marker becomes "hotovo".
                Zapis(znacka, ok ? "hotovo" : (Pokusy(znacka) + 1).ToString());
                if (Vyrizeno(znacka)) UklidM4a(s);
            }
        }
        return poslano;
    }

    /// <summary>Pošle serveru stopy videí, které si vyžádal. Vrací počet odeslaných stop.</summary>
    public static async Task<int> PosliVidea(string slozkaVidei, ServerKlient klient,
        Func<string, string, List<(string, string)>> vytahni, Action<string> log,
        Func<bool>? prerusit = null, Func<DateTime>? ted = null, CancellationToken ct = default)
    {
        if (!Directory.Exists(slozkaVidei)) return 0;
        var hodiny = ted ?? (() => DateTime.UtcNow);
        int poslano = 0;
        foreach (var v in Directory.GetFiles(slozkaVidei, "*.mkv").OrderByDescending(x => x, StringComparer.Ordinal))
        {
            if (ct.IsCancellationRequested) break;
            if (prerusit?.Invoke() == true || Predplatne.Neaktivni) break;

            var znacka = ZnackaVidea(v);
            try
            {
                // Only videos with a ".odkaz" companion file, written within seven days and not
                // settled, are considered. Any file-system exception here just skips the video.
                if (!File.Exists(v + ".odkaz")
                    || hodiny() - File.GetLastWriteTimeUtc(v) > Dni
                    || Vyrizeno(znacka))
                    continue;
            }
            catch
            {
                continue;
            }

            var id = KusyVidea.Id(v);
            var (kod, chce, ma) = await klient.StopyVidea(id, ct);
            // Status 410 settles the video as "hotovo" without uploading anything.
            if (kod == 410)
            {
                Zapis(znacka, "hotovo");
                continue;
            }
            if (kod != 200) continue;
            if (!chce)
            {
                Zapis(znacka, "nechce");
                continue;
            }

            // A fresh GUID-named folder per video keeps extracted tracks from different videos
            // apart.
            var prac = Path.Combine(Path.GetTempPath(), "melralin-stopy-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(prac);
                List<(string, string)> stopy;
                try
                {
                    // Unlike meetings, a failed or empty extraction leaves ok false and so counts
                    // as a failed attempt.
                    stopy = vytahni(v, prac);
                }
                catch (Exception e)
                {
                    log($"video {id}: stopy nejde vytáhnout ({e.Message})");
                    stopy = new List<(string, string)>();
                }

                bool ok = stopy.Count > 0;
                foreach (var (stopa, soubor) in stopy.Where(x => !ma.Contains(x.Item1)))
                {
                    int vysledek = await klient.NahrajStopuVidea(id, stopa, soubor, ct);
                    log($"video {id}: stopa {stopa} -> server {vysledek}");
                    if (vysledek == 200) poslano++;
                    // 410 and 403 are accepted along with 200. Any other status costs one attempt
                    // for the whole video.
                    if (vysledek is not (200 or 410 or 403)) ok = false;
                }

                Zapis(znacka, ok ? "hotovo" : (Pokusy(znacka) + 1).ToString());
            }
            finally
            {
                try
                {
                    // Runs even when an upload throws. Errors while deleting the temporary folder
                    // are ignored.
                    Directory.Delete(prac, true);
                }
                catch
                {
                }
            }
        }
        return poslano;
    }
}
