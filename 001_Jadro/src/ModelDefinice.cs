using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelraLin.Jadro;

/// <summary>Jeden soubor modelu, s jeho otiskem.</summary>
public sealed record SouborModelu(
    string Nazev,
    long Velikost,
    string Sha256,
    string Cesta = null) { public string CestaNaServeru => Cesta ?? Nazev; }

/// <summary>Jeden model: kde na serveru je a jaké soubory patří k němu.</summary>
public sealed record DefiniceModelu(
    string Nazev,
    string Url,
    SouborModelu[] Soubory,
    string Encoder, string Decoder, string Joiner,
    string Popis)
{
    /// <summary>
    /// Total bytes across all files, summed from the declared sizes.
    /// </summary>
    public long Celkem => Soubory.Sum(s => s.Velikost);

    /// <summary>Značka ověření je na místě a všechny soubory mají správnou velikost.</summary>
    public bool JePripraven(string slozka) =>
        File.Exists(Path.Combine(slozka, ModelPrepisu.Znacka)) &&
        Soubory.All(s =>
        {
            var f = new FileInfo(Path.Combine(slozka, s.Nazev));
            // Only the size is compared here. The SHA-256 is not recomputed.
            return f is { Exists: true } && f.Length == s.Velikost;
        });
}

/// <summary>Seznam modelů pro přepis a správa jejich složek.</summary>
public static class ModelPrepisu
{
    /// <summary>Adresa složky s modely na serveru.</summary>
    public const string Zaklad = "https://prepis.example/model/parakeet-v3-int8/";

    public const string Znacka = "overeno.txt";

    /// <summary>Věta, kterou musí model po stažení správně přepsat.</summary>
    public const string KontrolniText = "Dobrý den, tady Ave Lišta. Dneska jsem ujel 600 kilometrů a večer si dám kuřecí maso s rýží.";

