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
}
