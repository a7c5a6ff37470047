using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelraLin.Jadro;

/// <summary>
/// Čištění stran nahrávky hovoru: zpoždění a ujíždění mezi mikrofonem a systémovou stopou,
/// hladiny a zisky, pojistka proti ztrátě řeči a tlumení přesahu klienta do mikrofonu.
/// </summary>
public static class CisteniStran
{
    public const int Sr = 48000;
    public const int Ramec = 4800;
    public const int RamecVyrovnani = 12000;
    public const int PresakRamec = 480;
    public const int UsekUjizdeniS = 60;
    public const double TolerancePrimkyMs = 1.5;
    public const double MinUjizdeniMs = 2.0;
    public const double PojistkaPrah = 0.1;

    public static readonly int VlastniHlasMinZpozdeni = 1920;

    /// <summary>Zpětná detekce má smysl, jen když je to opravdu vlastní hlas, ne průnik reproduktoru.</summary>
    public static bool VlastniHlasZpet((int vz, float kor) z) =>
        z.kor >= Ozvena.PrahKorelace && z.vz >= VlastniHlasMinZpozdeni;

    /// <summary>Průnik reproduktoru: silná korelace se zpožděním kratším než jeden ramec.</summary>
    public static bool JeReproduktor((int vz, float kor)? z) => z is { } a && a.kor >= Ozvena.PrahKorelace && a.vz < Ramec;

    /// <summary>
    /// Zpoždění mezi mikrofonem a systémovou stopou (obě 8 kHz) po úsecích <paramref name="usekS"/> sekund.
    /// Poslední úsek se bere, jen když má aspoň polovinu délky.
    /// </summary>
    public static List<(long n, int vz, float kor)> ZpozdeniPoUsecich(float[] mic8, float[] sys8, int usekS = UsekUjizdeniS)
    {
        var vystup = new List<(long, int, float)>();
        int usek = usekS * 8_000;
        int delka = Math.Min(mic8.Length, sys8.Length);
        for (int od = 0; od + usek / 2 <= delka; od += usek)
        {
            int n = Math.Min(usek, delka - od);
            (int vz, float kor) z = Ozvena.Zpozdeni(mic8.AsSpan(od, n).ToArray(), sys8.AsSpan(od, n).ToArray(), n);
            // Čas úseku je jeho střed ve vzorcích 48 kHz.
            vystup.Add(((od + n / 2L) * (Sr / 8000), z.vz, z.kor));
        }
        return vystup;
    }

