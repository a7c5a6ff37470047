using MelraLin.Server;

namespace MelraLin.Jadro.Tests;

/// Testy proti náhradě serveru sahají na sdílený stav Predplatne: běží samy, ne souběžně s jinými.
[CollectionDefinition("Predplatne", DisableParallelization = true)]
public class PredplatneKolekce { }

/// Náhrada serveru spuštěná v testu (127.0.0.1, port 0) a klienti proti ní.
internal sealed class ServerVTestu : IDisposable
{
    public readonly string Data = Directory.CreateTempSubdirectory().FullName;
    public readonly ServerNahrada Server;
    public readonly string Adresa;

    public ServerVTestu()
    {
        Predplatne.Nastav(false);
        Server = new ServerNahrada(Data);
        Adresa = Server.Start();
    }

    public ServerKlient Klient(string token = "")
        => new(new HttpClient { BaseAddress = new Uri(Adresa) }, () => token);

    /// Přihlásí e-mail kódem, který server „poslal“, a vrátí token.
    public async Task<string> Prihlas(string email = "jana@firma.example")
    {
        var k = Klient();
        await k.PoslatKod(email);
        var (_, p) = await k.OverEmailovyKod(email, Server.Kod(email)!);
        return p!.Token;
    }

    public void Dispose()
    {
        Server.Dispose();
        Predplatne.Nastav(false);
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

[Collection("Predplatne")]
public class ServerKlientTests
{
    [Fact]
    public async Task Prihlaseni_kodem_z_emailu_da_token_ktery_server_zna()
    {
        using var s = new ServerVTestu();
        var k = s.Klient();
        Assert.Equal(VysledekVolani.Ok, await k.PoslatKod(" Jana@Firma.example "));
        var kod = s.Server.Kod("jana@firma.example")!;
        Assert.Matches("^[0-9]{6}$", kod);
        var (spatne, nic) = await k.OverEmailovyKod("jana@firma.example", kod == "000000" ? "111111" : "000000");
        Assert.Equal((VysledekVolani.NeplatnyKod, null), (spatne, nic));

        var (v, p) = await k.OverEmailovyKod("jana@firma.example", kod);
        Assert.Equal(VysledekVolani.Ok, v);
        Assert.Equal("jana@firma.example", p!.Email);
        Assert.Equal((VysledekVolani.Ok, "jana"), await k.OverKod(p.Token));
        Assert.True(Predplatne.Neaktivni);   // api/ja: nezaplaceno
        Assert.Equal(VysledekVolani.NeplatnyKod, (await k.OverKod("cizi-kod")).Item1);

        // Pozvánka, kterou server nezná, je neplatný kód.
        Assert.Equal(VysledekVolani.NeplatnyKod, await k.PoslatKod("petr@firma.example", "cizi-pozvanka"));
        s.Server.Pozvi("tym-jany", "jana@firma.example");
        Assert.Equal(VysledekVolani.Ok, await k.PoslatKod("petr@firma.example", "tym-jany"));
    }

    /// Počítá požadavky, které klient opravdu poslal.
    sealed class Pocitadlo() : DelegatingHandler(new HttpClientHandler())
    {
        public int Pocet;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Interlocked.Increment(ref Pocet);
            return base.SendAsync(r, ct);
        }
    }

    static byte[] Wav(int bajtu)
    {
        var ms = new MemoryStream();
        using (var w = new NAudio.Wave.WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(ms), new NAudio.Wave.WaveFormat(16000, 16, 1)))
            w.Write(new byte[bajtu], 0, bajtu);
        return ms.ToArray();
    }

    [Fact]
    public async Task Diktat_a_nahravani_402_vypne_predplatne_a_200_ho_zapne()
    {
        using var s = new ServerVTestu();
        var k = s.Klient(await s.Prihlas());
        var zvuk = Path.Combine(s.Data, "..", Path.GetRandomFileName() + ".m4a");
        File.WriteAllBytes(zvuk, new byte[2000]);
        var zmeny = new List<bool>();
        Action<bool> h = zmeny.Add;
        Predplatne.Zmena += h;
        try
        {
            Assert.Null(await k.Diktat(Wav(32000), 1));
            Assert.True(Predplatne.Neaktivni);
            Assert.Equal(VysledekVolani.PredplatneNeaktivni, await k.NahrajZvuk("2025-03-04_09-00-00", zvuk, "audio/mp4"));
            s.Server.AktivujPredplatne();
            Assert.Equal("Diktát dlouhý 1.0 s", await k.Diktat(Wav(32000), 1));
            Assert.False(Predplatne.Neaktivni);
            Assert.Equal([true, false], zmeny);
            Assert.Null(await k.Diktat([1, 2, 3], 1));                    // server WAV odmítl
            Assert.Equal(VysledekVolani.Ok, await k.NahrajZvuk("2025-03-04_09-00-00", zvuk, "audio/mp4"));
            Assert.Equal(VysledekVolani.NeplatnyKod, await s.Klient("cizi").NahrajZvuk("2025-03-04_09-00-00", zvuk, "audio/mp4"));
            Assert.Equal([true, false], zmeny);
        }
        finally { Predplatne.Zmena -= h; File.Delete(zvuk); }
    }

