/*
 * Maps one meeting's metadata.json to properties under fixed JSON names, and loads and saves it
 * inside a given folder. Uprav reads, changes and saves while holding the static Zamek, so two
 * updates in one process cannot overwrite each other's edits. If loading fails, Uprav returns null
 * without calling the change or writing anything. Uloz creates the folder when needed and writes
 * through a temporary file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraLin.Jadro;

/// Metadata jedné schůzky (uložená vedle nahrávky).
public sealed class MetadataSchuzky
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("nazev")] public string Nazev { get; set; } = "Schůzka";
    [JsonPropertyName("created_at")] public string Zacatek { get; set; } = "";
    [JsonPropertyName("status")] public string Stav { get; set; } = "recording";
    [JsonPropertyName("duration_seconds")] public int DelkaSekund { get; set; }
    [JsonPropertyName("soukroma")] public bool Soukroma { get; set; }
    [JsonPropertyName("soubor")] public string? Soubor { get; set; }

    [JsonPropertyName("zvuk_odeslan")] public bool ZvukOdeslan { get; set; }
    [JsonPropertyName("zvuk_odeslan_soubor")] public string? ZvukOdeslanSoubor { get; set; }
    [JsonPropertyName("server")] public string? Server { get; set; }
    [JsonPropertyName("server_cas")] public string? ServerCas { get; set; }
    [JsonPropertyName("pokusy")] public int Pokusy { get; set; }
    [JsonPropertyName("dalsi_pokus")] public DateTime? DalsiPokus { get; set; }
    [JsonPropertyName("posledni_chyba")] public string? PosledniChyba { get; set; }

    [JsonPropertyName("cisteni")] public int? Cisteni { get; set; }
    [JsonPropertyName("cisteni_cas")] public string? CisteniCas { get; set; }
    [JsonPropertyName("cisteni_chyba")] public int CisteniChyba { get; set; }
    [JsonPropertyName("cisteni_popis")] public string? CisteniPopis { get; set; }
    /// <summary>
    /// Stays null when the key is absent from the JSON, unlike the plain bool flags, which default
    /// to false.
    /// </summary>
    [JsonPropertyName("prepis_vycisteny")] public bool? PrepisVycisteny { get; set; }
    /// Čas, kdy se vyčištěná verze poslala znovu.
    [JsonPropertyName("prepis_znovu")] public string? PrepisZnovu { get; set; }
    [JsonPropertyName("prepis_znovu_pokusy")] public int PrepisZnovuPokusy { get; set; }

    [JsonPropertyName("zvuk_uklizen")] public string? ZvukUklizen { get; set; }
    [JsonPropertyName("zvuk_uklizen_po_dnech")]
    public int? ZvukUklizenPoDnech { get; set; }

    /// <summary>
    /// True only for the exact ordinal string "odeslano". Any other value, including null, gives
    /// false.
    /// </summary>
    [JsonIgnore] public bool Odeslano => Server == "odeslano";

    public static readonly object Zamek = new();

    /// Načte metadata pod zámkem, provede zmenu, uloží je zpět a vrátí je.
    /// Zámek platí jen v rámci jednoho procesu.
    public static MetadataSchuzky? Uprav(string slozka, Action<MetadataSchuzky> zmena)
    {
        lock (Zamek)
        {
            var m = Nacti(slozka);
            if (m is null) return null;
            zmena(m);
            m.Uloz(slozka);
            return m;
        }
    }

    public static MetadataSchuzky? Nacti(string slozka)
    {
        // The bare catch turns every failure into null: a missing folder or file, unreadable text
        // or invalid JSON. A file containing just null also yields null.
        try { return JsonSerializer.Deserialize<MetadataSchuzky>(File.ReadAllText(Path.Combine(slozka, "metadata.json"))); }
        catch { return null; }
    }

    private static readonly JsonSerializerOptions Volby = new() { WriteIndented = true };

    public void Uloz(string slozka)
    {
        Directory.CreateDirectory(slozka);
        string cil = Path.Combine(slozka, "metadata.json");
        // The text is written to metadata.json.tmp first and then moved over the target. If
        // serialization or writing throws, the previous metadata.json is left as it was.
        File.WriteAllText(cil + ".tmp", JsonSerializer.Serialize(this, Volby));
        File.Move(cil + ".tmp", cil, overwrite: true);
    }
}
