using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MelraLin.Jadro;

/// <summary>Převzorkování a hlasitost monofonních vzorků.</summary>
public static class Wav
{
    /// <summary>
    /// Převzorkuje mono vzorky z frekvence <paramref name="z"/> na <paramref name="na"/>
    /// (WDL s dolní propustí proti aliasingu). Délka je x.Length·na/z.
    /// </summary>
    public static float[] Prevzorkuj(float[] x, int z, int na)
    {
        if (z == na) return (float[])x.Clone();
        int n = (int)Math.Round((double)x.Length * na / z);
        var y = new float[n];
        // Za konec se přidá ticho, aby převzorkovač vydal i poslední vzorky.
        var r = new WdlResamplingSampleProvider(new Pole(x, z), na);
        int m = 0;
        while (m < n)
        {
            int k = r.Read(y, m, n - m);
            if (k <= 0) break;
            m += k;
        }
        return y;
    }

    /// <summary>Hlasitost 0..1 podle RMS: −50 dBFS a tišší je 0, −10 dBFS a hlasitější 1.</summary>
    public static float Uroven(float[] mono)
    {
        if (mono.Length == 0) return 0;
        double suma = 0;
        foreach (var v in mono) suma += v * v;
        double rms = Math.Sqrt(suma / mono.Length);
        if (rms <= 0) return 0;
        return (float)Math.Clamp((20 * Math.Log10(rms) + 50) / 40, 0, 1);
    }

    /// <summary>Pole vzorků jako zdroj; za jeho koncem ticho.</summary>
    private sealed class Pole(float[] x, int vzorkovani) : ISampleProvider
    {
        private int pozice;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(vzorkovani, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            int k = Math.Clamp(x.Length - pozice, 0, count);
            Array.Copy(x, pozice, buffer, offset, k);
            Array.Clear(buffer, offset + k, count - k);
            pozice += count;
            return count;
        }
    }
}
