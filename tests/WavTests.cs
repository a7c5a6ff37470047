namespace MelraLin.Jadro.Tests;

public class WavTests
{
    static float[] Ton(double f, int vz) =>
        Enumerable.Range(0, vz).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * f * i / vz))).ToArray();

    static int PruchodyNulou(float[] x) => Enumerable.Range(1, x.Length - 1).Count(i => x[i - 1] < 0 != x[i] < 0);

    static double Rms(float[] x) => Math.Sqrt(x.Skip(100).Sum(v => (double)v * v) / (x.Length - 100));

    [Fact]
    public void Prevzorkovani_drzi_vysku_tonu_a_pomer_delek_a_nepusti_aliasing()
    {
        foreach (var (z, na) in new[] { (48000, 16000), (44100, 16000), (16000, 44100) })
        {
            var y = Wav.Prevzorkuj(Ton(1000, z), z, na);
            Assert.Equal(na, y.Length);
            Assert.InRange(PruchodyNulou(y), 1995, 2005);   // 1 s tónu 1 kHz
        }
        // 12 kHz by se v 16 kHz přeložilo na 4 kHz.
        Assert.True(Rms(Wav.Prevzorkuj(Ton(12000, 48000), 48000, 16000)) < 0.02);
        Assert.Equal(0, Wav.Uroven(new float[480]));
    }
}