    /// <summary>Původní model parakeet-v3-int8.</summary>
    public static readonly DefiniceModelu Stary = new(
        "parakeet-v3-int8", Zaklad,
        [
            new("tokens.txt",      93939,  "d58544679ea4bc6ac563d1f545eb7d474bd6cfa467f0a6e2c1dc1c7d37e3c35d"),
            new("silero_vad.onnx", 643854, "9e2449e1087496d8d4caba907f23e0bd3f78d91fa552479bb9c23ac09cbb1fd6"),
            new("decoder.int8.onnx", 11845275, "179e50c43d1a9de79c8a24149a2f9bac6eb5981823f2a2ed88d655b24248db4e"),
            new("joiner.int8.onnx",   6355277, "3164c13fc2821009440d20fcb5fdc78bff28b4db2f8d0f0b329101719c0948b3"),
            new("encoder.int8.onnx",652184281, "acfc2b4456377e15d04f0243af540b7fe7c992f8d898d751cf134c3a55fd2247"),
        ],
        "encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "int8");

    /// <summary>Model kvantovaný po výstupních kanálech; stahuje se do své složky.</summary>
    public static readonly DefiniceModelu Novy = new(
        "parakeet-v3-int8-pc", Zaklad,
        // Cesta = umístění souboru na serveru, jinak se použije název.
        [
            new("tokens.txt",      93939,     "d58544679ea4bc6ac563d1f545eb7d474bd6cfa467f0a6e2c1dc1c7d37e3c35d", "perchannel/tokens.txt"),
            new("silero_vad.onnx", 643854,    "9e2449e1087496d8d4caba907f23e0bd3f78d91fa552479bb9c23ac09cbb1fd6"),
            new("decoder.onnx",     47233743, "d593cdb0e571f5a457ec2219af9968cbf6b0e8198e8f7839b40a8754593bf68c", "perchannel/decoder.onnx"),
            new("joiner.onnx",      25286330, "b9b0bcf88ac571902e69a6536223ed2d94885e981b85045410f1403d53121a63", "perchannel/joiner.onnx"),
            new("encoder.onnx",    881498555, "c5cdff28d4ac8690b3e3f7780ac5089586d87a2800cebf0ed5d5a128e94f2b86", "perchannel/encoder.onnx"),
        ],
        "encoder.onnx", "decoder.onnx", "joiner.onnx", "int8 per-channel");

    /// <summary>Pořadí nabídky a zkoušení: od nejlepšího.</summary>
    public static readonly DefiniceModelu[] Poradi = [Novy, Stary];

    /// <summary>
    /// Null for an unknown name. UklidOstatni relies on this to leave foreign folders alone.
    /// </summary>
    public static DefiniceModelu Podle(string nazev) =>
        Poradi.FirstOrDefault(m => m.Nazev == nazev);

    /// <summary>Otisk souboru na disku.</summary>
    public static string Sha256(string soubor)
    {
        using var f = File.OpenRead(soubor);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)).ToLowerInvariant();
    }

    /// <summary>Soubor, který označí model jako v tomto počítači nepoužitelný.</summary>
    public static string ZnackaNejde(string koren, DefiniceModelu m) =>
        Path.Combine(koren, m.Nazev + ".nejde");

    /// <summary>Byl model pro tuto verzi odmítnut?</summary>
    public static bool Zamitnut(string koren, DefiniceModelu m, long verze)
    {
        try
        {
            var znacka = ZnackaNejde(koren, m);
            // Only the first line is compared, so a marker left by another version does not reject
            // the model. Any read error counts as not rejected.
            return File.Exists(znacka) &&
                   File.ReadAllText(znacka).Trim().Split('\n')[0].Trim() == verze.ToString();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Označí model pro tuto verzi jako nepoužitelný a smaže jeho složku.</summary>
    public static void Zamitni(string koren, DefiniceModelu m, long verze, string duvod)
    {
        Directory.CreateDirectory(koren);
        // The version goes on the first line because that is the only line Zamitnut reads. The
        // reason follows it.
        File.WriteAllText(ZnackaNejde(koren, m), $"{verze}\n{duvod}\n");
        // The marker lies beside the model folder, not inside it, so it survives this delete.
        SmazSlozku(Path.Combine(koren, m.Nazev));
    }

    /// <summary>
    /// Vybere model k použití a model ke stažení. Je-li nejlepší neodmítnutý model
    /// připravený, použije se; jinak se stáhne a zatím se použije jiný připravený.
    /// </summary>
    public static (DefiniceModelu, DefiniceModelu) Vyber(
        IEnumerable<DefiniceModelu> poradi,
        Func<DefiniceModelu, bool> pripraven,
        Func<DefiniceModelu, bool> zamitnut)
    {
        // Returns (model to use, model to download). Rejected models are skipped entirely.
        var povolene = poradi.Where(m => !zamitnut(m)).ToList();
        var nejlepsi = povolene.FirstOrDefault();
        // When every model is rejected, both are null.
        if (nejlepsi == null) return (null, null);
        if (pripraven(nejlepsi)) return (nejlepsi, null);
        // Only models after the best one are tried as a stand-by. With Novy not ready and Stary
        // ready, this gives (Stary, Novy). With nothing ready, it gives (null, best).
        return (povolene.Skip(1).FirstOrDefault(pripraven), nejlepsi);
    }

    /// <summary>Smaže složky ostatních známých modelů; vrátí jejich názvy.</summary>
    public static List<string> UklidOstatni(string koren, DefiniceModelu aktivni)
    {
        var smazane = new List<string>();
        if (!Directory.Exists(koren)) return smazane;

        foreach (var slozka in Directory.GetDirectories(koren))
        {
            var nazev = Path.GetFileName(slozka);
            // Only folders named after a known model are removed, so unrelated folders in the root
            // stay. The .nejde markers are files and are never listed here.
            if (nazev != aktivni.Nazev && Podle(nazev) != null && SmazSlozku(slozka))
                smazane.Add(nazev);
        }
        return smazane;
    }

    /// <summary>
    /// Returns false when the folder is missing or the delete fails. Errors are swallowed so
    /// cleanup never throws.
    /// </summary>
    private static bool SmazSlozku(string slozka)
    {
        try
        {
            if (Directory.Exists(slozka))
            {
                Directory.Delete(slozka, true);
                return true;
            }
        }
        catch
        {
        }
        return false;
    }
}
