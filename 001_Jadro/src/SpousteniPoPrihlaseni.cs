namespace MelraLin.Jadro;

/// <summary>
/// Lišta se pustí sama po přihlášení.
/// </summary>
public static class SpousteniPoPrihlaseni
{
    /// <summary>Argument, podle kterého se pozná spuštění po přihlášení.</summary>
    public const string Argument = "--po-prihlaseni";

    /// <summary>
    /// Name of the startup entry. The stored command that JeAktualni compares against belongs to
    /// this entry, so an entry saved under a different name is not matched.
    /// </summary>
    public const string NazevHodnoty = "Ave Lišta";

    /// <summary>Příkaz pro spuštění po přihlášení, s cestou v uvozovkách (kvůli mezerám).</summary>
    public static string Prikaz(string exe) => $"\"{exe}\" {Argument}";

    /// <summary>Je uložený záznam aktuální? Okrajové mezery a velikost písmen nerozhodují.</summary>
    public static bool JeAktualni(string? ulozeno, string exe)
        => ulozeno is not null && string.Equals(ulozeno.Trim(), Prikaz(exe), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Vlajka ze StartupApproved: nastavený nejnižší bit prvního bajtu znamená,
    /// že spouštění je ve Windows vypnuté.
    /// </summary>
    public static bool VypnutoWindows(byte[] hodnota) => hodnota is { Length: > 0 } && (hodnota[0] & 1) == 1;

    /// <summary>Byl proces spuštěný sám po přihlášení, nebo ho někdo pustil ručně?</summary>
    public static bool ZRun(string[] argumenty) => argumenty.Length > 0 && argumenty[0] == Argument;
}
