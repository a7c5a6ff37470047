namespace MelraLin.Jadro.Tests;

public class AktualizaceTests
{
    [Fact]
    public void Nabidne_jen_vyssi_verzi_znamemu_sestaveni_a_overi_sha256()
    {
        Assert.True(Aktualizace.JeNovejsi(5, 4));
        Assert.False(Aktualizace.JeNovejsi(4, 4));
        Assert.False(Aktualizace.JeNovejsi(3, 4));
        Assert.False(Aktualizace.JeNovejsi(5, 0));                // vývojové sestavení
        Assert.False(Aktualizace.JeNovejsi(null, 4));

        var soubor = Path.Combine(Directory.CreateTempSubdirectory().FullName, "MelraLin.exe");
        File.WriteAllText(soubor, "abc");
        const string sha = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        Assert.True(Aktualizace.SedeSha256(soubor, " " + sha.ToUpperInvariant() + "\n"));
        Assert.False(Aktualizace.SedeSha256(soubor, sha[..^1] + "0"));
        Assert.False(Aktualizace.SedeSha256(soubor, ""));
        Assert.False(Aktualizace.SedeSha256(soubor + ".chybi", sha));
    }
}
