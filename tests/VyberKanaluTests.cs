namespace MelraLin.Jadro.Tests;

public class VyberKanaluTests
{
    [Fact]
    public void Hluchy_ani_obraceny_kanal_hlas_nevyrusi()
    {
        var hlas = Enumerable.Range(0, 480).Select(i => (float)(0.4 * Math.Sin(2 * Math.PI * 300 * i / 48000))).ToArray();
        foreach (Func<float, float> druhy in new Func<float, float>[] { v => -v, v => 0 })
        {
            var k = new VyberKanalu();
            // Hlas v levém, pak v pravém kanálu; po vteřině se bere ten se hlasem.
            foreach (bool vlevo in new[] { true, false })
            {
                var stereo = hlas.SelectMany(v => vlevo ? new[] { v, druhy(v) } : new[] { druhy(v), v }).ToArray();
                float[] mono = [];
                for (int i = 0; i < 100; i++) mono = k.NaMono(stereo, 2, 48000);
                Assert.Equal(hlas.Select(Math.Abs).Sum(), mono.Select(Math.Abs).Sum(), 0.01);
            }
        }
    }
}
