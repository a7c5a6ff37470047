using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using MelraLin.Jadro;

namespace MelraLin.Zvuk;

/// <summary>
/// Nahrávání schůzky do její složky: mikrofon do <c>mic.wav</c>, zvuk počítače (loopback)
/// do <c>system.wav</c>, obojí mono 16 bitů při frekvenci zařízení. Obě stopy se drží
/// hodin nahrávky; počítač v tichu nic neposílá, proto se stopy dorovnávají tichem.
/// </summary>
internal sealed class NahravacSchuzky : IDisposable
{
    /// <summary>Jedna stopa: zařízení, soubor a kolik vzorků se do něj zapsalo.</summary>
    private sealed class Stopa
    {
        public Stopa(bool pocitac) => Pocitac = pocitac;
        public bool Pocitac { get; }
        public int Cislo => Pocitac ? 1 : 0;
        public string Soubor => Pocitac ? "system.wav" : "mic.wav";
        public string Popis => Pocitac ? "zvuk počítače" : "mikrofon";
        public WasapiCapture? Cap;
        public WaveFileWriter? Zapisovac;
        public SrovnaniHodin Srovnani = new(48000);
        public int F = 48000;
        public long Zapsano;
    }

    private readonly object zamek = new();
    private readonly Stopwatch hodiny = new();
    private readonly Stopa mic = new(false), pocitac = new(true);
    private readonly VyberKanalu kanal = new();
    private readonly AnalyzaPasem pasma = new();
    private System.Threading.Timer? pumpa;
    private bool konec;
    private int tiku;

    public string Slozka { get; }

    /// <summary>Délka nahrávky bez pauz.</summary>
    public TimeSpan Delka => hodiny.Elapsed;

    /// <summary>Hlasitost mikrofonu, 0..1.</summary>
    public float Uroven { get; private set; }

    /// <summary>Pásma mikrofonu pro panel lišty; null, když nic nepřišlo.</summary>
    public double[]? Pasma() => pasma.Pasma();

    /// <summary>Kam se předávají zapsané bloky obou stop (0 mikrofon, 1 počítač) pro živý přepis.</summary>
    public BlokZvuku? Zivy { get; set; }

    public bool Pozastaveno { get; private set; }

    private NahravacSchuzky(string slozka) => Slozka = slozka;

    /// <summary>
    /// Založí složku schůzky s metadaty, organizací a odkazem na schůzku a spustí nahrávání.
    /// Když nejde spustit mikrofon, složka se smaže a výjimka se předá dál.
    /// </summary>
    public static NahravacSchuzky Spust(string slozkaSchuzek, Jadro.Nastaveni n, Jadro.SnimekHovoru? snimek, Jadro.DruhHovoru druh)
    {
        var ted = DateTime.Now;
        var id = Formaty.IdNahravky(ted);
        var slozka = Path.Combine(slozkaSchuzek, id);
        Directory.CreateDirectory(slozka);
        var r = new NahravacSchuzky(slozka);
        try
        {
            new MetadataSchuzky
            {
                Id = id,
                Zacatek = ted.ToUniversalTime().ToString("o"),
                Stav = "recording",
                Soukroma = n.SoukromeNahravani
            }.Uloz(slozka);
            OrgNahravky.Zapamatuj(slozka, n.AktivniOrg);
            if (snimek is not null)
                OdkazSchuzky.Zapamatuj(slozka, RozpoznaniHovoru.Odkaz(snimek, druh));
            r.Zacni();
        }
        catch
        {
            r.Uvolni();
            try { Directory.Delete(slozka, true); } catch { }
            throw;
        }
        return r;
    }

    private void Zacni()
    {
        Otevri(mic);
        try { Otevri(pocitac); }
        catch (Exception e)
        {
            // Bez zvuku počítače má schůzka smysl: stopa zůstane tichá.
            pocitac.Cap?.Dispose(); pocitac.Cap = null;
            Uloziste.Zapis($"schůzka: zvuk počítače nejde nahrávat ({e.Message}), stopa bude tichá");
        }
        foreach (var s in new[] { mic, pocitac })
        {
            s.Srovnani = new SrovnaniHodin(s.F);
            s.Zapisovac = new WaveFileWriter(Path.Combine(Slozka, s.Soubor), new WaveFormat(s.F, 16, 1));
        }
        lock (zamek) hodiny.Start();
        mic.Cap!.StartRecording();
        try { pocitac.Cap?.StartRecording(); }
        catch (Exception e)
        {
            var c = pocitac.Cap; pocitac.Cap = null;
            c?.Dispose();
            Uloziste.Zapis($"schůzka: zvuk počítače nejde spustit ({e.Message}), stopa bude tichá");
        }
        pumpa = new System.Threading.Timer(_ => DoplnTicho(), null, 100, 100);
    }

