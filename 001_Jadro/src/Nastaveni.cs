using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraLin.Jadro;

/// <summary>
/// Naše nastavení, uložené jako JSON.
/// </summary>
public sealed class Nastaveni {
    private static readonly JsonSerializerOptions Volby = new() { WriteIndented = true };

    /// <summary>
    /// Enums are stored by name. A renamed member makes deserialisation throw, and Nacti then
    /// resets every setting to its default.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public KlavesaVolba Klavesa { get; set; }

    public bool SoukromeNahravani { get; set; } = false;
    public bool KameraUVidea { get; set; }
    public string? ObrazovkaVidea { get; set; }  // prázdné = hlavní obrazovka
    public double? KameraX { get; set; }
    public double? KameraY { get; set; }
    public double? KameraVelikost { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PrepisDiktatu Prepis { get; set; }
    public bool SpoustetPoPrihlaseni { get; set; } = true;
    public bool CisteniZvuku { get; set; } = true;
    public bool ZastavitPoHovoru { get; set; } = true;
    public bool MazatStare { get; set; } = true;
    public string? Email { get; set; }
    public bool PruvodceUkazan { get; set; }
    public string? AktivniOrg { get; set; }

    /// <summary>Svislá poloha okna „Schůzky".</summary>
    public double? ListaY { get; set; }
    public string? PanelHrana { get; set; }
    public double? PanelPodel { get; set; }
    public bool PuvodniKnihovna { get; set; }
    public string? HovoryUrl { get; set; }
    public bool VycistenoDoplneno { get; set; }
    public bool WebVycistit { get; set; }

    /// <summary>Zapamatovaná volba automatického nahrávání. NULL = ještě nezvoleno.</summary>
    public bool? AutoNahravani { get; set; }

    /// <summary>Org, kterého se AutoNahravani týká.</summary>
    public string? OrgAutoNahravani { get; set; }
    /// <summary>
    /// A key missing here means enabled; see Oznameni.Zapnuto.
    /// </summary>
    public Dictionary<string, bool> Oznameni { get; set; } = new();
    public List<Oprava> Slovnik { get; set; } = [];
    public DateTime? PosledniUklid { get; set; }
    public List<string> PosledniDiktaty { get; set; } = [];

    public static Nastaveni Nacti(string soubor) {
        try {
            // A file holding JSON null also gives the defaults.
            return JsonSerializer.Deserialize<Nastaveni>(File.ReadAllText(soubor), Volby) ?? new();
        } catch {
            return new();
        }  // chybějící/rozbitý soubor = výchozí nastavení, ne pád
    }

    /// <summary>Zapíše přes dočasný soubor + přejmenování, ať vypnutí v půlce nenechá
    /// rozbité nastavení.</summary>
    public void Uloz(string soubor) {
        Directory.CreateDirectory(Path.GetDirectoryName(soubor)!);
        var docasny = soubor + ".tmp";
        File.WriteAllText(docasny, JsonSerializer.Serialize(this, Volby));
        File.Move(docasny, soubor, overwrite: true);
    }

    public void PridejDiktat(string text) {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Newest first, and only the 20 newest are kept.
        PosledniDiktaty.Insert(0, text);
        if (PosledniDiktaty.Count > 20) PosledniDiktaty.RemoveRange(20, PosledniDiktaty.Count - 20);
    }
}

/// <summary>
/// Oznámení, která si člověk může vypnout v nastavení.
/// </summary>
public static class Oznameni {
    public const string ZacalaSchuzka = "zacalaSchuzka";

    public const string KonecHovoru = "konecHovoru";

    public const string Ulozeno = "ulozeno";

    public const string Zvuk = "zvuk";

    public const string Video = "video";

    public const string Spojeni = "spojeni";

    public static readonly string[] Vse = [ZacalaSchuzka, KonecHovoru, Ulozeno, Zvuk, Video, Spojeni];

    /// <summary>Klíč, pod kterým je oznámení uložené.</summary>
    public static string Klic(string oznameni) => "oznameni." + oznameni;

    /// <summary>Oznámení, které v nastavení chybí, je zapnuté.</summary>
    public static bool Zapnuto(Nastaveni n, string oznameni)
        => !n.Oznameni.TryGetValue(oznameni, out var zapnuto) || zapnuto;

    /// <summary>Které oznámení patří k chybovému textu; null = žádné.</summary>
    public static string? ProChybu(string text) {
        // This check comes first, so this text maps to no notification even if it also mentions
        // the connection. Any other text falls through to Video.
        if (text.Contains("Server tě nezná")) return null;
        if (text.Contains("Nejde internet") || text.Contains("nejde zastihnout"))
            return Spojeni;
        return Video;
    }
}

/// <summary>
/// Je novější verze, kterou je rozumné nabídnout, a sedí stažený soubor?
/// </summary>
public static class Aktualizace {
    /// <summary>
    /// Nabídnout jen za skutečný skok vpřed a jen při známé vlastní verzi.
    /// </summary>
    public static bool JeNovejsi(long? server, long moje)
        => server is { } s && s > moje && moje > 0;

