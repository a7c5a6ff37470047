namespace MelraLin.Jadro.Tests;

public class MistniLidTests
{
    static string B64(string s) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    [Fact]
    public void Lid_vede_tam_a_zpet_a_nikdy_mimo_knihovnu()
    {
        var koren = Directory.CreateTempSubdirectory().FullName;
        var soubor = Path.Combine(koren, "schuzky", "2025-03-01 porada", "smíchano.m4a");
        var lid = MistniLid.Lid(koren, soubor)!;
        Assert.DoesNotMatch("[+/=]", lid);
        Assert.Equal(soubor, MistniLid.Cesta(koren, lid));
        Assert.Equal("https://" + MistniLid.Hostitel + "/schuzky/2025-03-01%20porada/sm%C3%ADchano.m4a", MistniLid.Url(koren, soubor));

        Assert.Null(MistniLid.Lid(koren, Path.Combine(koren, "..", "jinde.txt")));
        Assert.Null(MistniLid.Lid(koren, koren));
        Assert.Null(MistniLid.Url(koren, koren + "-vedle/x.m4a"));
        foreach (var zly in new[] { "../x", "schuzky/../../x", "/etc/passwd", "\\x", "C:/x", "a//b", "./x", "" })
            Assert.Null(MistniLid.Cesta(koren, B64(zly)));
        Assert.Null(MistniLid.Cesta(koren, "!!!"));
    }
}
