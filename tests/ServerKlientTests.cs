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
}