    public static bool SedeSha256(string soubor, string? ocekavany) {
        if (string.IsNullOrWhiteSpace(ocekavany) || !File.Exists(soubor)) return false;
        using var proud = File.OpenRead(soubor);
        // Compares lowercase hex, so the expected hash may be in any case and may carry
        // surrounding whitespace.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(proud)).ToLowerInvariant()
               == ocekavany.Trim().ToLowerInvariant();
    }
}

/// <summary>
/// Je mikrofon povolen? Zakázaný je jen tehdy, když některá hodnota říká „Deny".
/// </summary>
public static class Opravneni {
    /// <summary>
    /// Null or empty values count as allowed, and calling with no values returns true.
    /// </summary>
    public static bool MikrofonPovolen(params string?[] hodnoty)
        => hodnoty.All(h => !string.Equals(h?.Trim(), "Deny", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Vlastní jména záznamů. Leží vedle obsahu, ne v něm.
/// </summary>
public static class NazvyNahravek {
    /// <summary>Sloučí bílé znaky do mezer, ořízne a zkrátí na nejvýš <see cref="MaxDelka"/> znaků.</summary>
    public static string Ocisti(string? nazev) {
        var t = System.Text.RegularExpressions.Regex.Replace(nazev ?? "", @"\s+", " ").Trim();
        // TrimEnd after the cut keeps a trailing space from ending the name.
        return t.Length <= MaxDelka ? t : t[..MaxDelka].TrimEnd();
    }
    const int MaxDelka = 200;

    public static string SouborSchuzky(string slozka) => Path.Combine(slozka, "nazev.txt");

    public static string SouborVidea(string video) => video + ".nazev";

    /// <summary>Id videa bez předpony „video-".</summary>
    public static string IdVidea(string id)
        => id.StartsWith("video-", StringComparison.Ordinal) ? id["video-".Length..] : id;

    /// <summary>Přečte uložený název; chybějící, prázdný nebo nečitelný soubor = null.</summary>
    public static string? Precti(string soubor) {
        try {
            if (!File.Exists(soubor)) return null;
            var t = Ocisti(File.ReadAllText(soubor));
            return t.Length > 0 ? t : null;
        } catch {
            return null;
        }
    }

    /// <summary>Přes dočasný soubor + přejmenování – stejně jako <c>Nastaveni.Uloz</c>, ať vypnutí
    /// v půlce nenechá rozsekaný název.</summary>
    public static bool Uloz(string soubor, string? nazev) {
        var ocisteny = Ocisti(nazev);
        // An empty name writes nothing and leaves any existing file as it is.
        if (ocisteny.Length == 0) return false;
        try {
            // GetFullPath gives a bare file name a real directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(soubor))!);
            var docasny = soubor + ".tmp";
            File.WriteAllText(docasny, ocisteny);
            File.Move(docasny, soubor, overwrite: true);
            return true;
        } catch {
            return false;
        }
    }
}

/// <summary>
/// Jedno okno na ploše.
/// </summary>
public sealed record OknoNaPlose(
    long Id, string Titul, int Sirka, int Vyska,
    bool Viditelne = true, bool Minimalizovane = false, bool Nastroj = false, bool MaVlastnika = false, bool Schovane = false, bool Moje = false);

/// <summary>
/// Která okna umím nabídnout k záznamu – a jak je popsat.
///
/// Nabízí se jen okno viditelné, neminimalizované, ne nástrojové, bez vlastníka, neschované,
/// ne naše, s neprázdným titulem a nejméně <see cref="MinSirka"/> × <see cref="MinVyska"/>.
/// </summary>
public static class OknaVidea {
    public const int MinSirka = 200;
    public const int MinVyska = 150;
    public const int MaxDelkaNazvu = 70;

    public static bool Nabidnout(OknoNaPlose o)
        => o.Viditelne && !o.Minimalizovane && !o.Nastroj && !o.MaVlastnika && !o.Schovane
           && !o.Moje && o.Titul.Trim().Length > 0 && o.Sirka >= MinSirka && o.Vyska >= MinVyska;

    /// <summary>Titul na jeden řádek, zkrácený na <see cref="MaxDelkaNazvu"/> znaků.</summary>
    public static string Nazev(string titul) {
        var t = titul.Trim().Replace('\n', ' ').Replace('\r', ' ');
        // The ellipsis makes the result one character longer than MaxDelkaNazvu.
        return t.Length <= MaxDelkaNazvu ? t : t[..MaxDelkaNazvu] + "…";
    }

    public static List<(long, string)> Seznam(IEnumerable<OknoNaPlose> okna)
        => okna.Where(Nabidnout).Select(o => (o.Id, Nazev(o.Titul))).ToList();
}

/// <summary>
/// Rozměry výstupního videa.
/// </summary>
public static class RozmerVidea {
    public const int MaxSirka = 1920;

    /// <summary>
    /// Výstupní rámec pro plochu <c>sirka × vyska</c>: šířka nejvýš <see cref="MaxSirka"/>, sudá,
    /// výška se zachovaným poměrem, zaokrouhlená na sudou.
    /// </summary>
    public static (int, int) Vystup(int sirka, int vyska) {
        if (sirka <= 0 || vyska <= 0) return (2, 2);
        // Caps the width at MaxSirka and drops an odd width to the even one below. A width of 1
        // still gives 2.
        var s = Math.Max(2, Math.Min(MaxSirka, sirka) / 2 * 2);
        // This rounds s × vyska / sirka to the nearest even number: half of it plus one half,
        // floored, then doubled. It uses long so large frames don't overflow. For 2560 × 1440: s =
        // 1920, v = 5 534 720, v / 10 240 = 540, so the height is 1080.
        var v = (long)s * vyska * 2 + sirka * 2L;
        var h = v / (sirka * 4L) * 2;
        return (s, (int)Math.Max(2, h));
    }


    /// <summary>
    /// Vejde se do <c>maxSirka × maxVyska</c> se zachovaným poměrem.
    /// </summary>
    public static (int, int) Vejit(int sirka, int vyska, int maxSirka, int maxVyska) {
        if (sirka <= 0 || vyska <= 0) return (2, 2);
        // Never enlarges, and a frame that already fits keeps its odd sizes.
        if (sirka <= maxSirka && vyska <= maxVyska) return (sirka, vyska);
        // The smaller ratio makes both sides fit. 3840 × 2160 into 1280 × 720 gives 1/3, so the
        // result is 1280 × 720. The result is not forced to be even.
        var k = Math.Min(maxSirka / (double)sirka, maxVyska / (double)vyska);
        return (Math.Max(2, (int)Math.Round(sirka * k)), Math.Max(2, (int)Math.Round(vyska * k)));
    }
}

/// <summary>
/// Kdy je rámec na čase psát, v záznamu s konstantním taktem.
/// </summary>
public static class TaktSnimku {
    /// <summary>
    /// Počet snímků, které už měly být zapsané po <paramref name="sekund"/> sekundách.
    /// </summary>
    public static long MeloByt(double sekund, int fps)
        => sekund < 0 ? 1
         : (long)Math.Floor(sekund * fps + 1e-9) + 1;

    /// <summary>Kolik snímků poslat teď (nejvýš <paramref name="max"/>).</summary>
    public static int Zapsat(double sekund, int fps, long zapsano, int max = 30)
        => (int)Math.Clamp(MeloByt(sekund, fps) - zapsano, 0, max);
}

/// <summary>
/// Záhlaví BMP 32 bit.
/// </summary>
public static class BmpSnimek {
    public const int Hlavicka = 54;
    public static byte[] Zahlavi(int sirka, int vyska) {
        var h = new byte[Hlavicka];
        var velikost = sirka * vyska * 4;
        h[0] = (byte)'B'; h[1] = (byte)'M';
        BitConverter.TryWriteBytes(h.AsSpan(2), Hlavicka + velikost);
        BitConverter.TryWriteBytes(h.AsSpan(10), Hlavicka);
        BitConverter.TryWriteBytes(h.AsSpan(14), 40);      // velikost BITMAPINFOHEADER
        BitConverter.TryWriteBytes(h.AsSpan(18), sirka);
        // With a 32-bit depth each row is already a multiple of 4 bytes, so rows need no padding.
        // The compression field stays zero.
        BitConverter.TryWriteBytes(h.AsSpan(22), -vyska);  // MINUS = odshora
        BitConverter.TryWriteBytes(h.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(h.AsSpan(28), (short)32);
        BitConverter.TryWriteBytes(h.AsSpan(34), velikost);
        // 2835 pixels per metre.
        BitConverter.TryWriteBytes(h.AsSpan(38), 2835);    // 72 dpi
        BitConverter.TryWriteBytes(h.AsSpan(42), 2835);
        return h;
    }
}

/// <summary>
/// Jak přepnout zdroj videa.
/// </summary>
public static class ZdrojVidea {
    public static PrepnutiZdroje Jak(bool pauza, bool roura, long ted, long nove) {
        if (ted == nove) return PrepnutiZdroje.Nic;
        // A pause takes priority over the pipe. Otherwise a switch to source 0 does nothing.
        if (pauza) return PrepnutiZdroje.PoPauze;
        if (roura) return PrepnutiZdroje.Hned;
        return nove != 0 ? PrepnutiZdroje.NovyDil : PrepnutiZdroje.Nic;
    }
}

/// <summary>
/// Jakou organizaci vyplnit do požadavků: přednost má org nahrávky, jinak aktivní volba.
/// </summary>
public static class AktivniOrg {
    /// <summary>Prázdný org nahrávky znamená žádnou hlavičku; nepostavený org nahrávky
    /// přenechá volbu <see cref="Id"/>.</summary>
    public static void Pridej(System.Net.Http.HttpRequestMessage r) {
        // An override of "" sends no header at all, even when Id would return a value.
        if (OrgNahravky.Prepsana is { } org) {
            if (org.Length > 0) r.Headers.TryAddWithoutValidation("x-ave-org", org);
            return;
        }
        var id = Id();
        if (!string.IsNullOrWhiteSpace(id)) r.Headers.TryAddWithoutValidation("x-ave-org", id);
    }
    /// <summary>
    /// The default returns null, so no header is added until the owner sets this.
    /// </summary>
    public static Func<string?> Id { get; set; } = () => null;
}

/// <summary>
/// Organizace, která nahrávala, uložená u nahrávky samotné.
/// </summary>
public static class OrgNahravky {

    /// <summary>Kořen všech schůzek; nastavuje ho vlastník.</summary>
    public static string? KorenSchuzek { get; set; }

    /// <summary>Kořen všech videí.</summary>
    public static string? KorenVidei { get; set; }
    /// <summary>
    /// A folder keeps its org in org.txt inside it; a file keeps it in a ".org" file beside it.
    /// </summary>
    public static string Soubor(string cesta) => Directory.Exists(cesta) ? Path.Combine(cesta, "org.txt") : cesta + ".org";
    public static void Zapamatuj(string cesta, string? org) {
        // A null org is written as "", which Org later reads back as "", not null.
        try { File.WriteAllText(Soubor(cesta), org ?? ""); } catch { }
    }
    public static string? Org(string cesta) {
        try {
            var soubor = Soubor(cesta);
            return File.Exists(soubor) ? File.ReadAllText(soubor).Trim() : null;
        } catch { return null; }
    }

    /// <summary>Org schůzky s tímhle id. Neplatné id = žádný org.</summary>
    public static string? Schuzka(string id) => KorenSchuzek is { } r && BezpecneId(id) ? Org(Path.Combine(r, id)) : null;

    /// <summary>Org videa s tímhle id. Vzor jako u schůzky.</summary>
    public static string? Video(string id) => KorenVidei is { } r && BezpecneId(id) ? Org(Path.Combine(r, id + ".mkv")) : null;
    /// <summary>
    /// Rejects empty ids, ids with path separators or other invalid file-name characters, and "..".
    /// This keeps the combined path directly under the root.
    /// </summary>
    static bool BezpecneId(string id) => id.Length > 0 && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !id.Contains("..");

    /// <summary>Org nahrávky platný v aktuálním asynchronním toku; <c>null</c> = nikdo nepostavil.</summary>
    public static string? Prepsana => prepis.Value?.Org;

    /// <summary>
    /// An AsyncLocal value set here reaches awaited and child calls. A change made inside a callee
    /// does not flow back to its caller.
    /// </summary>
    readonly static AsyncLocal<Obal?> prepis = new();

    /// <summary>Postaví org nahrávky pro aktuální tok; <c>null</c> nechá stávající stav beze změny.
    /// Dispose vrátí předchozí stav.</summary>
    public static IDisposable Pro(string? org) {
        // A null org changes nothing, and disposing the result does nothing either.
        if (org is null) return new Konec(null, aktivni: false);
        var stare = prepis.Value;
        prepis.Value = new Obal { Org = org };
        return new Konec(stare, aktivni: true);
    }

    /// <summary>
    /// The wrapper lets Prepsana tell "nothing set" (null) apart from an org set to an empty
    /// string.
    /// </summary>
    sealed class Obal { public string Org = ""; }

    sealed class Konec(Obal? stare, bool aktivni) : IDisposable {
        /// <summary>
        /// Restores the value that was there before Pro, so nested scopes must be disposed
        /// innermost first.
        /// </summary>
        public void Dispose() { if (aktivni) prepis.Value = stare; }
    }
}

/// <summary>
/// Organizace, do které člověk patří.
/// </summary>
public sealed record OrgPolozka(string Id, string Nazev, string Role, string Plan);
