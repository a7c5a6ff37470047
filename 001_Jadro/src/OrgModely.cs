/*
 * Turns JSON text about an organisation, its recordings, a user's own items and sharing state into
 * the record and class types declared here. The static parser reads values leniently: a missing or
 * mistyped property becomes an empty string, zero, false or an empty list rather than an error,
 * and link fields are kept only when they have the expected prefix. Each public parse method
 * catches only JsonException, so malformed text yields null or an empty collection. Every input is
 * parsed in full before anything is built, so a bad document never gives a partial result.
 */
using System.Text.Json;

namespace MelraLin.Jadro;

public sealed record StavOrg(string Id, string Nazev, string? Role, List<OrgPolozka> Organizace,
    bool SdiletSAdminy = false, string? Mcp = null, string AutoNahravani = "vypnuto")
{
    public const string VychoziMcp = "https://mcp.vzor.example/mcp";

    public string AdresaMcp => Mcp ?? VychoziMcp;
}

/// <summary>
/// Defaults match what the parser produces when a field is absent, so a record built elsewhere
/// looks the same as one parsed from sparse JSON.
/// </summary>
public sealed class NahravkaOrg
{
    /// <summary>
    /// Only "video" or "nahravka" ever come out of the parser; any other incoming value collapses
    /// to "nahravka".
    /// </summary>
    public string Typ { get; set; } = "nahravka";
    public string Kdo { get; set; } = "";
    public string Id { get; set; } = "";
    public string Autor { get; set; } = "";
    public string Nazev { get; set; } = "";
    public string Druh { get; set; } = "schuzka";
    public string? Zacatek { get; set; }
    public double Delka { get; set; }
    public string Stav { get; set; } = "";
    public string Kratce { get; set; } = "";
    public string Prepis { get; set; } = "";
    public string? Odkaz { get; set; }
    public string? Zvuk { get; set; }
    public bool Predbezne { get; set; }

    public bool PredbeznyPrepis { get; set; }
    public bool SdilenoSeMnou { get; set; }

    public bool MuzeSdilet { get; set; }

    public int Sdileno { get; set; }

    public Shrnuti? Shrnuti { get; set; }
}

public sealed record ClenSdileni(string Id, string Jmeno, string? Role);

public sealed record StavSdileni(List<string> Sdileno, List<ClenSdileni> Clenove);

