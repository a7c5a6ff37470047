namespace MelraLin.Jadro.Tests;

public class ParsovaniTests
{
    [Fact]
    public void Nahravky_od_nejnovejsi_bez_id_vynechane_odkaz_jen_https()
    {
        var n = Parsovani.Nahravky("""
            [ {"id":"2025-01-01_10-00-00","stav":"shrnuto","odkaz":"http://lista.example/x","shrnuti":{"nazev":"Plán","klicove_body":"jeden"}},
              {"nazev":"bez id","zacatek":"2030-01-01T00:00:00Z"},
              {"id":"video-1","zacatek":"2025-03-01T10:00:00Z","delka":"61.5","druh":"video","odkaz":"https://lista.example/v/1"},
              {"id":"nekdy"}, 7 ]
            """);
        Assert.Equal(["video-1", "2025-01-01_10-00-00", "nekdy"], n.Select(x => x.Id));
        Assert.Equal(("Video", 61.5, "https://lista.example/v/1"), (n[0].Nazev, n[0].Delka, n[0].Odkaz));
        Assert.Null(n[1].Odkaz);
        Assert.Equal("Plán", n[1].Nazev);
        Assert.Equal(["jeden"], n[1].Shrnuti!.KlicoveBody);
        Assert.Equal("Schůzka", n[2].Nazev);
        Assert.Empty(Parsovani.Nahravky("""{"id":"x"}"""));
        Assert.Empty(Parsovani.Nahravky("<html>"));
    }

    [Fact]
    public void Odpovedi_serveru_diktat_verze_prihlaseni_pozvanka()
    {
        Assert.Equal("Dobrý den.", Parsovani.Diktat("""{"text":"  Dobrý den. \n"}"""));
        Assert.Null(Parsovani.Diktat("""{"text":5}"""));
        Assert.Equal(12, Parsovani.Verze("""{"verze":"12"}"""));
        Assert.Null(Parsovani.Verze("""{"verze":"x"}"""));
        Assert.Equal(new InfoAktualizace(7, "abc", 10), Parsovani.AktualizaceWindows("""{"verze":7,"sha256":" ABC ","velikost":10}"""));
        Assert.Equal(new Prihlaseni("t", "Jan", "jan@x.cz", null), Parsovani.PrihlaseniEmailem("""{"token":"t","jmeno":"Jan","email":"jan@x.cz","org":{"nazev":""}}"""));
        Assert.Null(Parsovani.PrihlaseniEmailem("""{"token":" ","jmeno":"Jan"}"""));
        Assert.True(Parsovani.PozvankaNeplatna("""{"pozvanka":"neplatna"}"""));
        Assert.False(Parsovani.PozvankaNeplatna("""{"ok":true}"""));
        Assert.Equal(("jan", "velveno"), Parsovani.Ja("""{"kdo":"jan","projekt":""}"""));
        Assert.Equal("123456", Parsovani.Cislice(" 123 456 kód"));
    }
}
