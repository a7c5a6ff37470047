namespace MelraLin.Jadro.Tests;

public class KonecHovoruTests
{
    static readonly DateTime T0 = new(2025, 3, 1, 10, 0, 0);
    static DateTime S(double s) => T0.AddSeconds(s);

    [Fact]
    public void Nabidne_konec_5_s_po_hovoru_a_pri_pauze_v_hovoru_pokracovani_jednou()
    {
        var k = new KonecHovoru();
        Assert.Equal(AkceKonce.Nic, k.Krok(false, S(0), true, true, false, false));   // bez hovoru nic
        Assert.Equal(AkceKonce.Nic, k.Krok(false, S(60), true, true, false, false));
        Assert.Equal(AkceKonce.Nic, k.Krok(true, S(61), true, true, false, false));
        Assert.Equal(AkceKonce.Nic, k.Krok(false, S(70), true, true, false, false));
        Assert.Equal(AkceKonce.Nic, k.Krok(false, S(74.9), true, true, false, false));
        Assert.Equal(AkceKonce.Nabidni, k.Krok(false, S(75), true, true, false, false));
        Assert.Equal(AkceKonce.Nic, k.Krok(false, S(90), true, true, false, false));   // jen jednou

        // během odpočtu a s vypnutou volbou se nenabízí
        k.Krok(true, S(100), true, true, false, false);
        Assert.Equal(AkceKonce.Nic, k.Krok(false, S(101), true, true, false, odpocet: true));
        Assert.Equal(AkceKonce.Nic, k.Krok(false, S(110), zapnuto: false, true, false, false));
        Assert.Equal(AkceKonce.Nic, k.Krok(false, S(120), true, true, false, false));

        k.Pozastaveno(hovor: false);
        Assert.Equal(AkceKonce.Pokracuj, k.Krok(true, S(130), true, true, pauza: true, false));
        Assert.Equal(AkceKonce.Nic, k.Krok(true, S(131), true, true, true, false));
        k.Pozastaveno(hovor: true);                                                   // pauza uprostřed hovoru
        Assert.Equal(AkceKonce.Nic, k.Krok(true, S(140), true, true, true, false));
    }
}
