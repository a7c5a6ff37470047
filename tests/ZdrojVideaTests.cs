namespace MelraLin.Jadro.Tests;

public class ZdrojVideaTests
{
    [Fact]
    public void Prepnuti_podle_pauzy_roury_a_noveho_zdroje()
    {
        Assert.Equal(PrepnutiZdroje.Nic, ZdrojVidea.Jak(true, true, 5, 5));
        Assert.Equal(PrepnutiZdroje.PoPauze, ZdrojVidea.Jak(true, true, 5, 6));
        Assert.Equal(PrepnutiZdroje.Hned, ZdrojVidea.Jak(false, true, 5, 0));
        Assert.Equal(PrepnutiZdroje.NovyDil, ZdrojVidea.Jak(false, false, 5, 6));
        Assert.Equal(PrepnutiZdroje.Nic, ZdrojVidea.Jak(false, false, 5, 0));
    }
}
