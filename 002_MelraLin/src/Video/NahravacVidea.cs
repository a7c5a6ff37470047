using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MelraLin.Jadro;

namespace MelraLin.Video;

/// <summary>
/// Nahrávání obrazovky nebo okna do <c>.mkv</c> přes ffmpeg. Celou obrazovku snímá ffmpeg sám
/// (ddagrab, kde nejde, gdigrab jejího výřezu), okno mu lišta posílá po snímcích BMP rourou;
/// mikrofon a zvuk počítače jdou rourami ze dvou <see cref="StopaVidea"/>. Co ffmpeg za běhu
/// přepnout neumí, začne nový díl (<c>&lt;id&gt;.dilN.mkv</c>); při zastavení se díly spojí do
/// jednoho souboru.
/// </summary>
internal sealed class NahravacVidea : IDisposable
{
    private const int Fps = 15;
    private static readonly TimeSpan Hlidat = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Dobehnout = TimeSpan.FromSeconds(15);

    private readonly string slozka, id, koder;
    private readonly Screen obrazovka;
    // Kroky nahrávání (start, přepnutí, pauza, konec) jdou po jednom.
    private readonly object zamek = new();
    // Běžící díl a čas dílů hotových se mění spolu.
    private readonly object cas = new();
    private readonly List<string> dily = new();
    private readonly JobObject? uloha;
    private readonly System.Threading.Timer hlidac;
    private volatile Dil? dil;
    private TimeSpan hotovo;
    private IntPtr okno;
    private volatile bool pauza;
    private bool konec, vysledek, bezDdagrab;
    private long minulaVelikost;
    private DateTime minulaKontrola = DateTime.UtcNow;

    /// <summary>Video se zastavilo samo (hlídač, nečekaný konec ffmpeg); text je pro uživatele.</summary>
    public event Action<string>? Zastaveno;

    /// <summary>Výsledné video.</summary>
    public string Soubor { get; }

    /// <summary>Nahrávané okno; <see cref="IntPtr.Zero"/> = obrazovka.</summary>
    public IntPtr Okno => Volatile.Read(ref okno);

    /// <summary>Délka nahraného videa bez pauz.</summary>
    public TimeSpan Delka
    {
        get { lock (cas) return hotovo + (dil?.Hodiny.Elapsed ?? TimeSpan.Zero); }
    }

    public bool Pozastaveno => pauza;

    /// <summary>Hlasitost mikrofonu 0..1.</summary>
    public float Uroven => dil?.Mic?.Uroven ?? 0f;

    /// <summary>Pásma mikrofonu pro vlnu panelu; null, když nic nepřichází.</summary>
    public double[]? Pasma() => dil?.Mic?.Pasma.Pasma();

    /// <summary>Kam obě stopy předávají čerstvé vzorky pro živý přepis.</summary>
    public Func<BlokZvuku?> Zivy { get; set; } = () => null;

