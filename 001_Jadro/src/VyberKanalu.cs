namespace MelraLin.Jadro;

/// <summary>
/// Mono z vícekanálového mikrofonu: bere se nejsilnější kanál, ne průměr, aby hluchý
/// nebo obráceně pólovaný kanál hlas neztlumil ani nevyrušil.
/// </summary>
public sealed class VyberKanalu
{
    private double[] energie = [];
    private int vybrany;

    /// <summary>Vybraný kanál prokládaných vzorků; jiný se vezme, až je o 3 dB silnější.</summary>
    public float[] NaMono(float[] prokladane, int kanalu, int vzorkovani)
    {
        if (kanalu <= 1) return prokladane;
        if (energie.Length != kanalu)
        {
            energie = new double[kanalu];
            vybrany = 0;
        }
        int n = prokladane.Length / kanalu;
        // Energie kanálů se průměruje zhruba přes půl sekundy.
        double a = Math.Min(1.0, n / (0.5 * Math.Max(1, vzorkovani)));
        for (int c = 0; c < kanalu; c++)
        {
            double s = 0;
            for (int i = 0; i < n; i++) s += prokladane[i * kanalu + c] * prokladane[i * kanalu + c];
            energie[c] += ((n > 0 ? s / n : 0) - energie[c]) * a;
        }
        for (int c = 0; c < kanalu; c++)
        {
            if (energie[c] > 2 * energie[vybrany]) vybrany = c;
        }
        var mono = new float[n];
        for (int i = 0; i < n; i++) mono[i] = prokladane[i * kanalu + vybrany];
        return mono;
    }
}
