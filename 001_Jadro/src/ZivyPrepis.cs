using System.Diagnostics;
using System.Text;

namespace MelraLin.Jadro;

/// <summary>
/// Živý přepis během nahrávání. Stopy mikrofonu (0) a počítače (1) se převzorkují na 16 kHz,
/// položí na společnou časovou osu podle svých pozic a sečtou. Každé kolo se zvuk utne
/// v poslední pauze a kus se přepíše; když model zrovna diktuje, kolo se odloží.
/// Soubor je „## Přepis“ a odstavce „**[mm:ss]** text“, přepisuje se vždy celý.
/// </summary>
public sealed class ZivyPrepis : IDisposable
{
    private const int F = 16000;
    private const int Ramec = F / 100;              // 10 ms
    private const int Pauza = 30;                   // rámců ticha, ve kterých se smí utnout
    private const int Okraj = 20;                   // rámců ticha, které zůstanou kolem řeči
    private const int MaxKus = 30 * F;              // delší kus se utne i bez pauzy
    private const int Zaostava = 2 * F;             // stopa o tolik pozadu se nečeká

    private readonly string soubor;
    private readonly Func<bool> zapnuto, volno;
    private readonly Func<float[], string> prepis;
    private readonly Action<string> log;
    private readonly TimeSpan kolo;
    private readonly object zamek = new();
    private readonly object prepisuje = new();
    private readonly ManualResetEventSlim konec = new();
    private readonly Stopa[] stopy = [new(), new()];
    private readonly List<float> smes = new();
    private long zacatek;                           // vzorek osy, kterým začíná smes
    private readonly List<string> odstavce = new();
    private readonly List<(double MluvaS, double VypocetS, double DoS)> mereni = new();
    private Thread? vlakno;
    private int kol, odlozeno;

    public ZivyPrepis(string soubor, Func<bool> zapnuto, Func<float[], string> prepis, Func<bool> volno, Action<string> log, TimeSpan kolo)
    {
        this.soubor = soubor; this.zapnuto = zapnuto; this.prepis = prepis;
        this.volno = volno; this.log = log; this.kolo = kolo;
    }

    public static string SouborSchuzky(string slozka) => Path.Combine(slozka, "prepis-zivy.md");

    public static string SouborVidea(string video) => video + ".prepis-zivy.md";

    /// <summary>Počet přepsaných kusů.</summary>
    public int Kol => Volatile.Read(ref kol);

    /// <summary>Kolikrát se kolo odložilo, protože model nebyl volný.</summary>
    public int Odlozeno => Volatile.Read(ref odlozeno);

    /// <summary>Po kusech: délka zvuku, doba výpočtu a kam na ose je přepsáno (s).</summary>
    public IReadOnlyList<(double MluvaS, double VypocetS, double DoS)> Mereni
    {
        get { lock (mereni) return mereni.ToArray(); }
    }

    /// <summary>Spustí kola přepisu na pozadí.</summary>
    public void Spust()
    {
        if (vlakno != null) return;
        vlakno = new Thread(Bez) { IsBackground = true, Name = "zivy-prepis" };
        vlakno.Start();
    }

    /// <summary>Vzorky stopy od <paramref name="pozice"/> (ve vzorcích stopy při jejím vzorkování).</summary>
    public void Pridej(int stopa, long pozice, int vzorkovani, ReadOnlySpan<float> data)
    {
        lock (zamek)
        {
            var s = stopy[stopa];
            if (s.Sur.Count > 0 && (vzorkovani != s.Vz || pozice != s.Od + s.Sur.Count)) Preved(s);
            if (s.Sur.Count == 0)
            {
                // Navazuje-li blok na převedené vzorky, ty poslouží jako náběh převzorkování.
                if (vzorkovani != s.Vz || pozice != s.Od) s.Nabeh = [];
                s.Vz = vzorkovani;
                s.Od = pozice;
            }
            foreach (var v in data) s.Sur.Add(v);
            s.Konec = Osa(pozice + data.Length, vzorkovani);
        }
    }

