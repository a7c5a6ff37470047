namespace MelraLin.Jadro.Tests;

public class ZivyPrepisTests
{
    /// <summary>Tón 500 Hz od..do (s) ve stopě dané délky.</summary>
    static float[] Ton(int vz, double delka, double od, double @do)
    {
        var x = new float[(int)(vz * delka)];
        for (int i = (int)(vz * od); i < (int)(vz * @do); i++) x[i] = (float)(0.3 * Math.Sin(2 * Math.PI * 500 * i / vz));
        return x;
    }

    /// <summary>Obě stopy po 10 ms jako při nahrávání.</summary>
    static void Podej(ZivyPrepis p, float[] mic48, float[] pc441)
    {
        for (int i = 0, j = 0; i < mic48.Length || j < pc441.Length; i += 480, j += 441)
        {
            if (i < mic48.Length) p.Pridej(0, i, 48000, mic48.AsSpan(i, Math.Min(480, mic48.Length - i)));
            if (j < pc441.Length) p.Pridej(1, j, 44100, pc441.AsSpan(j, Math.Min(441, pc441.Length - j)));
        }
    }

    // Přepis vrátí délku kusu v sekundách, takže je vidět, co se kam utnulo.
    static string Delka(float[] x) => $"kus {(x.Length + 8000) / 16000} s";

    static void Cekej(Func<bool> podminka)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!podminka() && sw.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(10);
        Assert.True(podminka());
    }

    [Fact]
    public void Stopy_48_a_44k1_daji_odstavce_s_casem_useku_na_spolecne_ose()
    {
        string soubor = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".md");
        using var p = new ZivyPrepis(soubor, () => true, Delka, () => true, _ => { }, TimeSpan.FromMinutes(1));
        Podej(p, Ton(48000, 70, 2.5, 4.5), Ton(44100, 70, 65.5, 66.5));
        p.Dokonci();
        Assert.Equal("## Přepis\n\n**[00:02]** kus 2 s\n\n**[01:05]** kus 1 s\n", File.ReadAllText(soubor));
        Assert.Equal(2, p.Kol);
        Assert.False(File.Exists(soubor + ".tmp"));
        File.Delete(soubor);
    }

    [Fact]
    public void Kolo_pri_diktovani_se_odlozi_a_Dokonci_prepise_zbytek()
    {
        string soubor = ZivyPrepis.SouborSchuzky(Path.GetTempPath()) + Guid.NewGuid().ToString("N");
        bool volno = false;
        using var p = new ZivyPrepis(soubor, () => true, Delka, () => volno, _ => { }, TimeSpan.FromMilliseconds(20));
        // Druhý úsek řeči trvá až do konce, kola ho tedy neutnou.
        Podej(p, Ton(48000, 5, 1.5, 2.5), Ton(44100, 5, 4, 5));
        p.Spust();
        Cekej(() => p.Odlozeno > 0);
        Assert.Equal(0, p.Kol);
        Assert.False(File.Exists(soubor));
        volno = true;
        Cekej(() => p.Kol == 1);
        Assert.Equal("## Přepis\n\n**[00:01]** kus 1 s\n", File.ReadAllText(soubor));
        p.Dokonci();
        Assert.Equal("## Přepis\n\n**[00:01]** kus 1 s\n\n**[00:03]** kus 1 s\n", File.ReadAllText(soubor));
        Assert.Equal(2, p.Mereni.Count);
        File.Delete(soubor);
    }
}
