/*
 * Shared data types: records for a deletion result, a login, and update info (version, sha256,
 * size), plus mutable classes for a summary, a recording, and a recording record stored as JSON.
 * The classes give strings and lists non-null defaults, so readers can use them without null
 * checks. Only ZaznamNahravky has fixed lowercase JSON names and rules for leaving out default
 * values.
 */
using System.Text.Json.Serialization;

namespace MelraLin.Jadro;

/// <summary>Výsledek smazání schůzky: kterému účtu je poslán potvrzovací odkaz.</summary>
public sealed record VysledekSmazani(bool Ok, string? Email = null, string? Chyba = null, bool SpatnyKod = false);

public sealed record Prihlaseni(string Token, string Jmeno, string Email, string? Org);
public sealed record InfoAktualizace(long Verze, string Sha256, long Velikost);

/// <summary>
/// The three lists start empty rather than null, so a summary with no points can still be iterated.
/// </summary>
public sealed class Shrnuti
{
    public string SKym { get; set; } = "";
    public string Nazev { get; set; } = "";
    public string Text { get; set; } = "";
    public List<string> KlicoveBody { get; set; } = new();
    public List<string> Namitky { get; set; } = new();
    public List<string> DalsiKroky { get; set; } = new();
}

public sealed class NahravkaServer
{
    public string Id { get; set; } = "";
    public string Nazev { get; set; } = "";
    public string Stav { get; set; } = "";
    public string? Zacatek { get; set; }
    /// <summary>
    /// The length is a double here, while ZaznamNahravky keeps it as a whole int.
    /// </summary>
    public double Delka { get; set; }
    public string? Zdroj { get; set; }
    public string Druh { get; set; } = "schuzka";
    public string Prepis { get; set; } = "";
    public Shrnuti? Shrnuti { get; set; }
    public string? Odkaz { get; set; }
    public bool VideoSmazano { get; set; }
    public bool Predbezne { get; set; }
    public bool PredbeznyPrepis { get; set; }
}

/// <summary>Údaje o nahrávce ukládané do JSONu.</summary>
public sealed class ZaznamNahravky
{
    [JsonPropertyName("nazev")] public string Nazev { get; set; } = "Schůzka";
    [JsonPropertyName("druh")] public string Druh { get; set; } = "schuzka";
    [JsonPropertyName("zacatek")] public string Zacatek { get; set; } = "";
    /// <summary>
    /// A whole number, unlike the double Delka on NahravkaServer.
    /// </summary>
    [JsonPropertyName("delka")] public int Delka { get; set; }
    [JsonPropertyName("prepis")] public string Prepis { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a newly created record counts as waiting for its transcript until this
    /// is set to false.
    /// </summary>
    [JsonPropertyName("ceka_prepis")] public bool CekaPrepis { get; set; } = true;
    [JsonPropertyName("zdroj")] public string Zdroj { get; set; } = "windows";
    /// <summary>
    /// Written only when true; a false value is left out of the JSON entirely.
    /// </summary>
    [JsonPropertyName("vycisteno")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Vycisteno { get; set; }
    /// <summary>
    /// Written only when set, and the same holds for znovu below.
    /// </summary>
    [JsonPropertyName("odkaz_schuzky")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? OdkazSchuzky { get; set; }
    [JsonPropertyName("znovu")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Znovu { get; set; }
}