    [Fact]
    public async Task Prejmenuje_schuzku_i_video_prazdny_nazev_bez_volani()
    {
        using var s = new ServerVTestu();
        s.Server.AktivujPredplatne();
        var token = await s.Prihlas();
        var pocitadlo = new Pocitadlo();
        var k = new ServerKlient(new HttpClient(pocitadlo) { BaseAddress = new Uri(s.Adresa) }, () => token);
        const string Id = "2025-03-04_09-00-00", Video = "2025-03-04_10-00-00";

        Assert.Equal(VysledekVolani.Chyba, await k.Prejmenuj(Id, "schuzka", " \n "));
        Assert.Equal(0, pocitadlo.Pocet);
        Assert.Equal(VysledekVolani.Chyba, await k.Prejmenuj(Id, "schuzka", "Porada"));     // server ji nezná
        Assert.Equal(VysledekVolani.Ok, await k.NahrajZaznam(Id, new ZaznamNahravky { Zacatek = "2025-03-04T09:00:00Z" }));
        Assert.Equal(VysledekVolani.Ok, await k.Prejmenuj(Id, "schuzka", "  Porada\n týmu "));
        Assert.Equal("Porada týmu", Assert.Single((await k.Nahravky())!).Nazev);

        Assert.Equal(200, await k.NahrajKusVidea(Video, 0, new byte[100]));
        Assert.Equal(VysledekVolani.Ok, await k.Prejmenuj("video-" + Video, "video", "Ukázka"));
        Assert.Equal("Ukázka", Assert.Single((await k.Videa())!).Nazev);
        Assert.Equal(VysledekVolani.NeplatnyKod, await s.Klient("cizi").Prejmenuj(Video, "video", "Cizí"));
    }

    [Fact]
    public async Task Predani_bez_tokenu_nevola_vycisteno_jde_po_200()
    {
        using var s = new ServerVTestu();
        var token = await s.Prihlas();
        var bez = new Pocitadlo();
        Assert.Null(await new ServerKlient(new HttpClient(bez) { BaseAddress = new Uri(s.Adresa) }, () => "").WebPredani());
        Assert.Equal(0, bez.Pocet);
        var pocitadlo = new Pocitadlo();
        var k = new ServerKlient(new HttpClient(pocitadlo) { BaseAddress = new Uri(s.Adresa) }, () => token);
        Assert.Matches("^[0-9a-f]{32}$", await k.WebPredani());

        var ids = Enumerable.Range(0, 450).Select(i => $"schuzka-{i:D4}").ToList();
        Assert.True(await k.DoplnVycisteno(ids));                        // server vezme nejvýš 200 najednou
        Assert.Equal(1 + 3, pocitadlo.Pocet);
        Assert.False(await s.Klient("cizi").DoplnVycisteno(ids));
    }

    [Fact]
    public async Task Aktualizace_se_stahne_overi_a_pomocny_soubor_nezbude()
    {
        using var s = new ServerVTestu();
        var k = s.Klient(await s.Prihlas());
        var cil = Path.Combine(Directory.CreateTempSubdirectory().FullName, "MelraLin-nova.exe");
        Assert.Equal(0, (await k.AktualizaceWindows())!.Verze);
        Assert.False(await k.StahniAktualizaci(cil));
        Assert.False(File.Exists(cil) || File.Exists(cil + ".stahuje"));

        var slozka = Directory.CreateDirectory(Path.Combine(s.Data, "aktualizace")).FullName;
        File.WriteAllBytes(Path.Combine(slozka, "MelraLin.exe"), Enumerable.Range(0, 70_000).Select(i => (byte)i).ToArray());
        File.WriteAllText(Path.Combine(slozka, "verze.txt"), "7");
        var info = (await k.AktualizaceWindows())!;
        Assert.Equal((7, 70_000), (info.Verze, info.Velikost));
        Assert.True(await k.StahniAktualizaci(cil));
        Assert.True(Aktualizace.SedeSha256(cil, info.Sha256));
        Assert.False(File.Exists(cil + ".stahuje"));

        // přenos utnutý v půlce: starý soubor zůstane, pomocný zmizí
        using var utnuty = new HttpNaLoopbacku((_, _) => (200, new byte[1000])) { Utnout = 500 };
        Assert.False(await new ServerKlient(new HttpClient { BaseAddress = new Uri(utnuty.Url + "/") }, () => "t").StahniAktualizaci(cil));
        Assert.False(File.Exists(cil + ".stahuje"));
        Assert.True(Aktualizace.SedeSha256(cil, info.Sha256));
    }
}
