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

    [Fact]
    public void Panel_zustane_cely_v_pracovni_plose_u_nejblizsi_hrany()
    {
        var plocha = new Obdelnik(1920, 0, 1920, 1040);              // druhý monitor vpravo
        Assert.Equal((1920 + 1920 - 60 - 12, 1040 - 196 - 12),
            UmisteniListy.PolohaUHrany(plocha, 2, PolohaPanelu.Sirka, PolohaPanelu.Delka, HranaListy.Vpravo, 5000));
        Assert.Equal((1920 + 6, 6), UmisteniListy.PolohaUHrany(plocha, 1, 30, 98, HranaListy.Vlevo, -50));
        Assert.Equal((1920 + (1920 - 98) / 2, 1040 - 30 - 6), UmisteniListy.PolohaUHrany(plocha, 1, 98, 30, HranaListy.Dole, null));
        Assert.Equal((1920 + 1920 - 98 - 6, 6), UmisteniListy.PolohaUHrany(plocha, 1, 98, 30, HranaListy.Nahore, 9999));

        Assert.Equal(HranaListy.Dole, PolohaPanelu.Nejblizsi(plocha, 2900, 1000));
        Assert.Equal(HranaListy.Vlevo, PolohaPanelu.Nejblizsi(plocha, 1950, 500));
        var plochy = new[] { new Obdelnik(0, 0, 1920, 1040), plocha };
        Assert.Equal(1, UmisteniListy.Vyber(plochy, 2000, 10));
        Assert.Equal(1, UmisteniListy.Vyber(plochy, 4000, -30));     // mimo všechny: nejbližší
        Assert.False(UmisteniListy.JeViditelne(new Obdelnik(3839, 100, 50, 50), plochy));
        Assert.True(UmisteniListy.JeViditelne(new Obdelnik(3832, 100, 50, 50), plochy));
    }
}
