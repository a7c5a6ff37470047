namespace MelraLin.Jadro.Tests;

public class CisteniStranTests
{
    [Fact]
    public void Ujizdejici_zpozdeni_pozna_a_srovna_az_od_2_ms()
    {
        // zvuk počítače v mikrofonu se zpožďuje o 50 → 74 vzorků 8 kHz (3 ms) za minutu
        var r = new Random(5);
        var sys8 = Enumerable.Range(0, 480_000).Select(_ => (float)(r.NextDouble() - 0.5)).ToArray();
        var mic8 = new float[sys8.Length];
        for (int i = 100; i < mic8.Length; i++) mic8[i] = 0.6f * sys8[i - 50 - i * 24 / sys8.Length];
        var useky = CisteniStran.ZpozdeniPoUsecich(mic8, sys8, usekS: 10);
        Assert.Equal(6, useky.Count);
        var u = CisteniStran.Primka(useky)!;
        Assert.Equal(6, u.NaPrimce);
        long n = sys8.Length * 6L;
        Assert.InRange(u.ZmenaMs(n), 2.5, 3.5);
        Assert.True(CisteniStran.Srovnat(u, n));
        Assert.False(CisteniStran.Srovnat(u, n / 2));             // 1,5 ms ještě ne

        // málo spolehlivých úseků nebo žádná shoda: bez přímky
        Assert.Null(CisteniStran.Primka(useky.Select((x, i) => i < 2 ? x : x with { kor = 0.05f }).ToList()));
        Assert.Null(CisteniStran.Primka(useky.Select((x, i) => x with { vz = i % 2 * 500 + i * 37 }).ToList()));
        Assert.False(CisteniStran.Srovnat(null, n));
        // vlastní hlas zpět jen se zpožděním od 40 ms, reproduktor do jednoho rámce
        Assert.True(CisteniStran.VlastniHlasZpet((1920, 0.06f)) && !CisteniStran.VlastniHlasZpet((1919, 0.9f)));
        Assert.True(CisteniStran.JeReproduktor((4799, 0.06f)) && !CisteniStran.JeReproduktor((4800, 0.9f)) && !CisteniStran.JeReproduktor(null));
    }
}
