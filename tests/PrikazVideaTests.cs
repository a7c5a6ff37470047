namespace MelraLin.Jadro.Tests;

public class PrikazVideaTests
{
    static int Za(List<string> a, string volba) => a.IndexOf(volba) + 1;

    [Fact]
    public void Okna_jdou_rourou_snimku_displej_pres_ddagrab_vyrez_pres_gdigrab()
    {
        var okna = new PrikazVidea(Snimani.Okna, "h264_mf", 1000, 700, "sys", "mic", "v.mkv", RouraObrazu: "obraz").Argumenty();
        Assert.Equal("obraz", okna[okna.IndexOf("bmp_pipe") + 4]);
        Assert.Equal(["-map", "2:v", "-map", "0:a", "-map", "1:a"], okna.Skip(okna.IndexOf("-map")).Take(6));
        Assert.Contains("pad=1000:700", okna[Za(okna, "-vf")]);
        Assert.EndsWith("format=nv12", okna[Za(okna, "-vf")]);
        Assert.Equal(["sys", "mic"], okna.Where((_, i) => i > 0 && okna[i - 1] == "-i").Take(2));
        Assert.Equal("v.mkv", okna[^1]);
        Assert.Throws<ArgumentException>(() => new PrikazVidea(Snimani.Okna, "h264_mf", 1000, 700, "sys", "mic", "v.mkv").Argumenty());

        var displej = new PrikazVidea(Snimani.Displej, "libx264", 0, 0, "sys", "mic", "v.mkv", VystupObrazovky: 1).Argumenty();
        Assert.Equal("ddagrab=output_idx=1:framerate=15:draw_mouse=1", displej[Za(displej, "-i")]);
        Assert.StartsWith("hwdownload,format=bgra,", displej[Za(displej, "-vf")]);
        Assert.EndsWith("format=yuv420p", displej[Za(displej, "-vf")]);
        Assert.Equal(["-map", "0:v", "-map", "1:a", "-map", "2:a"], displej.Skip(displej.IndexOf("-map")).Take(6));
        Assert.DoesNotContain("bmp_pipe", displej);

        var vyrez = new PrikazVidea(Snimani.Vyrez, "libx264", 640, 480, "sys", "mic", "v.mkv", X: -1920, Y: 10).Argumenty();
        Assert.Equal(["gdigrab", "-framerate", "15", "-draw_mouse", "1", "-offset_x", "-1920", "-offset_y", "10", "-video_size", "640x480", "-i", "desktop"],
            vyrez.Skip(vyrez.IndexOf("gdigrab")).Take(13));
    }
}
