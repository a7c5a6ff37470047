namespace MelraLin.Jadro.Tests;

public class SuroveStopyTests
{
    [Fact]
    public void Pripravuje_jen_cerstve_nevyrizene_stopy_a_m4a_uklidi_po_vyrizeni()
    {
        var slozka = Directory.CreateTempSubdirectory().FullName;
        var ted = new DateTime(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);
        var m = new MetadataSchuzky { Stav = "completed", Zacatek = "2025-03-05T10:00:00Z" };
        File.WriteAllBytes(SuroveStopy.Zdroj(slozka, "mic"), new byte[100]);
        File.WriteAllBytes(SuroveStopy.Zdroj(slozka, "system"), new byte[44]);      // jen hlavička WAV
        Assert.Equal(["mic"], SuroveStopy.CoPripravit(slozka, m, ted));
        Assert.Empty(SuroveStopy.CoPripravit(slozka, m, ted.AddDays(3)));           // starší než 7 dní
        Assert.Empty(SuroveStopy.CoPripravit(slozka, new MetadataSchuzky { Zacatek = m.Zacatek }, ted));

        File.WriteAllBytes(SuroveStopy.Soubor(slozka, "mic"), new byte[100]);
        Assert.Empty(SuroveStopy.CoPripravit(slozka, m, ted));                      // už zakódovaná
        Assert.False(SuroveStopy.SmazatM4a(slozka, m, ted));
        Assert.True(SuroveStopy.SmazatM4a(slozka, m, ted.AddDays(3)));

        var znacka = SuroveStopy.ZnackaSchuzky(slozka);
        foreach (var (obsah, vyrizeno) in new[] { ("2", false), ("3", true), ("nechce", true), ("hotovo", true), ("", false) })
        {
            File.WriteAllText(znacka, obsah);
            Assert.Equal(vyrizeno, SuroveStopy.Vyrizeno(znacka));
            Assert.Equal(vyrizeno, SuroveStopy.SmazatM4a(slozka, m, ted));
        }
        var (chce, ma) = SuroveStopy.Precti("""{"chce":true,"ma":["mic",1]}""");
        Assert.True(chce);
        Assert.Equal(["mic"], ma);
        Assert.False(SuroveStopy.Precti("nesmysl").chce);
    }
}
