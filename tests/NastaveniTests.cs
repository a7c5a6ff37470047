namespace MelraLin.Jadro.Tests;

public class NastaveniTests
{
    [Fact]
    public void Klavesa_se_uklada_jmenem_a_nacte_zpet()
    {
        var soubor = Path.Combine(Directory.CreateTempSubdirectory().FullName, "nastaveni.json");
        Assert.Equal(KlavesaVolba.PravyAlt, Nastaveni.Nacti(soubor).Klavesa);

        new Nastaveni { Klavesa = KlavesaVolba.F9 }.Uloz(soubor);
        Assert.Contains("\"F9\"", File.ReadAllText(soubor));
        Assert.Equal(KlavesaVolba.F9, Nastaveni.Nacti(soubor).Klavesa);
    }
}
