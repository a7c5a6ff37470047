using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelraLin.Jadro;

/// <summary>Zkouška, zda model správně přepíše kontrolní větu.</summary>
public static class KontrolaPrepisu
{
    /// <summary>Nejmenší shoda s kontrolní větou, aby zkouška prošla.</summary>
    public const double MinShoda = 0.6;

    /// <summary>
    /// Lowercased runs of letters and digits. Punctuation is dropped, and null counts as empty.
    /// </summary>
    public static List<string> Slova(string t) =>
        Regex.Matches((t ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value).ToList();

    /// <summary>Shoda podle nejdelší společné podposloupnosti — odolná, když se jedno slovo utrhne na začátku nebo vpadne.</summary>
    public static double Shoda(string ocekavany, string text)
    {
        var a = Slova(ocekavany);
        var b = Slova(text);
        if (a.Count == 0) return 0;

        var lcs = new int[a.Count + 1, b.Count + 1];
        for (var i = 1; i <= a.Count; i++)
        for (var j = 1; j <= b.Count; j++)
            lcs[i, j] = a[i - 1] == b[j - 1] ? lcs[i - 1, j - 1] + 1 : Math.Max(lcs[i - 1, j], lcs[i, j - 1]);

        // Dividing by the longer list makes extra words count against the score too: 10 expected
        // words, 12 heard and 9 in common gives 9/12 = 0.75.
        return (double)lcs[a.Count, b.Count] / Math.Max(a.Count, b.Count);
    }

    public static bool Prosel(string text) => Shoda(ModelPrepisu.KontrolniText, text) >= MinShoda;
}
