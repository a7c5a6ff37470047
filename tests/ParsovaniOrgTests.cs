namespace MelraLin.Jadro.Tests;

public class ParsovaniOrgTests
{
    [Fact]
    public void Stav_organizace_a_nahravky_tymu()
    {
        var s = ParsovaniOrg.Stav("""
            {"org":{"id":"o1","nazev":"Firma","plan":"tym","auto_nahravani":"VYNUCENO"},"ja":{"role":"admin","sdilet_s_adminy":true},"mcp":"http://mcp.example"}
            """)!;
        Assert.Equal(("o1", "admin", true, "vynuceno"), (s.Id, s.Role, s.SdiletSAdminy, s.AutoNahravani));
        Assert.Equal(StavOrg.VychoziMcp, s.AdresaMcp);                      // ne https → výchozí
        Assert.Equal([new OrgPolozka("o1", "Firma", "admin", "tym")], s.Organizace);
        Assert.Null(ParsovaniOrg.Stav("""{"org":{"nazev":"bez id"}}"""));
        Assert.Null(ParsovaniOrg.Stav("[]"));

        var n = ParsovaniOrg.Nahravky("""
            [ {"typ":"video","kdo":"jan","id":"v1","odkaz":"https://lista.example/v/1","prehrat":{"zvuk":"/api/org/zvuk/jan/v1"},"sdileno":2},
              {"kdo":"eva","id":"s1","odkaz":"javascript:x","prehrat":{"zvuk":"https://jinde.example/z"}},
              {"id":"bez-kdo"}, {"kdo":"bez-id"} ]
            """);
        Assert.Equal(["v1", "s1"], n.Select(x => x.Id));
        Assert.Equal(("video", "https://lista.example/v/1", "/api/org/zvuk/jan/v1", 2), (n[0].Typ, n[0].Odkaz, n[0].Zvuk, n[0].Sdileno));
        Assert.Equal(("nahravka", null, null, "Schůzka"), (n[1].Typ, n[1].Odkaz, n[1].Zvuk, n[1].Nazev));

        Assert.Equal(new Dictionary<string, string> { ["video/v1"] = "o1" },
            ParsovaniOrg.Moje("""[{"typ":"video","id":"v1","org":"o1"},{"typ":"video","id":"v1","org":"o2"},{"typ":"nahravka","id":"x"}]"""));
        var sd = ParsovaniOrg.Sdileni("""{"sdileno":["u1"],"clenove":[{"id":"u1","email":"a@x.cz","role":"clen"},{"jmeno":"bez id"}]}""")!;
        Assert.Equal(["u1"], sd.Sdileno);
        Assert.Equal([new ClenSdileni("u1", "a@x.cz", "clen")], sd.Clenove);
    }
}
