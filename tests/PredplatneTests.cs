namespace MelraLin.Jadro.Tests;

[Collection("Predplatne")]
public class PredplatneTests
{
    [Fact]
    public void Udalost_jen_pri_zmene_stav_z_odpovedi_ja()
    {
        var puvodni = Predplatne.Neaktivni;
        var zmeny = new List<bool>();
        Action<bool> h = zmeny.Add;
        Predplatne.Nastav(false);
        Predplatne.Zmena += h;
        try
        {
            Predplatne.Nastav(false);
            Predplatne.Nastav(true);
            Predplatne.Nastav(true);
            Assert.True(Predplatne.Neaktivni);
            Predplatne.Nastav(false);
            Assert.Equal([true, false], zmeny);
        }
        finally { Predplatne.Zmena -= h; Predplatne.Nastav(puvodni); }

        Assert.True(Predplatne.ZJa("""{"kdo":"jan","predplatne":"neaktivni"}"""));
        Assert.False(Predplatne.ZJa("""{"predplatne":"aktivni"}"""));
        Assert.False(Predplatne.ZJa("{}"));
        Assert.Null(Predplatne.ZJa("[]"));
        Assert.Null(Predplatne.ZJa("<html>"));
    }
}
