namespace MelraLin.Jadro.Tests;

[Collection("Predplatne")]
public class UklidTests
{
    static string Schuzka(string koren, string id, Action<MetadataSchuzky> nastav)
    {
        var slozka = Path.Combine(koren, id);
        var m = new MetadataSchuzky { Id = id, Stav = "completed", Server = "odeslano", Cisteni = 1, Soubor = "smichano.m4a" };
        nastav(m);
        m.Uloz(slozka);
        File.WriteAllBytes(Path.Combine(slozka, "smichano.m4a"), new byte[500]);
        File.WriteAllBytes(Path.Combine(slozka, "mic.wav"), new byte[500]);
        File.WriteAllText(Path.Combine(slozka, "prepis.md"), "text");
        return slozka;
    }

    [Fact]
    public void Smaze_zvuk_odeslanych_schuzek_starsich_7_dni_a_videa_na_serveru()
    {
        var koren = Directory.CreateTempSubdirectory().FullName;
        var schuzky = Path.Combine(koren, "schuzky");
        var stara = Schuzka(schuzky, "2020-01-01_10-00-00", _ => { });
        var neodeslana = Schuzka(schuzky, "2020-01-02_10-00-00", m => m.Server = null);
        var soukroma = Schuzka(schuzky, "2020-01-03_10-00-00", m => m.Soukroma = true);
        var cisti = Schuzka(schuzky, "2020-01-04_10-00-00", m => m.Cisteni = null);   // čeká na čištění
        var nova = Schuzka(schuzky, Formaty.IdNahravky(DateTime.Now.AddDays(-6)), _ => { });
        var videa = Directory.CreateDirectory(Path.Combine(koren, "videa")).FullName;
        string Video(string id, string odkaz)
        {
            var v = Path.Combine(videa, id + ".mkv");
            File.WriteAllBytes(v, new byte[500]);
            File.WriteAllBytes(ZvukVidea.Soubor(v), new byte[500]);
            File.WriteAllText(v + ".odkaz", odkaz);
            File.SetLastWriteTimeUtc(v, new DateTime(2020, 1, 1));
            return v;
        }
        var naServeru = Video("2020-01-01_10-00-00", "https://lista.example/v/a");
        var jinde = Video("2020-01-02_10-00-00", "https://lista.example/v/b");

        var nanecisto = new Uklid(koren) { Nanecisto = true, VideoNaServeru = o => o.EndsWith("/a") }.Proved();
        Assert.Equal(4, nanecisto.Smazane.Count);
        Assert.True(File.Exists(naServeru) && File.Exists(Path.Combine(stara, "smichano.m4a")));

        var v = new Uklid(koren) { VideoNaServeru = o => o.EndsWith("/a") }.Proved();
        Assert.Equal(2000, v.Uvolneno);
        Assert.False(File.Exists(Path.Combine(stara, "smichano.m4a")) || File.Exists(Path.Combine(stara, "mic.wav")));
        Assert.True(File.Exists(Path.Combine(stara, "prepis.md")));
        Assert.NotNull(MetadataSchuzky.Nacti(stara)!.ZvukUklizen);
        foreach (var s in new[] { neodeslana, soukroma, cisti, nova })
            Assert.True(File.Exists(Path.Combine(s, "smichano.m4a")), s);
        Assert.False(File.Exists(naServeru) || File.Exists(ZvukVidea.Soubor(naServeru)));
        Assert.True(File.Exists(jinde));
        Assert.Contains("smichano.m4a", File.ReadAllText(Path.Combine(koren, ".uklid.log")));
    }

    [Fact]
    public void Nesahne_mimo_koren_pres_odkaz_na_slozku()
    {
        var koren = Directory.CreateTempSubdirectory().FullName;
        var venku = Schuzka(Directory.CreateTempSubdirectory().FullName, "2020-01-01_10-00-00", _ => { });
        Directory.CreateDirectory(Path.Combine(koren, "schuzky"));
        Directory.CreateSymbolicLink(Path.Combine(koren, "schuzky", "2020-01-01_10-00-00"), venku);

        Assert.Empty(new Uklid(koren).Proved().Smazane);
        Assert.True(File.Exists(Path.Combine(venku, "smichano.m4a")));
    }

    [Fact]
    public void Bezi_nejvys_jednou_za_24_h_a_ne_pri_nahravani()
    {
        var ted = new DateTime(2025, 3, 1, 12, 0, 0);
        Assert.True(Uklid.JeCas(true, null, ted, false, false, false));
        Assert.True(Uklid.JeCas(true, ted.AddHours(-25), ted, false, false, false));
        Assert.False(Uklid.JeCas(true, ted.AddHours(-23), ted, false, false, false));
        Assert.False(Uklid.JeCas(true, null, ted, nahrava: true, false, false));
        Assert.False(Uklid.JeCas(true, null, ted, false, diktuje: true, false));
        Assert.False(Uklid.JeCas(true, null, ted, false, false, bezi: true));
        Assert.False(Uklid.JeCas(false, null, ted, false, false, false));
    }
}
