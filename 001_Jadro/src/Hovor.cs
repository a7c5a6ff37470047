namespace MelraLin.Jadro;

/// <summary>Viditelné okno: proces, titulek a třída okna.</summary>
public sealed record OknoHovoru(string Proces, string Titulek, string Trida = "");

/// <summary>Jedna pozorovací chvíle.</summary>
public sealed record SnimekHovoru(
    IReadOnlyCollection<string> Mikrofon,
    IReadOnlyList<OknoHovoru> Okna)
{
    public static readonly SnimekHovoru Prazdny =
        new(Array.Empty<string>(), Array.Empty<OknoHovoru>());
}

/// <summary>
/// Názvy aplikací, které používají mikrofon (podle klíčů z registru).
/// </summary>
public static class MikrofonAplikace
{
    public static string Nazev(string klic)
    {
        var nazev = (klic ?? "").Trim();
        // The name is the part after the last '#', '\' or '/', lowercased and without .exe; e.g.
        // "C:#Apps#Zoom.exe" gives "zoom".
        var k = Math.Max(nazev.LastIndexOf('#'), Math.Max(nazev.LastIndexOf('\\'), nazev.LastIndexOf('/')));
        if (k >= 0) nazev = nazev[(k + 1)..];
        if (nazev.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            nazev = nazev[..^4];
        return nazev.ToLowerInvariant();
    }

    /// <summary>
    /// Aplikace mikrofon právě používá: má začátek použití a konec je nulový.
    /// </summary>
    public static bool PravePouziva(long? start, long? stop)
        => start is > 0 && stop is 0;
}

/// <summary>Rozpoznání druhu hovoru ze snímku mikrofonu a oken.</summary>
public static class RozpoznaniHovoru
{
    public static readonly string[] Prohlizece = { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi" };
    private static readonly string[] TeamsProcesy = { "ms-teams", "teams" };
    private static readonly string[] ZoomProcesy = { "zoom" };
    private static readonly string[] ZoomTitulky = { "zoom meeting", "schůzka zoom", "zoom webinar", "webinář zoom" };

    public static string Proces(string p)
    {
        var t = (p ?? "").Trim().ToLowerInvariant();
        return t.EndsWith(".exe") ? t[..^4] : t;
    }

    private static bool Je(string proces, string[] co) => co.Contains(Proces(proces));

    /// <summary>
    /// Also matches keys starting with msteams_, which the exact list alone would miss.
    /// </summary>
    private static bool MikrofonTeams(string m) => Je(m, TeamsProcesy) || m.StartsWith("msteams_", StringComparison.OrdinalIgnoreCase);

    /// <summary>Titulek okna Meet: „Meet – …”, „Meet - …”, „Meet: …” nebo titulek s doménou meet.google.com.</summary>
    public static bool JeMeetTitulek(string titulek)
    {
        var t = (titulek ?? "").Trim();
        return t.StartsWith("Meet – ", StringComparison.Ordinal)
            || t.StartsWith("Meet - ", StringComparison.Ordinal)
            || t.StartsWith("Meet: ", StringComparison.Ordinal)
            || t.Contains("meet.google.com", StringComparison.OrdinalIgnoreCase);
    }

    // Kód schůzky ve tvaru abc-defg-hij, před ním ani za ním nesmí být písmeno, číslice ani pomlčka.
    private static readonly System.Text.RegularExpressions.Regex KodMeetRe =
        new(@"(?<![a-z0-9-])([a-z]{3}-[a-z]{4}-[a-z]{3})(?![a-z0-9-])",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Kód schůzky Meet, nebo null, není-li nalezen. Hledá se:
    /// 1. hned za adresou meet.google.com/;
    /// 2. v titulku okna Meet.
    /// </summary>
    public static string KodMeet(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.ToLowerInvariant();
        var ind = t.IndexOf("meet.google.com/", StringComparison.Ordinal);
        if (ind >= 0)
        {
            // The code must begin right after the slash, so a code-shaped text later in the URL is
            // not taken.
            var m = KodMeetRe.Match(t, ind + "meet.google.com/".Length);
            if (m.Success && m.Index == ind + "meet.google.com/".Length)
                return m.Groups[1].Value;
        }
        // The fallback search runs only on Meet titles, so code-shaped words in other windows are
        // ignored.
        if (!JeMeetTitulek(text)) return null;
        var v = KodMeetRe.Match(t);
        return v.Success ? v.Groups[1].Value : null;
    }

    /// <summary>Odkaz na schůzku Meet z kódu, nebo null, nemá-li kód 12 znaků.</summary>
    public static string OdkazMeet(string kod)
        => kod is not { Length: 12 } ? null : "https://meet.google.com/" + kod;

    /// <summary>
    /// Odkaz na schůzku podle oken prohlížeče; zjišťuje se jen u Meet.
    /// </summary>
    public static string Odkaz(SnimekHovoru s, DruhHovoru druh)
        => druh == DruhHovoru.Meet
            ? OdkazMeet(s.Okna.Where(o => Je(o.Proces, Prohlizece)).Select(o => KodMeet(o.Titulek)).FirstOrDefault(k => k is not null))
            : null;

    /// <summary>
    /// Druh hovoru podle aplikací s mikrofonem a jejich oken.
    /// </summary>
    public static DruhHovoru Hovor(SnimekHovoru s)
    {
        // Empty names and this application's own name never count as a call.
        var mic = s.Mikrofon.Select(MikrofonAplikace.Nazev).Where(m => m.Length > 0 && m != "melralin").ToHashSet();
        if (mic.Count == 0) return DruhHovoru.Zadny;

        // Prohlížeč s mikrofonem a oknem Meet nebo Teams.
        foreach (var o in s.Okna)
            if (Je(o.Proces, Prohlizece) && mic.Contains(Proces(o.Proces)))
            {
                // For each window Meet is checked before Teams; the first matching window in list
                // order decides.
                if (JeMeetTitulek(o.Titulek)) return DruhHovoru.Meet;
                if (o.Titulek.Contains("Microsoft Teams", StringComparison.OrdinalIgnoreCase)) return DruhHovoru.Teams;
            }

        // Aplikace Teams s mikrofonem a oknem, které má titulek.
        if (mic.Any(MikrofonTeams)
            && s.Okna.Any(o => Je(o.Proces, TeamsProcesy) && o.Titulek.Trim().Length > 0))
            return DruhHovoru.Teams;

        // Zoom s mikrofonem a oknem schůzky.
        if (mic.Any(m => Je(m, ZoomProcesy))
            && s.Okna.Any(o => Je(o.Proces, ZoomProcesy) && JeZoomSchuzka(o)))
            return DruhHovoru.Zoom;

        return DruhHovoru.Zadny;
    }

    /// <summary>
    /// Compared exactly and case-sensitively with the window class.
    /// </summary>
    private const string ZoomTridaSchuzky = "ZPContentViewWndClass";

    private static bool JeZoomSchuzka(OknoHovoru o)
        => o.Trida == ZoomTridaSchuzky
           || ZoomTitulky.Any(z => o.Titulek.Contains(z, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Zda hovor daného druhu stále trvá.
    /// </summary>
    public static bool Trva(SnimekHovoru s, DruhHovoru druh)
    {
        var mic = s.Mikrofon.Select(MikrofonAplikace.Nazev).ToHashSet();
        return druh switch
        {
            DruhHovoru.Meet => Prohlizece.Any(p => mic.Contains(p) && s.Okna.Any(o => Proces(o.Proces) == p)),
            DruhHovoru.Teams => (mic.Any(MikrofonTeams) && Jeden(TeamsProcesy))
                                || Prohlizece.Any(p => mic.Contains(p) && s.Okna.Any(o => Proces(o.Proces) == p)),
            DruhHovoru.Zoom => mic.Any(m => Je(m, ZoomProcesy)) && Jeden(ZoomProcesy),
            _ => false
        };

        bool Jeden(string[] procesy) => s.Okna.Any(o => Je(o.Proces, procesy));
    }
}

/// <summary>
/// Automatické spuštění a ukončení nahrávání podle rozpoznaného hovoru.
/// </summary>
public sealed class DetekceHovoru
{
    /// <summary>Jak dlouho musí hovor trvat, než se spustí nahrávání.</summary>
    public TimeSpan StartPo { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>Jak dlouho musí být bez hovoru, než se hovor považuje za ukončený.</summary>
    public TimeSpan KonecPo { get; init; } = TimeSpan.FromSeconds(12);

    /// <summary>
    /// zacinaOd is when the current kind was first recognised; bezHovoruOd is when the call stopped
    /// lasting. potlaceno blocks automatic starts and is cleared only in KonecHovoru.
    /// </summary>
    private DruhHovoru hovor;
    private DateTime? zacinaOd, bezHovoruOd;
    private bool potlaceno;

    /// <summary>Nahrávku spustila aplikace, nikoli uživatel.</summary>
    public bool NahravaAuto { get; private set; }
    public DruhHovoru Druh => hovor;

    /// <summary>Jeden pozorovací krok.</summary>
    public AkceHovoru Krok(SnimekHovoru s, DateTime ted, bool zapnuto, bool nahravaAuto, bool nahravaRucne,
        bool zaneprazdneno = false)
    {
        var nove = RozpoznaniHovoru.Hovor(s);
        // Trva is looser than Hovor: it checks only the microphone and that any window of the
        // process exists, not the titles. A tab title change alone therefore does not end the
        // call.
        if (hovor != 0 && !RozpoznaniHovoru.Trva(s, hovor))
        {
            bezHovoruOd ??= ted;
            zacinaOd = null;
            // A different kind of call ends the current one at once, without waiting for KonecPo,
            // and the new kind's start timer begins now.
            if (nove != 0 && nove != hovor)
                return KonecHovoru(nove, ted);
            // With KonecPo 12 s, a call that stopped lasting at 10:00:00 ends at the first step at
            // or after 10:00:12.
            if (ted - bezHovoruOd >= KonecPo)
                return KonecHovoru(nove, ted);
            // The user stopped the automatic recording during the gap, so no further automatic
            // start happens until this call ends.
            if (NahravaAuto && !nahravaAuto)
                RucneZastaveno();
            return AkceHovoru.Nic;
        }

        if (hovor != 0)
            bezHovoruOd = null;
        else if (nove != 0)
        {
            hovor = nove;
            bezHovoruOd = null;
        }
        if (hovor == 0) return AkceHovoru.Nic;
        // The start timer runs only while Hovor recognises the same kind as the current call. If
        // the call merely lasts per Trva, the timer is cleared, so with StartPo 3 s recording
        // starts 3 s after recognition resumes.
        zacinaOd = nove == hovor ? zacinaOd ?? ted : null;

        if (NahravaAuto)
        {
            if (!nahravaAuto)
                RucneZastaveno();
            return AkceHovoru.Nic;
        }
        // A manual recording during a call suppresses automatic starts for the rest of that call.
        if (nahravaRucne)
        {
            potlaceno = true;
            return AkceHovoru.Nic;
        }
        if (potlaceno || !zapnuto || zaneprazdneno)
            return AkceHovoru.Nic;
        if (zacinaOd is { } od && ted - od >= StartPo)
        {
            // Set before returning Zacni; if the start fails, the caller must call ZacatekSelhal
            // to clear it.
            NahravaAuto = true;
            return AkceHovoru.Zacni;
        }
        return AkceHovoru.Nic;
    }

    private void RucneZastaveno()
    {
        NahravaAuto = false;
        potlaceno = true;
    }

    private AkceHovoru KonecHovoru(DruhHovoru novy, DateTime ted)
    {
        // Ukonci is returned only for a recording this class started; manual recordings are left
        // running.
        var byloAuto = NahravaAuto;
        NahravaAuto = false;
        potlaceno = false;
        bezHovoruOd = null;
        hovor = novy;
        // A value of 0 leaves the detector idle. Otherwise the replacing call's start timer begins
        // at this step.
        zacinaOd = novy == 0 ? null : ted;
        return byloAuto ? AkceHovoru.Ukonci : AkceHovoru.Nic;
    }

    /// <summary>
    /// Spuštění nahrávky se nezdařilo; během tohoto hovoru se už znovu nespouští.
    /// </summary>
    public void ZacatekSelhal()
    {
        NahravaAuto = false;
        potlaceno = true;
    }
}

/// <summary>
/// Po skončení hovoru nabídne ukončení nahrávky; při pauze během hovoru nabídne pokračování.
/// </summary>
public sealed class KonecHovoru
{
    public TimeSpan Po { get; init; } = TimeSpan.FromSeconds(5);
    private bool bezel, priPauze;
    private DateTime? bezOd;

    public AkceKonce Krok(bool hovor, DateTime ted, bool zapnuto, bool nahrava, bool pauza, bool odpocet)
    {
        // priPauze is deliberately kept here; only pause-related steps change it.
        if (!zapnuto || !nahrava)
        {
            bezel = false;
            bezOd = null;
            return AkceKonce.Nic;
        }
        if (pauza)
        {
            // While paused, Pokracuj is offered once per call. It is re-armed when no call is
            // seen, so a new call during the same pause offers again.
            if (!hovor) priPauze = false;
            else if (!priPauze)
            {
                priPauze = true;
                return AkceKonce.Pokracuj;
            }
            return AkceKonce.Nic;
        }
        if (hovor)
        {
            bezel = true;
            bezOd = null;
            return AkceKonce.Nic;
        }
        // No offer is made unless a call was seen during this recording, nor while a countdown
        // runs.
        if (!bezel || odpocet)
            return AkceKonce.Nic;
        bezOd ??= ted;
        // With Po 5 s, the offer comes at the first step at least 5 s after the call was last
        // seen.
        if (ted - bezOd.Value < Po)
            return AkceKonce.Nic;
        // Reset so each call end is offered only once.
        bezel = false;
        bezOd = null;
        return AkceKonce.Nabidni;
    }

    /// <summary>Nahrávka byla pozastavena; probíhá-li hovor, pokračování se hned nenabízí.</summary>
    public void Pozastaveno(bool hovor)
    {
        priPauze = hovor;
        bezel = false;
        bezOd = null;
    }
}

/// <summary>Aplikace, které se považují za hovorové.</summary>
public static class HovorovaAplikace
{
    public static bool Je(string nazevZRegistru)
    {
        var m = MikrofonAplikace.Nazev(nazevZRegistru);
        if (m.Length == 0 || m == "melralin") return false;
        // Names match exactly or by substring, e.g. "msteams_x" matches through "msteams_".
        return RozpoznaniHovoru.Prohlizece.Contains(m)
               || Presne.Contains(m) || Obsahuje.Any(x => m.Contains(x));
    }

    /// <summary>První hovorová aplikace, která drží mikrofon, nebo null.</summary>
    public static string SMikrofonem(SnimekHovoru s)
        => s.Mikrofon.FirstOrDefault(Je);

    /// <summary>Mikrofon drží jakákoli aplikace kromě této.</summary>
    public static bool NekdoSMikrofonem(SnimekHovoru s)
        => s.Mikrofon.Any(m => { var c = MikrofonAplikace.Nazev(m); return c is { Length: > 0 } && c != "melralin"; });

    private static readonly string[] Presne = { "zoom", "ms-teams", "teams", "slack", "discord", "skype", "telegram", "messenger" };
    private static readonly string[] Obsahuje = { "whatsapp", "msteams_", "skypeapp", "telegramdesktop", "messenger", "slack", "discord", "zoom" };
}

/// <summary>Nabídka nahrávání, když některá aplikace drží mikrofon.</summary>
public sealed class NabidkaSchuzky
{
    /// <summary>Jak dlouho musí mikrofon držet aplikace, která není hovorová.</summary>
    public TimeSpan Po { get; init; } = TimeSpan.FromSeconds(10);
    private DateTime? mikrofonOd;
    private bool detekovano;

    /// <summary>Při změně stavu: true nabídnout nahrávání, false nenabízet; null beze změny.</summary>
    public bool? Krok(SnimekHovoru s, DateTime ted, bool nahrava, bool diktuje)
    {
        mikrofonOd = HovorovaAplikace.NekdoSMikrofonem(s) ? mikrofonOd ?? ted : null;
        // A known call application triggers the offer immediately; any other application only
        // after holding the microphone for Po. Dictation always blocks it.
        var ano = mikrofonOd is not null && !diktuje
                  && (HovorovaAplikace.SMikrofonem(s) is not null || ted - mikrofonOd >= Po);
        if (ano == detekovano)
            return null;
        detekovano = ano;
        // While recording, the change is still stored, so no offer follows when recording stops
        // during the same detection.
        return ano && !nahrava;
    }
}