    private void Otevri(Stopa s)
    {
        using var enumer = new MMDeviceEnumerator();
        var dev = enumer.GetDefaultAudioEndpoint(s.Pocitac ? DataFlow.Render : DataFlow.Capture, Role.Console);
        WasapiCapture c = s.Pocitac ? new WasapiLoopbackCapture(dev) : new WasapiCapture(dev);
        s.Cap = c;
        s.F = c.WaveFormat.SampleRate;
        c.DataAvailable += (_, e) => Prijmi(s, c, e);
        c.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null) Uloziste.Zapis($"schůzka: {s.Popis}: {e.Exception.Message}");
        };
        Uloziste.Zapis($"schůzka: {s.Popis}: {dev.FriendlyName}, {c.WaveFormat}");
    }

    private void Prijmi(Stopa s, WasapiCapture c, WaveInEventArgs e)
    {
        try
        {
            var vzorky = PrevodVzorku.NaFloat(e.Buffer, e.BytesRecorded, c.WaveFormat);
            float[] mono;
            if (s.Pocitac)
                mono = PrevodVzorku.Prumer(vzorky, c.WaveFormat.Channels);
            else
            {
                mono = kanal.NaMono(vzorky, c.WaveFormat.Channels, c.WaveFormat.SampleRate);
                Uroven = Wav.Uroven(mono);
                pasma.Pridej(mono, c.WaveFormat.SampleRate, null);
            }
            lock (zamek)
            {
                if (konec || Pozastaveno || c != s.Cap) return;
                long cil = (long)(hodiny.Elapsed.TotalSeconds * s.F);
                var (ticho, data) = s.Srovnani.Zpracuj(mono, c.WaveFormat.SampleRate, cil, s.Zapsano);
                if (ticho > 0) Ticho(s, ticho);
                if (data.Length != 0) Zapis(s, data, data.Length);
            }
        }
        catch (Exception ex)
        {
            Uloziste.Zapis($"schůzka: {s.Popis}: {ex.Message}");
        }
    }

    /// <summary>Když zařízení nic neposílá, stopa se dorovná tichem, aby nezaostávala za hodinami.</summary>
    private void DoplnTicho()
    {
        try
        {
            lock (zamek)
            {
                if (konec || Pozastaveno) return;
                foreach (var s in new[] { mic, pocitac })
                {
                    long chybi = (long)(hodiny.Elapsed.TotalSeconds * s.F) - s.Zapsano - s.F * 3L / 10;
                    if (chybi > 0) Ticho(s, chybi);
                }
                // Hlavička WAV se průběžně obnovuje, aby soubor platil i po pádu.
                if (++tiku % 20 == 0)
                {
                    mic.Zapisovac?.Flush();
                    pocitac.Zapisovac?.Flush();
                }
            }
        }
        catch (Exception e)
        {
            Uloziste.Zapis("schůzka: ticho " + e.Message);
        }
    }

    /// <summary>Obě stopy se doplní tichem přesně k hodinám (při pauze a na konci).</summary>
    private void Dorovnej()
    {
        foreach (var s in new[] { mic, pocitac })
        {
            long chybi = (long)(hodiny.Elapsed.TotalSeconds * s.F) - s.Zapsano;
            if (chybi > 0) Ticho(s, chybi);
        }
    }

    private void Ticho(Stopa s, long pocet)
    {
        while (pocet > 0)
        {
            int kus = (int)Math.Min(pocet, s.F);
            Zapis(s, new float[kus], kus);
            pocet -= kus;
        }
    }

    private void Zapis(Stopa s, float[] v, int pocet)
    {
        try { Zivy?.Invoke(s.Cislo, s.Zapsano, s.F, v, 0, pocet); } catch { }
        var bajty = new byte[pocet * 2];
        for (int i = 0; i < pocet; i++)
        {
            var x = (short)Math.Clamp((int)(v[i] * 32767f), -32768, 32767);
            bajty[2 * i] = (byte)x;
            bajty[2 * i + 1] = (byte)(x >> 8);
        }
        s.Zapisovac!.Write(bajty, 0, bajty.Length);
        s.Zapsano += pocet;
    }

    /// <summary>Pauza: nic se nezapisuje a hodiny stojí.</summary>
    public void Pozastav()
    {
        lock (zamek)
        {
            if (konec || Pozastaveno) return;
            Dorovnej();
            hodiny.Stop();
            Pozastaveno = true;
        }
    }

    public void Pokracuj()
    {
        lock (zamek)
        {
            if (konec || !Pozastaveno) return;
            Pozastaveno = false;
            hodiny.Start();
        }
    }

    /// <summary>Zastaví nahrávání, uzavře stopy a schůzku předá ke zpracování.</summary>
    public void Stop()
    {
        if (!Uvolni()) return;
        MetadataSchuzky.Uprav(Slozka, m => m.Stav = "processing");
        Uloziste.Zapis($"schůzka: konec {Slozka}, {Formaty.Delka(Delka.TotalSeconds)}");
    }

    // Vrací, zda se nahrávání právě ukončilo (false, když už bylo ukončené).
    private bool Uvolni()
    {
        lock (zamek)
        {
            if (konec) return false;
            try { Dorovnej(); }
            catch (Exception e) { Uloziste.Zapis("schůzka: konec stop " + e.Message); }
            konec = true;
            hodiny.Stop();
            foreach (var s in new[] { mic, pocitac })
            {
                try { s.Zapisovac?.Dispose(); }
                catch (Exception e) { Uloziste.Zapis($"schůzka: {s.Soubor}: {e.Message}"); }
                s.Zapisovac = null;
            }
            Uloziste.Zapis($"schůzka: srovnání hodin mikrofonu +{mic.Srovnani.Vlozeno} / -{mic.Srovnani.Vypusteno}, "
                + $"počítače +{pocitac.Srovnani.Vlozeno} / -{pocitac.Srovnani.Vypusteno}, ticho {mic.Srovnani.Ticho} / {pocitac.Srovnani.Ticho} vzorků");
        }
        pumpa?.Dispose();
        // Dispose zachycení čeká na jeho vlákno, proto mimo zámek.
        foreach (var s in new[] { mic, pocitac })
        {
            var c = s.Cap;
            s.Cap = null;
            if (c is null) continue;
            try { c.StopRecording(); } catch { }
            c.Dispose();
        }
        Uroven = 0;
        return true;
    }

    /// <summary>Ukončí nahrávání; neukončené se předá ke zpracování jako po <see cref="Stop"/>.</summary>
    public void Dispose() => Stop();
}
