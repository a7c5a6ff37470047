/*
 * Feeds the settings window and writes back what it returns. Data gathers current values, the
 * allowed options, display names and status into nested dictionaries. Klavesy and Prepisy map enum
 * values to the string keys the window uses, so both reading and writing go through the same
 * pairs. Nastav is called once per changed key. It checks the JSON value kind for that key and
 * returns null whenever nothing was written.
 */
using System.Text.Json;

namespace MelraLin.Jadro;

/// <summary>Data pro okno nastavení a zápis změn, které okno vrátí.</summary>
public static class NastaveniMost
{
    /// <summary>
    /// The order here is the order of the options sent to the window. Klice looks up n.Klavesa with
    /// First, so any KlavesaVolba value stored in the settings but missing here makes First throw
    /// InvalidOperationException.
    /// </summary>
    private static readonly (KlavesaVolba kl, string klic)[] Klavesy =
    [
        (KlavesaVolba.PravyAlt, "pravyAlt"), (KlavesaVolba.PravyCtrl, "pravyCtrl"),
        (KlavesaVolba.F8, "f8"), (KlavesaVolba.F9, "f9"),
        (KlavesaVolba.CtrlShift, "ctrlShift"), (KlavesaVolba.CtrlWin, "ctrlWin"), (KlavesaVolba.Vypnuto, "vypnuto"),
    ];
    /// <summary>
    /// Same rule as Klavesy: every PrepisDiktatu value the settings can hold needs an entry, or
    /// First in Klice throws.
    /// </summary>
    private static readonly (PrepisDiktatu pr, string klic)[] Prepisy =
    [
        (PrepisDiktatu.VPocitaci, "pocitac"), (PrepisDiktatu.NaServeru, "server"), (PrepisDiktatu.Automaticky, "automaticky"),
    ];
    public static readonly string[] Akce = ["slovnik", "pruvodce", "uvolnitMisto", "finder"];

    /// <summary>Vše, co okno zobrazí. <paramref name="stavPrepisu"/>, <paramref name="email"/>
    /// a <paramref name="prihlaseno"/> dodá volající.</summary>
    public static Dictionary<string, object> Data(Nastaveni n, long verze, string stavPrepisu, string email, bool prihlaseno = true)
        => new()
        {
            ["klice"] = Klice(n),
            ["moznosti"] = new Dictionary<string, object>
            {
                ["klavesa"] = Klavesy.Select(x => x.klic).ToArray(),
                ["prepis"] = Prepisy.Select(x => x.klic).ToArray(),
            },
            ["nazvy"] = new Dictionary<string, object>
            {
                ["klavesa"] = Klavesy.ToDictionary(x => x.klic, x => VirtualniKlavesy.Nazev(x.kl)),
            },
            ["akce"] = Akce,
            ["stav"] = new Dictionary<string, object>
            {
                ["prepis"] = stavPrepisu,
                ["autoNahravaniOrg"] = AutoNahravani.Politika(n.OrgAutoNahravani),
            },
            ["verze"] = verze == 0 ? "vývojová" : verze.ToString(),
            ["system"] = "windows",
            ["ucet"] = new Dictionary<string, object> { ["email"] = email, ["prihlaseno"] = prihlaseno },
        };

    /// <summary>Aktuální hodnoty nastavení pod klíči okna, včetně oznámení.</summary>
    private static Dictionary<string, object?> Klice(Nastaveni n)
    {
        // autoNahravani shows the effective value from AutoNahravani.Vysledek, which combines the
        // organisation policy with the user's choice, not the raw n.AutoNahravani.
        var klice = new Dictionary<string, object?>
        {
            ["klavesa"] = Klavesy.First(x => x.kl == n.Klavesa).klic,
            ["prepis"] = Prepisy.First(x => x.pr == n.Prepis).klic,
            ["cisteniZvuku"] = n.CisteniZvuku,
            ["spoustetPoPrihlaseni"] = n.SpoustetPoPrihlaseni,
            ["puvodniKnihovna"] = n.PuvodniKnihovna,
            ["autoNahravani"] = AutoNahravani.Vysledek(n.OrgAutoNahravani, n.AutoNahravani),
            ["zastavitPoHovoru"] = n.ZastavitPoHovoru,
            ["mazatStare"] = n.MazatStare,
        };
        // Notification entries go in after the fixed keys, so a notification key equal to a fixed
        // key would overwrite it through the indexer.
        foreach (var druh in Oznameni.Vse)
            klice[Oznameni.Klic(druh)] = Oznameni.Zapnuto(n, druh);
        return klice;
    }

    /// <summary>Nastaví jeden klíč podle hodnoty z okna. Vrátí klíč, byl-li zapsán, jinak <c>null</c>.
    /// Automatické nahrávání vynucené organizací se nemění.</summary>
    public static string? Nastav(Nastaveni n, string klic, JsonElement h)
    {
        // Only JSON true/false count as booleans. A string "true" or the number 1 gives null, so
        // the key is rejected rather than converted.
        static bool? Bool(JsonElement e) => e.ValueKind is JsonValueKind.True ? true : e.ValueKind is JsonValueKind.False ? false : null;
        // Any non-string gives null. The lookups below then compare keys to null, find nothing,
        // and the key is rejected.
        static string? Text(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        switch (klic)
        {
            case "klavesa":
                // With no match, FirstOrDefault returns the default tuple, whose klic is null. The
                // pattern uses that to tell "not found" apart: "f10" leaves Klavesa unchanged and
                // returns null.
                if (Klavesy.FirstOrDefault(x => x.klic == Text(h)) is { klic: not null } vk) { n.Klavesa = vk.kl; return klic; }
                return null;
            case "prepis":
                if (Prepisy.FirstOrDefault(x => x.klic == Text(h)) is { klic: not null } vp) { n.Prepis = vp.pr; return klic; }
                return null;
            case "cisteniZvuku":
                if (Bool(h) is { } c) { n.CisteniZvuku = c; return klic; }
                return null;
            case "spoustetPoPrihlaseni":
                if (Bool(h) is { } s) { n.SpoustetPoPrihlaseni = s; return klic; }
                return null;
            case "puvodniKnihovna":
                if (Bool(h) is { } p) { n.PuvodniKnihovna = p; return klic; }
                return null;
            case "autoNahravani":
                // When the organisation enforces the policy, even a valid boolean is ignored and
                // null is returned.
                if (Bool(h) is { } av && !AutoNahravani.Vynucene(n.OrgAutoNahravani)) { n.AutoNahravani = av; return klic; }
                return null;
            case "zastavitPoHovoru":
                if (Bool(h) is { } z) { n.ZastavitPoHovoru = z; return klic; }
                return null;
            case "mazatStare":
                if (Bool(h) is { } m) { n.MazatStare = m; return klic; }
                return null;
            default:
                // Accepts "oznameni." followed by a kind listed in Oznameni.Vse, with a boolean
                // value. For example, "oznameni.x" with true sets n.Oznameni["x"] = true. An
                // unknown kind or a non-boolean returns null.
                if (klic.StartsWith("oznameni.", StringComparison.Ordinal)
                    && Oznameni.Vse.Contains(klic["oznameni.".Length..]) && Bool(h) is { } o)
                {
                    var druh = klic["oznameni.".Length..];
                    n.Oznameni[druh] = o;
                    return klic;
                }
                return null;
        }
    }
}
