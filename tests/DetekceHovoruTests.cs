namespace MelraLin.Jadro.Tests;

public class DetekceHovoruTests
{
    static readonly SnimekHovoru Teams = new(["C:\\Program Files\\ms-teams.exe"],
        [new OknoHovoru("ms-teams.exe", "Porada | Microsoft Teams")]);
    static readonly SnimekHovoru Zoom = new(["zoom.exe"], [new OknoHovoru("Zoom.exe", "Zoom Meeting")]);
    static readonly DateTime T0 = new(2025, 3, 1, 10, 0, 0);
    static DateTime S(double s) => T0.AddSeconds(s);

    [Fact]
    public void Zacne_po_3_s_hovoru_a_skonci_po_12_s_bez_nej()
    {
        var d = new DetekceHovoru();
        Assert.Equal(AkceHovoru.Nic, d.Krok(Teams, S(0), true, false, false));
        Assert.Equal(AkceHovoru.Nic, d.Krok(Teams, S(2.9), true, false, false));
        Assert.Equal(AkceHovoru.Zacni, d.Krok(Teams, S(3), true, false, false));
        Assert.Equal(DruhHovoru.Teams, d.Druh);
        // krátký výpadek hovor neukončí ani znovu nespustí
        Assert.Equal(AkceHovoru.Nic, d.Krok(SnimekHovoru.Prazdny, S(10), true, true, false));
        Assert.Equal(AkceHovoru.Nic, d.Krok(Teams, S(21), true, true, false));
        Assert.Equal(AkceHovoru.Nic, d.Krok(SnimekHovoru.Prazdny, S(30), true, true, false));
        Assert.Equal(AkceHovoru.Nic, d.Krok(SnimekHovoru.Prazdny, S(41.9), true, true, false));
        Assert.Equal(AkceHovoru.Ukonci, d.Krok(SnimekHovoru.Prazdny, S(42), true, true, false));
        Assert.False(d.NahravaAuto);
        Assert.Equal(DruhHovoru.Zadny, d.Druh);
    }

    [Fact]
    public void Rucni_nahravani_a_rucni_zastaveni_potlaci_start_do_konce_hovoru_jiny_hovor_konci_hned()
    {
        var d = new DetekceHovoru();
        Assert.Equal(AkceHovoru.Nic, d.Krok(Teams, S(0), true, false, nahravaRucne: true));
        Assert.Equal(AkceHovoru.Nic, d.Krok(Teams, S(10), true, false, false));
        Assert.Equal(AkceHovoru.Nic, d.Krok(SnimekHovoru.Prazdny, S(20), true, false, false));
        Assert.Equal(AkceHovoru.Nic, d.Krok(SnimekHovoru.Prazdny, S(32), true, false, false));
        // nový hovor po konci starého se zase spustí; vypnutá detekce nespouští
        Assert.Equal(AkceHovoru.Nic, d.Krok(Teams, S(40), false, false, false));
        Assert.Equal(AkceHovoru.Nic, d.Krok(Teams, S(44), false, false, false));
        Assert.Equal(AkceHovoru.Zacni, d.Krok(Teams, S(44), true, false, false));
        // automatickou nahrávku člověk zastavil: během hovoru už se nespustí
        Assert.Equal(AkceHovoru.Nic, d.Krok(Teams, S(50), true, nahravaAuto: false, false));
        Assert.False(d.NahravaAuto);
        Assert.Equal(AkceHovoru.Nic, d.Krok(Teams, S(60), true, false, false));

        // Teams skončí a hned začne Zoom: konec bez čekání, start Zoomu po 3 s
        var e = new DetekceHovoru();
        e.Krok(Teams, S(0), true, false, false);
        Assert.Equal(AkceHovoru.Zacni, e.Krok(Teams, S(3), true, false, false));
        Assert.Equal(AkceHovoru.Ukonci, e.Krok(Zoom, S(5), true, true, false));
        Assert.Equal(DruhHovoru.Zoom, e.Druh);
        Assert.Equal(AkceHovoru.Zacni, e.Krok(Zoom, S(8), true, false, false));
    }
}
