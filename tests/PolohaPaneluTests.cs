namespace MelraLin.Jadro.Tests;

public class PolohaPaneluTests
{
    [Fact]
    public void Ulozena_hrana_se_precte_jmenem_jinak_vpravo_u_listy_jinak_dole()
    {
        var n = new Nastaveni { PanelHrana = HranaListy.Nahore.ToString(), PanelPodel = 40 };
        Assert.Equal((HranaListy.Nahore, (double?)40), PolohaPanelu.Vychozi(n.PanelHrana, n.PanelPodel, 300));
        Assert.Equal(HranaListy.Vpravo, PolohaPanelu.Vychozi(null, null, 300).Hrana);
        Assert.Equal((HranaListy.Dole, (double?)null), PolohaPanelu.Vychozi("nesmysl", 10, null));
    }
}
