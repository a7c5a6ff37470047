/*
 * Reduces audio samples to a fixed number of bar heights in 0..1. Samples may be fed all at once
 * through Z, or block by block into Pocitadlo. Pocitadlo assigns each sample to a section by its
 * position in the expected total and sums squares per section. Hodnoty then turns the sums into
 * RMS values and normalises them.
 */
namespace MelraLin.Jadro;

// Výpočet zvukové vlny nahrávky po úsecích.
public static class Vlna
{
    public const int Useku = 160;

    public static float[] Z(float[] vzorky, int useku = Useku)
    {
        var p = new Pocitadlo(vzorky.Length, useku);
        p.Pridej(vzorky);
        return p.Hodnoty();
    }

    // výška vůči 95. percentilu nenulových hodnot, odmocněná a oříznutá na 0..1
    private static float[] Normuj(double[] rms)
    {
        var casti = rms.Where(x => x > 0).OrderBy(x => x).ToArray();
        if (casti.Length == 0)
            return new float[rms.Length];
        // The 1e-6 floor prevents division by zero. With 20 non-zero values the index is min(19,
        // 19) = 19, the largest; with 100 it is 95.
        var strop = Math.Max(1e-6, casti[(int)Math.Min(casti.Length - 1, casti.Length * 0.95)]);
        // The square root lifts quiet sections; anything above the ceiling is clipped to 1.
        return rms.Select(x => (float)Math.Clamp(Math.Sqrt(x / strop), 0, 1)).ToArray();
    }

    // postupné střádání RMS po úsecích, vzorky mohou přicházet po blocích
    public sealed class Pocitadlo
    {
        private readonly double[] soucet;
        private readonly long[] pocet;
        private readonly long celkem;
        private long i;

        public Pocitadlo(long celkemVzorku, int useku = Useku)
        {
            // The floor of 1 keeps the section index computation from dividing by zero when no
            // samples are expected.
            celkem = Math.Max(1, celkemVzorku);
            soucet = new double[useku];
            pocet = new long[useku];
        }

        public void Pridej(ReadOnlySpan<float> v)
        {
            var n = soucet.Length;
            foreach (var x in v)
            {
                // With celkem = 1000 and 160 sections, sample 999 maps to 159; samples beyond the
                // expected total all land in the last section.
                var k = (int)Math.Min(n - 1, i * n / celkem);
                soucet[k] += x * x;
                pocet[k]++;
                i++;
            }
        }

        /// <summary>
        /// Sections that received no samples get 0.
        /// </summary>
        public float[] Hodnoty() => Normuj(
            soucet.Select((s, k) => pocet[k] > 0 ? Math.Sqrt(s / pocet[k]) : 0).ToArray());
    }
}
