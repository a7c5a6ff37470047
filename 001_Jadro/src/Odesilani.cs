/*
 * Goes through the meeting folders under the root and, for each one that is completed, not private
 * and not yet sent, uploads the audio and then a record to the server. Progress is saved into each
 * folder's metadata after every step, so a later run continues where the last one stopped. Dohon
 * runs a first pass with Odesli over all folders. It then runs a second pass with
 * PosliZnovuVycistene, which resends cleaned versions of meetings already sent. A failed step in
 * the first pass schedules a retry with a growing pause, and changes are reported through Zmena.
 */
using System.Globalization;

namespace MelraLin.Jadro;

public enum VysledekFronty
{
    Preskoceno,   // nebylo co dělat, nebo je na další pokus ještě brzy
    Odeslano,
    Ceka,         // chyba, zkusí se to znovu po pauze
    NeplatnyKod,
    PredplatneNeaktivni, // kód je platný, ale předplatné není aktivní
}

/// Fronta odesílání dokončených schůzek na server.
public sealed class FrontaOdesilani
{
    /// Pauza mezi pokusy roste 1, 2, 5, 10, 30 a 60 minut.
    public static readonly TimeSpan[] Pauzy =
    {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(60),
    };

    /// Hlásí výsledek u schůzky, se kterou se něco dělo.
    public event Action<string, VysledekFronty>? Zmena;

    /// Vrátí true, pokud schůzka zatím odejít nemá.
    public Func<string, MetadataSchuzky, bool>? Cekat { get; set; }

    private readonly string korenSchuzek;
    private readonly IServerOdesilani server;
    private readonly Func<DateTime> ted;
    /// <summary>
    /// A semaphore with one slot, taken with a zero timeout, so a second concurrent Dohon returns
    /// an empty result at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim zamek = new(1, 1);

