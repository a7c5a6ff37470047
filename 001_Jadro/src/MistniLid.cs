using System.Text;

namespace MelraLin.Jadro;

/// <summary>Místní LID: krátký odkaz na soubor v knihovně nahrávek a zpět.</summary>
public static class MistniLid
{
    public const string Hostitel = "soubory.melralin.example";

    /// <summary>Veřejná URL souboru pod knihovnou. Mimo knihovnu <c>null</c>.</summary>
    public static string? Url(string koren, string cesta)
    {
        string root;
        string full;
        try
        {
            // The trailing separator keeps a sibling folder from passing the prefix test: with
            // root "D:\knihovna\", the path "D:\knihovna2\a.wav" fails, while "D:\knihovna" alone
            // would let it through.
            root = Path.GetFullPath(koren).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            full = Path.GetFullPath(cesta);
        }
        catch (Exception) { return null; }
        // The comparison ignores case, so a path that differs from the root only in letter case
        // still counts as inside the library.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
        var part = full[root.Length..].Replace('\\', '/');
        return "https://" + Hostitel + "/" +
               string.Join("/", part.Split('/').Select(Uri.EscapeDataString));
    }


    /// <summary>LID je cesta relativní ke kořeni knihovny (s <c>/</c>) v base64, s pomlčkou a podtržítkem
    /// místo <c>+</c> a <c>/</c> a bez <c>=</c>. Mimo knihovnu <c>null</c>.</summary>
    public static string? Lid(string koren, string cesta)
    {
        string root;
        string full;
        try
        {
            root = Path.GetFullPath(koren).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            full = Path.GetFullPath(cesta);
        }
        catch (Exception)
        {
            return null;
        }
        // A path equal to the root itself, with an empty relative part, gets no LID.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length == root.Length)
            return null;
        var bytes = Encoding.UTF8.GetBytes(full[root.Length..].Replace('\\', '/'));
        // Example: "a/b.wav" becomes "YS9iLndhdg"; its two "=" padding characters are dropped.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>LID → cesta. <c>null</c>, je-li LID vadný nebo by vedl mimo knihovnu.</summary>
    /// <remarks>Odkazu nevěří: nesmí být absolutní ani obsahovat <c>..</c>, <c>.</c> či prázdné kusy.</remarks>
    public static string? Cesta(string koren, string lid)
    {
        // The length cap bounds the decoding work done on untrusted input.
        if (string.IsNullOrEmpty(lid) || lid.Length > 600) return null;
        var b64 = lid.Replace('-', '+').Replace('_', '/');
        while (b64.Length % 4 != 0) b64 += "=";
        string rel;
        try { rel = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
        catch (FormatException) { return null; }
        // A ':' would allow a drive-qualified path such as "C:x".
        if (rel.Length == 0 || rel.StartsWith('/') || rel.StartsWith('\\') || rel.Contains(':'))
            return null;
        string[] kusy = rel.Split('/', '\\');
        if (kusy.Any(k => k is ".." or "." or "")) return null;
        try
        {
            var root = Path.GetFullPath(koren).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine([koren, ..kusy]));
            // The prefix check is repeated after resolution, so the result is never outside the
            // root.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch (Exception) { return null; }
    }
}