    private NahravacVidea(string slozka, Screen obrazovka, IntPtr okno, string koder)
    {
        this.slozka = slozka; this.obrazovka = obrazovka; this.okno = okno; this.koder = koder;
        var kdy = DateTime.Now;
        do
        {
            id = Formaty.IdNahravky(kdy);
            kdy = kdy.AddSeconds(1);
        } while (File.Exists(Path.Combine(slozka, id + ".mkv")));
        Soubor = Path.Combine(slozka, id + ".mkv");
        try { uloha = new JobObject(); }
        catch (Exception e) { Uloziste.Zapis("video: úloha pro ffmpeg nejde založit: " + e.Message); }
        hlidac = new System.Threading.Timer(_ => Hlidej(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Začne nahrávat obrazovku, nebo okno <paramref name="okno"/> (není-li nula).</summary>
    public static Task<NahravacVidea> Spust(string slozka, Screen obrazovka, IntPtr okno) => Task.Run(() =>
    {
        var koder = Ffmpeg.Koder();
        Directory.CreateDirectory(slozka);
        var n = new NahravacVidea(slozka, obrazovka, okno, koder);
        try
        {
            lock (n.zamek)
            {
                n.ZacniDil();
                n.hlidac.Change(Hlidat, Timeout.InfiniteTimeSpan);
            }
            Uloziste.Zapis($"video: začátek {n.Soubor} ({obrazovka.DeviceName} {obrazovka.Bounds}, kodér {koder})");
            return n;
        }
        catch
        {
            n.Dispose();
            throw;
        }
    });

    /// <summary>Přepne zdroj: okno, nebo obrazovku (nula).</summary>
    public Task Prepni(IntPtr nove) => Task.Run(() =>
    {
        string? chyba = null;
        lock (zamek)
        {
            if (konec) return;
            var ted = Volatile.Read(ref okno);
            switch (ZdrojVidea.Jak(pauza, dil?.Snimani == Snimani.Okna, ted, nove))
            {
                case PrepnutiZdroje.Hned:
                case PrepnutiZdroje.PoPauze:
                    // Okno přebere zapisovač snímků hned, po pauze ho vezme Pokracuj.
                    Volatile.Write(ref okno, nove);
                    break;
                case PrepnutiZdroje.NovyDil:
                    UkonciDil();
                    Volatile.Write(ref okno, nove);
                    try { ZacniDil(); }
                    catch (Exception e) { chyba = e.Message; }
                    break;
            }
        }
        if (chyba != null) Prerus(chyba);
    });

    /// <summary>Pauza: čas stojí; díl snímaný ffmpegem se ukončí.</summary>
    public Task Pozastav() => Task.Run(() =>
    {
        lock (zamek)
        {
            if (konec || pauza) return;
            pauza = true;
            var d = dil;
            if (d == null) return;
            if (d.Snimani == Snimani.Okna) lock (cas) d.Hodiny.Stop();
            else UkonciDil();
        }
    });

    /// <summary>Konec pauzy: čas běží dál; po ukončeném dílu začne nový.</summary>
    public Task Pokracuj() => Task.Run(() =>
    {
        string? chyba = null;
        lock (zamek)
        {
            if (konec || !pauza) return;
            pauza = false;
            var d = dil;
            if (d != null)
            {
                HlidejOkno();
                lock (cas) d.Hodiny.Start();
            }
            else
            {
                try { ZacniDil(); }
                catch (Exception e) { chyba = e.Message; }
            }
        }
        if (chyba != null) Prerus(chyba);
    });

    /// <summary>Zastaví nahrávání a spojí díly. Vrací, zda vše doběhlo v pořádku.</summary>
    public Task<bool> Stop() => Task.Run(() =>
    {
        lock (zamek)
        {
            Zastav();
            return vysledek;
        }
    });

    /// <summary>Pro zkoušku pádu: zabije ffmpeg bez rozloučení.</summary>
    public void TestZabij()
    {
        try { dil?.Proces?.Kill(true); }
        catch (Exception e) { Uloziste.Zapis("video: zabití ffmpeg " + e.Message); }
    }

    public void Dispose()
    {
        lock (zamek) Zastav();
        hlidac.Dispose();
    }

    /// <summary>Nahrávané okno, a když se mezitím zavřelo, přepnutí na obrazovku.</summary>
    private IntPtr HlidejOkno()
    {
        var h = Volatile.Read(ref okno);
        if (h == IntPtr.Zero || SeznamOken.Existuje(h)) return h;
        if (Interlocked.CompareExchange(ref okno, IntPtr.Zero, h) == h)
            Uloziste.Zapis("video: nahrávané okno se zavřelo, nahrává se obrazovka");
        return Volatile.Read(ref okno);
    }

    /// <summary>Začne díl podle zdroje; volá se pod zámkem a mimo pauzu.</summary>
    private void ZacniDil()
    {
        var h = HlidejOkno();
        int? vystup = h != IntPtr.Zero || bezDdagrab ? null : ObrazovkaVidea.Vystup(obrazovka.DeviceName);
        var s = h != IntPtr.Zero ? Snimani.Okna : vystup != null ? Snimani.Displej : Snimani.Vyrez;
        var cesta = dily.Count == 0 ? Soubor : Path.Combine(slozka, $"{id}.dil{dily.Count}.mkv");
        var posun = (long)Math.Round(Delka.TotalSeconds * PrikazVidea.Frekvence);
        Dil d;
        try { d = Otevri(s, cesta, posun, vystup ?? 0); }
        catch (VideoNejde e) when (s == Snimani.Displej)
        {
            // ddagrab nejde všude (vzdálená plocha, některé grafiky); výřez přes gdigrab ano.
            Uloziste.Zapis("video: ddagrab nejde (" + e.Message + "), obrazovka se snímá výřezem");
            bezDdagrab = true;
            d = Otevri(Snimani.Vyrez, cesta, posun, 0);
        }
        dily.Add(cesta);
        lock (cas) dil = d;
        Uloziste.Zapis($"video: díl {Path.GetFileName(cesta)} ({s}{(h != IntPtr.Zero ? ", okno" : "")})");
    }

    private Dil Otevri(Snimani s, string cesta, long posun, int vystup)
    {
        var d = new Dil(this, s, cesta);
        try
        {
            d.Spust(posun, vystup);
            return d;
        }
        catch
        {
            d.Ukonci(TimeSpan.FromSeconds(3));
            try { File.Delete(cesta); } catch { }
            throw;
        }
    }

    /// <summary>Ukončí běžící díl; jeho čas přejde do hotového.</summary>
    private bool UkonciDil()
    {
        var d = dil;
        if (d == null) return true;
        lock (cas)
        {
            d.Hodiny.Stop();
            hotovo += d.Hodiny.Elapsed;
            dil = null;
        }
        return d.Ukonci(Dobehnout);
    }

    /// <summary>Konec nahrávání pod zámkem: poslední díl, spojení dílů, úloha.</summary>
    private void Zastav()
    {
        if (konec) return;
        konec = true;
        hlidac.Change(Timeout.Infinite, Timeout.Infinite);
        bool ok = UkonciDil();
        ok &= Spoj();
        uloha?.Dispose();
        vysledek = ok && new FileInfo(Soubor) is { Exists: true, Length: > 0 };
        Uloziste.Zapis($"video: konec {Path.GetFileName(Soubor)}, {Delka.TotalSeconds:0.0} s, dílů {dily.Count}" +
            (vysledek ? "" : ", s chybou"));
    }

    /// <summary>Spojí díly do <see cref="Soubor"/>; žádný <c>.dil*</c> nezůstane.</summary>
    private bool Spoj()
    {
        if (dily.Count <= 1) return true;
        var prvni = Path.Combine(slozka, id + ".dil0.mkv");
        var seznam = Path.Combine(slozka, id + ".dily.txt");
        bool ok = false;
        try
        {
            File.Move(Soubor, prvni, true);
            var vstupy = dily.Select((f, i) => i == 0 ? prvni : f)
                .Where(f => new FileInfo(f) is { Exists: true, Length: > 0 }).ToList();
            File.WriteAllLines(seznam, vstupy.Select(f => "file '" + f.Replace("'", @"'\''") + "'"));
            var (kod, vystup) = Ffmpeg.Spust(PrikazVidea.SpojeniDilu(seznam, Soubor), TimeSpan.FromMinutes(30));
            ok = kod == 0 && new FileInfo(Soubor) is { Exists: true, Length: > 0 };
            if (!ok) Uloziste.Zapis($"video: spojení {vstupy.Count} dílů nejde (kód {kod}): {Ffmpeg.Zkrat(vystup)}");
        }
        catch (Exception e) { Uloziste.Zapis("video: spojení dílů " + e.Message); }
        // Když spojení nejde, zůstane aspoň první díl.
        if (!ok && File.Exists(prvni))
        {
            try { File.Move(prvni, Soubor, true); }
            catch (Exception e) { Uloziste.Zapis("video: první díl zpět " + e.Message); }
        }
        foreach (var f in dily.Skip(1).Append(prvni).Append(seznam))
            try { File.Delete(f); } catch { }
        return ok;
    }

    /// <summary>Každé 2 s: nečekaný konec ffmpeg, zavřené okno a <see cref="HlidacVidea"/>.</summary>
    private void Hlidej()
    {
        string? duvod = null;
        lock (zamek)
        {
            if (konec) return;
            try
            {
                HlidejOkno();
                var d = dil;
                if (d?.Proces is { HasExited: true } p)
                {
                    Uloziste.Zapis($"video: ffmpeg nečekaně skončil (kód {p.ExitCode}): {Ffmpeg.Zkrat(d.Chyby())}");
                    duvod = "Nahrávání videa se nečekaně přerušilo. Co se nahrálo, je uložené.";
                }
                else if (!pauza)
                {
                    long velikost = dily.Sum(f => new FileInfo(f) is { Exists: true } fi ? fi.Length : 0);
                    long volno;
                    try { volno = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Soubor))!).AvailableFreeSpace; }
                    catch { volno = -1; }
                    var ted = DateTime.UtcNow;
                    duvod = HlidacVidea.Zkontroluj(volno, velikost, minulaVelikost, (ted - minulaKontrola).TotalSeconds);
                    minulaVelikost = velikost;
                    minulaKontrola = ted;
                }
            }
            catch (Exception e) { Uloziste.Zapis("video: hlídání " + e.Message); }
            if (duvod == null) hlidac.Change(Hlidat, Timeout.InfiniteTimeSpan);
        }
        if (duvod != null) Prerus(duvod);
    }

