namespace MelraLin.Jadro.Tests;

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
}
