namespace MelraLin.Jadro.Tests;

[Collection("Predplatne")]
public class OdesilaniTests
{
    const string Id = "2025-03-04_09-00-00";
    static readonly DateTime Ted = new(2025, 3, 4, 10, 0, 0, DateTimeKind.Utc);

    static string Schuzka(string koren, string id = Id)
    {
        var slozka = Path.Combine(koren, id);
        new MetadataSchuzky
        {
            Id = id, Nazev = "Porada", Zacatek = "2025-03-04T09:00:00Z", Stav = "completed",
            DelkaSekund = 60, Soubor = "smichano.m4a",
        }.Uloz(slozka);
        File.WriteAllBytes(Path.Combine(slozka, "smichano.m4a"), Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
        return slozka;
    }

    [Fact]
    public async Task Hotova_schuzka_odejde_na_server_se_zaplacenym_predplatnym()
    {
        using var s = new ServerVTestu();
        var klient = s.Klient(await s.Prihlas());
        s.Server.AktivujPredplatne();
        var koren = Directory.CreateTempSubdirectory().FullName;
        var slozka = Schuzka(koren);

        var v = await new FrontaOdesilani(koren, klient, () => Ted).Dohon();

        Assert.Equal(VysledekFronty.Odeslano, v[Id]);
        Assert.True(MetadataSchuzky.Nacti(slozka)!.Odeslano);
        var cil = Path.Combine(koren, "stazeno.m4a");
        Assert.True(await klient.StahniZvuk(Id, cil));
        Assert.Equal(File.ReadAllBytes(Path.Combine(slozka, "smichano.m4a")), File.ReadAllBytes(cil));
        var n = Assert.Single((await klient.Nahravky())!);
        Assert.Equal(("Porada", "ceka-prepis", 60.0), (n.Nazev, n.Stav, n.Delka));
        Assert.False(Predplatne.Neaktivni);
    }

    [Fact]
    public async Task Bez_predplatneho_beh_skonci_a_dalsi_pokus_se_neplanuje()
    {
        using var s = new ServerVTestu();
        var klient = s.Klient(await s.Prihlas());
        var koren = Directory.CreateTempSubdirectory().FullName;
        var slozka = Schuzka(koren);
        Schuzka(koren, "2025-03-04_09-30-00");

        var v = await new FrontaOdesilani(koren, klient, () => Ted).Dohon();

        Assert.Equal(VysledekFronty.PredplatneNeaktivni, v[Id]);
        Assert.False(v.ContainsKey("2025-03-04_09-30-00"));
        Assert.True(Predplatne.Neaktivni);
        var m = MetadataSchuzky.Nacti(slozka)!;
        Assert.Equal((false, null, 0), (m.Odeslano, m.DalsiPokus, m.Pokusy));
    }

    [Fact]
    public async Task Spatny_token_je_neplatny_kod_a_nedostupny_server_planuje_pauzy()
    {
        using var s = new ServerVTestu();
        s.Server.AktivujPredplatne();
        var koren = Directory.CreateTempSubdirectory().FullName;
        var slozka = Schuzka(koren);
        var ted = Ted;

        var v = await new FrontaOdesilani(koren, s.Klient("spatny-token"), () => ted).Dohon();
        Assert.Equal(VysledekFronty.NeplatnyKod, v[Id]);

        var fronta = new FrontaOdesilani(koren, s.Klient(await s.Prihlas()), () => ted);
        s.Server.Dispose();
        Assert.Equal(VysledekFronty.Ceka, (await fronta.Dohon(ignorovatPauzu: true))[Id]);
        Assert.Equal(Ted + FrontaOdesilani.Pauzy[1], MetadataSchuzky.Nacti(slozka)!.DalsiPokus);
        Assert.Equal(VysledekFronty.Preskoceno, (await fronta.Dohon())[Id]);   // pauza ještě běží
        ted = Ted + TimeSpan.FromMinutes(3);
        Assert.Equal(VysledekFronty.Ceka, (await fronta.Dohon())[Id]);
        var m = MetadataSchuzky.Nacti(slozka)!;
        Assert.Equal((3, ted + FrontaOdesilani.Pauzy[2]), (m.Pokusy, m.DalsiPokus));
    }

    static MetadataSchuzky Vycistena() => new()
    {
        Id = Id, Zacatek = "2025-03-04T09:00:00Z", Stav = "completed", Soubor = "smichano-ciste.m4a",
        Server = "odeslano", ServerCas = "2025-03-04T09:30:00Z", Cisteni = 1, CisteniCas = "2025-03-04T09:45:00Z", PrepisVycisteny = false,
    };

    [Fact]
    public async Task Vycistena_schuzka_odejde_znovu_a_402_pokus_nespotrebuje()
    {
        using var s = new ServerVTestu();
        var klient = s.Klient(await s.Prihlas());
        var koren = Directory.CreateTempSubdirectory().FullName;
        var slozka = Path.Combine(koren, Id);
        Vycistena().Uloz(slozka);
        var ciste = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(Path.Combine(slozka, "smichano-ciste.m4a"), ciste);
        var fronta = new FrontaOdesilani(koren, klient, () => Ted);
        var zmeny = new List<VysledekFronty>();
        fronta.Zmena += (_, v) => zmeny.Add(v);

        await fronta.Dohon();
        Assert.Equal(0, MetadataSchuzky.Nacti(slozka)!.PrepisZnovuPokusy);
        s.Server.AktivujPredplatne();
        await fronta.Dohon();
        Assert.Equal([VysledekFronty.PredplatneNeaktivni, VysledekFronty.Odeslano], zmeny);
        var m = MetadataSchuzky.Nacti(slozka)!;
        Assert.Equal((true, 1, Ted.ToString("o")), (m.PrepisVycisteny, m.PrepisZnovuPokusy, m.PrepisZnovu));
        Assert.False(FrontaOdesilani.MaJitZnovu(m, Ted));
        var cil = Path.Combine(koren, "stazeno.m4a");
        Assert.True(await klient.StahniZvuk(Id, cil));
        Assert.Equal(ciste, File.ReadAllBytes(cil));
    }

    [Fact]
    public void Znovu_jen_vycistene_do_3_dni_a_nejvys_3_pokusy()
    {
        Assert.True(FrontaOdesilani.MaJitZnovu(Vycistena(), Ted.AddDays(2.9)));
        foreach (var zmena in new Action<MetadataSchuzky>[]
        {
            m => m.Server = null, m => m.Soukroma = true, m => m.Cisteni = null, m => m.PrepisVycisteny = true,
            m => m.PrepisZnovu = "2025-03-04T10:00:00Z", m => m.PrepisZnovuPokusy = 3, m => m.Zacatek = "2025-02-28T09:00:00Z",
        })
        {
            var m = Vycistena();
            zmena(m);
            Assert.False(FrontaOdesilani.MaJitZnovu(m, Ted));
        }
        // starší metadata bez příznaku: rozhoduje, zda čištění doběhlo až po odeslání
        var stara = Vycistena();
        stara.PrepisVycisteny = null;
        Assert.True(FrontaOdesilani.MaJitZnovu(stara, Ted));
        stara.CisteniCas = "2025-03-04T09:10:00Z";
        Assert.False(FrontaOdesilani.MaJitZnovu(stara, Ted));
    }
}
