using System.Globalization;

namespace MelraLin.Jadro;

/// <summary>
/// Odesílání videí na server po kusech (<see cref="KusyVidea"/>). Video se značkou
/// <c>.odeslat</c> jde i během nahrávání, ale jen kusy, které se už nezmění; po zápisu
/// <c>.delka</c> (konec nahrávání) se dorovnají změněné kusy a odkaz od serveru jde do <c>.odkaz</c>.
/// Chyba, kterou opakování nespraví, jde lidsky do <c>.chyba</c>.
/// </summary>
public static class OdesilaniVidea
{
    /// <summary>Projde videa ve složce a pošle, co čeká. Vrací počet videí, která dostala odkaz.
    /// Odpověď 402 běh ukončí a <c>.odeslat</c> nechá na dobu po zaplacení.</summary>
    public static async Task<int> Dohon(string slozkaVidei, ServerKlient klient, Action<string> log,
        Action<string>? chyba = null, CancellationToken ct = default)
    {
        if (!Directory.Exists(slozkaVidei)) return 0;
        int odkazu = 0;
        foreach (var video in Directory.GetFiles(slozkaVidei, "*.mkv").OrderBy(x => x, StringComparer.Ordinal))
        {
            if (ct.IsCancellationRequested || Predplatne.Neaktivni) break;
            if (!File.Exists(video + ".odeslat")) continue;
            var id = KusyVidea.Id(video);
            try
            {
                if (await Posli(video, id, klient, ct))
                {
                    odkazu++;
                    log($"video {id}: odesláno, odkaz uložen");
                }
            }
            catch (VideoChyba e)
            {
                log($"video {id}: {e.Message}");
                if (e.Kod == 402) break;        // předplatné: čeká se, .odeslat zůstává
                if (e.Opakovat) continue;        // zkusí se příští běh
                File.WriteAllText(video + ".chyba", e.Lidsky);
                File.Delete(video + ".odeslat");
                chyba?.Invoke(e.Lidsky);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log($"video {id}: soubor nejde číst ({e.Message})");
            }
        }
        return odkazu;
    }

    /// <summary>Pošle kusy, které serveru chybí; u dokončeného videa i změněné a vyžádá odkaz.
    /// True = odkaz je zapsaný.</summary>
    static async Task<bool> Posli(string video, string id, ServerKlient klient, CancellationToken ct)
    {
        long velikost = new FileInfo(video).Length;
        if (velikost > KusyVidea.MaxVelikost) throw new VideoChyba(413, "");
        var (s, ma) = await klient.KusyNaServeru(id, ct);
        if (s != 200) throw new VideoChyba(s, "");
        var delkaSoubor = video + ".delka";
        if (!File.Exists(delkaSoubor))
        {
            // Ještě se nahrává: jen hotové kusy, konec souboru se může měnit.
            for (int i = 0; i < KusyVidea.HotoveKusy(velikost); i++)
                if (i >= ma.Count || ma[i].Length == 0) await PosliKus(video, id, i, klient, ct);
            return false;
        }

        // Hotovo: záhlaví a spojené díly mohly změnit i kusy poslané během nahrávání.
        velikost = new FileInfo(video).Length;
        var hashe = KusyVidea.Hashe(video);
        for (int i = 0; i < hashe.Count; i++)
            if (i >= ma.Count || ma[i] != hashe[i]) await PosliKus(video, id, i, klient, ct);
        double.TryParse(File.ReadAllText(delkaSoubor).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                        out var delka);
        var zacatek = (Formaty.CasNahravky(id, null) ?? File.GetCreationTime(video)).ToUniversalTime().ToString("o");
        var (k, odkaz, text) = await klient.DokonciVideo(id, hashe.Count, velikost, KusyVidea.Kontrola(hashe),
                                                          delka, zacatek, ct);
        if (k != 200) throw new VideoChyba(k, text);
        if (odkaz is null) throw new VideoChyba(0, "server nevrátil odkaz");
        File.WriteAllText(video + ".odkaz", odkaz);
        File.Delete(video + ".odeslat");
        File.Delete(video + ".chyba");
        return true;
    }

    static async Task PosliKus(string video, string id, int i, ServerKlient klient, CancellationToken ct)
    {
        var data = KusyVidea.Precti(video, i) ?? throw new VideoChyba(0, "video se zkrátilo");
        var s = await klient.NahrajKusVidea(id, i, data, ct);
        if (s != 200) throw new VideoChyba(s, "");
    }
}
