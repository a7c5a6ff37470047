namespace MelraLin.Jadro.Tests;

[Collection("Predplatne")]
public class CisteniFrontaTests
{
    [Fact]
    public void Odznak_rika_vycisteno_cisti_a_puvodni()
    {
        var slozka = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(slozka, "mic.wav"), new byte[1000]);
        var m = new MetadataSchuzky { Stav = "completed" };
        Assert.Equal(StavCisteni.Cisti, CisteniFronta.Stav(slozka, m));
        m.Cisteni = 1;
        Assert.Equal(StavCisteni.Vycisteno, CisteniFronta.Stav(slozka, m));
        m.Cisteni = null;
        File.Delete(Path.Combine(slozka, "mic.wav"));
        Assert.Equal(StavCisteni.Puvodni, CisteniFronta.Stav(slozka, m));
    }

    [Fact]
    public void Tri_chyby_konci_odeslani_ceka_20_min_stopy_se_drzi_2_dny()
    {
        var slozka = Directory.CreateTempSubdirectory().FullName;
        var mic = Path.Combine(slozka, "mic.wav");
        var m4a = Path.Combine(slozka, "smichano.m4a");
        File.WriteAllBytes(mic, new byte[1000]);
        File.WriteAllBytes(m4a, new byte[1000]);
        var ted = DateTime.UtcNow;
        File.SetLastWriteTimeUtc(mic, ted);
        File.SetLastWriteTimeUtc(m4a, ted);
        var m = new MetadataSchuzky { Stav = "completed", Soubor = "smichano.m4a", CisteniChyba = 2 };

        Assert.True(CisteniFronta.MaBytCisteno(slozka, m));
        Assert.False(CisteniFronta.MaBytCisteno(slozka, new MetadataSchuzky { Soubor = "smichano.m4a" }));  // ještě nahrává
        Assert.True(CisteniFronta.MaOdesilaniCekat(slozka, m, ted.AddMinutes(19)));
        Assert.False(CisteniFronta.MaOdesilaniCekat(slozka, m, ted.AddMinutes(21)));
        Assert.False(CisteniFronta.SmazatStopy(slozka, m, ted.AddDays(1)));
        Assert.True(CisteniFronta.SmazatStopy(slozka, m, ted.AddDays(2.1)));

        m.CisteniChyba = 3;                                   // vyčerpané pokusy: nečeká se, stopy pryč
        Assert.False(CisteniFronta.MaBytCisteno(slozka, m));
        Assert.False(CisteniFronta.MaOdesilaniCekat(slozka, m, ted));
        Assert.True(CisteniFronta.SmazatStopy(slozka, m, ted));

        m.CisteniChyba = 0;
        CisteniFronta.Zapnuto = false;
        try
        {
            Assert.Equal(StavCisteni.Puvodni, CisteniFronta.Stav(slozka, m));
            Assert.True(CisteniFronta.SmazatStopy(slozka, m, ted));
        }
        finally { CisteniFronta.Zapnuto = true; }

        File.Delete(m4a);                                     // bez smíchaného zvuku stopy zůstanou
        Assert.False(CisteniFronta.SmazatStopy(slozka, new MetadataSchuzky { Stav = "completed", Soubor = "smichano.m4a", Cisteni = 1 }, ted));
    }
}
