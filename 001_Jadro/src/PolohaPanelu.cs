/*
 * Chooses where the floating panel docks and its offset along that edge, preferring a saved edge,
 * then the bar's position, then the bottom edge. It also picks the screen-area edge nearest a
 * given centre point.
 */
namespace MelraLin.Jadro;

public static class PolohaPanelu
{
    // rozměry panelu v DIP
    public const double Sirka = 30, Delka = 98;
    public const double DelkaPauza = 84;
    public const double VyskaListy = 92;

    // uložená hrana, jinak vpravo u lišty, jinak dole
    public static (HranaListy Hrana, double? Podel) Vychozi(
        string? ulozenaHrana, double? ulozenyPodel, double? listaY)
    {
        // Parsing ignores case; IsDefined rejects numeric strings that parse to values outside the
        // enum.
        if (Enum.TryParse<HranaListy>(ulozenaHrana, true, out var h) && Enum.IsDefined(h))
            return (h, ulozenyPodel);
        if (listaY is { } y)
            return (HranaListy.Vpravo, y - (Delka - VyskaListy) / 2);
        return (HranaListy.Dole, null);
    }

    public static bool Vodorovne(HranaListy h) =>
        h is HranaListy.Nahore or HranaListy.Dole;

    // hrana plochy nejbližší středu
    public static HranaListy Nejblizsi(Obdelnik plocha, int stredX, int stredY) =>
        new (HranaListy, int)[]
        {
            (HranaListy.Vlevo, stredX - plocha.X),
            (HranaListy.Vpravo, plocha.Vpravo - stredX),
            (HranaListy.Dole, plocha.Dole - stredY),
            (HranaListy.Nahore, stredY - plocha.Y),
        }.MinBy(x => x.Item2).Item1;
}
