using System.Text.Json;

namespace MelraLin.Jadro;

/// <summary>Vlna záznamu v 600 úsecích a rozlišení mluvčích podle stop mikrofonu a systému.</summary>
public static class VlnaMluvci
{
    public const int Useku = 600;

    /// <summary>Pod touto srovnanou hodnotou druhá stopa v úseku nemluví.</summary>
    public const float PrahDruhe = 0.15f;

    /// <summary>Srovná hodnoty do 0–1: podlaha je 10. percentil, strop 95. percentil v okně kolem
    /// úseku, nejméně šestina 98. percentilu celku a dvojnásobek podlahy.</summary>
    public static float[] Srovnej(IReadOnlyList<float> m, int okno)
    {
        float Pct(IEnumerable<float> x, float p)
        {
            var s = x.OrderBy(v => v).ToArray();
            return s.Length != 0 ? s[Math.Min(s.Length - 1, (int)(s.Length * p))] : 0f;
        }

        int n = m.Count;
        if (n == 0) return [];
        float podlaha = Pct(m, 0.10f);
        float g = Math.Max(Pct(m, 0.98f), 0.0001f);
        var r = new float[n];
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - okno), hi = Math.Min(n, i + okno + 1);
            float strop = Math.Max(Math.Max(Pct(m.Skip(lo).Take(hi - lo), 0.95f), g / 6f), Math.Max(podlaha * 2f, 0.0001f));
            r[i] = Math.Min(1f, Math.Max(0f, (m[i] - podlaha) / Math.Max(strop - podlaha, 1e-6f)));
        }
        return r;
    }

    /// <summary>Vlna (600 čísel 0–1) ze stop mikrofonu a systému, případně z mixu; <c>null</c>, není-li
    /// z čeho počítat nebo je záznam kratší než půl vteřiny. Jsou-li obě stopy, určí pro každý úsek
    /// mluvčího (0 mikrofon, 1 systém). Mix, je-li zvlášť, vlnu doladí po mluvčích.</summary>
    public static Vysledek? Spocitej(float[]? mic, float[]? sys, float[]? mix, double delka)
    {
        var mereni = new List<float[]>();
        if (mic != null && mic.Length == Useku) mereni.Add(mic);
        if (sys != null && sys.Length == Useku) mereni.Add(sys);
        var dva = mereni.Count == 2;
        if (mereni.Count == 0 && mix is { Length: Useku }) mereni.Add(mix);
        if (mereni.Count == 0 || delka <= 0.5) return null;
        int okno = Math.Max(Useku / 12, (int)(180.0 / (delka / Useku)));
        var mluvci = new byte[Useku];
        float[] vlna = new float[Useku];
        if (dva)
        {
            float[] druha = Srovnej(mereni[1], okno);
            var volne = Enumerable.Range(0, Useku).Where(i => druha[i] < PrahDruhe).ToList();
            float[] prvni = Srovnej(volne.Select(i => mereni[0][i]).ToList(), Math.Max(1, okno * volne.Count / Useku));
            for (int i = 0; i < Useku; i++) { mluvci[i] = 1; vlna[i] = druha[i]; }
            for (int k = 0; k < volne.Count; k++)
            {
                int i = volne[k];
                if (prvni[k] > druha[i]) { mluvci[i] = 0; vlna[i] = prvni[k]; }
            }
        }
        else vlna = Srovnej(mereni[0], okno);
        if (mix is { Length: Useku } && mix != mereni[0])
        {
            for (int mluv = 0; mluv < (dva ? 2 : 1); mluv++)
            {
                var idx = Enumerable.Range(0, Useku).Where(i => !dva || mluvci[i] == mluv).ToList();
                if (idx.Count == 0) continue;
                float[] m = Srovnej(idx.Select(i => mix[i]).ToList(), Math.Max(1, okno * idx.Count / Useku));
                for (int k = 0; k < idx.Count; k++) { int i = idx[k]; vlna[i] = Math.Min(m[k], vlna[i] * 2f + 0.05f); }
            }
        }
        return new Vysledek([.. vlna.Select(x => (float)(Math.Round(Math.Pow(Math.Max(0f, x), 1.6) * 1000) / 1000))],
                            dva ? mluvci : null, delka);
    }

    /// <summary>Vlna (600 čísel 0–1), mluvčí po úsecích (jen jsou-li obě stopy) a délka záznamu.</summary>
    public sealed record Vysledek(float[] Hodnoty, byte[]? Mluvci, double Delka);

    /// <summary>Průběžně počítá RMS vzorků v 600 stejně dlouhých úsecích.</summary>
    public sealed class Rms
    {
        private readonly double naUsek;
        private long i = 0;
        private readonly double[] soucet = new double[Useku];
        private readonly long[] pocet = new long[Useku];
        public Rms(long celkemVzorku) => naUsek = Math.Max(1L, celkemVzorku) / (double)Useku;
        public void Pridej(ReadOnlySpan<float> v)
        {
            foreach (var x in v)
            {
                int k = (int)Math.Min(Useku - 1, i / naUsek);
                soucet[k] += x * x; pocet[k]++; i++;
            }
        }
        public float[] Hodnoty() => [..Enumerable.Range(0, Useku).Select(k => pocet[k] > 0 ? (float)Math.Sqrt(soucet[k] / pocet[k]) : 0f)];
    }

    /// <summary>Uložené RMS stopy mikrofonu a systému s délkou záznamu (JSON).</summary>
    public sealed class Stopy
    {
        public double Delka { get; set; }
        public float[]? Mic { get; set; }
        public float[]? Sys { get; set; }
        public static Stopy? Nacti(string soubor)
        { try { return File.Exists(soubor) ? JsonSerializer.Deserialize<Stopy>(File.ReadAllText(soubor)) : null; } catch (Exception) { return null; } }
        public void Uloz(string soubor)
        { try { File.WriteAllText(soubor + ".tmp", JsonSerializer.Serialize(this)); File.Move(soubor + ".tmp", soubor, true); } catch (Exception) { } }
    }
}
