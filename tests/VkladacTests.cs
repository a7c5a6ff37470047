namespace MelraLin.Jadro.Tests;

public class VkladacTests
{
    sealed class Schranka : ISchranka
    {
        public string? Obsah = "původní";
        public int Zalohy;
        public object? Zalohuj() { Zalohy++; return Obsah; }
        public void Obnov(object? zaloha) => Obsah = (string?)zaloha;
        public void NastavText(string text) => Obsah = text;
        public string? Text() => Obsah;
    }

    sealed class Okna(bool cizi, bool kamPsat) : IOkna
    {
        public List<string?> PriCtrlV = [];
        public Schranka? Schranka;
        public bool CiziOknoVPopredi() => cizi;
        public bool JeKamPsat() => kamPsat;
        public void PosliCtrlV() => PriCtrlV.Add(Schranka!.Obsah);
    }

    static (Schranka, Okna, Vkladac, List<int>) Priprav(bool cizi, bool kamPsat)
    {
        var s = new Schranka();
        var o = new Okna(cizi, kamPsat) { Schranka = s };
        var cekani = new List<int>();
        return (s, o, new Vkladac(s, o, ms => { cekani.Add(ms); return Task.CompletedTask; }), cekani);
    }

    [Fact]
    public async Task Vlozi_do_ciziho_okna_a_vrati_puvodni_schranku()
    {
        var (s, o, v, cekani) = Priprav(cizi: true, kamPsat: true);
        Assert.Equal(VysledekVlozeni.Vlozeno, await v.Vloz("ahoj"));
        Assert.Equal(["ahoj"], o.PriCtrlV);
        Assert.Equal([40, 400], cekani);
        Assert.Equal("původní", s.Obsah);
    }

    [Fact]
    public async Task Vlastni_okno_jen_schranka_bez_pole_bez_obnovy_prazdny_text_nic()
    {
        var (s, o, v, _) = Priprav(cizi: false, kamPsat: true);
        Assert.Equal(VysledekVlozeni.VeSchrance, await v.Vloz("ahoj"));
        Assert.Empty(o.PriCtrlV);
        Assert.Equal("ahoj", s.Obsah);

        (s, o, v, _) = Priprav(cizi: true, kamPsat: false);
        Assert.Equal(VysledekVlozeni.VeSchrance, await v.Vloz("ahoj"));
        Assert.Equal(["ahoj"], o.PriCtrlV);
        Assert.Equal(0, s.Zalohy);
        Assert.Equal("ahoj", s.Obsah);                         // text zůstane ke vložení ručně

        (s, o, v, _) = Priprav(cizi: true, kamPsat: true);
        Assert.Equal(VysledekVlozeni.Nic, await v.Vloz("  "));
        Assert.Equal("původní", s.Obsah);
        Assert.Empty(o.PriCtrlV);
    }

    [Fact]
    public async Task Schranku_prepsanou_behem_vkladani_neobnovi()
    {
        var s = new Schranka();
        var o = new Okna(true, true) { Schranka = s };
        var v = new Vkladac(s, o, ms => { if (ms == 400) s.Obsah = "mezitím zkopírováno"; return Task.CompletedTask; });
        Assert.Equal(VysledekVlozeni.Vlozeno, await v.Vloz("ahoj"));
        Assert.Equal("mezitím zkopírováno", s.Obsah);
    }
}
