namespace MelraLin.Jadro.Tests;

public class SlovnikTests
{
    [Fact]
    public void Nauci_se_z_opravy_a_opravi_cela_slova_delsi_napred_s_velkym_pismenem()
    {
        var nauceno = Slovnik.NaucSeZOpravy("Dnes jsem psal v melra lin, je to fajn.", "Dnes jsem psal v MelraLin, je to fajn.");
        Assert.Equal([new Oprava("melra lin", "MelraLin")], nauceno);

        var pravidla = Slovnik.Pridej(nauceno, "melra", "Melrou");
        pravidla = Slovnik.Pridej(pravidla, " lista ", "lišta");
        pravidla = Slovnik.Pridej(pravidla, "LISTA", "lišta ave");               // stejný klíč se nahradí
        pravidla = Slovnik.Pridej(pravidla, "Ahoj", "ahoj");                    // liší se jen velikostí: nic
        Assert.Equal(3, pravidla.Count);

        Assert.Equal("MelraLin a Melrou, Lišta ave; listami nic",
            Slovnik.Oprav("Melra   LIN a melra, Lista; listami nic", pravidla));
    }
}
