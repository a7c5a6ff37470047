namespace MelraLin.Jadro.Tests;

[Collection("Predplatne")]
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

    [Fact]
    public async Task Posle_vyzadane_stopy_schuzek_a_videi()
    {
        using var s = new ServerVTestu();
        var k = s.Klient(await s.Prihlas());
        s.Server.AktivujPredplatne();
        var ted = DateTime.UtcNow;
        var koren = Directory.CreateTempSubdirectory().FullName;
        string Schuzka(string id, double dni)
        {
            var slozka = Path.Combine(koren, id);
            new MetadataSchuzky { Id = id, Stav = "completed", Server = "odeslano", Zacatek = ted.AddDays(-dni).ToString("o") }.Uloz(slozka);
            return slozka;
        }
        var chce = Schuzka("2025-03-04_09-00-00", 1);
        var nechce = Schuzka("2025-03-03_09-00-00", 1);
        Schuzka("2025-02-01_09-00-00", 8);
        File.WriteAllBytes(Path.Combine(koren, "zvuk.m4a"), new byte[100]);
        Assert.Equal(VysledekVolani.Ok, await k.NahrajZvuk("2025-03-04_09-00-00", Path.Combine(koren, "zvuk.m4a"), "audio/mp4"));
        var pripraveno = new List<string>();
        void Priprav(string slozka)
        {
            pripraveno.Add(Path.GetFileName(slozka));
            foreach (var stopa in SuroveStopy.Jmena) File.WriteAllBytes(SuroveStopy.Soubor(slozka, stopa), new byte[300]);
        }

        Assert.Equal(2, await SuroveStopy.PosliSchuzky(koren, k, Priprav, _ => { }));
        Assert.Equal(["2025-03-04_09-00-00", "2025-03-03_09-00-00"], pripraveno);
        Assert.Equal("hotovo", File.ReadAllText(SuroveStopy.ZnackaSchuzky(chce)));
        Assert.Equal("nechce", File.ReadAllText(SuroveStopy.ZnackaSchuzky(nechce)));
        Assert.False(SuroveStopy.Jmena.Any(x => File.Exists(SuroveStopy.Soubor(chce, x)) || File.Exists(SuroveStopy.Soubor(nechce, x))));
        var (kod, _, ma) = await k.StopySchuzky("2025-03-04_09-00-00");
        Assert.Equal(200, kod);
        Assert.Equal(["mic", "system"], ma.Order());
    }

    [Fact]
    public async Task Stopy_videi_410_je_hotovo_po_3_nezdarech_konec()
    {
        using var s = new ServerVTestu();
        var k = s.Klient(await s.Prihlas());
        s.Server.AktivujPredplatne();
        var slozka = Directory.CreateTempSubdirectory().FullName;
        string Video(string id)
        {
            var v = Path.Combine(slozka, id + ".mkv");
            File.WriteAllBytes(v, new byte[10]);
            File.WriteAllText(v + ".odkaz", "https://lista.example/v/" + id);
            return v;
        }
        var naServeru = Video("2025-03-04_09-00-00");
        var nezna = Video("2025-03-04_08-00-00");
        Assert.Equal(200, await k.NahrajKusVidea("2025-03-04_09-00-00", 0, new byte[100]));
        var stopa = "system";
        var vytazeno = 0;
        List<(string, string)> Vytahni(string video, string prac)
        {
            vytazeno++;
            var f = Path.Combine(prac, "s.m4a");
            File.WriteAllBytes(f, new byte[200]);
            return [(stopa, f)];
        }

        Assert.Equal(1, await SuroveStopy.PosliVidea(slozka, k, Vytahni, _ => { }));
        Assert.Equal("hotovo", File.ReadAllText(SuroveStopy.ZnackaVidea(naServeru)));
        Assert.Equal("hotovo", File.ReadAllText(SuroveStopy.ZnackaVidea(nezna)));
        Assert.Equal(["system"], (await k.StopyVidea("2025-03-04_09-00-00")).Ma);

        // server stopu odmítá: tři pokusy, pak se video vzdá
        File.Delete(SuroveStopy.ZnackaVidea(naServeru));
        stopa = "nesmysl";
        vytazeno = 0;
        for (int i = 0; i < 4; i++) Assert.Equal(0, await SuroveStopy.PosliVidea(slozka, k, Vytahni, _ => { }));
        Assert.Equal((3, "3"), (vytazeno, File.ReadAllText(SuroveStopy.ZnackaVidea(naServeru))));
        // starší než 7 dní se neposílá
        File.Delete(SuroveStopy.ZnackaVidea(naServeru));
        Assert.Equal(0, await SuroveStopy.PosliVidea(slozka, k, Vytahni, _ => { }, ted: () => DateTime.UtcNow.AddDays(8)));
        Assert.Equal(3, vytazeno);
    }
}
