namespace MelraLin.Jadro.Tests;

[Collection("Predplatne")]
public class JenNahravaniTests
{
    [Fact]
    public void Jen_https_adresa_nevalidni_odpoved_nic_nemeni_udalost_jen_pri_zmene()
    {
        Assert.Equal((true, "https://hovory.example/x"),
            JenNahravani.ZJa("""{"jen_nahravani":true,"hovory_url":"https://hovory.example/x"}"""));
        Assert.Equal((true, (string?)null), JenNahravani.ZJa("""{"jen_nahravani":true,"hovory_url":"http://hovory.example/x"}"""));
        Assert.Equal((true, (string?)null), JenNahravani.ZJa("""{"kdo":"jan"}"""));
        Assert.Equal((false, (string?)null), JenNahravani.ZJa("nesmysl"));
        Assert.Equal((false, (string?)null), JenNahravani.ZJa("[1]"));

        var puvodni = JenNahravani.Hovory;
        var zmeny = new List<string?>();
        Action<string?> h = zmeny.Add;
        JenNahravani.Nastav(null);
        JenNahravani.Zmena += h;
        try
        {
            JenNahravani.Nastav("https://hovory.example/x");
            JenNahravani.Nastav("https://hovory.example/x");
            Assert.True(JenNahravani.Aktivni);
            JenNahravani.Nastav("http://hovory.example/x");     // ne https → vypnuto
            Assert.False(JenNahravani.Aktivni);
            Assert.Equal(["https://hovory.example/x", null], zmeny);
        }
        finally { JenNahravani.Zmena -= h; JenNahravani.Nastav(puvodni); }
    }
}
