using System.Text.RegularExpressions;

namespace MelraLin.Jadro;

/// <summary>
/// Lidské opravy přepisu a z nich se učící osobní slovník.
/// </summary>
public static class Slovnik
{
    /// <summary>Znaky, které se při učení ořezávají z okrajů slov a frází.</summary>
    private static readonly char[] Interpunkce = ".,;:!?\"\'()[]{}–-…„“".ToCharArray();

    /// <summary>Přidá (nebo nahradí) pravidlo ve slovníku.</summary>
    public static List<Oprava> Pridej(IEnumerable<Oprava> pravidla, string z, string na)
    {
        z = z.Trim();
        na = na.Trim();
        var nove = pravidla.ToList();
        if (z.Length == 0 || na.Length == 0 || string.Equals(z, na, StringComparison.OrdinalIgnoreCase))
            return nove;

        nove.RemoveAll(o => o.Klic == z.ToLowerInvariant());
        nove.Add(new Oprava(z, na));
        return nove;
    }

    /// <summary>
    /// Opraví text: každou naučenou frázi nahradí celými slovy, bez ohledu na velikost písmen.
    /// </summary>
    public static string Oprav(string text, IEnumerable<Oprava> pravidla)
    {
        var opraveny = text;
        // Nejdřív delší fráze – aby je kratší pravidla nerozbila.
        foreach (var o in pravidla.OrderByDescending(p => p.Z.Length))
        {
            var slova = o.Z.Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries)
                           .Select(Regex.Escape).ToArray();
            if (slova.Length == 0) continue;
            var rx = new Regex(@"(?<![\p{L}\p{N}])" + string.Join(@"\s+", slova) + @"(?![\p{L}\p{N}])",
                               RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            opraveny = rx.Replace(opraveny, m =>
            {
                // Když fráze začínala velkým písmenem, nahrazení taky drž.
                var kus = o.Na;
                if (m.Value.Length > 0 && char.IsUpper(m.Value[0]) && kus.Length > 0 && char.IsLower(kus[0]))
                    kus = char.ToUpper(kus[0]) + kus[1..];
                return kus;
            });
        }
        return opraveny;
    }

    /// <summary>
    /// Z páru původní / opravený text vytáhne, co se má přidat do slovníku.
    /// Porovnává se po slovech, ne po znacích.
    /// </summary>
    public static List<Oprava> NaucSeZOpravy(string puvodni, string opraveny)
    {
        string Klic(string s) => s.ToLowerInvariant().Trim(Interpunkce);

        var a = puvodni.Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries);
        var b = opraveny.Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries);

        // Nejdelší společná podposloupnost slov.
        int n = a.Length, m = b.Length;
        var t = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                t[i, j] = Klic(a[i]) == Klic(b[j]) ? t[i + 1, j + 1] + 1 : System.Math.Max(t[i + 1, j], t[i, j + 1]);

        var vysledek = new List<Oprava>();
        var chtelo = new List<string>();
        var melo = new List<string>();
        void Uzavri()
        {
            var z = string.Join(' ', chtelo).Trim(Interpunkce);
            var na = string.Join(' ', melo).Trim(Interpunkce);
            if (z.Length > 0 && na.Length > 0 && !string.Equals(z, na, StringComparison.OrdinalIgnoreCase))
                vysledek.Add(new Oprava(z, na));
            chtelo.Clear();
            melo.Clear();
        }

        int x = 0, y = 0;
        while (x < n || y < m)
        {
            if (x < n && y < m && Klic(a[x]) == Klic(b[y]))
            {
                Uzavri();                 // Shoda uzavře rozpracovaný rozdíl
                x++; y++;
            }
            else if (y < m && (x == n || t[x, y + 1] >= t[x + 1, y]))
                melo.Add(b[y++]);
            else
                chtelo.Add(a[x++]);
        }
        Uzavri();
        return vysledek;
    }
}
