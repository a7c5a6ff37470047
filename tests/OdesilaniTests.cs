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
}