public static class ParsovaniOrg
{
    /// <summary>
    /// Reads a property as text, with no exceptions for wrong shapes. A string is returned as is; a
    /// number keeps its raw JSON text, so {"id": 42} gives "42". A non-object element, a missing
    /// key, or a boolean, array or null value all give "".
    /// </summary>
    private static string S(JsonElement e, string k)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var h))
        {
            return "";
        }
        return h.ValueKind switch
        {
            JsonValueKind.String => h.GetString() ?? "",
            JsonValueKind.Number => h.GetRawText(),
            _ => "",
        };
    }

    /// <summary>
    /// Unlike S, this does not check that the element is an object. Every caller here passes an
    /// element already checked to be an object. A non-number value counts as 0.
    /// </summary>
    private static double D(JsonElement e, string k)
        => e.TryGetProperty(k, out var h) && h.ValueKind == JsonValueKind.Number ? h.GetDouble() : 0d;

    /// <summary>
    /// Accepts either one string or an array. {"k":"a"} gives ["a"], {"k":["a",1,""]} also gives
    /// ["a"], because non-strings and empty strings are dropped.
    /// </summary>
    private static List<string> Pole(JsonElement e, string k)
    {
        if (!e.TryGetProperty(k, out var h))
        {
            return new List<string>();
        }
        if (h.ValueKind == JsonValueKind.String)
        {
            string? t = h.GetString();
            return t is { Length: > 0 } ? new List<string> { t } : new List<string>();
        }
        if (h.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }
        return h.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!)
            .Where(x => x.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Needs a root object with an "org" object, otherwise the result is null. The other sections
    /// are optional.
    /// </summary>
    public static StavOrg? Stav(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            JsonElement k = d.RootElement;
            if (k.ValueKind != JsonValueKind.Object
                || !k.TryGetProperty("org", out var o) || o.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            string rola = k.TryGetProperty("ja", out var j) && j.ValueKind == JsonValueKind.Object
                ? S(j, "role")
                : "";
            var organizace = new List<OrgPolozka>();
            if (k.TryGetProperty("organizace", out var n) && n.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in n.EnumerateArray())
                {
                    string id = S(p, "id");
                    // Entries without an id are skipped silently, not rejected.
                    if (id.Length > 0)
                    {
                        organizace.Add(new OrgPolozka(id, S(p, "nazev"), S(p, "role"), S(p, "plan")));
                    }
                }
            }
            // Only a literal JSON true enables sharing; "true" as a string or 1 leaves it false.
            bool s = j.ValueKind == JsonValueKind.Object
                && j.TryGetProperty("sdilet_s_adminy", out var sdilet) && sdilet.ValueKind == JsonValueKind.True;
            string m = S(k, "mcp");
            // The record is built first so its Id can be checked. AutoNahravani.Politika turns the
            // raw "auto_nahravani" text into the stored value.
            var stav = new StavOrg(S(o, "id"), S(o, "nazev"), rola.Length > 0 ? rola : null, organizace, s,
                m.Length > 0 && m.StartsWith("https://") ? m : null, AutoNahravani.Politika(S(o, "auto_nahravani")));
            if (stav.Id.Length == 0)
            {
                return null;
            }
            // The record holds this same list, so adding here still changes stav.Organizace. With
            // no usable list, the org itself becomes the only entry, carrying its own plan.
            if (organizace.Count == 0)
            {
                organizace.Add(new OrgPolozka(stav.Id, stav.Nazev, rola, S(o, "plan")));
            }
            return stav;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds one recording from an object element. Callers must check that it is an object, since
    /// D and TryGetProperty need one.
    /// </summary>
    private static NahravkaOrg? Polozka(JsonElement p)
    {
        string zacatek = S(p, "zacatek");
        string odkaz = S(p, "odkaz");
        // Type and kind are normalised to two values each. The link is accepted only as https, and
        // each flag is true only for a literal JSON true.
        var zaznam = new NahravkaOrg
        {
            Typ = S(p, "typ") == "video" ? "video" : "nahravka",
            Kdo = S(p, "kdo"),
            Id = S(p, "id"),
            Autor = S(p, "autor"),
            Nazev = S(p, "nazev"),
            Druh = S(p, "druh") == "video" ? "video" : "schuzka",
            Zacatek = zacatek.Length > 0 ? zacatek : null,
            Delka = D(p, "delka"),
            Stav = S(p, "stav"),
            Kratce = S(p, "kratce"),
            Prepis = S(p, "prepis"),
            Odkaz = odkaz.Length > 0 && odkaz.StartsWith("https://") ? odkaz : null,
            Predbezne = p.TryGetProperty("predbezne", out var pr) && pr.ValueKind == JsonValueKind.True,
            PredbeznyPrepis = p.TryGetProperty("predbezny_prepis", out var ppr) && ppr.ValueKind == JsonValueKind.True,
            SdilenoSeMnou = p.TryGetProperty("sdileno_se_mnou", out var ss) && ss.ValueKind == JsonValueKind.True,
            MuzeSdilet = p.TryGetProperty("muze_sdilet", out var ms) && ms.ValueKind == JsonValueKind.True,
            Sdileno = (int)D(p, "sdileno"),
        };
        if (p.TryGetProperty("shrnuti", out var sh) && sh.ValueKind == JsonValueKind.Object)
        {
            zaznam.Shrnuti = new Shrnuti
            {
                Nazev = S(sh, "nazev"),
                Text = S(sh, "shrnuti"),
                SKym = S(sh, "s_kym"),
                KlicoveBody = Pole(sh, "klicove_body"),
                Namitky = Pole(sh, "namitky"),
                DalsiKroky = Pole(sh, "dalsi_kroky"),
            };
        }
        if (p.TryGetProperty("prehrat", out var ph) && ph.ValueKind == JsonValueKind.Object)
        {
            string zvuk = S(ph, "zvuk");
            // An audio path is kept only under the org audio API route. Anything else leaves Zvuk
            // null.
            if (zvuk.Length > 0 && zvuk.StartsWith("/api/org/zvuk/"))
            {
                zaznam.Zvuk = zvuk;
            }
        }
        // The fallback title follows Druh, not Typ: a "video" Typ with a missing Druh still gets
        // "Schůzka".
        if (zaznam.Nazev.Length == 0)
        {
            zaznam.Nazev = zaznam.Druh == "video" ? "Video" : "Schůzka";
        }
        return zaznam;
    }

    /// <summary>
    /// Returns an empty list for invalid JSON or a non-array root.
    /// </summary>
    public static List<NahravkaOrg> Nahravky(string json)
    {
        var vysledky = new List<NahravkaOrg>();
        try
        {
            using var d = JsonDocument.Parse(json);
            JsonElement k = d.RootElement;
            if (k.ValueKind != JsonValueKind.Array)
            {
                return vysledky;
            }
            foreach (JsonElement p in k.EnumerateArray())
            {
                // List entries need both an Id and a Kdo; others are dropped. Detail does not
                // apply this filter.
                if (p.ValueKind == JsonValueKind.Object && Polozka(p) is { Id.Length: > 0 } n
                    && n.Kdo.Length > 0)
                {
                    vysledky.Add(n);
                }
            }
        }
        catch (JsonException)
        {
        }
        return vysledky;
    }

    public static NahravkaOrg? Detail(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            return d.RootElement.ValueKind == JsonValueKind.Object ? Polozka(d.RootElement) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps "typ/id" to the org value. {"typ":"video","id":"7","org":"a"} gives "video/7" → "a".
    /// TryAdd keeps the first org when a key repeats, and entries missing any of the three parts
    /// are skipped.
    /// </summary>
    public static Dictionary<string, string> Moje(string json)
    {
        var v = new Dictionary<string, string>();
        try
        {
            using var d = JsonDocument.Parse(json);
            JsonElement k = d.RootElement;
            if (k.ValueKind != JsonValueKind.Array)
            {
                return v;
            }
            foreach (JsonElement p in k.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                string typ = S(p, "typ");
                string id = S(p, "id");
                string org = S(p, "org");
                if (typ.Length > 0 && id.Length > 0 && org.Length > 0)
                {
                    v.TryAdd(typ + "/" + id, org);
                }
            }
        }
        catch (JsonException)
        {
        }
        return v;
    }

    /// <summary>
    /// Null unless the root is an object with a "sdileno" array. "clenove" is optional.
    /// </summary>
    public static StavSdileni? Sdileni(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            JsonElement k = d.RootElement;
            if (k.ValueKind != JsonValueKind.Object
                || !k.TryGetProperty("sdileno", out var s) || s.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            // Non-string entries are dropped, but empty strings are kept, unlike in Pole.
            var sdileno = s.EnumerateArray()
                .Where(p => p.ValueKind == JsonValueKind.String)
                .Select(p => p.GetString()!)
                .ToList();
            var v = new List<ClenSdileni>();
            if (k.TryGetProperty("clenove", out var c) && c.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in c.EnumerateArray())
                {
                    string id = S(p, "id");
                    if (id.Length > 0)
                    {
                        // Display name falls back from jmeno to email to the id itself, so the
                        // name is never empty.
                        v.Add(new ClenSdileni(id, S(p, "jmeno") is { Length: > 0 } j ? j
                            : S(p, "email") is { Length: > 0 } e ? e : id, S(p, "role")));
                    }
                }
            }
            return new StavSdileni(sdileno, v);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds keys in the same "typ/id" form that Moje produces. A video with id "5" may appear
    /// under "video/5" or "nahravka/video-5"; any other kind gives only "nahravka/5".
    /// </summary>
    public static string[] KliceMistni(string id, string druh) => druh == "video"
        ? new[] { $"video/{id}", $"nahravka/video-{id}" }
        : new[] { $"nahravka/{id}" };

    /// <summary>
    /// Known role codes get display labels; an unknown code is shown unchanged, and null becomes
    /// "".
    /// </summary>
    public static string NazevRole(string? r) => r switch
    {
        "vlastnik" => "Vlastník",
        "admin" => "Admin",
        "clen" => "Člen",
        _ => r ?? "",
    };
}