    /// <summary>Zastaví video kvůli <paramref name="duvod"/> a jednou to ohlásí.</summary>
    private void Prerus(string duvod)
    {
        bool moje;
        lock (zamek)
        {
            moje = !konec;
            if (moje)
            {
                Uloziste.Zapis("video: zastaveno: " + duvod);
                Zastav();
            }
        }
        if (moje) Zastaveno?.Invoke(duvod);
    }

    /// <summary>
    /// Jeden díl videa: jeden běh ffmpeg se dvěma zvukovými stopami a u oken se zapisovačem
    /// snímků. Má vlastní hodiny, které stojí v pauze.
    /// </summary>
    private sealed class Dil
    {
        public readonly Snimani Snimani;
        public readonly Stopwatch Hodiny = new();
        public StopaVidea? Sys, Mic;
        public Process? Proces;
        private readonly NahravacVidea n;
        private readonly string cesta;
        private readonly string jmeno = "melralin-video-" + Guid.NewGuid().ToString("N");
        private readonly ManualResetEventSlim pripojeno = new();
        private readonly CancellationTokenSource zrus = new();
        private readonly System.Text.StringBuilder chyby = new();
        private NamedPipeServerStream? obraz;
        private Thread? snimky;
        private volatile bool konci;
        private int zacal;

