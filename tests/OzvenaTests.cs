namespace MelraLin.Jadro.Tests;

public class OzvenaTests
{
    static float[] Sum(int n, int seed, float g = 0.3f)
    {
        var r = new Random(seed);
        return Enumerable.Range(0, n).Select(_ => g * (float)(r.NextDouble() * 2 - 1)).ToArray();
    }

    static double Rms(IEnumerable<float> x) => Math.Sqrt(x.Average(v => (double)v * v));

    [Fact]
    public void Najde_zpozdeni_ozveny_a_nesouvisejici_stopu_pod_prahem_nepozna()
    {
        var repro = Sum(16000, 1);
        var mic = Sum(16000, 2, 0.1f);
        for (int i = 50; i < mic.Length; i++) mic[i] += 0.5f * repro[i - 50];
        var (zpozdeni, kor) = Ozvena.Zpozdeni(mic, repro, mic.Length);
        Assert.Equal(50 * 6, zpozdeni);                          // 8kHz vzorky → 48 kHz
        Assert.True(kor >= Ozvena.PrahKorelace);
        Assert.True(Ozvena.Zpozdeni(Sum(16000, 3), repro, 16000).konfidence < Ozvena.PrahKorelace);
    }

    [Fact]
    public void Odecte_ozvenu_reproduktoru_a_hlas_necha()
    {
        // reproduktor hraje jen první 1,5 s, hlas mluví celou dobu
        var repro = Sum(2 * Ozvena.Sr, 4);
        Array.Clear(repro, 3 * Ozvena.Sr / 2, Ozvena.Sr / 2);
        var hlas = Sum(repro.Length, 5, 0.05f);
        var mic = (float[])hlas.Clone();
        for (int i = 301; i < mic.Length; i++) mic[i] += 0.5f * repro[i - 300] + 0.2f * repro[i - 301];
        var vystup = Ozvena.AecPole(mic, 1, repro, 1, Ozvena.Posun(300), out _);
        Assert.Equal(mic.Length, vystup.Length);
        int s1 = Ozvena.Sr / 2, s2 = 3 * Ozvena.Sr / 2, s3 = s2 + Ozvena.Sr / 4;
        Assert.True(Rms(vystup[s1..s2]) < 0.1 * Rms(mic[s1..s2]));
        Assert.True(Rms(vystup[s3..].Zip(hlas[s3..], (v, h) => v - h)) < 0.1 * Rms(hlas[s3..]));
    }
}
