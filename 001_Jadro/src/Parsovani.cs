using System.Text.Json;

namespace MelraLin.Jadro;

/// <summary>Čisté rozkládání dat, která MelraLin dostává zvenčí. Bez vstupu a výstupu,
/// protože to je to, co se musí dát ověřit bez Windows i bez sítě.</summary>
public static class Parsovani
{
    /// <summary>Text odpovědi serveru na diktát: z {"text":"..."} vyzvedne text. Bez něj null.</summary>
    public static string? Diktat(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("text", out var prop)
                && prop.ValueKind == JsonValueKind.String
                    ? prop.GetString()!.Trim()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Verze dat v odpovědi serveru: pole "verze".
    /// Čte se jako číslo i jako text.
    /// Bez pole nebo bez čitelné hodnoty null.
    /// </summary>
    public static long? Verze(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("verze", out var kus))
                return null;
            if (kus.ValueKind == JsonValueKind.Number && kus.TryGetInt64(out var cislo))
                return cislo;
            if (kus.ValueKind == JsonValueKind.String && long.TryParse(kus.GetString(), out var z))
                return z;
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // === Aktualizace systému ===

    /// <summary>{"verze":N,"sha256":"…","velikost":B} → info, bez verze null.</summary>
    public static InfoAktualizace? AktualizaceWindows(string json)
    {
        var v = Verze(json);
        if (v == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var kus = doc.RootElement;
            var sha = kus.TryGetProperty("sha256", out var sp) && sp.ValueKind == JsonValueKind.String
                ? sp.GetString()!.Trim().ToLowerInvariant() : "";
            var bajty = kus.TryGetProperty("velikost", out var bp) && bp.ValueKind == JsonValueKind.Number
                        && bp.TryGetInt64(out var bj) ? bj : 0;
            return new InfoAktualizace(v.Value, sha, bajty);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // === Přihlášení ===
    // Server rozdává token v odpovědi, která nese
    // i jméno a firmu – podle nich se klient hned vyplní.

    /// <summary>{"token":"…","jmeno":"…","email":"…","org":{"nazev":"…"}} → údaje.
    /// Bez tokenu null.</summary>
    public static Prihlaseni? PrihlaseniEmailem(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var kus = doc.RootElement;
            if (kus.ValueKind != JsonValueKind.Object) return null;
            var token = Str(kus, "token");
            if (token.Length == 0) return null;
            var firma = kus.TryGetProperty("org", out var org) && org.ValueKind == JsonValueKind.Object
                ? Str(org, "nazev")
                : "";
            return new Prihlaseni(token, Str(kus, "jmeno"), Str(kus, "email"),
                firma.Length > 0 ? firma : null);
        }
        catch (JsonException)
        {
            return null;
        }

        static string Str(JsonElement e, string n) =>
            e.TryGetProperty(n, out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString()!.Trim()
                : "";
    }

    /// <summary>Jen číslice ze zadaného textu – někdo ho
    /// dopíše i s mezerami nebo přebytečným textem. Bez textu prázdný řetězec.</summary>
    public static string Cislice(string text) =>
        new((text ?? "").Where(char.IsAsciiDigit).ToArray());

    // === Členství v místnosti ===

    private const string PoleNeplatna = "pozvanka";
    private const string Neplatna = "neplatna";

    public static bool PozvankaNeplatna(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(PoleNeplatna, out var prop)
                && prop.ValueKind == JsonValueKind.String
                && prop.GetString() == Neplatna;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Pole "kdo" z odpovědi serveru. Bez něj null.</summary>
    public static string? Kdo(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("kdo", out var prop)
                && prop.ValueKind == JsonValueKind.String
                    ? prop.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Dvojice kdo a projekt, obojí přijde od serveru. Bez "kdo" null,
    /// bez projektu výchozí projekt.</summary>
    public static (string Kdo, string Projekt)? Ja(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var kus = doc.RootElement;
            if (kus.ValueKind != JsonValueKind.Object
                || !kus.TryGetProperty("kdo", out var kdo)
                || kdo.ValueKind != JsonValueKind.String)
                return null;
            var projekt = kus.TryGetProperty("projekt", out var p)
                          && p.ValueKind == JsonValueKind.String
                          && p.GetString() is { Length: > 0 } jmeno
                ? jmeno
                : "velveno";
            return (kdo.GetString()!, projekt);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Nahrávky z pole ([..]). Jiná odpověď nebo nečitelný JSON dá prázdný seznam.
    /// Seřazené od nejnovější.</summary>
    public static List<NahravkaServer> Nahravky(string json)
    {
        var kusy = new List<NahravkaServer>();
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return kusy;
        }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return kusy;
            foreach (var n in doc.RootElement.EnumerateArray())
            {
                if (n.ValueKind != JsonValueKind.Object) continue;
                var nahravka = new NahravkaServer
                {
                    Id = Retezec(n, "id") ?? "",
                    Nazev = Retezec(n, "nazev") ?? "",
                    Zacatek = Retezec(n, "zacatek"),
                    Delka = Cislo(n, "delka"),
                    Stav = Retezec(n, "stav") ?? "",
                    Druh = Retezec(n, "druh") ?? "schuzka",
                    Zdroj = Retezec(n, "zdroj"),
                    Prepis = Retezec(n, "prepis") ?? "",
                    Odkaz = Retezec(n, "odkaz") is { Length: > 0 } o && o.StartsWith("https://") ? o : null,
                    VideoSmazano = n.TryGetProperty("video_smazano", out var v)
                                   && v.ValueKind != JsonValueKind.Undefined
                                   && v.ValueKind != JsonValueKind.Null
                                   && v.ValueKind != JsonValueKind.False,
                    Predbezne = n.TryGetProperty("predbezne", out var pb) && pb.ValueKind == JsonValueKind.True,
                    PredbeznyPrepis = n.TryGetProperty("predbezny_prepis", out var pp) && pp.ValueKind == JsonValueKind.True,
                };
                if (nahravka.Id.Length == 0) continue;
                // shrnutí je {nazev, shrnuti, s_kym, klicove_body, namitky, dalsi_kroky}
                if (n.TryGetProperty("shrnuti", out var s) && s.ValueKind == JsonValueKind.Object)
                    nahravka.Shrnuti = new Shrnuti
                    {
                        Nazev = Retezec(s, "nazev") ?? "",
                        Text = Retezec(s, "shrnuti") ?? "",
                        SKym = Retezec(s, "s_kym") ?? "",
                        KlicoveBody = Pole(s, "klicove_body"),
                        Namitky = Pole(s, "namitky"),
                        DalsiKroky = Pole(s, "dalsi_kroky"),
                    };
                // bez názvu se vezme název ze shrnutí, jinak podle druhu
                if (nahravka.Nazev.Length == 0)
                    nahravka.Nazev = nahravka.Shrnuti?.Nazev is { Length: > 0 } nz
                        ? nz
                        : nahravka.Druh == "video" ? "Video" : "Schůzka";
                kusy.Add(nahravka);
            }
        }

        // od nejnovější, bez času na konec
        return kusy.OrderByDescending(n => Formaty.CasNahravky(n.Id, n.Zacatek) ?? DateTime.MinValue).ToList();
    }

    /// <summary>Číslo i "1739201980" se kus zachová jako text.</summary>
    private static string? Retezec(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        } : null;

    private static double Cislo(JsonElement e, string k) =>
        !e.TryGetProperty(k, out var v) ? 0
        : v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t) ? t
        : v.ValueKind == JsonValueKind.Number ? v.GetDouble()
        : 0;

    /// <summary>Pole řetězců. Samotný řetězec se bere jako jednoprvkové pole,
    /// prázdné řetězce se vynechají.</summary>
    private static List<string> Pole(JsonElement e, string k)
    {
        if (!e.TryGetProperty(k, out var v))
            return [];
        if (v.ValueKind == JsonValueKind.String)
            return v.GetString() is { Length: > 0 } t ? [t] : [];
        if (v.ValueKind != JsonValueKind.Array)
            return [];
        return v.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!)
            .Where(x => x.Length > 0)
            .ToList();
    }
}
