namespace MelraLin.Jadro;

/// <summary>
/// Srovnání hodin dvou zařízení.
///
/// Bloky vstupu se převzorkují na frekvenci výstupu a podle očekávané pozice se průběžně
/// dorovnávají: drobný drift se srovná vložením nebo vypuštěním jednotlivých vzorků,
/// díra se doplní tichem a velký předběh se zkrátí.
/// </summary>
public sealed class SrovnaniHodin
{
    /// <param name="frekvenceVystupu">Frekvence výstupu v Hz.</param>
    public SrovnaniHodin(int frekvenceVystupu) => f = frekvenceVystupu;

    /// <summary>
    /// Output rate in Hz. Prah is derived from it: at 48000 Hz the threshold is 48 samples (1 ms).
    /// </summary>
    private readonly int f;

    private int fVstupu;
    /// <summary>
    /// Fractional read position carried into the next block, between -1 and 0. At -1 the first
    /// interpolation uses posledni.
    /// </summary>
    private double faze;
    private float posledni;
    /// <summary>
    /// Smoothed drift in samples. A positive value means output is behind the clock, so samples are
    /// inserted.
    /// </summary>
    private double chyba;

    /// <summary>Odchylka ve vzorcích, pod kterou se nic nekoriguje.</summary>
    public double Prah => f * 0.001;

    public long Vlozeno { get; private set; }

    public long Vypusteno { get; private set; }

    public long Ticho { get; private set; }

    /// <summary>Nejvyšší podíl bloku, který se smí vložit nebo vypustit.</summary>
    public const double MaxKorekce = 0.005;

    /// <summary>Posun očekávané pozice (v sekundách), od kterého jde o díru.</summary>
    public const double DiraS = 0.15;

    public const double SkokS = 0.20;

    public const double PredbehS = 0.5;

    /// <remarks>
    /// Očekávaná pozice z předchozího bloku; -1 před prvním blokem.
    /// </remarks>
    private long posledniOcekavano = -1;

    /// <summary>
    /// Převzorkuje a srovná blok podle hodin. Vrací, kolik se má předtím zapsat ticha, a upravený blok.
    /// </summary>
    /// <param name="ocekavano">Kolik vzorků by podle hodin mělo být zapsáno na konci bloku.</param>
    /// <param name="zapsano">Kolik vzorků už je zapsáno.</param>
    public (long ticho, float[] data) Zpracuj(ReadOnlySpan<float> blok, int frekvenceVstupu, long ocekavano, long zapsano)
    {
        var x = Prevzorkuj(blok, frekvenceVstupu);
        long rozdil = ocekavano - (zapsano + x.Length);
        // On the first block any shortfall counts as a gap. Later blocks need a clock jump over
        // 0.15 s and a deficit over 0.2 s.
        bool jeSkok = posledniOcekavano < 0 ? rozdil > 0
            : (ocekavano - posledniOcekavano) > f * DiraS && rozdil > f * SkokS;
        posledniOcekavano = ocekavano;

        if (jeSkok)
        {
            // Reset so the gap filled by silence is not corrected again by insertion.
            chyba = 0;
            Ticho += rozdil;
            return (rozdil, x);
        }
        // Velký předběh se zkrátí hned.
        if (rozdil < -f * PredbehS)
        {
            chyba = 0;
            // At most the whole block is dropped. Any remaining lead is trimmed from the next
            // blocks.
            int pryc = (int)System.Math.Min(x.Length, -rozdil);
            Vypusteno += pryc;
            return (0, x[pryc..]);
        }
        // Exponential smoothing weighted by block length over 2 s, capped at 1. A 4800-sample
        // block at 48000 Hz weighs 0.05.
        chyba += (rozdil - chyba) * System.Math.Min(1.0, (double)x.Length / (2 * f));
        if (System.Math.Abs(chyba) > Prah && x.Length != 0)
        {
            // Limited to 0.5% of the block, rounded up, so a 960-sample block allows at most 5
            // samples. Half the threshold is left uncorrected.
            int n = (int)System.Math.Min(System.Math.Ceiling(x.Length * MaxKorekce), System.Math.Abs(chyba) - Prah / 2);
            if (n > 0)
            {
                if (chyba > 0)
                {
                    x = Vloz(x, n);
                    Vlozeno += n;
                    chyba -= n;
                }
                else
                {
                    x = Vypust(x, n);
                    Vypusteno += n;
                    chyba += n;
                }
            }
        }
        return (0, x);
    }

    /// <summary>Převzorkuje monokanálový blok lineární interpolací za běhu.</summary>
    public float[] Prevzorkuj(ReadOnlySpan<float> x, int z)
    {
        if (z != fVstupu)
        {
            fVstupu = z;
            faze = 0;
        }
        if (x.Length == 0) return System.Array.Empty<float>();
        if (z == f)
        {
            posledni = x[^1];
            return x.ToArray();
        }

        double krok = (double)z / f;
        var vystup = new System.Collections.Generic.List<float>((int)(x.Length / krok) + 2);
        double t = faze;
        // Stops before the last sample so that x[j + 1] stays in range.
        while (t < x.Length - 1)
        {
            int j = (int)System.Math.Floor(t);
            double frac = t - j;
            float a = j < 0 ? posledni : x[j];
            float b = x[j + 1];
            vystup.Add((float)(a + (b - a) * frac));
            t += krok;
        }
        faze = t - x.Length;
        posledni = x[^1];
        return vystup.ToArray();
    }

    /// <summary>Vloží <paramref name="c"/> vzorků, rozložených rovnoměrně přes blok.</summary>
    public static float[] Vloz(float[] x, int c)
    {
        var y = new float[x.Length + c];
        int i = 0, v = 0;
        for (int n = 0; n < x.Length; n++)
        {
            y[i++] = x[n];
            // Vzorek se zdvojí, jakmile podíl vložených dožene podíl prošlého bloku.
            if (v < c && (long)(n + 1) * c >= (long)(v + 1) * x.Length)
            {
                y[i++] = x[n];
                v++;
            }
        }
        while (v++ < c) y[i++] = x.Length != 0 ? x[^1] : 0;  // zbytek po zaokrouhlení
        return y;
    }

    /// <summary>Vypustí <paramref name="c"/> vzorků, rozložených rovnoměrně přes blok.</summary>
    public static float[] Vypust(float[] x, int c)
    {
        c = System.Math.Min(c, x.Length);
        var y = new float[x.Length - c];
        int i = 0, v = 0;
        for (int n = 0; n < x.Length; n++)
        {
            if (v < c && (long)(n + 1) * c >= (long)(v + 1) * x.Length) { v++; continue; }
            if (i < y.Length) y[i++] = x[n];
        }
        return y;
    }
}