        public Dil(NahravacVidea n, Snimani s, string cesta)
        {
            this.n = n; Snimani = s; this.cesta = cesta;
        }

        /// <summary>Spustí ffmpeg a počká, až se připojí ke zvuku; tím se pustí hodiny.</summary>
        public void Spust(long posun, int vystup)
        {
            Sys = new StopaVidea(true, jmeno + "-system", Hodiny, posun);
            Mic = new StopaVidea(false, jmeno + "-mic", Hodiny, posun);
            foreach (var s in new[] { Sys, Mic })
            {
                s.Zivy = () => n.Zivy();
                s.Pripojeno += Pripojeno;
                s.Napoj();
            }
            string? rouraObrazu = null;
            if (Snimani == Snimani.Okna)
            {
                obraz = new NamedPipeServerStream(jmeno + "-obraz", PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1 << 22);
                rouraObrazu = @"\\.\pipe\" + jmeno + "-obraz";
            }
            var b = n.obrazovka.Bounds;
            var prikaz = new PrikazVidea(Snimani, n.koder, b.Width, b.Height, Sys.Cesta, Mic.Cesta, cesta,
                Fps, vystup, b.Left, b.Top, rouraObrazu);

            var psi = new ProcessStartInfo(Ffmpeg.Cesta())
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardError = true, RedirectStandardOutput = true,
            };
            foreach (var a in prikaz.Argumenty()) psi.ArgumentList.Add(a);
            var p = Process.Start(psi) ?? throw new VideoNejde("Nahrávač videa se nespustil.");
            Proces = p;
            try { n.uloha?.Pridej(p); }
            catch (Exception e) { Uloziste.Zapis("video: ffmpeg mimo úlohu: " + e.Message); }
            // Výstupy se čtou průběžně, aby se ffmpeg nezasekl na plné rouře; konec chyb se drží pro log.
            p.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not { } r) return;
                lock (chyby)
                {
                    chyby.AppendLine(r);
                    if (chyby.Length > 8000) chyby.Remove(0, chyby.Length - 4000);
                }
            };
            p.OutputDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            if (obraz != null)
            {
                snimky = new Thread(Snimky) { IsBackground = true, Name = "video-snimky" };
                snimky.Start();
            }

            var limit = Stopwatch.StartNew();
            while (!pripojeno.Wait(100))
            {
                if (p.HasExited)
                {
                    p.WaitForExit();
                    Uloziste.Zapis($"video: ffmpeg ({Snimani}) skončil hned po startu (kód {p.ExitCode}): {Ffmpeg.Zkrat(Chyby())}");
                    throw new VideoNejde("Nahrávání videa se nepodařilo spustit.");
                }
                if (limit.Elapsed > TimeSpan.FromSeconds(20))
                {
                    Uloziste.Zapis($"video: ffmpeg ({Snimani}) se nepřipojil ke zvuku: {Ffmpeg.Zkrat(Chyby())}");
                    throw new VideoNejde("Nahrávač videa neodpovídá.");
                }
            }
        }

        /// <summary>Hodiny dílu se pustí, jakmile se ffmpeg připojí k první stopě.</summary>
        private void Pripojeno()
        {
            if (Interlocked.Exchange(ref zacal, 1) != 0) return;
            lock (n.cas) Hodiny.Start();
            pripojeno.Set();
        }

        public string Chyby()
        {
            lock (chyby) return chyby.ToString().Trim();
        }

        /// <summary>Ukončí díl: <c>q</c> ffmpegu, zavřít roury, počkat, po limitu zabít.
        /// Vrací, zda ffmpeg skončil sám a bez chyby.</summary>
        public bool Ukonci(TimeSpan limit)
        {
            konci = true;
            lock (n.cas) Hodiny.Stop();
            var p = Proces;
            try
            {
                if (p is { HasExited: false })
                {
                    p.StandardInput.Write('q');
                    p.StandardInput.Flush();
                }
            }
            catch { }
            zrus.Cancel();
            // Zavřené roury dají ffmpegu konec vstupů; stopy se zavírají souběžně.
            Task.WaitAll(
                Task.Run(() => Sys?.Dispose()),
                Task.Run(() => Mic?.Dispose()),
                Task.Run(ZavriObraz));
            if (p == null) return false;
            bool ok;
            if (p.WaitForExit((int)limit.TotalMilliseconds))
            {
                p.WaitForExit();
                ok = p.ExitCode == 0;
                if (!ok || Chyby().Length > 0)
                    Uloziste.Zapis($"video: ffmpeg {Path.GetFileName(cesta)} skončil (kód {p.ExitCode}): {Ffmpeg.Zkrat(Chyby())}");
            }
            else
            {
                Uloziste.Zapis($"video: ffmpeg {Path.GetFileName(cesta)} neskončil do {limit.TotalSeconds:0} s, zabíjím ho");
                try { p.Kill(true); } catch { }
                p.WaitForExit(5000);
                ok = false;
            }
            p.Dispose();
            return ok;
        }

        private void ZavriObraz()
        {
            if (obraz == null) return;
            if (snimky != null && !snimky.Join(1000))
            {
                try { obraz.Dispose(); } catch { }
                snimky.Join(2000);
            }
            try { obraz.Dispose(); } catch { }
        }

        /// <summary>Zapisovač snímků okna: v taktu hodin dílu posílá rourou BMP snímky.</summary>
        private void Snimky()
        {
            try
            {
                obraz!.WaitForConnectionAsync(zrus.Token).GetAwaiter().GetResult();
                var b = n.obrazovka.Bounds;
                var (sirka, vyska) = RozmerVidea.Vystup(b.Width, b.Height);
                using var snimek = new SnimekOkna(sirka, vyska);
                long zapsano = 0;
                while (!konci)
                {
                    if (!Hodiny.IsRunning) { Thread.Sleep(20); continue; }
                    int k = TaktSnimku.Zapsat(Hodiny.Elapsed.TotalSeconds, Fps, zapsano);
                    if (k == 0) { Thread.Sleep(5); continue; }
                    var (data, delka) = snimek.Porid(n.HlidejOkno(), b);
                    // Zpožděný zápis se dohání stejným snímkem, aby obraz neujížděl zvuku.
                    for (int i = 0; i < k && !konci; i++) obraz.Write(data, 0, delka);
                    zapsano += k;
                }
            }
            catch (Exception e) when (!konci)
            {
                Uloziste.Zapis("video: snímky okna: " + e.Message);
            }
            catch { }
        }
    }

    /// <summary>
    /// Snímek okna nebo obrazovky jako BMP pro ffmpeg: okno oříznuté na rámeček bez stínu,
    /// zmenšené do rozměru videa (zvětší a doplní ho ffmpeg). Když snímek nejde pořídit
    /// (minimalizované okno), opakuje se poslední.
    /// </summary>
    private sealed class SnimekOkna : IDisposable
    {
        private const uint PW_RENDERFULLCONTENT = 2;
        private readonly int maxSirka, maxVyska;
        private readonly ImageAttributes okraje = new();
        private Bitmap? zdroj, ram;
        private Graphics? kresba;
        private byte[] data;
        private int delka;
        private string? chyba;

        public SnimekOkna(int maxSirka, int maxVyska)
        {
            this.maxSirka = maxSirka; this.maxVyska = maxVyska;
            // Bez zrcadlení na okrajích by zmenšený obraz měl poloprůhledný lem.
            okraje.SetWrapMode(WrapMode.TileFlipXY);
            data = new byte[BmpSnimek.Hlavicka + maxSirka * maxVyska * 4];
            Ram(maxSirka, maxVyska);
            kresba!.Clear(Color.Black);
            Prepis();
        }

        public (byte[] Data, int Delka) Porid(IntPtr okno, Rectangle obrazovka)
        {
            try
            {
                if (okno == IntPtr.Zero) ZObrazovky(obrazovka);
                else if (!SeznamOken.IsIconic(okno)) ZOkna(okno);
                chyba = null;
            }
            catch (Exception e)
            {
                if (e.Message != chyba) Uloziste.Zapis("video: snímek " + e.Message);
                chyba = e.Message;
            }
            return (data, delka);
        }

        private void ZObrazovky(Rectangle b)
        {
            var z = Zdroj(b.Width, b.Height);
            using (var g = Graphics.FromImage(z))
                g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size, CopyPixelOperation.SourceCopy);
            Vloz(z, new Rectangle(0, 0, b.Width, b.Height));
        }

        private void ZOkna(IntPtr h)
        {
            if (!SeznamOken.GetWindowRect(h, out var cele)) return;
            var r = SeznamOken.Ramecek(h);
            int w = cele.Right - cele.Left, v = cele.Bottom - cele.Top;
            if (w <= 0 || v <= 0) return;
            var z = Zdroj(w, v);
            using (var g = Graphics.FromImage(z))
            {
                var hdc = g.GetHdc();
                bool ok;
                try { ok = PrintWindow(h, hdc, PW_RENDERFULLCONTENT); }
                finally { g.ReleaseHdc(hdc); }
                if (!ok) return;
            }
            var vyrez = Rectangle.Intersect(
                new Rectangle(r.Left - cele.Left, r.Top - cele.Top, r.Right - r.Left, r.Bottom - r.Top),
                new Rectangle(0, 0, w, v));
            Vloz(z, vyrez.Width > 0 && vyrez.Height > 0 ? vyrez : new Rectangle(0, 0, w, v));
        }

        private Bitmap Zdroj(int w, int v)
        {
            if (zdroj == null || zdroj.Width != w || zdroj.Height != v)
            {
                zdroj?.Dispose();
                zdroj = new Bitmap(w, v, PixelFormat.Format32bppRgb);
            }
            return zdroj;
        }

        private void Ram(int w, int v)
        {
            if (ram != null && ram.Width == w && ram.Height == v) return;
            kresba?.Dispose();
            ram?.Dispose();
            ram = new Bitmap(w, v, PixelFormat.Format32bppArgb);
            kresba = Graphics.FromImage(ram);
            kresba.CompositingMode = CompositingMode.SourceCopy;
            kresba.InterpolationMode = InterpolationMode.HighQualityBilinear;
            kresba.PixelOffsetMode = PixelOffsetMode.Half;
            delka = BmpSnimek.Hlavicka + w * v * 4;
            if (data.Length < delka) data = new byte[delka];
            BmpSnimek.Zahlavi(w, v).CopyTo(data, 0);
        }

        private void Vloz(Bitmap z, Rectangle vyrez)
        {
            var (w, v) = RozmerVidea.Vejit(vyrez.Width, vyrez.Height, maxSirka, maxVyska);
            Ram(w, v);
            kresba!.DrawImage(z, new Rectangle(0, 0, w, v), vyrez.X, vyrez.Y, vyrez.Width, vyrez.Height,
                GraphicsUnit.Pixel, okraje);
            Prepis();
        }

        /// <summary>Pixely rámu za záhlaví BMP, řádky shora dolů (záhlaví má zápornou výšku).</summary>
        private void Prepis()
        {
            var r = ram!;
            var bd = r.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int radek = r.Width * 4;
                for (int y = 0; y < r.Height; y++)
                    Marshal.Copy(bd.Scan0 + y * bd.Stride, data, BmpSnimek.Hlavicka + y * radek, radek);
            }
            finally { r.UnlockBits(bd); }
        }

        public void Dispose()
        {
            kresba?.Dispose();
            ram?.Dispose();
            zdroj?.Dispose();
            okraje.Dispose();
        }

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint volby);
    }
}
