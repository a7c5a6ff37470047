using NAudio.CoreAudioApi;
using NAudio.Wave;
using MelraLin.Jadro;

namespace MelraLin.Zvuk;

/// <summary>
/// Nahrávání diktátu z výchozího mikrofonu. Vzorky se drží v paměti při frekvenci zařízení
/// a po zastavení se převzorkují na 16 kHz mono: jednou jako WAV pro server, jednou jako
/// vzorky pro místní přepis.
/// </summary>
internal sealed class NahravacDiktatu : IDisposable
{
    private const int F = 16000;
    private readonly object zamek = new();
    private readonly VyberKanalu kanal = new();
    private readonly List<float> mono = new();
    private WasapiCapture? cap;
    private int frekvence;
    private bool konec;

    /// <summary>Hlasitost posledního bloku, 0..1.</summary>
    public float Uroven { get; private set; }

    /// <summary>Spustí nahrávání z výchozího mikrofonu; když mikrofon nejde spustit, vyhodí výjimku.</summary>
    public void Spust()
    {
        if (cap is not null) throw new InvalidOperationException("Diktát se už nahrává.");
        lock (zamek)
        {
            konec = false;
            mono.Clear();
        }
        using var enumer = new MMDeviceEnumerator();
        var dev = enumer.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        var c = new WasapiCapture(dev);
        try
        {
            frekvence = c.WaveFormat.SampleRate;
            c.DataAvailable += (_, e) => Prijmi(c, e);
            c.RecordingStopped += (_, e) =>
            {
                if (e.Exception is not null) Uloziste.Zapis("diktát: mikrofon " + e.Exception.Message);
            };
            c.StartRecording();
        }
        catch
        {
            c.Dispose();
            throw;
        }
        cap = c;
        Uloziste.Zapis($"diktát: mikrofon {dev.FriendlyName}, {c.WaveFormat}");
    }

    private void Prijmi(WasapiCapture c, WaveInEventArgs e)
    {
        try
        {
            var vzorky = PrevodVzorku.NaFloat(e.Buffer, e.BytesRecorded, c.WaveFormat);
            var blok = kanal.NaMono(vzorky, c.WaveFormat.Channels, c.WaveFormat.SampleRate);
            Uroven = Wav.Uroven(blok);
            lock (zamek)
            {
                if (!konec) mono.AddRange(blok);
            }
        }
        catch (Exception ex)
        {
            Uloziste.Zapis("diktát: zvuk " + ex.Message);
        }
    }

    /// <summary>
    /// Zastaví nahrávání. Vrací WAV (16 kHz, mono, 16 bitů), tytéž vzorky jako float a délku v sekundách.
    /// </summary>
    public (byte[] Wav, float[] Vzorky, double Delka) Zastav()
    {
        Uvolni();
        float[] zaznam;
        lock (zamek)
        {
            konec = true;
            zaznam = mono.ToArray();
            mono.Clear();
        }
        var vzorky = frekvence == 0 || zaznam.Length == 0 ? Array.Empty<float>()
            : frekvence == F ? zaznam : Wav.Prevzorkuj(zaznam, frekvence, F);
        for (int i = 0; i < vzorky.Length; i++) vzorky[i] = Math.Clamp(vzorky[i], -1f, 1f);
        var proud = new MemoryStream();
        using (var w = new WaveFileWriter(proud, new WaveFormat(F, 16, 1)))
            w.WriteSamples(vzorky, 0, vzorky.Length);
        return (proud.ToArray(), vzorky, (double)vzorky.Length / F);
    }

    // Dispose zachycení počká na jeho vlákno, takže poslední blok je už přijatý; zámek se přitom nedrží.
    private void Uvolni()
    {
        var c = cap;
        cap = null;
        if (c is not null)
        {
            try { c.StopRecording(); } catch { }
            c.Dispose();
        }
        Uroven = 0;
    }

    /// <summary>Zastaví nahrávání a záznam zahodí.</summary>
    public void Dispose()
    {
        Uvolni();
        lock (zamek)
        {
            konec = true;
            mono.Clear();
        }
    }
}
