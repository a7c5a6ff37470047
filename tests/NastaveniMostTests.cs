using System.Text.Json;

namespace MelraLin.Jadro.Tests;

public class NastaveniMostTests
{
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Zapise_platne_hodnoty_spatne_typy_a_nezname_klice_odmitne()
    {
        var n = new Nastaveni();
        Assert.Equal("klavesa", NastaveniMost.Nastav(n, "klavesa", J("\"ctrlWin\"")));
        Assert.Equal("prepis", NastaveniMost.Nastav(n, "prepis", J("\"server\"")));
        Assert.Equal("cisteniZvuku", NastaveniMost.Nastav(n, "cisteniZvuku", J("false")));
        Assert.Equal("oznameni.zvuk", NastaveniMost.Nastav(n, "oznameni.zvuk", J("false")));
        Assert.Equal((KlavesaVolba.CtrlWin, PrepisDiktatu.NaServeru, false), (n.Klavesa, n.Prepis, n.CisteniZvuku));

        foreach (var (klic, h) in new[] { ("klavesa", "\"alt\""), ("klavesa", "1"), ("prepis", "null"), ("cisteniZvuku", "\"false\""),
                                          ("mazatStare", "0"), ("oznameni.nic", "true"), ("email", "\"x@y.cz\""), ("oznameni.zvuk", "\"ano\"") })
            Assert.Null(NastaveniMost.Nastav(n, klic, J(h)));
        Assert.Equal((KlavesaVolba.CtrlWin, PrepisDiktatu.NaServeru, false, true), (n.Klavesa, n.Prepis, n.CisteniZvuku, n.MazatStare));

        n.OrgAutoNahravani = "vynuceno";                          // organizace nahrávání vynutila
        Assert.Null(NastaveniMost.Nastav(n, "autoNahravani", J("false")));
        Assert.Null(n.AutoNahravani);

        var klice = (Dictionary<string, object?>)NastaveniMost.Data(n, 0, "hotovo", "jan@x.cz")["klice"];
        Assert.Equal(("ctrlWin", "server", true, false, true), (klice["klavesa"], klice["prepis"], klice["autoNahravani"], klice["oznameni.zvuk"], klice["oznameni.video"]));
        Assert.Equal("vývojová", NastaveniMost.Data(n, 0, "", "")["verze"]);
    }
}
