/*
 * Turns recent mono audio into six band levels for bar display. AnalyzaPasem keeps the last N
 * samples in a locked ring buffer. Pasma copies them oldest-first and passes them to VyskyRamce,
 * which applies a Hann window, runs an FFT, sums power over log-spaced bands and maps dB to 0..1
 * behind a loudness gate. ObalkaVlny smooths successive results over time. A sample-rate change
 * clears the ring, and input older than StareMs ms makes Pasma return null.
 */
namespace MelraLin.Jadro;

// Výpočet výšek pruhů hlasitosti v pásmech.
public static class VlnaPanelu
{
    /// <summary>
    /// Must be a power of two because Fft is radix-2, and DbPasem rejects frames of any other
    /// length.
    /// </summary>
    public const int N = 2048;
    public const int Pasem = 6;
    public const int Pruhu = 11;

    public const double OdHz = 100, DoHz = 4000;
    public const double BranaDb = -50, DoleDb = -54, NahoreDb = -18;
    public const long StareMs = 250;

    public const double KrokuZaSekundu = 30;

    /// <summary>
    /// Maps bar i to a band by its distance from bar 5, so the bars are symmetric. i=5 gives band
    /// 1, i=4 or 6 gives band 0, and i=0 or 10 gives band 5; larger distances clamp to the last
    /// entry.
    /// </summary>
    public static int PasmoCarky(int i)
    {
        int[] pasma = [1, 0, 2, 3, 4, 5];
        return pasma[Math.Min(Math.Abs(i - 5), pasma.Length - 1)];
    }

    // hranice pásem v binech, logaritmicky od OdHz do DoHz
    public static int[] Hrany(double fs) => Enumerable.Range(0, 7)
        .Select(i => Math.Max(1, Math.Min(N / 2 - 1,
            (int)Math.Round(OdHz * Math.Pow(DoHz / OdHz, i / (double)Pasem) * N / fs,
                MidpointRounding.AwayFromZero))))
        .ToArray();

    // výkony pásem v dB a jejich součet, škálované na střední výkon rámce
    public static (double[] Db, double SoucetDb) DbPasem(ReadOnlySpan<float> x, double fs)
    {
        var nula = new double[Pasem];
        for (var i = 0; i < Pasem; i++) nula[i] = -140;
        if (x.Length != N)
            throw new ArgumentException("rámec musí mít " + N + " vzorků");
        var stredniVykon = 0.0;
        foreach (var v in x) stredniVykon += (double)v * v;
        stredniVykon /= N;
        // Near-silent frames short-circuit to -140 dB for every band and for the total.
        if (stredniVykon <= 1e-14)
            return (nula, -140);

        var re = new double[N];
        var im = new double[N];
        for (var n = 0; n < N; n++)
            re[n] = x[n] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * n / N)); // Hannovo okno

        Fft(re, im);

        var vykon = new double[N / 2];
        var celkem = 0.0;
        // Starts at k=1, so the DC bin takes no part in the band powers or the total.
        for (var k = 1; k < N / 2; k++)
        {
            vykon[k] = re[k] * re[k] + im[k] * im[k];
            celkem += vykon[k];
        }
        if (celkem <= 0) return (nula, -140);

        var hrany = Hrany(fs);
        var db = new double[Pasem];
        var soucetPasem = 0.0;
        for (var i = 0; i < Pasem; i++)
        {
            var b = 0.0;
            // Sums at least one bin even when two neighbouring edges round to the same bin.
            for (var k = hrany[i]; k < Math.Max(hrany[i] + 1, hrany[i + 1]); k++)
                b += vykon[k];
            // Each band gets its share of spectral power times the mean time-domain power, so the
            // band powers add up to at most stredniVykon.
            var vykonPasem = stredniVykon * b / celkem;
            soucetPasem += vykonPasem;
            db[i] = 10 * Math.Log10(vykonPasem + 1e-14);
        }
        return (db, 10 * Math.Log10(soucetPasem + 1e-14));
    }

    // pod bránou nuly, jinak dB mezi DoleDb a NahoreDb na 0..1
    public static double[] VyskyRamce(ReadOnlySpan<float> x, double fs)
    {
        var (db, soucetDb) = DbPasem(x, fs);
        if (soucetDb < BranaDb) return new double[Pasem];
        // For example, a band at -36 dB maps to (-36+54)/36 = 0.5. If the summed level is below
        // BranaDb, every band returns 0 instead.
        return db.Select(d => Math.Clamp((d - DoleDb) / (NahoreDb - DoleDb), 0, 1)).ToArray();
    }

    /// <summary>
    /// A null side returns the other array; otherwise Zip takes the element-wise maximum, cut to
    /// the shorter length.
    /// </summary>
    public static double[] Spoj(double[] a, double[] b) =>
        a is null ? b : b is null ? a : a.Zip(b, Math.Max).ToArray();

    /// <summary>
    /// The 1e-20 floor keeps log10 finite, so a power of 0 gives -200.
    /// </summary>
    public static double Db(double vykon) => 10 * Math.Log10(vykon + 1e-20);

    /// <summary>
    /// In-place iterative radix-2 transform without scaling: a bit-reversal permutation first, then
    /// butterflies whose twiddle factor advances by a rotation recurrence instead of a cos/sin call
    /// per step.
    /// </summary>
    static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var ang = -2 * Math.PI / len;
            var wlen_c = Math.Cos(ang);
            var wlen_s = Math.Sin(ang);
            for (var zac = 0; zac < n; zac += len)
            {
                double wc = 1, ws = 0;
                for (var k = 0; k < len / 2; k++)
                {
                    var a = zac + k;
                    var b = a + len / 2;
                    var tr = re[b] * wc - im[b] * ws;
                    var ti = re[b] * ws + im[b] * wc;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                    var nc = wc * wlen_c - ws * wlen_s;
                    ws = wc * wlen_s + ws * wlen_c;
                    wc = nc;
                }
            }
        }
    }
}

