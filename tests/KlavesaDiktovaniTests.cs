namespace MelraLin.Jadro.Tests;

public class KlavesaDiktovaniTests
{
    const int Alt = VirtualniKlavesy.RAlt, A = 0x41;

    [Fact]
    public void Drzeni_konci_tuk_rusi_dvojtuk_pusti_volne_ruce_cizi_klavesa_rusi()
    {
        var k = new KlavesaDiktovani();
        // držení aspoň 300 ms → Ukonci
        Assert.Equal([AkceKlavesy.Spust], k.Dolu(Alt, 0));
        Assert.Empty(k.Dolu(Alt, 100));                        // opakování klávesy nic nespouští
        Assert.Equal([AkceKlavesy.Ukonci], k.Nahoru(Alt, 300));
        // ťuknutí → Zrus; druhé ťuknutí do 500 ms → volné ruce, skončí až dalším stiskem
        Assert.Equal([AkceKlavesy.Spust], k.Dolu(Alt, 1000));
        Assert.Equal([AkceKlavesy.Zrus], k.Nahoru(Alt, 1100));
        Assert.Equal([AkceKlavesy.Spust], k.Dolu(Alt, 1300));
        Assert.Empty(k.Nahoru(Alt, 1400));
        Assert.True(k.VolneRuce);
        Assert.Empty(k.Dolu(A, 2000));
        Assert.Empty(k.Dolu(Alt, 9000));
        Assert.Equal([AkceKlavesy.Ukonci], k.Nahoru(Alt, 9050));
        Assert.False(k.VolneRuce);
        // ťuknutí po dlouhé pauze už dvojtukem není
        Assert.Equal([AkceKlavesy.Spust], k.Dolu(Alt, 20000));
        Assert.Equal([AkceKlavesy.Zrus], k.Nahoru(Alt, 20100));
        Assert.Equal([AkceKlavesy.Spust], k.Dolu(Alt, 21000));
        Assert.Equal([AkceKlavesy.Zrus], k.Nahoru(Alt, 21100));
        // cizí klávesa během držení zruší jednou a puštění pak nic neukončí
        Assert.Equal([AkceKlavesy.Spust], k.Dolu(Alt, 30000));
        Assert.Equal([AkceKlavesy.Zrus], k.Dolu(A, 30100));
        Assert.Empty(k.Dolu(0x42, 30150));
        Assert.Empty(k.Nahoru(Alt, 30800));
    }

    [Fact]
    public void AltGr_levy_ctrl_neni_cizi_kombinace_jen_bez_cizi_klavesy_vypnuto_nic()
    {
        var k = new KlavesaDiktovani();
        Assert.Empty(k.Dolu(VirtualniKlavesy.LCtrl, 0));       // Windows posílá k AltGr levý Ctrl
        Assert.Equal([AkceKlavesy.Spust], k.Dolu(Alt, 1));
        Assert.Equal([AkceKlavesy.Ukonci], k.Nahoru(Alt, 400));

        var c = new KlavesaDiktovani { Zkratka = VirtualniKlavesy.Zkratka(KlavesaVolba.CtrlShift) };
        Assert.Empty(c.Dolu(VirtualniKlavesy.LCtrl, 0));
        Assert.Equal([AkceKlavesy.Spust], c.Dolu(VirtualniKlavesy.RShift, 10));
        Assert.True(c.PosledniDokoncilaZkratku);
        Assert.Equal([AkceKlavesy.Ukonci], c.Nahoru(VirtualniKlavesy.RShift, 500));
        Assert.Empty(c.Nahoru(VirtualniKlavesy.LCtrl, 510));
        // drží-li se cizí klávesa, kombinace se nespustí (Ctrl+Shift+A v jiné aplikaci)
        Assert.Empty(c.Dolu(A, 1000));
        Assert.Empty(c.Dolu(VirtualniKlavesy.LCtrl, 1010));
        Assert.Empty(c.Dolu(VirtualniKlavesy.LShift, 1020));

        var v = new KlavesaDiktovani { Zkratka = VirtualniKlavesy.Zkratka(KlavesaVolba.Vypnuto) };
        Assert.Empty(v.Dolu(Alt, 0));
        Assert.Empty(v.Nahoru(Alt, 400));
    }
}
