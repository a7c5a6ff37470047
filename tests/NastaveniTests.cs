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

    [Fact]
    public void Rozbity_soubor_da_vychozi_nastaveni_posledni_diktaty_nejvys_20()
    {
        var soubor = Path.Combine(Directory.CreateTempSubdirectory().FullName, "nastaveni.json");
        foreach (var obsah in new[] { "{\"Email\":\"jan@x.cz\",", "null", "[]", "{\"Klavesa\":\"Neznama\"}", "{\"MazatStare\":\"ano\"}" })
        {
            File.WriteAllText(soubor, obsah);
            var n = Nastaveni.Nacti(soubor);
            Assert.True(n.SpoustetPoPrihlaseni && n.MazatStare && n.CisteniZvuku, obsah);
            Assert.Null(n.Email);
        }
        var d = new Nastaveni();
        for (int i = 0; i < 25; i++) d.PridejDiktat("diktát " + i);
        d.PridejDiktat("  ");
        Assert.Equal(20, d.PosledniDiktaty.Count);
        Assert.Equal("diktát 24", d.PosledniDiktaty[0]);
    }
}
