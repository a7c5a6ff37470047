using SherpaOnnx;

namespace MelraLin.Prepis;

/// <summary>
/// Přepis v počítači modelem sherpa-onnx (NeMo transducer: encoder, decoder, joiner a tokens.txt),
/// řeč se dělí na úseky přes silero VAD. Jeden model slouží diktátu i živému přepisu:
/// k rozpoznávači pouští zámek vždy jen jedno volání.
/// </summary>
internal sealed class LokalniPrepis : IDisposable
{
    private const int Vzorkovani = 16000;

    /// <summary>Silero VAD posuzuje 512 vzorků naráz; po celých oknech se mu zvuk i podává.</summary>
    private const int OknoVad = 512;

    private readonly object zamek = new();
    private readonly OfflineRecognizerConfig nastaveni;
    private readonly string vad;
    private OfflineRecognizer? rozpoznavac;
    private bool konec;

    public LokalniPrepis(Jadro.DefiniceModelu model, string slozka, int vlaken)
    {
        // Názvy souborů dává definice modelu.
        string Soubor(string zacatek) => Path.Combine(slozka, model.Soubory.First(s => s.Nazev.StartsWith(zacatek)).Nazev);

        OfflineRecognizerConfig c = new();
        c.ModelConfig.Transducer.Encoder = Path.Combine(slozka, model.Encoder);
        c.ModelConfig.Transducer.Decoder = Path.Combine(slozka, model.Decoder);
        c.ModelConfig.Transducer.Joiner = Path.Combine(slozka, model.Joiner);
        c.ModelConfig.Tokens = Soubor("tokens");
        c.ModelConfig.NumThreads = vlaken;
        c.ModelConfig.ModelType = "nemo_transducer";
        nastaveni = c;
        vad = Soubor("silero_vad");
    }

    /// <summary>Načte model mimo vlákno okna; když už načtený je, nic nedělá.</summary>
    public Task Nacti() => Task.Run(() =>
    {
        lock (zamek)
        {
            Rozpoznavac();
        }
    });

    /// <summary>Úseky řeči podle VAD: začátek v sekundách a zvuk úseku.</summary>
    public IEnumerable<(double Od, float[] Zvuk)> Useky(float[] zvuk16k)
    {
        VadModelConfig c = new();
        c.SileroVad.Model = vad;
        List<(double Od, float[] Zvuk)> useky = new();
        using VoiceActivityDetector d = new(c, zvuk16k.Length / (float)Vzorkovani + 1);
        for (int od = 0; od < zvuk16k.Length; od += OknoVad)
        {
            d.AcceptWaveform(zvuk16k.AsSpan(od, Math.Min(OknoVad, zvuk16k.Length - od)).ToArray());
        }
        // Řeč až do konce nahrávky se uzavře až tady.
        d.Flush();
        while (!d.IsEmpty())
        {
            SpeechSegment s = d.Front();
            useky.Add((s.Start / (double)Vzorkovani, s.Samples));
            d.Pop();
        }
        return useky;
    }

    /// <summary>Rozdělí zvuk podle VAD, přepíše každý úsek a texty spojí mezerou.</summary>
    public Task<string> Prepis(float[] zvuk16k) => Task.Run(() =>
    {
        List<string> texty = new();
        foreach ((double _, float[] usek) in Useky(zvuk16k))
        {
            string t = PrepisUseku(usek);
            if (t.Length > 0)
            {
                texty.Add(t);
            }
        }
        return string.Join(" ", texty);
    });

    /// <summary>Přepíše jeden úsek celý, bez VAD (živý přepis si úseky stříhá sám).</summary>
    public string PrepisUseku(float[] zvuk16k)
    {
        lock (zamek)
        {
            OfflineRecognizer r = Rozpoznavac();
            if (zvuk16k.Length == 0)
            {
                return "";
            }
            using OfflineStream s = r.CreateStream();
            s.AcceptWaveform(Vzorkovani, zvuk16k);
            r.Decode(s);
            return s.Result.Text.Trim();
        }
    }

    public void Dispose()
    {
        lock (zamek)
        {
            konec = true;
            rozpoznavac?.Dispose();
            rozpoznavac = null;
        }
    }

    /// <summary>Rozpoznávač, napoprvé načtený z disku; volá se pod zámkem.</summary>
    private OfflineRecognizer Rozpoznavac()
    {
        ObjectDisposedException.ThrowIf(konec, this);
        return rozpoznavac ??= new OfflineRecognizer(nastaveni);
    }
}
