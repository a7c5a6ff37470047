using NAudio.Wave;

namespace MelraLin.Jadro.Tests;

public class PrevodVzorkuTests
{
    [Fact]
    public void Cte_pcm16_i_ieee_float_jen_do_poctu_bajtu()
    {
        byte[] pcm = [0x00, 0x40, 0x00, 0x80, 0xFF, 0x7F, 0x34, 0x12];
        Assert.Equal(new[] { 0.5f, -1f, 32767 / 32768f }, PrevodVzorku.NaFloat(pcm, 6, new WaveFormat(48000, 16, 1)));

        byte[] fl = [.. BitConverter.GetBytes(0.25f), .. BitConverter.GetBytes(-0.75f)];
        // WASAPI dává obvykle Extensible se SubFormat IEEE float.
        var stereo = PrevodVzorku.NaFloat(fl, 8, new WaveFormatExtensible(48000, 32, 2));
        Assert.Equal(new[] { 0.25f, -0.75f }, stereo);
        Assert.Equal(new[] { -0.25f }, PrevodVzorku.Prumer(stereo, 2));
        Assert.Equal(stereo, PrevodVzorku.NaFloat(fl, 8, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
    }
}
