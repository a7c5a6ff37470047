using System.Globalization;
using System.Text;

namespace MelraLin.Jadro;

public static class AutoNahravani
{
    public const string Vypnuto = "vypnuto";
    public const string Zapnuto = "zapnuto";
    public const string Vynuceno = "vynuceno";

    /// <summary>Cokoli jiného než známé hodnoty (nastavení ručně upravené) se chová jako vypnuté.</summary>
    public static string Politika(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        Zapnuto => Zapnuto,
        Vynuceno => Vynuceno,
        _ => Vypnuto
    };

    /// <summary>Při vynuceném nastavení je zapnuto vždy; jinak rozhoduje volba uživatele, bez ní výchozí hodnota politiky.</summary>
    public static bool Vysledek(string? politika, bool? uzivatel) => Politika(politika) switch
    {
        AutoNahravani.Vynuceno => true,
        AutoNahravani.Zapnuto => uzivatel ?? true,
        _ => uzivatel ?? false
    };

    public static bool Vynucene(string? politika) => Politika(politika) == Vynuceno;
}

/// <summary>Formátování pro seznam nahrávek — jen čisté funkce, bez závislosti na UI (aby šly testovat).</summary>
public static class Formaty
{
    /// <summary>Klíč nahrávky z jejího času.</summary>
    public static string IdNahravky(DateTime cas)
        => cas.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);

    /// <summary>Místní čas nahrávky z údaje o začátku, jinak z klíče.</summary>
    public static DateTime? CasNahravky(string id, string? zacatek)
    {
        if (!string.IsNullOrEmpty(zacatek)
            && DateTime.TryParse(zacatek, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out var odZacatku))
            return odZacatku.ToLocalTime();
        // Čas z prvních 19 znaků klíče.
        if (id.Length >= 19
            && DateTime.TryParseExact(id[..19], "yyyy-MM-dd_HH-mm-ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var odKlice))
            return odKlice;
        return null;
    }

    /// <summary>Délka ve formátu m:ss, od hodiny h:mm:ss.</summary>
    public static string Delka(double sekundy)
    {
        var s = (int)Math.Round(Math.Max(0, sekundy));
        return s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : $"{s / 60}:{s % 60:00}";
    }

    /// <summary>Krátké datum a čas.</summary>
    public static string DatumKratce(DateTime? cas) => cas?.ToString("d. M. H:mm", Cs) ?? "";

    /// <summary>Dlouhé datum a čas.</summary>
    public static string DatumDlouze(DateTime? cas) => cas?.ToString("d. MMMM yyyy 'v' H:mm", Cs) ?? "";

    /// <summary>Popis stavu nahrávky pro seznam; neznámý stav se vrací beze změny.</summary>
    public static string Stav(string stav) => stav switch
    {
        "ceka-prepis" or "ceka-video" => "Čeká na přepis",
        "prijato" => "Shrnuje se",
        "shrnuto" or "prirazeno" => "Přepsáno",
        "bez obsahu" => "Bez obsahu",
        "neodeslano" => "Neodesláno",
        "soukroma" => "Soukromá",
        "odesila-se" => "Odesílá se",
        "nahrava-se" => "Nahrává se",
        "prepisuje" => "Přepisuje se",
        "chyba" => "Přepis se nepovedl",
        _ => stav
    };

    private static readonly CultureInfo Cs = CultureInfo.GetCultureInfo("cs-CZ");

    /// <summary>Shrnutí jako prostý text do schránky / souboru.</summary>
    public static string ShrnutiText(Shrnuti? s)
    {
        if (s == null) return "";
        var b = new StringBuilder();
        void Blok(string nadpis, List<string> body)
        {
            if (body.Count == 0) return;
            b.AppendLine(nadpis);
            foreach (var x in body) b.AppendLine("• " + x);
            b.AppendLine();
        }
        if (s.Text.Length > 0) b.AppendLine(s.Text).AppendLine();
        Blok("Klíčové body", s.KlicoveBody);
        Blok("Námitky", s.Namitky);
        Blok("Další kroky", s.DalsiKroky);
        return b.ToString().TrimEnd();
    }
}

/// <summary>Odkaz na schůzku uložený ve složce nahrávky.</summary>
public static class OdkazSchuzky
{
    public static string Soubor(string slozka) => Path.Combine(slozka, "odkaz.txt");

    public static void Zapamatuj(string slozka, string odkaz)
    {
        if (string.IsNullOrWhiteSpace(odkaz) || !odkaz.StartsWith("https://"))
            return;
        try { File.WriteAllText(Soubor(slozka), odkaz.Trim()); } catch { }
    }

    public static string? Precti(string slozka)
    {
        try
        {
            var cesta = Soubor(slozka);
            if (!File.Exists(cesta)) return null;
            var s = File.ReadAllText(cesta).Trim();
            return s.StartsWith("https://") && s.Length < 500 ? s : null;
        }
        catch { return null; }
    }
}
