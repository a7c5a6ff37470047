namespace MelraLin.Jadro.Tests;

public class VolbaPrepisuTests
{
    const long GB = 1L << 30;

    [Fact]
    public void Bez_modelu_a_na_slabem_pocitaci_prepisuje_server()
    {
        var silny = new StavPocitace(16 * GB, 8, ModelPripraven: true);
        Assert.Equal(KdePrepsat.Pocitac, VolbaPrepisu.Rozhodni(PrepisDiktatu.Automaticky, silny).Kde);
        Assert.Equal(KdePrepsat.Server, VolbaPrepisu.Rozhodni(PrepisDiktatu.NaServeru, silny).Kde);
        foreach (var s in new[]
        {
            silny with { ModelPripraven = false },
            silny with { RamBajtu = 6 * GB - 1 },
            silny with { LogickychJader = 3 },
            silny with { PomalyVTetoRelaci = true },
        })
            Assert.Equal(KdePrepsat.Server, VolbaPrepisu.Rozhodni(PrepisDiktatu.Automaticky, s).Kde);
        // volba „v počítači" platí i na slabém počítači, bez modelu ale ne
        var slaby = new StavPocitace(4 * GB, 2, ModelPripraven: true);
        Assert.Equal(KdePrepsat.Pocitac, VolbaPrepisu.Rozhodni(PrepisDiktatu.VPocitaci, slaby).Kde);
        Assert.Equal(KdePrepsat.Server, VolbaPrepisu.Rozhodni(PrepisDiktatu.VPocitaci, slaby with { ModelPripraven = false }).Kde);
        // model se stahuje jen tam, kde se dá použít
        Assert.False(VolbaPrepisu.StahovatModel(PrepisDiktatu.Automaticky, slaby));
        Assert.True(VolbaPrepisu.StahovatModel(PrepisDiktatu.VPocitaci, slaby));
        Assert.False(VolbaPrepisu.StahovatModel(PrepisDiktatu.NaServeru, silny));
        Assert.True(VolbaPrepisu.JePomaly(3.1, 1) && !VolbaPrepisu.JePomaly(2.9, 0.2));
    }
}
