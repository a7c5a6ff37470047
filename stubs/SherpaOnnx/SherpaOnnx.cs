// Náhrada (stand-in) balíčku sherpa-onnx pro C#, který tu není k mání. Má jen ty členy, které volá
// MelraLin.Prepis.LokalniPrepis, se stejnými názvy jako skutečné API. Detektor řeči dělí zvuk podle
// energie (ne modelem silero), rozpoznávač řeč rozpoznat neumí a vrací prázdný text.
// Kde je skutečný balíček org.k2fsa.sherpa.onnx k mání, použije se místo téhle knihovny.

namespace SherpaOnnx;

public struct OfflineTransducerModelConfig
{
    public string Encoder;
    public string Decoder;
    public string Joiner;
}

public struct OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer;
    public string Tokens;
    public int NumThreads;
    public string ModelType;
}

public struct OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig;
}

public sealed class OfflineRecognizerResult
{
    internal OfflineRecognizerResult(string text) => Text = text;

    public string Text { get; }
}

/// <summary>Zvuk jednoho přepisu.</summary>
public sealed class OfflineStream : IDisposable
{
    internal readonly List<float> Vzorky = new();
    internal int Vzorkovani;
    internal string Text = "";

    public OfflineRecognizerResult Result => new(Text);

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        if (Vzorky.Count > 0 && sampleRate != Vzorkovani)
        {
            throw new ArgumentException("jiné vzorkování než dosud", nameof(sampleRate));
        }
        Vzorkovani = sampleRate;
        Vzorky.AddRange(samples);
    }

    public void Dispose() => Vzorky.Clear();
}

/// <summary>Rozpoznávač bez akustického modelu: ověří soubory modelu, text nedá žádný.</summary>
public sealed class OfflineRecognizer : IDisposable
{
    private bool konec;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        OfflineModelConfig m = config.ModelConfig;
        foreach (string soubor in new[] { m.Transducer.Encoder, m.Transducer.Decoder, m.Transducer.Joiner, m.Tokens })
        {
            if (!File.Exists(soubor))
            {
                throw new FileNotFoundException("soubor modelu chybí", soubor);
            }
        }
        if (m.ModelType != "nemo_transducer")
        {
            throw new NotSupportedException("náhrada zná jen nemo_transducer: " + m.ModelType);
        }
    }

    public OfflineStream CreateStream()
    {
        ObjectDisposedException.ThrowIf(konec, this);
        return new OfflineStream();
    }

    public void Decode(OfflineStream stream)
    {
        ObjectDisposedException.ThrowIf(konec, this);
        // Bez modelu z řeči nevznikne žádné slovo.
        stream.Text = "";
    }

    public void Dispose() => konec = true;
}

public struct SileroVadModelConfig
{
    public string Model;
}

public struct VadModelConfig
{
    public SileroVadModelConfig SileroVad;
}

public sealed class SpeechSegment
{
    internal SpeechSegment(int start, float[] samples)
    {
        Start = start;
        Samples = samples;
    }

    /// <summary>Začátek úseku ve vzorcích od začátku zvuku.</summary>
    public int Start { get; }

    public float[] Samples { get; }
}

/// <summary>
/// Detektor řeči podle energie: okno 512 vzorků je řeč, když jeho RMS přesáhne práh. Úsek končí
/// po 0,5 s ticha, úseky kratší než 0,25 s se zahodí (jako výchozí nastavení silero VAD).
/// </summary>
public sealed class VoiceActivityDetector : IDisposable
{
    private const int Okno = 512;
    private const float Prah = 0.01f;
    private const int TichoOken = 16;
    private const int NejmeneVzorku = 4000;

    private readonly Queue<SpeechSegment> hotove = new();
    private readonly float[] okno = new float[Okno];
    private readonly List<float> usek = new();
    private int vOkne;
    private int pozice;
    private int zacatek = -1;
    private int ticha;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        if (!File.Exists(config.SileroVad.Model))
        {
            throw new FileNotFoundException("model VAD chybí", config.SileroVad.Model);
        }
        if (bufferSizeInSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bufferSizeInSeconds));
        }
    }

    public void AcceptWaveform(float[] samples)
    {
        foreach (float x in samples)
        {
            okno[vOkne++] = x;
            if (vOkne == Okno)
            {
                Posud(Okno);
            }
        }
    }

    /// <summary>Posoudí i neúplné poslední okno a uzavře rozpracovaný úsek.</summary>
    public void Flush()
    {
        if (vOkne > 0)
        {
            Posud(vOkne);
        }
        if (zacatek >= 0)
        {
            Uzavri();
        }
    }

    public bool IsEmpty() => hotove.Count == 0;

    public SpeechSegment Front() => hotove.Peek();

    public void Pop() => hotove.Dequeue();

    public void Dispose()
    {
        hotove.Clear();
        usek.Clear();
    }

    private void Posud(int n)
    {
        double suma = 0;
        for (int i = 0; i < n; i++)
        {
            suma += okno[i] * okno[i];
        }
        bool rec = Math.Sqrt(suma / n) > Prah;
        if (rec && zacatek < 0)
        {
            zacatek = pozice;
        }
        if (zacatek >= 0)
        {
            usek.AddRange(okno.AsSpan(0, n));
            ticha = rec ? 0 : ticha + n;
            if (ticha >= TichoOken * Okno)
            {
                Uzavri();
            }
        }
        pozice += n;
        vOkne = 0;
    }

    /// <summary>Úsek bez ticha na konci jde do fronty, je-li dost dlouhý.</summary>
    private void Uzavri()
    {
        int delka = usek.Count - ticha;
        if (delka >= NejmeneVzorku)
        {
            hotove.Enqueue(new SpeechSegment(zacatek, usek.GetRange(0, delka).ToArray()));
        }
        usek.Clear();
        zacatek = -1;
        ticha = 0;
    }
}
