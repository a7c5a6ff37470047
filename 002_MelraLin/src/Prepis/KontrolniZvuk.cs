using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MelraLin.Prepis;

/// <summary>Zvuk pro model přepisu: WAV jako mono 16 kHz a kontrolní nahrávka přibalená v exe.</summary>
internal static class KontrolniZvuk
{
    private const int Vzorkovani = 16000;

    /// <summary>Kontrolní věta (<see cref="Jadro.ModelPrepisu.KontrolniText"/>) namluvená českým hlasem espeak-ng.</summary>
    private const string Zdroj = "MelraLin.kontrolni.wav";

    /// <summary>Přečte WAV, převzorkuje na 16 kHz a kanály zprůměruje do mona.</summary>
    public static float[] Cti(Stream wav)
    {
        using WaveFileReader r = new(wav);
        ISampleProvider s = r.ToSampleProvider();
        if (s.WaveFormat.SampleRate != Vzorkovani)
        {
            s = new WdlResamplingSampleProvider(s, Vzorkovani);
        }
        int kanalu = s.WaveFormat.Channels;
        List<float> mono = new();
        float[] blok = new float[Vzorkovani * kanalu];
        int n;
        while ((n = s.Read(blok, 0, blok.Length)) > 0)
        {
            for (int i = 0; i + kanalu <= n; i += kanalu)
            {
                float soucet = 0;
                for (int k = 0; k < kanalu; k++)
                {
                    soucet += blok[i + k];
                }
                mono.Add(soucet / kanalu);
            }
        }
        return mono.ToArray();
    }

    /// <summary>Kontrolní nahrávka z prostředků programu.</summary>
    public static float[] Nacti()
    {
        using Stream wav = typeof(KontrolniZvuk).Assembly.GetManifestResourceStream(Zdroj)
            ?? throw new FileNotFoundException("kontrolní zvuk chybí v programu", Zdroj);
        return Cti(wav);
    }
}