    /// <summary>
    /// Totéž ze souborů 48 kHz čtených po <see cref="Ramec"/> a podvzorkovaných na 8 kHz,
    /// bez načtení celé stopy do paměti.
    /// </summary>
    public static List<(long n, int vz, float kor)> ZpozdeniPoUsecichSouboru(
        string mic48, string sys48, CancellationToken ct = default, int usekS = UsekUjizdeniS)
    {
        var vystup = new List<(long, int, float)>();
        using var r1 = new WaveFileReader(mic48);
        using var r2 = new WaveFileReader(sys48);
        var m = r1.ToSampleProvider();
        var l = r2.ToSampleProvider();
        int usek = usekS * 8_000;
        var b1 = new float[Ramec];
        var b2 = new float[Ramec];
        long od = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var m8 = new List<float>(usek);
            var l8 = new List<float>(usek);
            while (m8.Count < usek)
            {
                int na = Cti(m, b1, Ramec);
                int ns = Cti(l, b2, Ramec);
                int n = Math.Max(na, ns);
                if (n == 0) break;
                if (na < n) Array.Clear(b1, na, n - na);
                if (ns < n) Array.Clear(b2, ns, n - ns);
                for (int i = 0; i < n; i += 6)
                {
                    m8.Add(b1[i]);
                    l8.Add(b2[i]);
                }
                if (n < Ramec) break;
            }
            // Zpoždění jen z úseků aspoň poloviční délky; kratší ocas na konci se zahodí.
            if (m8.Count < usek / 2) break;
            (int vz, float kor) z = Ozvena.Zpozdeni(m8.ToArray(), l8.ToArray(), m8.Count);
            vystup.Add((od + m8.Count / 2L * 6, z.vz, z.kor));
            od += (long)m8.Count * 6;
            if (m8.Count < usek) break;
        }
        return vystup;
    }

    /// <summary>Přímka zpoždění v čase: <c>D0 + Sklon * t</c> (ve vzorcích 48 kHz).</summary>
    public sealed record Ujizdeni(double D0, double Sklon, int Useku, int NaPrimce)
    {
        public double Zpozdeni(long t) => D0 + Sklon * t;

        /// <summary>Změna zpoždění za <paramref name="n"/> vzorků v milisekundách.</summary>
        public double ZmenaMs(long n) => Sklon * n * 1000.0 / Sr;
    }

    /// <summary>
    /// Přímka zpoždění proložená úseky s korelací aspoň 0,06. Vybere se dvojice úseků, s jejíž
    /// přímkou se v toleranci shoduje nejvíc úseků, a těmi se pak proloží nejmenší čtverce.
    /// Null, když spolehlivých nebo shodných úseků je málo.
    /// </summary>
    public static Ujizdeni? Primka(IReadOnlyList<(long n, int vz, float kor)> useky)
    {
        var k = useky.Where(u => u.kor >= Ozvena.PrahKorelace).ToList();
        if (k.Count < 5) return null;
        const double tol = TolerancePrimkyMs * Sr / 1000;
        List<(long n, int vz, float kor)> nejlepsi = new();
        for (int i = 0; i < k.Count; i++)
            for (int j = i + 1; j < k.Count; j++)
            {
                double s1 = (double)(k[j].vz - k[i].vz) / (k[j].n - k[i].n);
                var shoda = k.Where(u => Math.Abs(u.vz - (k[i].vz + s1 * (u.n - k[i].n))) <= tol).ToList();
                if (shoda.Count > nejlepsi.Count) nejlepsi = shoda;
            }
        if (nejlepsi.Count < Math.Max(5, 0.6 * k.Count) || nejlepsi.Count < 0.3 * useky.Count) return null;
        double pp = nejlepsi.Average(u => (double)u.n), pv = nejlepsi.Average(u => (double)u.vz);
        double pv2 = nejlepsi.Sum(u => (u.n - pp) * (u.n - pp));
        double sklon = pv2 > 0 ? nejlepsi.Sum(u => (double)(u.n - pp) * (u.vz - pv)) / pv2 : 0;
        return new Ujizdeni(pv - sklon * pp, sklon, useky.Count, nejlepsi.Count);
    }

    /// <summary>Vyplatí se narovnávat, když se zpoždění za <paramref name="n"/> vzorků změní aspoň o <see cref="MinUjizdeniMs"/>.</summary>
    public static bool Srovnat(Ujizdeni? u, long n) => u != null && Math.Abs(u.ZmenaMs(n)) >= MinUjizdeniMs;

    /// <summary>Narovná pole v paměti podle sklonu ujíždění (lineární interpolace).</summary>
    public static float[] NarovnejPole(float[] x, Ujizdeni u)
    {
        var y = new float[x.Length];
        for (long i = 0; i < x.Length; i++)
            y[i] = Vzorek(x, i - u.Sklon * i);
        return y;
    }

    private static float Vzorek(float[] x, double p)
    {
        if (p < 0 || p > x.Length - 1) return 0f;
        long a = (long)Math.Floor(p);
        double f = p - a;
        if (a + 1 >= x.Length) return x[a];
        return (float)(x[a] * (1 - f) + x[a + 1] * f);
    }

    /// <summary>
    /// Narovná soubor podle sklonu ujíždění a zapíše <paramref name="n"/> vzorků jako 48 kHz mono float.
    /// Čte se postupně; v paměti je jen okno potřebné pro aktuální sekundu.
    /// </summary>
    public static void Narovnej(string vstup, string vystup, Ujizdeni u, long n, CancellationToken ct = default)
    {
        using var r = new WaveFileReader(vstup);
        var p = r.ToSampleProvider();
        using var w = new WaveFileWriter(vystup, WaveFormat.CreateIeeeFloatWaveFormat(Sr, 1));
        var okno = new List<float>();
        long zacatekOkna = 0;
        bool konec = false;
        var cteni = new float[Sr];
        var buf = new float[Sr];
        for (long i = 0; i < n; i += Sr)
        {
            ct.ThrowIfCancellationRequested();
            int pocet = (int)Math.Min(Sr, n - i);
            double z1 = i - u.Sklon * i, z2 = (i + pocet) - u.Sklon * (i + pocet);
            long od = (long)Math.Floor(Math.Max(0, Math.Min(z1, z2))) - 1;
            long doKam = (long)Math.Ceiling(Math.Max(z1, z2)) + 2;
            if (od > zacatekOkna)
            {
                int zahodit = (int)Math.Min(okno.Count, od - zacatekOkna);
                okno.RemoveRange(0, zahodit);
                zacatekOkna += zahodit;
            }
            while (!konec && zacatekOkna + okno.Count < doKam)
            {
                int nacteno = Cti(p, cteni, cteni.Length);
                if (nacteno == 0) { konec = true; break; }
                okno.AddRange(cteni.AsSpan(0, nacteno).ToArray());
                if (nacteno < cteni.Length) konec = true;
            }
            for (int j = 0; j < pocet; j++)
            {
                double x = i + j - u.Sklon * (i + j) - zacatekOkna;
                if (x < 0 || x > okno.Count - 1) buf[j] = 0f;
                else
                {
                    int a = (int)Math.Floor(x);
                    double f = x - a;
                    buf[j] = a + 1 < okno.Count ? (float)(okno[a] * (1 - f) + okno[a + 1] * f) : okno[a];
                }
            }
            w.WriteSamples(buf, 0, pocet);
        }
    }

    private static int Cti(ISampleProvider p, float[] buf, int pocet)
    {
        // Read může vrátit míň, než bylo vyžádáno, i když stream ještě nekončí.
        int hotovo = 0;
        while (hotovo < pocet)
        {
            int n = p.Read(buf, hotovo, pocet - hotovo);
            if (n <= 0) break;
            hotovo += n;
        }
        return hotovo;
    }

    /// <summary>RMS a špičky po ramcích a počet vzorků.</summary>
    public sealed record Ramce(double[] Rms, double[] Spicky, long N);

    /// <summary>RMS a špička po ramcích délky <paramref name="F"/> z mono souboru; ramce za koncem souboru jsou ticho.</summary>
    public static Ramce Zmer(string wav, int F, long n = -1, CancellationToken ct = default)
    {
        using var r = new WaveFileReader(wav);
        var provider = r.ToSampleProvider();
        if (provider.WaveFormat.Channels != 1)
            throw new InvalidOperationException($"stopa musí být mono, je {provider.WaveFormat}");
        if (n < 0) n = r.SampleCount;
        var buf = new float[F];
        var rms = new List<double>((int)Math.Min(int.MaxValue, n / F + 1));
        var spicky = new List<double>(rms.Capacity);
        long i = 0;
        bool konec = false;
        while (i < n)
        {
            int pocet = (int)Math.Min(F, n - i);
            int nacteno = 0;
            if (!konec)
            {
                nacteno = Cti(provider, buf, pocet);
                if (nacteno < pocet) konec = true;   // soubor skončil: další ramce jsou ticho
            }
            double s = 0, spici = 0;
            for (int j = 0; j < nacteno; j++)
            {
                s += (double)buf[j] * buf[j];
                float a = Math.Abs(buf[j]);
                if (a > spici) spici = a;
            }
            rms.Add(Math.Sqrt(s / pocet));
            spicky.Add(spici);
            i += pocet;
            if ((rms.Count & 1023) == 0) ct.ThrowIfCancellationRequested();
        }
        return new Ramce(rms.ToArray(), spicky.ToArray(), n);
    }

    /// <summary>RMS v dB, zdola omezené na −180 dB.</summary>
    public static double Db(double rms) => 20 * Math.Log10(Math.Max(rms, 1e-9));

    /// <summary>dB všech ramců s měřítkem z <see cref="MeritkoDF"/>.</summary>
    public static double[] Db(double[] rms, double zisk = 1.0) =>
        rms.Select(x => Db(x * zisk)).ToArray();

    /// <summary>dB ramců délky <paramref name="F"/> přímo ze souboru.</summary>
    public static double[] DbSouboru(string wav, int F, double zisk = 1.0, CancellationToken ct = default) =>
        Db(Zmer(wav, F, ct: ct).Rms, zisk);

    /// <summary>
    /// Zisk, s nímž má RMS nejhlasitějších 30 % ramců −26 dB, omezený tak, aby 99,5. percentil
    /// špiček nepřesáhl 1, a nejvýš 100. Bez signálu vrací vstupní zisk.
    /// </summary>
    public static float MeritkoDF(Ramce r, double zisk = 1.0)
    {
        if (r.Rms.Length == 0) return (float)zisk;
        var serazene = r.Rms.Select(x => x * zisk).OrderBy(x => x).ToArray();
        var chvosty = serazene.Skip((int)(serazene.Length * 0.7)).ToArray();
        double cil = Math.Sqrt(chvosty.Sum(x => x * x) / chvosty.Length);
        if (cil < 1e-7) return (float)zisk;
        var spici = r.Spicky.Select(x => x * zisk).OrderBy(x => x).ToArray();
        double vrsek = spici[Math.Min(spici.Length - 1, (int)(spici.Length * 0.995))];
        return (float)(zisk * Math.Min(100.0, Math.Min(Math.Pow(10, -1.3) / cil, 1.0 / Math.Max(vrsek, 1e-7))));
    }

    /// <summary>12 dB pod 95. percentilem ramců, nejníž −70 dB; pro méně než 50 ramců null.</summary>
    public static double? PrahReci(double[] db)
    {
        if (db.Length < 50) return null;
        var s = db.OrderBy(x => x).ToArray();
        return Math.Max(-70, s[(int)((s.Length - 1) * 0.95)] - 12);
    }

    /// <summary>
    /// Podíl ramců řeči (podle surové stopy a masky), v nichž čistá stopa klesla o víc než 10 dB
    /// pod medián poklesu, a počet posuzovaných ramců.
    /// </summary>
    public static (double cast, int ramcu) ZtracenaRec(double[] cisteDb, double[] surovaDb, Func<int, bool>? maska = null)
    {
        var prah = PrahReci(surovaDb);
        if (prah is not { } p) return (0, 0);
        var pokles = new List<double>();
        for (int i = 0; i < Math.Min(cisteDb.Length, surovaDb.Length); i++)
            if (surovaDb[i] > p && (maska?.Invoke(i) ?? true)) pokles.Add(cisteDb[i] - surovaDb[i]);
        if (pokles.Count < 50) return (0, pokles.Count);
        double med = pokles.OrderBy(x => x).ElementAt(pokles.Count / 2);
        return (pokles.Count(x => x < med - 10) / (double)pokles.Count, pokles.Count);
    }

    /// <summary>
    /// Když strana ztratila víc řeči než <see cref="PojistkaPrah"/>, zkouší postupně mírnější čištění
    /// (bez AEC, mírný deep-filter, bez deep-filter). Krok se přijme, sníží-li ztrátu aspoň o 3 body.
    /// Vrací hlášku, nebo null, když pojistka nebyla potřeba.
    /// </summary>
    public static string? Pojistka(string strana, double ztrata, bool aecBezela, bool maDeepFilter,
        Func<int, double> zkus, Action<int> prijmi, Action<int> zahod)
    {
        if (ztrata <= PojistkaPrah) return null;
        var hlaska = new List<string> { $"{strana} ztratil {ztrata * 100:0} % řeči" };
        foreach (var (krok, pct) in new[] { ("bez AEC", 35), ("mírný deep-filter", 12), ("bez deep-filter", 0) })
        {
            if (pct == 35 && !aecBezela) continue;
            if (pct == 12 && !maDeepFilter) continue;
            double t = zkus(pct);
            if (t < ztrata - 0.03) { prijmi(pct); ztrata = t; hlaska.Add($"{krok} → {t * 100:0} %"); }
            else { zahod(pct); hlaska.Add($"{krok} nepomohlo ({t * 100:0} %)"); }
            if (ztrata <= PojistkaPrah) break;
        }
        return "pojistka: " + string.Join(", ", hlaska);
    }

    /// <summary>
    /// Vyrovná hlasitost dvou stran. Hlas strany je medián ramců nad 95. percentilem − 15 dB (a nad −70 dB),
    /// aby o výši nerozhodovaly pauzy. Tišší strana se zesílí k hlasitější, nejvýš o 10 dB.
    /// </summary>
    public static float[] SrovnejStrany(IReadOnlyList<double[]> db250)
    {
        var jednickove = Enumerable.Repeat(1f, db250.Count).ToArray();
        if (db250.Count != 2) return jednickove;
        double?[] hlasy = new double?[2];
        for (int i = 0; i < 2; i++)
        {
            var s = db250[i].OrderBy(x => x).ToArray();
            if (s.Length == 0) return jednickove;
            double prah = s[(int)((s.Length - 1) * 0.95)] - 15;
            var hlas = s.Where(x => x > prah && x > -70).ToArray();
            hlasy[i] = hlas.Length >= 40 ? hlas[hlas.Length / 2] : null;
        }
        if (hlasy[0] is not { } a || hlasy[1] is not { } b) return jednickove;
        double cil = Math.Max(a, b);
        return new[] { (float)Math.Pow(10, Math.Min(10, cil - a) / 20), (float)Math.Pow(10, Math.Min(10, cil - b) / 20) };
    }

    /// <summary>
    /// Odhad přesahu klienta z reproduktoru do mikrofonu. Je-li přesah velký, vrací obálku tlumení
    /// mikrofonu po ramcích: kde mluví klient a mikrofon nad přesah nevyčnívá, mikrofon se ztlumí.
    /// </summary>
    public static (float[]? presah, string hlaska) PresakDoMikrofonu(double[] m, double[] s)
    {
        int N = Math.Min(m.Length, s.Length);
        if (N == 0) return (null, "přesah: klient mluví < 10 s");
        var sOs = s.Take(N).OrderBy(x => x).ToArray();
        double prahS = Math.Max(-60, sOs[(int)((N - 1) * 0.95)] - 20);
        var kdeS = Enumerable.Range(0, N).Where(i => s[i] > prahS).ToArray();
        if (kdeS.Length < 1000) return (null, "přesah: klient mluví < 10 s");
        double prisp = kdeS.Select(i => m[i] - s[i]).OrderBy(x => x).ElementAt(kdeS.Length * 9 / 10);
        double klient = kdeS.Select(i => s[i]).OrderBy(x => x).ElementAt(kdeS.Length / 2);
        var kde = Enumerable.Range(0, N).Where(i => s[i] < prahS - 10).Select(i => (double)m[i]).OrderBy(x => x).ToArray();
        if (kde.Length < 500) return (null, "přesah: mikrofon sám < 5 s");
        double dole = kde[(int)((kde.Length - 1) * 0.9)];
        double slaba = dole - (klient + prisp);
        if (slaba >= 25) return (null, $"reproduktor, přesah malý ({slaba:0} dB pod hlasem)");
        var tlum = new float[N];
        double obalka = 1, cas = 1 - Math.Exp(-1.0 / 3);
        for (int i = 0; i < N; i++)
        {
            double cil = s[i] > prahS - 10
                ? ( (m[i] - (s[i] + prisp)) >= 9 ? 1.0
                  : (m[i] - (s[i] + prisp)) <= 3 ? 0.05
                  : Math.Pow(10, (-26 + ((m[i] - (s[i] + prisp)) - 3) / 6 * 26) / 20) )
                : (m[i] > dole - 20 ? 1.0 : obalka);
            obalka = cil > obalka ? cil : obalka + (cil - obalka) * cas;
            tlum[i] = (float)obalka;
        }
        double ztlum = tlum.Count(x => x < 0.5) / 100.0;
        return (tlum, $"reproduktor (klient v mikrofonu jen {slaba:0} dB pod hlasem), mikrofon ztlumen {ztlum:0} s");
    }

    public static float Mezi(float[] t, int R, long i)
    {
        double d = (i - R / 2.0) / R;
        int a = (int)Math.Clamp(Math.Floor(d), 0, t.Length - 1), b = Math.Min(t.Length - 1, a + 1);
        float f = (float)Math.Clamp(d - a, 0, 1);
        return t[a] * (1 - f) + t[b] * f;
    }

    /// <summary>
    /// Zapíše stopu vynásobenou ziskem a případně obálkou <paramref name="tlumeni"/> (ramce
    /// <see cref="PresakRamec"/>) jako 48 kHz mono float; chybějící konec doplní do délky
    /// <paramref name="n"/> tichem.
    /// </summary>
    public static void Zapis(string vstup, string vystup, float zisk, float[]? tlumeni,
        long n, CancellationToken ct = default)
    {
        using var r1 = new WaveFileReader(vstup);
        var p = r1.ToSampleProvider();
        using var w = new WaveFileWriter(vystup, WaveFormat.CreateIeeeFloatWaveFormat(Sr, 1));
        var buf = new float[Sr];
        long i = 0;
        bool konec = false;
        while (i < n)
        {
            ct.ThrowIfCancellationRequested();
            int pocet = (int)Math.Min(buf.Length, n - i);
            int nacteno = 0;
            if (!konec)
            {
                nacteno = Cti(p, buf, pocet);
                if (nacteno < pocet) konec = true;
            }
            Array.Clear(buf, nacteno, pocet - nacteno);
            for (int j = 0; j < pocet; j++) buf[j] *= tlumeni != null
                ? zisk * Mezi(tlumeni, CisteniStran.PresakRamec, i + j) : zisk;
            w.WriteSamples(buf, 0, pocet);
            i += pocet;
        }
    }

    /// <summary>Totéž jako <see cref="Zapis"/> nad polem v paměti.</summary>
    public static float[] Pouzij(float[] x, float zisk, float[]? tlumeni)
    {
        var y = new float[x.Length];
        for (int i = 0; i < x.Length; i++) 
            y[i] = x[i] * (tlumeni != null ? zisk * Mezi(tlumeni, CisteniStran.PresakRamec, i) : zisk);
        return y;
    }

    /// <summary>Hladiny dB ramců délky <paramref name="F"/> z pole vzorků.</summary>
    public static double[] DbPole(float[] x, int F, double zisk = 1.0)
    {
        var db = new double[(x.Length + F - 1) / F];
        for (int i = 0; i < db.Length; i++)
        {
            int a = i * F, b = Math.Min(x.Length, a + F);
            double s = 0;
            for (int j = a; j < b; j++) s += (double)x[j] * x[j];
            db[i] = Db(Math.Sqrt(s / (b - a)) * zisk);
        }
        return db;
    }
}