    /// <summary>Zastaví kola a přepíše, co zbývá.</summary>
    public void Dokonci()
    {
        Zastav();
        lock (prepisuje)
        {
            while (!volno()) Thread.Sleep(100);
            if (!zapnuto()) return;
            while (Kolo(vse: true)) { }
        }
    }

    /// <summary>Zastaví kola; soubor zůstane.</summary>
    public void Dispose() => Zastav();

    private void Zastav()
    {
        konec.Set();
        if (vlakno != null && vlakno != Thread.CurrentThread) vlakno.Join();
    }

    private void Bez()
    {
        TimeSpan cekej = kolo;
        while (!konec.Wait(cekej))
        {
            cekej = kolo;
            try
            {
                lock (prepisuje)
                {
                    if (!zapnuto())
                    {
                        Zahod();
                    }
                    else if (!volno())
                    {
                        // Model diktuje: kolo se zkusí brzy znovu.
                        Interlocked.Increment(ref odlozeno);
                        cekej = TimeSpan.FromTicks(Math.Min(kolo.Ticks, TimeSpan.TicksPerSecond));
                    }
                    else
                    {
                        Kolo(vse: false);
                    }
                }
            }
            catch (Exception e)
            {
                log("živý přepis: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Utne zvuk v poslední pauze a kus přepíše. Vrací, zda se něco utnulo;
    /// s <paramref name="vse"/> se bere všechno až do konce.
    /// </summary>
    private bool Kolo(bool vse)
    {
        float[] x;
        long od;
        lock (zamek)
        {
            foreach (var s in stopy) if (s.Sur.Count > 0) Preved(s);
            long hranice = zacatek + smes.Count;
            if (!vse)
            {
                long nej = stopy.Max(s => s.Konec);
                foreach (var s in stopy)
                    if (s.Konec > 0 && s.Konec >= nej - Zaostava) hranice = Math.Min(hranice, s.Konec);
            }
            int n = (int)Math.Clamp(hranice - zacatek, 0, Math.Min(smes.Count, MaxKus + F));
            x = smes.GetRange(0, n).ToArray();
            od = zacatek;
        }
        if (x.Length == 0) return false;
        var hlasite = Hlasite(x);
        int rez = Rez(hlasite, x.Length, vse);
        if (rez <= 0) return false;
        int prvni = Array.IndexOf(hlasite, true, 0, rez / Ramec);
        if (prvni >= 0)
        {
            int posledni = Array.LastIndexOf(hlasite, true, Math.Max(0, (rez - 1) / Ramec));
            int a = Math.Max(0, prvni - Okraj) * Ramec;
            int b = Math.Min(rez, (posledni + 1 + Okraj) * Ramec);
            Prepis(x[a..b], od + a, od + rez);
        }
        lock (zamek)
        {
            smes.RemoveRange(0, rez);
            zacatek += rez;
        }
        return true;
    }

    /// <summary>Kde kus utnout: uprostřed poslední pauzy, jinak celý (vse, nebo delší než MaxKus); 0 = ještě ne.</summary>
    private static int Rez(bool[] hlasite, int delka, bool vse)
    {
        if (vse && delka <= MaxKus) return delka;
        int konec = Math.Min(delka, MaxKus) / Ramec, ticho = 0;
        for (int i = konec - 1; i >= 0; i--)
        {
            if (!hlasite[i])
            {
                ticho++;
                continue;
            }
            if (ticho >= Pauza) return (i + 1 + ticho / 2) * Ramec;
            ticho = 0;
        }
        if (ticho >= Pauza) return ticho / 2 * Ramec;
        return delka >= MaxKus ? MaxKus : 0;
    }

    /// <summary>
    /// Které 10ms rámce nejsou ticho: RMS nad desetinou nejhlasitějšího, nad dvojnásobkem
    /// šumu (desátý percentil) a nad −50 dBFS.
    /// </summary>
    private static bool[] Hlasite(float[] x)
    {
        var rms = new double[(x.Length + Ramec - 1) / Ramec];
        for (int r = 0; r < rms.Length; r++)
        {
            double s = 0;
            int a = r * Ramec, b = Math.Min(x.Length, a + Ramec);
            for (int i = a; i < b; i++) s += x[i] * x[i];
            rms[r] = Math.Sqrt(s / (b - a));
        }
        var serazene = rms.Order().ToArray();
        double prah = Math.Max(0.003, Math.Max(0.1 * serazene[^1], 2 * serazene[serazene.Length / 10]));
        return rms.Select(v => v > prah).ToArray();
    }

    private void Prepis(float[] kus, long od, long doVzorku)
    {
        var hodiny = Stopwatch.StartNew();
        string text;
        try
        {
            text = prepis(kus).Trim();
        }
        catch (Exception e)
        {
            log("živý přepis: " + e.Message);
            return;
        }
        lock (mereni) mereni.Add(((double)kus.Length / F, hodiny.Elapsed.TotalSeconds, (double)doVzorku / F));
        if (text.Length > 0)
        {
            var t = TimeSpan.FromSeconds((double)od / F);
            odstavce.Add($"**[{(int)t.TotalMinutes:00}:{t.Seconds:00}]** {text}");
            Zapis();
        }
        Interlocked.Increment(ref kol);
    }

    /// <summary>Celý soubor znovu, přes .tmp, aby ho šlo kdykoli číst.</summary>
    private void Zapis()
    {
        var sb = new StringBuilder("## Přepis\n");
        foreach (var o in odstavce) sb.Append('\n').Append(o).Append('\n');
        try
        {
            string tmp = soubor + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            File.Move(tmp, soubor, overwrite: true);
        }
        catch (Exception e)
        {
            log("živý přepis: zápis " + e.Message);
        }
    }

    /// <summary>Vypnutý přepis: zvuk se zahodí, aby se nehromadil.</summary>
    private void Zahod()
    {
        lock (zamek)
        {
            foreach (var s in stopy) if (s.Sur.Count > 0) Preved(s);
            zacatek += smes.Count;
            smes.Clear();
        }
    }

    /// <summary>Převzorkuje čekající vzorky stopy a přičte je do směsi na jejich místo na ose.</summary>
    private void Preved(Stopa s)
    {
        float[] vstup = [.. s.Nabeh, .. s.Sur];
        float[] y = Wav.Prevzorkuj(vstup, s.Vz, F);
        long nula = Osa(s.Od - s.Nabeh.Length, s.Vz);
        long a = Osa(s.Od, s.Vz), b = Osa(s.Od + s.Sur.Count, s.Vz);
        for (long i = Math.Max(a, zacatek); i < b; i++)
        {
            long j = i - zacatek;
            while (smes.Count <= j) smes.Add(0);
            long k = i - nula;
            if (k < y.Length) smes[(int)j] += y[k];
        }
        int nabeh = Math.Min(s.Sur.Count + s.Nabeh.Length, s.Vz / 100 + 1);
        s.Nabeh = vstup[^nabeh..];
        s.Od += s.Sur.Count;
        s.Sur.Clear();
    }

    /// <summary>Pozice stopy jako vzorek 16kHz osy.</summary>
    private static long Osa(long pozice, int vzorkovani) => (long)Math.Floor((double)pozice * F / vzorkovani);

    private sealed class Stopa
    {
        public readonly List<float> Sur = new();   // čekající vzorky v původním vzorkování
        public float[] Nabeh = [];                  // poslední převedené vzorky pro náběh filtru
        public long Od;                             // pozice prvního čekajícího vzorku
        public int Vz;
        public long Konec;                          // konec stopy na ose
    }
}
