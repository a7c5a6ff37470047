using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace MelraLin.Zvuk;

/// <summary>
/// Přibalený deep-filter.
///
/// Je v assembly jako <c>deep-filter.exe.br</c> a při prvním použití se rozbalí do
/// <c>%LocalAppData%\MelraLin\deepfilter\deep-filter-&lt;hash&gt;.exe</c>.
/// </summary>
internal static class DeepFilter
{
    private static readonly object zamek = new();
    private static string? cesta;

    private const string Zdroj = "MelraLin.deep-filter.exe.br";

    /// <summary>Je deep-filter přibalený jako prostředek assembly?</summary>
    public static bool Pribaleny => typeof(DeepFilter).Assembly.GetManifestResourceInfo(Zdroj) is not null;

    /// <summary>Cesta k rozbalenému exe; při prvním volání ho rozbalí. Jméno nese hash obsahu,
    /// takže když soubor už existuje, je hotovo okamžitě.</summary>
    public static string? Cesta()
    {
        lock (zamek)
        {
            if (cesta is not null && File.Exists(cesta)) return cesta;

            using var proud = typeof(DeepFilter).Assembly.GetManifestResourceStream(Zdroj);
            if (proud is null) return null;

            string hash = Convert.ToHexString(SHA256.HashData(proud)).Substring(0, 12).ToLowerInvariant();
            string slozka = Path.Combine(Path.GetDirectoryName(Uloziste.Log)!, "deepfilter");
            string misto = Path.Combine(slozka, "deep-filter-" + hash + ".exe");

            if (!File.Exists(misto))
            {
                Directory.CreateDirectory(slozka);
                string docasny = misto + ".tmp";
                proud.Position = 0;
                using (var rozbal = new BrotliStream(proud, CompressionMode.Decompress))
                using (var vystup = File.Create(docasny))
                    rozbal.CopyTo(vystup);
                File.Move(docasny, misto, overwrite: true);
                Uloziste.Zapis($"čištění: deep-filter rozbalen ({new FileInfo(misto).Length / 1_048_576} MB) -> {misto}");

                // Starší verze se smažou; soubor, který je zrovna zamčený, se přeskočí.
                foreach (string starsi in Directory.GetFiles(slozka, "deep-filter-*.exe"))
                    if (!string.Equals(starsi, misto, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(starsi); } catch { }
            }
            return cesta = misto;
        }
    }
}

/// <summary>Čištění zvuku nejde provést.</summary>
internal sealed class CisteniNejde : Exception
{
    public CisteniNejde(string s) : base(s) { }
}
