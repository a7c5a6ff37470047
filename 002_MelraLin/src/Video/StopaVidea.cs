/*
 * Captures the default playback device (loopback) or the default microphone as 48 kHz mono 16-bit
 * PCM and streams it to ffmpeg through a named pipe server. The WASAPI callback Prijmi and the 100
 * ms timer DoplnTicho both produce samples under zamek, aligned to the shared Stopwatch so audio
 * keeps pace with the picture. Zapis converts those samples and queues byte chunks. The background
 * thread Zapisuj drains the queue into the pipe once a client connects. Napoj can be called again
 * to switch to the current default device, and Dispose stops capture, the timer and the writer in
 * that order.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using MelraLin.Jadro;

namespace MelraLin.Video;

/// <summary>
/// Jedna zvuková stopa pro videonahrávač. Zvuk se vezme ze zařízení
/// a posílá se přes pojmenovanou rouru
/// do ffmpegu, který to slučuje s obrazem.
/// </summary>
internal sealed class StopaVidea : IDisposable
{
    private readonly bool pocitac;
    public float Uroven { get; private set; }
    public string Nazev { get; }
    public event Action? Pripojeno;
    /// <summary>
    /// Hands PCM byte chunks from Zapis over to the writer thread.
    /// </summary>
    private readonly BlockingCollection<byte[]> fronta = new();
    private readonly object zamek = new();
    private readonly NamedPipeServerStream roura;
    private readonly Thread zapisovac;
    private readonly VyberKanalu kanal = new();
    private readonly SrovnaniHodin srovnani = new(F);
    private readonly System.Threading.Timer pumpa;
    private readonly Stopwatch hodiny;
    private readonly CancellationTokenSource zrus = new();
    private WasapiCapture? cap;
    private long zapsano;
    private long veFronte;   // tolik bajtů je zarovnaných a čeká na zápis do roury
    /// <summary>
    /// The writer thread's exception filter reads this without taking the lock.
    /// </summary>
    private volatile bool konec;
    private const int F = 48000;
    public string Zarizeni { get; private set; } = "žádné";
    public AnalyzaPasem Pasma { get; } = new();

    private readonly long posun;
    /// <summary>Kam se předávají čerstvé vzorky stopy pro živé slučování; bez něj vrací null.</summary>
    public Func<BlokZvuku?> Zivy { get; set; } = () => null;

    public StopaVidea(bool pocitac, string nazevRoury, Stopwatch hodiny, long posun = 0L)
    {
        this.posun = posun; this.pocitac = pocitac; this.hodiny = hodiny; Nazev = nazevRoury;
        // Creates a single-instance outbound pipe with a 1 MiB output buffer, which clients open
        // through Cesta.
        roura = new NamedPipeServerStream(nazevRoury, PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1 << 20);
        zapisovac = new Thread(Zapisuj) { IsBackground = true, Name = "video-" + (pocitac ? "pocitac" : "mic") };
        zapisovac.Start();
        // The first tick comes after 100 ms and then every 100 ms.
        pumpa = new System.Threading.Timer(_ => DoplnTicho(), null, 100, 100);
    }

    public string Cesta => @"\\.\pipe\" + Nazev;

    public void Napoj()
    {
        WasapiCapture? stary;
        lock (zamek) { stary = cap; cap = null; }
        // Dispose zachycení čeká na jeho vlákno, jehož Prijmi bere týž zámek: proto mimo zámek.
        try { stary?.StopRecording(); } catch { }
        stary?.Dispose();
        lock (zamek)
        {
            WasapiCapture? c = null;
            try
            {
                using var enumer = new MMDeviceEnumerator();
                // When pocitac is set, this takes the default render device for loopback;
                // otherwise it takes the default capture device.
                var dev = enumer.GetDefaultAudioEndpoint(pocitac ? DataFlow.Render : DataFlow.Capture, Role.Console);
                Zarizeni = dev.FriendlyName;
                c = pocitac ? new WasapiLoopbackCapture(dev) : new WasapiCapture(dev);
                // The handler captures c, so Prijmi can tell this capture's callbacks from those
                // of a replaced one.
                c.DataAvailable += (_, e) => Prijmi(c, e);
                c.StartRecording();
                cap = c;
                Uloziste.Zapis($"video: {(pocitac ? "zvuk počítače" : "mikrofon")}: {Zarizeni}, {c.WaveFormat}");
            }
            catch (Exception e)
            {
                c?.Dispose();
                // Bez zvukové stopy má i nahrávání obrazu smysl: vezme se to jako tiché, nicméně nic se nezastaví.
                Zarizeni = "žádné";
                Uloziste.Zapis($"video: {(pocitac ? "zvuk počítače" : "mikrofon")} nejde nahrávat ({e.Message}), stopa bude tichá");
            }
        }
    }

    private void Prijmi(WasapiCapture c, WaveInEventArgs e)
    {
        try
        {
            var vzorky = PrevodVzorku.NaFloat(e.Buffer, e.BytesRecorded, c.WaveFormat);
            // Loopback audio is averaged across its channels, while microphone audio goes through
            // kanal.NaMono.
            var mono = pocitac
                ? PrevodVzorku.Prumer(vzorky, c.WaveFormat.Channels)
                : kanal.NaMono(vzorky, c.WaveFormat.Channels, c.WaveFormat.SampleRate);
            Uroven = Wav.Uroven(mono);
            Pasma.Pridej(mono, c.WaveFormat.SampleRate, null);
            lock (zamek)
            {
                // Drops callbacks from a capture that Napoj has replaced, callbacks after Dispose,
                // and callbacks before the clock starts, so no sample is counted before video time
                // zero.
                if (c != cap || konec || !hodiny.IsRunning) return;
                // This is the target position in samples on the shared clock: 1.5 s elapsed gives
                // 72000. srovnani compares it with zapsano and returns the silence to insert plus
                // the data to write.
                long cil = (long)(hodiny.Elapsed.TotalSeconds * F);
                var (ticho, data) = srovnani.Zpracuj(mono, c.WaveFormat.SampleRate, cil, zapsano);
                // Silence is capped at 480000 samples, which is 10 s, per call.
                if (ticho > 0) Zapis(new float[Math.Min(ticho, 480000L)], 0, (int)Math.Min(ticho, 480000L));
                if (data.Length != 0) Zapis(data, 0, data.Length);
            }
        }
        catch (Exception ex)
        {
            Uloziste.Zapis("video: zvuk " + ex.Message);
        }
    }

    /// <summary>Když zařízení nic neposílá, stopa se dorovná tichem, aby nezaostávala za obrazem.</summary>
    private void DoplnTicho()
    {
        lock (zamek)
        {
            if (konec || !hodiny.IsRunning) return;
            // 14400 samples is 0.3 s, so padding starts only beyond that lag. At 2.0 s elapsed
            // (96000) with 80000 written, 1600 silent samples are added.
            long chybi = (long)(hodiny.Elapsed.TotalSeconds * F) - zapsano - 14400L;
            if (chybi > 0) Zapis(new float[Math.Min(chybi, 480000L)], 0, (int)Math.Min(chybi, 480000L));
        }
    }

    private void Zapis(float[] v, int od, int pocet)
    {
        // The live consumer gets the position offset by posun, with channel 1 for computer sound
        // and 0 for the microphone. Its exceptions are swallowed so they cannot stop recording.
        try { Zivy()?.Invoke(pocitac ? 1 : 0, posun + zapsano, F, v, od, pocet); } catch { }
        // 5760000 bytes is 2880000 samples, or 60 s. Beyond that, samples are not queued, but
        // zapsano still advances so the timeline stays aligned with the clock.
        if (Interlocked.Read(ref veFronte) > 5760000L)
        {
            zapsano += pocet;
            return;
        }
        var bajty = new byte[pocet * 2];
        for (int i = 0; i < pocet; i++)
        {
            // Scales floats by 32767 and clamps the result to 16-bit, then stores it little-endian
            // with the low byte first.
            var s = (short)Math.Clamp((int)(v[od + i] * 32767f), -32768, 32767);
            bajty[2 * i] = (byte)s;
            bajty[2 * i + 1] = (byte)(s >> 8);
        }
        zapsano += pocet;
        Interlocked.Add(ref veFronte, bajty.Length);
        fronta.Add(bajty);
    }

    private void Zapisuj()
    {
        try
        {
            // Blocks until a client opens the pipe, and Dispose cancels this wait through zrus.
            // Chunks queued in the meantime wait in fronta.
            roura.WaitForConnectionAsync(zrus.Token).GetAwaiter().GetResult();
            Pripojeno?.Invoke();
            foreach (var kus in fronta.GetConsumingEnumerable())
            {
                roura.Write(kus, 0, kus.Length);
                // The count drops only after the write, so veFronte counts the bytes still
                // unwritten.
                Interlocked.Add(ref veFronte, -kus.Length);
            }
        }
        catch (Exception e) when (!konec)
        {
            Uloziste.Zapis("video: roura " + Nazev + ": " + e.Message);
        }
        catch { }
    }

    public void Dispose()
    {
        WasapiCapture? c;
        lock (zamek)
        {
            if (!konec)
                Uloziste.Zapis($"video: {(pocitac ? "zvuk počítače" : "mikrofon")}: srovnání hodin +{srovnani.Vlozeno} / -{srovnani.Vypusteno} vzorků, ticho {srovnani.Ticho} vzorků");
            // From here on, Prijmi and DoplnTicho return early, and the writer's errors are no
            // longer logged.
            konec = true;
            c = cap; cap = null;
        }
        // Dispose zachycení čeká na jeho vlákno, jehož Prijmi bere týž zámek: proto mimo zámek.
        try { c?.StopRecording(); } catch { }
        c?.Dispose();
        pumpa.Dispose();
        zrus.Cancel();
        // CompleteAdding ends the consuming loop once the queue is empty. If the writer is still
        // stuck in a write after 1.5 s, disposing the pipe breaks that write.
        fronta.CompleteAdding();
        if (!zapisovac.Join(1500))
        {
            try { roura.Dispose(); } catch { }
            zapisovac.Join(1000);
        }
        try { roura.Dispose(); } catch { }
    }
}
