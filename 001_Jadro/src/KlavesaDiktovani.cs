namespace MelraLin.Jadro;

/// Rozpozná zkratku pro diktování (jedna klávesa nebo kombinace, výchozí 0xA5 pravý Alt):
/// držení, krátké ťuknutí a dvojí ťuknutí pro volné ruce. Cizí klávesy držené déle než 5 s
/// se nepočítají.
public sealed class KlavesaDiktovani
{
    private enum Stav { Klid, Drzi, VolneRuce }

    private const long StaraKlavesa = 5000; // ms

    private int[][] zkratka = { new[] { VirtualniKlavesy.RAlt } };
    private readonly Dictionary<int, long> drzene = new();

    public bool Maskovat { get; set; } = true;
    public int[][] Zkratka { get => zkratka; set { zkratka = value ?? Array.Empty<int[]>(); Reset(); drzene.Clear(); } }

    public int Klavesa
    {
        get => zkratka is { Length: 1 } && zkratka[0].Length == 1 ? zkratka[0][0] : 0;
        set => Zkratka = value == 0 ? Array.Empty<int[]>() : new[] { new[] { value } };
    }

    public int LimitTuku { get; init; } = 300;
    public int LimitDvojTuku { get; init; } = 500;

    private Stav stav = Stav.Klid;
    private long zacatekDrzeni;
    private long posledniTuk = long.MinValue / 2;
    private bool jinaKlavesa;
    private bool volneRuceKonci;

    /// Zda poslední stisk nově dokončil zkratku.
    public bool PosledniDokoncilaZkratku { get; private set; }
    public bool VolneRuce => stav == Stav.VolneRuce;

    public bool JeCastiZkratky(int vk) => zkratka.Any(s => Array.IndexOf(s, vk) >= 0);

    private bool Jednoducha => zkratka is { Length: 1 } && zkratka[0].Length == 1;
    private bool Splnena => zkratka.Length > 0 && zkratka.All(s => s.Any(drzene.ContainsKey));

    private bool DrziCizi(long ms) => drzene.Any(d => !JeCastiZkratky(d.Key) && ms - d.Value < StaraKlavesa);

    public IReadOnlyList<AkceKlavesy> Dolu(int vk, long ms)
    {
        PosledniDokoncilaZkratku = false;
        if (zkratka.Length == 0) return Array.Empty<AkceKlavesy>();   // zkratka vypnuta

        bool bylaDole = drzene.ContainsKey(vk);
        bool drzelaSe = Splnena;
        drzene[vk] = ms;   // pamatuje si každou drženou klávesu

        if (JeCastiZkratky(vk))
        {
            // Kombinace se spustí jen prvním stiskem, kterým se celá splní,
            // a jen když se zároveň nedrží žádná cizí klávesa.
            bool kombinace = !Jednoducha && !bylaDole && !drzelaSe && Splnena && !DrziCizi(ms);
            if (!Jednoducha && !kombinace) return Array.Empty<AkceKlavesy>();
            switch (stav)
            {
                case Stav.Klid:
                    stav = Stav.Drzi;
                    zacatekDrzeni = ms;
                    jinaKlavesa = false;
                    PosledniDokoncilaZkratku = !bylaDole;
                    return new[] { AkceKlavesy.Spust };
                case Stav.VolneRuce:
                    // Volné ruce skončí až po puštění zkratky.
                    volneRuceKonci = true;
                    PosledniDokoncilaZkratku = !bylaDole;
                    return Array.Empty<AkceKlavesy>();
            }
            return Array.Empty<AkceKlavesy>();
        }

        // Pravý Alt jako AltGr posílá i levý Ctrl, ten se nepočítá jako cizí klávesa.
        if (Jednoducha && zkratka[0][0] == VirtualniKlavesy.RAlt && vk == VirtualniKlavesy.LCtrl)
            return Array.Empty<AkceKlavesy>();
        if (stav == Stav.Drzi && !jinaKlavesa)
        {
            // jiná klávesa během držení nahrávku zruší
            jinaKlavesa = true;
            return new[] { AkceKlavesy.Zrus };
        }
        return Array.Empty<AkceKlavesy>();
    }

    public IReadOnlyList<AkceKlavesy> Nahoru(int vk, long ms)
    {
        PosledniDokoncilaZkratku = false;
        bool platila = Splnena;
        drzene.Remove(vk);
        if (zkratka.Length == 0 || !JeCastiZkratky(vk)) return Array.Empty<AkceKlavesy>();
        if (platila && Splnena) return Array.Empty<AkceKlavesy>();   // zkratka je stále splněná

        switch (stav)
        {
            case Stav.Drzi:
                stav = Stav.Klid;
                if (jinaKlavesa) return Array.Empty<AkceKlavesy>();          // AltGr písmena a podobně
                if (ms - zacatekDrzeni >= LimitTuku)
                    return new[] { AkceKlavesy.Ukonci };
                if (ms - posledniTuk <= LimitDvojTuku)
                {
                    stav = Stav.VolneRuce; volneRuceKonci = false; posledniTuk = long.MinValue / 2;
                    return Array.Empty<AkceKlavesy>();
                }
                posledniTuk = ms;
                return new[] { AkceKlavesy.Zrus };   // krátké ťuknutí nahrávku zruší
            case Stav.VolneRuce:
                if (volneRuceKonci)
                {
                    stav = Stav.Klid; volneRuceKonci = false;
                    return new[] { AkceKlavesy.Ukonci };
                }
                return Array.Empty<AkceKlavesy>();
        }
        return Array.Empty<AkceKlavesy>();
    }

    public void Reset() { stav = Stav.Klid; volneRuceKonci = false; jinaKlavesa = false; }
}
