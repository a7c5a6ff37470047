namespace MelraLin.Jadro.Tests;

[Collection("Predplatne")]
public class OdesilaniVideaTests
{
    const int MiB = 1024 * 1024;

    [Fact]
    public async Task Rostouci_video_posle_jen_hotove_kusy_a_po_delce_dostane_odkaz()
    {
        using var s = new ServerVTestu();
        var klient = s.Klient(await s.Prihlas());
        s.Server.AktivujPredplatne();
        var slozka = Directory.CreateTempSubdirectory().FullName;
        var video = Path.Combine(slozka, "2025-03-04_09-00-00.mkv");
        var data = new byte[11 * MiB];
        new Random(1).NextBytes(data);
        File.WriteAllBytes(video, data);                 // 11 MiB: hotové jsou 2 kusy
        File.WriteAllText(video + ".odeslat", "");

        Assert.Equal(0, await OdesilaniVidea.Dohon(slozka, klient, _ => { }));
        var (stav, kusy) = await klient.KusyNaServeru("2025-03-04_09-00-00");
        Assert.Equal(200, stav);
        Assert.Equal(KusyVidea.Hashe(video).Take(2), kusy);
        Assert.True(File.Exists(video + ".odeslat"));

        // Konec nahrávání: přepsané záhlaví (kus 0 se změní) a dorostlý konec.
        using (var f = new FileStream(video, FileMode.Open))
        {
            f.WriteByte((byte)~data[0]);
            f.Seek(0, SeekOrigin.End);
            f.Write(new byte[MiB]);
        }
        File.WriteAllText(video + ".delka", "12.5");

        Assert.Equal(1, await OdesilaniVidea.Dohon(slozka, klient, _ => { }));
        var odkaz = File.ReadAllText(video + ".odkaz");
        Assert.StartsWith("https://", odkaz);
        Assert.False(File.Exists(video + ".odeslat"));
        var v = Assert.Single((await klient.Videa())!);
        Assert.Equal((odkaz, 12.5), (v.Odkaz, v.Delka));
    }

    [Fact]
    public async Task Predplatne_a_vypadek_nechaji_odeslat_neznamy_token_zapise_chybu()
    {
        using var s = new ServerVTestu();
        var slozka = Directory.CreateTempSubdirectory().FullName;
        var videa = new[] { "2025-03-04_09-00-00", "2025-03-04_10-00-00" }.Select(x => Path.Combine(slozka, x + ".mkv")).ToList();
        foreach (var v in videa)
        {
            File.WriteAllBytes(v, new byte[1000]);
            File.WriteAllText(v + ".delka", "3");
            File.WriteAllText(v + ".odeslat", "");
        }
        var chyby = new List<string>();
        bool Odeslat(string v) => File.Exists(v + ".odeslat") && !File.Exists(v + ".chyba");

        // 402: běh skončí, videa čekají na zaplacení.
        Assert.Equal(0, await OdesilaniVidea.Dohon(slozka, s.Klient(await s.Prihlas()), _ => { }, chyby.Add));
        Assert.True(Predplatne.Neaktivni);
        Assert.True(videa.All(Odeslat));

        // Nedostupný server se zkusí příště.
        Predplatne.Nastav(false);
        var mrtvy = s.Klient("spatny-token");
        s.Server.Dispose();
        Assert.Equal(0, await OdesilaniVidea.Dohon(slozka, mrtvy, _ => { }, chyby.Add));
        Assert.True(videa.All(Odeslat));
        Assert.Empty(chyby);

        // Neznámý token opakování nespraví: lidská věta do .chyba, .odeslat pryč.
        using var s2 = new ServerVTestu();
        Assert.Equal(0, await OdesilaniVidea.Dohon(slozka, s2.Klient("spatny-token"), _ => { }, chyby.Add));
        var lidsky = new VideoChyba(401, "").Lidsky;
        Assert.Equal([lidsky, lidsky], chyby);
        Assert.All(videa, v => Assert.Equal((lidsky, false), (File.ReadAllText(v + ".chyba"), File.Exists(v + ".odeslat"))));
    }
}