// Kruhová paměť posledních vzorků pro výpočet pásem.
public sealed class AnalyzaPasem
{
    readonly object zamek = new();
    readonly float[] kruh = new float[VlnaPanelu.N];
    int zapis = 0;
    int frekvence = 0;
    /// <summary>
    /// Starts at long.MinValue/2 so the age subtraction in Pasma cannot overflow and reads as
    /// stale.
    /// </summary>
    long posledni = long.MinValue / 2;

    public void Pridej(ReadOnlySpan<float> mono, int fs, long? tedMs = null)
    {
        if (fs <= 0) return;
        lock (zamek)
        {
            if (fs != frekvence)
            {
                frekvence = fs;
                Array.Clear(kruh);
                zapis = 0;
            }
            // If mono is longer than N, only its last N samples stay in the ring.
            foreach (var v in mono)
            {
                kruh[zapis] = v;
                zapis = (zapis + 1) % kruh.Length;
            }
            posledni = tedMs ?? Environment.TickCount64;
        }
    }

    public double[]? Pasma(long? tedMs = null)
    {
        var ramec = new float[VlnaPanelu.N];
        int fs;
        lock (zamek)
        {
            if (frekvence == 0 || (tedMs ?? Environment.TickCount64) - posledni > VlnaPanelu.StareMs)
                return null;
            fs = frekvence;
            // Reading from zapis onward gives chronological order, because zapis points at the
            // oldest sample. The FFT runs after the lock is released.
            for (var i = 0; i < ramec.Length; i++)
                ramec[i] = kruh[(zapis + i) % kruh.Length];
        }
        return VlnaPanelu.VyskyRamce(ramec, fs);
    }
}

// Vyhlazená obálka výšek pruhů: rychlý náběh, pomalejší pokles.
public sealed class ObalkaVlny
{
    readonly double[] v = new double[VlnaPanelu.Pasem];
    public IReadOnlyList<double> Hodnoty => v;

    public void Vynuluj() => Array.Clear(v);

    public void Nastav(IReadOnlyList<double> hodnoty)
    {
        // Missing entries become 0 and extra entries are ignored.
        for (int i = 0; i < v.Length; i++) v[i] = i < hodnoty.Count ? hodnoty[i] : 0;
    }

    // vrací, zda se něco změnilo a je třeba překreslit
    public bool Krok(double[]? cil)
    {
        var prekresli = false;
        for (int i = 0; i < v.Length; i++)
        {
            double c = cil is not null && i < cil.Length ? cil[i] : 0;
            double ted = v[i];
            // A rise closes 70% of the gap; a fall drops to 0.8*ted-0.01 but no lower than the
            // target. For ted=0.5 and c=0, that is 0.39, which rounds to 50/128 = 0.390625.
            double p = c > ted ? ted + (c - ted) * 0.7 : Math.Max(c, ted * 0.8 - 0.01);
            // zaokrouhlení na 1/128
            p = Math.Round(p * 128, MidpointRounding.AwayFromZero) / 128;
            // Without snapping to zero below 0.01, the decay would stay on tiny nonzero steps.
            if (p < 0.01) p = 0;
            if (p != ted) { v[i] = p; prekresli = true; }
        }
        return prekresli;
    }
}