    public FrontaOdesilani(string korenSchuzek, IServerOdesilani server, Func<DateTime>? ted = null)
    {
        this.korenSchuzek = korenSchuzek;
        this.server = server;
        // Every retry time and server timestamp comes from this clock, so tests can pass a fixed
        // time.
        this.ted = ted ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Copies only the sending-related fields onto the metadata object handed over by
    /// MetadataSchuzky.Uprav.
    /// </summary>
    private static void UlozOdesilani(string slozka, MetadataSchuzky m)
        => MetadataSchuzky.Uprav(slozka, a =>
        {
            a.ZvukOdeslan = m.ZvukOdeslan;
            a.ZvukOdeslanSoubor = m.ZvukOdeslanSoubor;
            a.Server = m.Server;
            a.ServerCas = m.ServerCas;
            a.Pokusy = m.Pokusy;
            a.DalsiPokus = m.DalsiPokus;
            a.PosledniChyba = m.PosledniChyba;
            a.PrepisVycisteny = m.PrepisVycisteny;
            a.PrepisZnovu = m.PrepisZnovu;
            a.PrepisZnovuPokusy = m.PrepisZnovuPokusy;
        });

    /// <summary>
    /// The extension is lowercased first, so "X.M4A" maps to audio/mp4; unknown extensions fall
    /// back to application/octet-stream.
    /// </summary>
    public static string TypSouboru(string soubor) => Path.GetExtension(soubor).ToLowerInvariant() switch
    {
        ".m4a" => "audio/mp4",
        ".wav" => "audio/wav",
        ".mp3" => "audio/mpeg",
        _ => "application/octet-stream",
    };

    /// Pošle všechno, co čeká, a vrátí výsledky podle složky.
    public async Task<Dictionary<string, VysledekFronty>> Dohon(bool ignorovatPauzu = false, CancellationToken ct = default)
    {
        var vysledky = new Dictionary<string, VysledekFronty>();
        if (!await zamek.WaitAsync(0, ct)) return vysledky;  // už se odesílá
        try
        {
            // A missing root folder yields an empty result rather than an exception.
            if (!Directory.Exists(korenSchuzek)) return vysledky;
            // Ordinal sorting gives a fixed processing order that does not depend on culture.
            foreach (string slozka in Directory.GetDirectories(korenSchuzek).OrderBy(x => x, StringComparer.Ordinal))
            {
                var v = await Odesli(slozka, ignorovatPauzu, ct);
                // The results are keyed by folder name, not by the meeting id.
                vysledky[Path.GetFileName(slozka)] = v;
                if (v != VysledekFronty.Preskoceno) Zmena?.Invoke(Path.GetFileName(slozka), v);
                // Folders after the breaking one are not visited and get no entry in the results.
                if (v is VysledekFronty.NeplatnyKod or VysledekFronty.PredplatneNeaktivni) break;  // nemá smysl pokračovat
            }

            // The resend pass runs only when no folder hit an account-level error in the first
            // pass.
            if (!vysledky.ContainsValue(VysledekFronty.NeplatnyKod)
                && !vysledky.ContainsValue(VysledekFronty.PredplatneNeaktivni))
            {
                foreach (string slozka in Directory.GetDirectories(korenSchuzek).OrderBy(x => x, StringComparer.Ordinal))
                {
                    var v = await PosliZnovuVycistene(slozka, ct);
                    if (v != VysledekFronty.Preskoceno) Zmena?.Invoke(Path.GetFileName(slozka), v);
                    if (v is VysledekFronty.NeplatnyKod or VysledekFronty.PredplatneNeaktivni) break;
                }
            }
        }
        finally { zamek.Release(); }
        return vysledky;
    }

    private async Task<VysledekFronty> Odesli(string slozka, bool ignorovatPauzu, CancellationToken ct)
    {
        var m = MetadataSchuzky.Nacti(slozka);
        // Every skip here leaves the metadata untouched and is not reported through Zmena.
        if (m is null || m.Stav != "completed" || m.Soukroma || m.Odeslano) return VysledekFronty.Preskoceno;
        // A scheduled retry time still in the future postpones the meeting unless the caller asked
        // to ignore pauses.
        if (!ignorovatPauzu && m.DalsiPokus is { } d && d > ted()) return VysledekFronty.Preskoceno;
        if (Cekat?.Invoke(slozka, m) ?? false) return VysledekFronty.Preskoceno;

        // An empty metadata id falls back to the folder name.
        string id = m.Id.Length > 0 ? m.Id : Path.GetFileName(slozka);
        string? soubor = m.Soubor?.Length > 0 ? Path.Combine(slozka, m.Soubor) : null;
        // A missing audio file is treated like a failed upload and gets a retry pause.
        if (soubor is null || !File.Exists(soubor)) return Chyba(slozka, m, "chybí zvuk");

        using var _org = OrgNahravky.Pro(OrgNahravky.Org(slozka));
        // If the file that was uploaded differs from the current one, the flag is cleared so the
        // new file gets uploaded.
        if (m.ZvukOdeslan && m.ZvukOdeslanSoubor is not null && m.ZvukOdeslanSoubor != m.Soubor)
            m.ZvukOdeslan = false;

        // Once audio is marked as uploaded, a retry after a failed record call resends only the
        // record.
        if (!m.ZvukOdeslan)
        {
            var vl = await server.NahrajZvuk(id, soubor, TypSouboru(soubor), ct);
            // Chyba still stores the error and a retry time, but the caller gets NeplatnyKod so
            // Dohon stops.
            if (vl == VysledekVolani.NeplatnyKod) { Chyba(slozka, m, "neplatný kód"); return VysledekFronty.NeplatnyKod; }
            if (vl == VysledekVolani.PredplatneNeaktivni) return BezPredplatneho(slozka, m);
            if (vl != VysledekVolani.Ok) return Chyba(slozka, m, "zvuk se neodeslal");
            // This is saved immediately, so the audio is not uploaded again if the record step
            // fails.
            m.ZvukOdeslan = true; m.ZvukOdeslanSoubor = m.Soubor; UlozOdesilani(slozka, m);
        }

        var zaznam = new ZaznamNahravky
        {
            // Název se bere přednostně ze souboru s názvem nahrávky, jinak z metadat.
            Nazev = NazvyNahravek.Precti(NazvyNahravek.SouborSchuzky(slozka))
                ?? (string.IsNullOrWhiteSpace(m.Nazev) ? "Schůzka" : m.Nazev.Trim()),
            Zacatek = m.Zacatek,
            Delka = m.DelkaSekund,
            Vycisteno = m.Cisteni == 1 && (m.ZvukOdeslanSoubor is null || m.ZvukOdeslanSoubor == m.Soubor),
            OdkazSchuzky = OdkazSchuzky.Precti(slozka),
        };
        var vz = await server.NahrajZaznam(id, zaznam, ct);
        // The cleaned flag is stored only on success; it is persisted together with the final save
        // below.
        if (vz == VysledekVolani.Ok)
            m.PrepisVycisteny = zaznam.Vycisteno;
        if (vz == VysledekVolani.NeplatnyKod) { Chyba(slozka, m, "neplatný kód"); return VysledekFronty.NeplatnyKod; }
        if (vz == VysledekVolani.PredplatneNeaktivni) return BezPredplatneho(slozka, m);
        if (vz != VysledekVolani.Ok) return Chyba(slozka, m, "záznam se neodeslal");

        // Success resets the attempt counter and the retry schedule.
        m.Server = "odeslano"; m.ServerCas = ted().ToString("o"); m.Pokusy = 0; m.DalsiPokus = null; m.PosledniChyba = null;
        UlozOdesilani(slozka, m);
        return VysledekFronty.Odeslano;
    }

    /// Zda se má vyčištěná verze už odeslané schůzky poslat znovu.
    public static bool MaJitZnovu(MetadataSchuzky m, DateTime tedUtc)
    {
        // A resend is possible at most three times per meeting, and never once PrepisZnovu holds a
        // time.
        if (!m.Odeslano || m.Soukroma || m.Cisteni != 1 || m.PrepisZnovu is not null || m.PrepisZnovuPokusy >= 3)
            return false;
        // Zacatek is read as UTC. Unparsable dates and meetings that started more than three days
        // before tedUtc do not qualify.
        if (!DateTime.TryParse(m.Zacatek, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var zacatek)
            || tedUtc - zacatek > TimeSpan.FromDays(3))
            return false;    // jen nedávné schůzky
        // With the flag present, only a record that was not cleaned qualifies. Without it,
        // cleaning must be timestamped after the server time.
        if (m.PrepisVycisteny is { } v) return !v;
        // Starší metadata: rozhoduje, zda vyčištění proběhlo až po odeslání.
        return DateTime.TryParse(m.CisteniCas, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var cisteni)
            && DateTime.TryParse(m.ServerCas, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var ser)
            && cisteni > ser;
    }

    /// Pošle znovu vyčištěný zvuk a k němu záznam.
    private async Task<VysledekFronty> PosliZnovuVycistene(string slozka, CancellationToken ct)
    {
        var m = MetadataSchuzky.Nacti(slozka);
        if (m is null || !MaJitZnovu(m, ted())) return VysledekFronty.Preskoceno;
        string? soubor = m.Soubor?.Length > 0 ? Path.Combine(slozka, m.Soubor) : null;
        if (soubor is null || !File.Exists(soubor)) return VysledekFronty.Preskoceno;
        string id = m.Id.Length > 0 ? m.Id : Path.GetFileName(slozka);
        using var _org = OrgNahravky.Pro(OrgNahravky.Org(slozka));

        // Pokus se započítá předem, aby byl počet opakování omezený.
        m.PrepisZnovuPokusy++;
        // Saving before the upload means an interrupted upload still uses up one of the three
        // attempts.
        UlozOdesilani(slozka, m);
        var vl = await server.NahrajZvuk(id, soubor, TypSouboru(soubor), ct);
        // An invalid code keeps the counted attempt and schedules no retry time.
        if (vl == VysledekVolani.NeplatnyKod) return VysledekFronty.NeplatnyKod;
        if (vl == VysledekVolani.PredplatneNeaktivni)
        {
            m.PrepisZnovuPokusy--;  // neaktivní předplatné se do pokusů nepočítá
            UlozOdesilani(slozka, m);
            return VysledekFronty.PredplatneNeaktivni;
        }
        // Other failures set no DalsiPokus; the next Dohon tries again while fewer than three
        // attempts are used.
        if (vl != VysledekVolani.Ok) return VysledekFronty.Ceka;
        // Recording the uploaded file keeps Odesli's file-mismatch check from resetting
        // ZvukOdeslan.
        m.ZvukOdeslanSoubor = m.Soubor;
        UlozOdesilani(slozka, m);
        var zaznam = new ZaznamNahravky
        {
            Nazev = NazvyNahravek.Precti(NazvyNahravek.SouborSchuzky(slozka))
                ?? (string.IsNullOrWhiteSpace(m.Nazev) ? "Schůzka" : m.Nazev.Trim()),
            Zacatek = m.Zacatek,
            Delka = m.DelkaSekund,
            Vycisteno = true,
            Znovu = "vycisteno",
            OdkazSchuzky = OdkazSchuzky.Precti(slozka),
        };
        var vz = await server.NahrajZaznam(id, zaznam, ct);
        if (vz == VysledekVolani.NeplatnyKod) return VysledekFronty.NeplatnyKod;
        if (vz == VysledekVolani.PredplatneNeaktivni)
        {
            m.PrepisZnovuPokusy--;
            UlozOdesilani(slozka, m);
            return VysledekFronty.PredplatneNeaktivni;
        }
        if (vz != VysledekVolani.Ok) return VysledekFronty.Ceka;
        m.PrepisVycisteny = true;
        // A non-null PrepisZnovu makes MaJitZnovu return false from now on.
        m.PrepisZnovu = ted().ToString("o");
        m.ServerCas = m.PrepisZnovu;
        UlozOdesilani(slozka, m);
        return VysledekFronty.Odeslano;
    }

    /// Při neaktivním předplatném se další pokus neplánuje.
    private static VysledekFronty BezPredplatneho(string slozka, MetadataSchuzky m)
    {
        // Pokusy is not increased and DalsiPokus is cleared, so the next Dohon tries again with no
        // pause.
        m.PosledniChyba = "předplatné neaktivní";
        m.DalsiPokus = null;
        UlozOdesilani(slozka, m);
        return VysledekFronty.PredplatneNeaktivni;
    }

    private VysledekFronty Chyba(string slozka, MetadataSchuzky m, string proc)
    {
        m.PosledniChyba = proc;
        // The pause index is capped at the last entry. With Pokusy 0 the pause is 1 minute, with 3
        // it is 10 minutes, and with 7 it is 60 minutes (index 5). Pokusy is incremented
        // afterwards.
        int krok = Math.Min(m.Pokusy, Pauzy.Length - 1);
        m.DalsiPokus = ted() + Pauzy[krok];
        m.Pokusy += 1;
        UlozOdesilani(slozka, m);
        return VysledekFronty.Ceka;
    }
}
