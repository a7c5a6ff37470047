namespace MelraLin.Jadro.Tests;

public class HlidacVideaTests
{
    [Fact]
    public void Zastavi_pri_malo_mistu_skoro_3_GB_a_rychlem_rustu()
    {
        const long MB = 1 << 20, GB = 1L << 30;
        Assert.Null(HlidacVidea.Zkontroluj(10 * GB, 100 * MB, 90 * MB, 2));
        Assert.Null(HlidacVidea.Zkontroluj(-1, 100 * MB, 90 * MB, 2));           // volno neznámé
        Assert.NotNull(HlidacVidea.Zkontroluj(3 * GB - 1, 100 * MB, 90 * MB, 2));
        Assert.NotNull(HlidacVidea.Zkontroluj(10 * GB, KusyVidea.MaxVelikost - 32 * MB, 0, 0));
        Assert.Null(HlidacVidea.Zkontroluj(10 * GB, KusyVidea.MaxVelikost - 33 * MB, KusyVidea.MaxVelikost - 34 * MB, 1));
        Assert.NotNull(HlidacVidea.Zkontroluj(10 * GB, 100 * MB, 80 * MB, 2));
        Assert.Null(HlidacVidea.Zkontroluj(10 * GB, 100 * MB, 80 * MB, 1.9));     // krátký úsek se neměří
    }
}
