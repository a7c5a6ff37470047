namespace MelraLin.Jadro.Tests;

public class SrovnaniHodinTests
{
    const int F = 48000;
    static float[] Blok(int n, float v = 0.5f) => Enumerable.Repeat(v, n).ToArray();

    [Fact]
    public void Dira_se_doplni_tichem_predbeh_nad_pul_sekundy_se_zahodi_drift_se_srovna_po_malu()
    {
        var s = new SrovnaniHodin(F);
        // první blok přijde se zpožděním 1 s: napřed ticho
        var (ticho, data) = s.Zpracuj(Blok(480), F, ocekavano: F, zapsano: 0);
        Assert.Equal((F - 480L, 480), (ticho, data.Length));
        long zapsano = F;
        // zařízení 0,3 s nic neposlalo: díra se doplní tichem
        (ticho, data) = s.Zpracuj(Blok(480), F, zapsano + 480 + 14400, zapsano);
        Assert.Equal((14400L, 480), (ticho, data.Length));
        zapsano += 14400 + 480;
        // blok o 0,6 s napřed: vypustí se, co přebývá
        (ticho, data) = s.Zpracuj(Blok(480), F, zapsano - 28800 + 480, zapsano);
        Assert.Equal((0L, 0), (ticho, data.Length));
        Assert.Equal(480, s.Vypusteno);
        // 0,4 s napřed je jen drift: srovnává se nejvýš 0,5 % bloku
        (ticho, data) = s.Zpracuj(Blok(4800), F, zapsano + 4800 - 19200, zapsano);
        Assert.Equal((0L, 4800 - 24), (ticho, data.Length));
        // převzorkování 16 kHz → 48 kHz bez skoků mezi bloky
        var p = new SrovnaniHodin(F);
        var a = p.Prevzorkuj(Enumerable.Range(0, 160).Select(i => (float)i).ToArray(), 16000);
        var b = p.Prevzorkuj(Enumerable.Range(160, 160).Select(i => (float)i).ToArray(), 16000);
        var spojene = a.Concat(b).ToArray();
        Assert.InRange(spojene.Length, 955, 960);
        Assert.All(spojene.Zip(spojene.Skip(1)), d => Assert.Equal(1f / 3, d.Second - d.First, 1e-4f));
    }
}
