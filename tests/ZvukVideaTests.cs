namespace MelraLin.Jadro.Tests;

[Collection("Predplatne")]
public class ZvukVideaTests
{
    [Fact]
    public void Rozhodne_preskocit_vycistit_nebo_poslat()
    {
        var ted = DateTime.UtcNow;
        var video = Path.Combine(Directory.CreateTempSubdirectory().FullName, "2025-03-01_10-00-00.mkv");
        File.WriteAllBytes(video, new byte[10]);
        File.SetLastWriteTimeUtc(video, ted.AddHours(-1));
        Assert.Equal(ZvukVidea.NaServer.Preskocit, ZvukVidea.CoSeServerem(video, ted));     // bez odkazu
        File.WriteAllText(video + ".odkaz", "https://lista.example/v/abc");
        Assert.Equal(ZvukVidea.NaServer.Preskocit, ZvukVidea.CoSeServerem(video, ted));     // nedokončené
        File.WriteAllText(video + ".delka", "60");
        Assert.Equal(ZvukVidea.NaServer.Vycistit, ZvukVidea.CoSeServerem(video, ted));
        Assert.Equal(ZvukVidea.NaServer.Preskocit, ZvukVidea.CoSeServerem(video, ted.AddDays(15)));
        File.WriteAllText(ZvukVidea.SouborChyb(video), "3");
        Assert.Equal(ZvukVidea.NaServer.Preskocit, ZvukVidea.CoSeServerem(video, ted));     // čištění vzdané
        Assert.Equal(StavCisteni.Puvodni, ZvukVidea.Stav(video));

        var zvuk = ZvukVidea.Soubor(video);
        File.WriteAllBytes(zvuk, new byte[2000]);
        File.SetLastWriteTimeUtc(zvuk, ted.AddMinutes(-30));
        Assert.Equal(StavCisteni.Vycisteno, ZvukVidea.Stav(video));
        Assert.Equal(ZvukVidea.NaServer.Poslat, ZvukVidea.CoSeServerem(video, ted));
        for (int i = 0; i < ZvukVidea.MaxPokusuServer; i++) ZvukVidea.ZapisServerChybu(video);
        Assert.Equal(ZvukVidea.NaServer.Preskocit, ZvukVidea.CoSeServerem(video, ted));
        ZvukVidea.ZapisServerHotovo(video);
        Assert.Equal(ZvukVidea.NaServer.Preskocit, ZvukVidea.CoSeServerem(video, ted));
        File.SetLastWriteTimeUtc(ZvukVidea.SouborServer(video), ted.AddHours(-1));          // novější zvuk jde znovu
        Assert.Equal(ZvukVidea.NaServer.Poslat, ZvukVidea.CoSeServerem(video, ted));
        File.SetLastWriteTimeUtc(video, ted);                                                // zvuk starší než video neplatí
        Assert.Null(ZvukVidea.Hotovy(video));
    }

    static string Video(string slozka, string id, bool vycisteno)
    {
        var v = Path.Combine(slozka, id + ".mkv");
        File.WriteAllBytes(v, new byte[10]);
        File.SetLastWriteTimeUtc(v, DateTime.UtcNow.AddHours(-1));
        File.WriteAllText(v + ".odkaz", "https://lista.example/v/" + id);
        File.WriteAllText(v + ".delka", "60");
        if (vycisteno) File.WriteAllBytes(ZvukVidea.Soubor(v), Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray());
        return v;
    }

    [Fact]
    public async Task Vycisteny_zvuk_videa_odejde_na_server_410_je_hotovo_402_frontu_ukonci()
    {
        var slozka = Directory.CreateTempSubdirectory().FullName;
        var naServeru = Video(slozka, "2025-03-04_09-00-00", true);
        var nezna = Video(slozka, "2025-03-04_08-00-00", true);
        var surove = Video(slozka, "2025-03-04_07-00-00", false);
        var vycistit = new List<string>();

        using (var bez = new ServerVTestu())
        {
            Assert.Equal(0, await ZvukVidea.PosliNaServer(slozka, bez.Klient(await bez.Prihlas()), vycistit.Add, _ => { }));
            Assert.True(Predplatne.Neaktivni);
            Assert.Empty(vycistit);
            Assert.False(File.Exists(ZvukVidea.SouborServer(naServeru)) || File.Exists(ZvukVidea.SouborServer(nezna)));
        }

        using var s = new ServerVTestu();
        var k = s.Klient(await s.Prihlas());
        s.Server.AktivujPredplatne();
        Assert.Equal(200, await k.NahrajKusVidea("2025-03-04_09-00-00", 0, new byte[100]));
        Assert.Equal(1, await ZvukVidea.PosliNaServer(slozka, k, vycistit.Add, _ => { }));
        Assert.Equal([surove], vycistit);
        Assert.Equal("hotovo", File.ReadAllText(ZvukVidea.SouborServer(naServeru)));
        Assert.Equal("hotovo", File.ReadAllText(ZvukVidea.SouborServer(nezna)));
        var cil = Path.Combine(slozka, "stazeno.m4a");
        Assert.True(await k.StahniZvuk("2025-03-04_09-00-00", cil));
        Assert.Equal(File.ReadAllBytes(ZvukVidea.Soubor(naServeru)), File.ReadAllBytes(cil));

        File.Delete(ZvukVidea.SouborServer(naServeru));                 // server zvuk už má: 410
        Assert.Equal(0, await ZvukVidea.PosliNaServer(slozka, k, _ => { }, _ => { }));
        Assert.Equal("hotovo", File.ReadAllText(ZvukVidea.SouborServer(naServeru)));
    }
}
