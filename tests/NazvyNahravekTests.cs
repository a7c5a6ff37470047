namespace MelraLin.Jadro.Tests;

public class NazvyNahravekTests
{
    [Fact]
    public void Nazev_se_ulozi_ocisteny_nejvys_200_znaku_prazdny_se_neulozi()
    {
        var slozka = Directory.CreateTempSubdirectory().FullName;
        var soubor = NazvyNahravek.SouborSchuzky(slozka);
        Assert.True(NazvyNahravek.Uloz(soubor, "  Porada\n s\t týmem "));
        Assert.Equal("Porada s týmem", NazvyNahravek.Precti(soubor));
        Assert.False(NazvyNahravek.Uloz(soubor, " \n "));
        Assert.Equal("Porada s týmem", NazvyNahravek.Precti(soubor));
        Assert.True(NazvyNahravek.Uloz(soubor, new string('a', 199) + " " + new string('b', 50)));
        Assert.Equal(new string('a', 199), NazvyNahravek.Precti(soubor));
        File.WriteAllText(soubor, "   ");
        Assert.Null(NazvyNahravek.Precti(soubor));
        Assert.Null(NazvyNahravek.Precti(Path.Combine(slozka, "chybi.txt")));
        Assert.Equal("2025-03-01_10-00-00", NazvyNahravek.IdVidea("video-2025-03-01_10-00-00"));
    }
}
