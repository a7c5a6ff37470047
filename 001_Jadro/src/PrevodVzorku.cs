using NAudio.Dmo;
using NAudio.Wave;

namespace MelraLin.Jadro;

/// <summary>Převod bufferu ze zvukového zařízení na float vzorky.</summary>
public static class PrevodVzorku
{
    /// <summary>
    /// Prvních <paramref name="bajtu"/> bajtů bufferu jako prokládané float vzorky −1..1
    /// (IEEE float 32, PCM 16/24/32; u Extensible rozhoduje SubFormat).
    /// </summary>
    public static float[] NaFloat(byte[] buffer, int bajtu, WaveFormat f)
    {
        bool plovouci = f.Encoding == WaveFormatEncoding.IeeeFloat;
        if (f is WaveFormatExtensible e)
        {
            if (e.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT) plovouci = true;
            else if (e.SubFormat != AudioMediaSubtypes.MEDIASUBTYPE_PCM)
                throw new NotSupportedException("nepodporovaný formát zvuku " + e.SubFormat);
        }
        else if (!plovouci && f.Encoding != WaveFormatEncoding.Pcm)
        {
            throw new NotSupportedException("nepodporovaný formát zvuku " + f.Encoding);
        }
        int b = f.BitsPerSample / 8;
        if (plovouci ? b != 4 : b is < 2 or > 4)
            throw new NotSupportedException($"nepodporovaný formát zvuku {f.BitsPerSample} bitů");
        var v = new float[bajtu / b];
        for (int i = 0, o = 0; i < v.Length; i++, o += b)
        {
            v[i] = plovouci ? BitConverter.ToSingle(buffer, o)
                : b == 2 ? BitConverter.ToInt16(buffer, o) / 32768f
                : b == 3 ? ((buffer[o] << 8 | buffer[o + 1] << 16 | buffer[o + 2] << 24) >> 8) / 8388608f
                : BitConverter.ToInt32(buffer, o) / 2147483648f;
        }
        return v;
    }

    /// <summary>Průměr kanálů prokládaných vzorků (mono).</summary>
    public static float[] Prumer(float[] prokladane, int kanalu)
    {
        if (kanalu <= 1) return prokladane;
        var mono = new float[prokladane.Length / kanalu];
        for (int i = 0; i < mono.Length; i++)
        {
            float s = 0;
            for (int c = 0; c < kanalu; c++) s += prokladane[i * kanalu + c];
            mono[i] = s / kanalu;
        }
        return mono;
    }
}
