using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using MelraLin.Jadro;
using MelraLin.Okna;
using MelraLin.Prepis;
using MelraLin.Video;
using MelraLin.Zvuk;

namespace MelraLin;

/// <summary>
/// Ovladač lišty: drží nastavení, server, nahrávače a okna a spojuje je s jádrem.
/// Textové bubliny lišty řídí on. Události z vláken serveru a nahrávání jdou na UI přes Dispatcher.
/// </summary>
public class Ovladac
{
    public Jadro.Nastaveni Nastaveni { get; }
    public Jadro.ServerKlient Server { get; }

    private readonly Jadro.Nastaveni n;
    private readonly bool poPrihlaseni;
    private readonly Dispatcher ui = Application.Current.Dispatcher;
    private readonly FrontaOdesilani fronta;
    private readonly WinSchranka schranka = new();
    private readonly Vkladac vkladac;
    private readonly Lista lista;
    private KlavesnicovyHak? hak;
    private KlavesaVolba? nastavenaKlavesa;
    private readonly DispatcherTimer tikHovoru = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer tikPrace = new() { Interval = TimeSpan.FromMinutes(1) };

    // Hovory
    private readonly DetekceHovoru detekce = new();
    private readonly KonecHovoru konecHovoru = new();
    private readonly NabidkaSchuzky nabidka = new();
    private bool hovorTrva;

    // Diktát
    private NahravacDiktatu? diktat;
    private bool prepisuje;

    // Schůzka
    private NahravacSchuzky? schuzka;
    private bool schuzkaAuto;
    private ZivyPrepis? zivy;

    // Video
    private NahravacVidea? video;
    private bool spoustiVideo;
    private KameraOkno? kamera;

    // Přepis v počítači
    private readonly long ram = Pocitac.Ram();
    private readonly int jader = Pocitac.LogickychJader();
    private DefiniceModelu? model;
    private LokalniPrepis? lokalni;
    private Task? nacteni;
    private bool pomalyVTetoRelaci;
    private int? stahovani;
    private bool pripravuje;

    // Práce na pozadí
    private bool praceBezi;
    private bool uklidBezi;
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> videaKCisteni = new();

    // Okna
    private Knihovna? knihovna;
    private WebKnihovna? web;
    private NastaveniOkno? nastaveniOkno;
    private Pruvodce? pruvodce;

    // Organizace
    private StavOrg? stavOrg;
    private Dictionary<string, string> orgMoje = new();

    public Ovladac(bool poPrihlaseni)
    {
        this.poPrihlaseni = poPrihlaseni;
        n = Nastaveni = Jadro.Nastaveni.Nacti(Uloziste.SouborNastaveni);

        // Sdílené uzly jádra.
        AktivniOrg.Id = () => n.AktivniOrg;
        OrgNahravky.KorenSchuzek = Uloziste.Schuzky;
        OrgNahravky.KorenVidei = Uloziste.Videa;
        ServerKlient.Klient = "windows/" + Uloziste.Verze;
        CisteniFronta.Zapnuto = n.CisteniZvuku;
        JenNahravani.Nastav(n.HovoryUrl);
        JenNahravani.Zmena += url => ui.BeginInvoke(() =>
        {
            n.HovoryUrl = url;
            n.Uloz(Uloziste.SouborNastaveni);
            nastaveniOkno?.UkazJenNahravani(url != null && Uloziste.Kod != null);
        });

        // Server: adresa z MELRALIN_SERVER (např. místní náhrada), jinak produkční.
        var adresa = Environment.GetEnvironmentVariable("MELRALIN_SERVER");
        var http = new HttpClient
        {
            BaseAddress = !string.IsNullOrEmpty(adresa) ? new Uri(adresa.TrimEnd('/') + "/") : ServerKlient.Adresa,
        };
        Server = new ServerKlient(http, () => Uloziste.Kod ?? "");
        fronta = new FrontaOdesilani(Uloziste.Schuzky, Server)
        {
            Cekat = (s, m) => CisteniFronta.MaOdesilaniCekat(s, m, DateTime.UtcNow),
        };
        fronta.Zmena += (_, v) => ui.BeginInvoke(() => ZmenaFronty(v));
        Predplatne.Zmena += neaktivni => ui.BeginInvoke(() => ZmenaPredplatneho(neaktivni));
        vkladac = new Vkladac(schranka, new WinOkna());
        lista = new Lista(this);
    }

    /// <summary>Ukáže lištu, zapne klávesu, časovače a práci na pozadí.</summary>
    public void Spust()
    {
        lista.Show();
        lista.NastavPredplatne(Predplatne.Neaktivni);
        hak = new KlavesnicovyHak();
        if (!hak.Bezi) lista.UkazBublinu("Klávesovou zkratku se nepodařilo zapnout, diktuj tlačítkem", 6);
        hak.Akce += a => ui.BeginInvoke(() => Klavesa(a));
        NastavKlavesu();
        Uloziste.NastavSpousteni(n.SpoustetPoPrihlaseni);

        tikHovoru.Tick += (_, _) => KrokHovoru();
        tikHovoru.Start();
        tikPrace.Tick += (_, _) => _ = Prace();
        tikPrace.Start();

        _ = PoStartu();
        PripravPrepis();
        if (poPrihlaseni) return;
        if (!n.PruvodceUkazan) UkazPruvodce();
        else if (Uloziste.Kod == null) UkazNastaveni();
    }

    private async Task PoStartu()
    {
        if (Uloziste.Kod != null)
        {
            await Server.Ja();
            await NactiOrg();
            if (!n.VycistenoDoplneno) await DoplnVycisteno();
        }
        await Prace();
    }

    /// <summary>Jednou nahlásí serveru schůzky vyčištěné dřív, než to server uměl.</summary>
    private async Task DoplnVycisteno()
    {
        var ids = (Directory.Exists(Uloziste.Schuzky) ? Directory.GetDirectories(Uloziste.Schuzky) : [])
            .Select(MetadataSchuzky.Nacti)
            .Where(m => m is { Cisteni: 1, Odeslano: true })
            .Select(m => m!.Id).ToList();
        if (ids.Count > 0 && !await Server.DoplnVycisteno(ids)) return;
        n.VycistenoDoplneno = true;
        n.Uloz(Uloziste.SouborNastaveni);
    }

    #region Nastavení a poloha

    /// <summary>Uloží nastavení a uplatní, co z něj žije mimo okno.</summary>
    public void UlozNastaveni()
    {
        n.Uloz(Uloziste.SouborNastaveni);
        NastavKlavesu();
        CisteniFronta.Zapnuto = n.CisteniZvuku;
        Uloziste.NastavSpousteni(n.SpoustetPoPrihlaseni);
    }

    private void NastavKlavesu()
    {
        // Nová zkratka vynuluje stav klávesy, proto jen při změně.
        if (hak == null || nastavenaKlavesa == n.Klavesa) return;
        nastavenaKlavesa = n.Klavesa;
        hak.Stav.Zkratka = VirtualniKlavesy.Zkratka(n.Klavesa);
        hak.Stav.Maskovat = VirtualniKlavesy.Maskovat(n.Klavesa);
    }

    public void UlozPoziciPanelu(HranaListy hrana, double? podel)
    {
        n.PanelHrana = hrana.ToString();
        n.PanelPodel = podel;
        n.Uloz(Uloziste.SouborNastaveni);
    }

    public void UlozPoziciListy(double y)
    {
        n.ListaY = y;
        n.Uloz(Uloziste.SouborNastaveni);
    }

    public object NastaveniData() =>
        NastaveniMost.Data(n, Uloziste.Verze, StavPrepisuText(), n.Email ?? "", Uloziste.Kod != null);

    /// <summary>Jedna změna z nastavení webu (<c>klic</c>, <c>hodnota</c>); null = neznámý klíč nebo hodnota.</summary>
    public object? NastavZWebu(JsonObject d)
    {
        if (d["klic"] is not JsonValue k || !k.TryGetValue<string>(out var klic)) return null;
        var puvodni = n.PuvodniKnihovna;
        if (NastaveniMost.Nastav(n, klic, JsonSerializer.SerializeToElement(d["hodnota"])) == null) return null;
        UlozNastaveni();
        if (klic == "prepis") PripravPrepis();
        if (n.PuvodniKnihovna != puvodni) ui.BeginInvoke(() => PrepniPuvodni(n.PuvodniKnihovna));
        return NastaveniData();
    }

    #endregion

    #region Diktát

    private void Klavesa(AkceKlavesy a)
    {
        switch (a)
        {
            case Jadro.AkceKlavesy.Spust: ZacniDiktat(); break;
            case Jadro.AkceKlavesy.Ukonci: DokonciDiktat(); break;
            case Jadro.AkceKlavesy.Zrus: Zrus(); break;
        }
    }

    public void DiktatTlacitkem() => ZacniDiktat();

    private void ZacniDiktat()
    {
        if (prepisuje) hak?.Stav.Reset();
        if (diktat != null || prepisuje) return;
        var d = new NahravacDiktatu();
        try
        {
            d.Spust();
        }
        catch (Exception e)
        {
            d.Dispose();
            hak?.Stav.Reset();
            ChybaMikrofonu(e);
            return;
        }
        diktat = d;
        lista.Uroven = () => d.Uroven;
        lista.NastavStav(StavListy.Diktuje);
        if (VolbaPrepisu.Rozhodni(n.Prepis, StavPocitace()).Kde == KdePrepsat.Pocitac) _ = NactiModel();
    }

    // Tlačítka lišty vrátí i stav klávesy (mohla být v režimu volných rukou).
    public void ZrusDiktat()
    {
        hak?.Stav.Reset();
        Zrus();
    }

    public void UkonciDiktat()
    {
        hak?.Stav.Reset();
        DokonciDiktat();
    }

    private void Zrus()
    {
        if (diktat == null) return;
        diktat.Dispose();
        diktat = null;
        Klid();
    }

    private async void DokonciDiktat()
    {
        if (diktat == null) return;
        var d = diktat;
        diktat = null;
        prepisuje = true;
        lista.NastavStav(StavListy.Prepisuje);
        string? text = null;
        try
        {
            var (wav, vzorky, delka) = d.Zastav();
            d.Dispose();
            text = await PrepisDiktat(wav, vzorky, delka);
        }
        catch (Exception e)
        {
            Uloziste.Zapis("diktát: " + e);
        }
        prepisuje = false;
        Klid();
        if (text == null)
        {
            if (Predplatne.Neaktivni) lista.UkazPredplatne();
            else lista.UkazBublinu(Uloziste.Kod == null ? "Přihlas se v Nastavení, pak jde diktovat" : "Diktát se nepodařilo přepsat", 4);
            return;
        }
        if (text.Length == 0)
        {
            lista.UkazBublinu("Nic jsem neslyšel", 3);
            return;
        }
        text = Slovnik.Oprav(text, n.Slovnik);
        n.PridejDiktat(text);
        n.Uloz(Uloziste.SouborNastaveni);
        pruvodce?.UkazDiktat(text);
        if (await vkladac.Vloz(text) == VysledekVlozeni.VeSchrance)
            lista.UkazBublinu("Zkopírováno do schránky", "Ctrl+V");
    }

    /// <summary>Přepis diktátu tam, kam ukáže <see cref="VolbaPrepisu"/>; null = nepovedlo se.</summary>
    private async Task<string?> PrepisDiktat(byte[] wav, float[] vzorky, double delka)
    {
        var (kde, duvod) = VolbaPrepisu.Rozhodni(n.Prepis, StavPocitace());
        Uloziste.Zapis($"diktát: {delka:0.0} s, přepis {kde} ({duvod})");
        if (kde == KdePrepsat.Pocitac && await NactiModel() is { } lp)
        {
            var sw = Stopwatch.StartNew();
            var text = (await lp.Prepis(vzorky)).Trim();
            if (VolbaPrepisu.JePomaly(sw.Elapsed.TotalSeconds, delka))
            {
                pomalyVTetoRelaci = true;
                Uloziste.Zapis($"diktát: přepis v počítači trval {sw.Elapsed.TotalSeconds:0.0} s, dál na serveru");
            }
            return text;
        }
        return await Server.Diktat(wav, delka);
    }

    public void KopirujDiktat(string text)
    {
        schranka.NastavText(text);
        lista.UkazBublinu("Zkopírováno do schránky", "Ctrl+V");
    }

    private void ChybaMikrofonu(Exception e)
    {
        Uloziste.Zapis("mikrofon: " + e.Message);
        if (OpravneniWin.Mikrofon() == false)
            lista.UkazBublinu("Mikrofon je ve Windows zakázaný", 8,
                ("Povolit", () => OpravneniWin.Otevri("ms-settings:privacy-microphone")));
        else
            lista.UkazBublinu("Mikrofon nejde spustit", 4);
    }

    #endregion

    #region Schůzky

    public bool NahravaJinak => schuzka != null;

    public bool Nahrava(string cesta) =>
        Stejna(schuzka?.Slozka, cesta) || Stejna(video?.Soubor, cesta);

    private static bool Stejna(string? a, string b) =>
        a != null && string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    public void ZacniSchuzku() => ZacniSchuzku(null, false);

    private bool ZacniSchuzku(SnimekHovoru? snimek, bool auto)
    {
        if (schuzka != null || video != null || spoustiVideo) return false;
        NahravacSchuzky s;
        try
        {
            s = NahravacSchuzky.Spust(Uloziste.Schuzky, n, snimek, detekce.Druh);
        }
        catch (Exception e)
        {
            ChybaMikrofonu(e);
            return false;
        }
        schuzka = s;
        schuzkaAuto = auto;
        var z = zivy = NovyZivyPrepis(ZivyPrepis.SouborSchuzky(s.Slozka));
        s.Zivy = (stopa, pozice, f, v, od, pocet) => z.Pridej(stopa, pozice, f, v.AsSpan(od, pocet));
        lista.Video = false;
        lista.CasNahravani = () => s.Delka;
        lista.Uroven = () => s.Uroven;
        lista.Spektrum = () => s.Pasma() ?? [];
        lista.NastavStav(StavListy.Nahrava);
        if (schuzkaAuto && Oznameni.Zapnuto(n, Oznameni.ZacalaSchuzka))
            lista.UkazBublinu("Nahrávám schůzku", 5, ("Zastavit", StopNahravani));
        return true;
    }

    /// <summary>Živý přepis jde modelem v počítači; během diktátu se kolo odloží.</summary>
    private ZivyPrepis NovyZivyPrepis(string soubor)
    {
        var z = new ZivyPrepis(soubor, () => lokalni != null && nacteni is { IsCompletedSuccessfully: true },
            x => lokalni!.PrepisUseku(x), () => diktat == null && !prepisuje, Uloziste.Zapis, TimeSpan.FromSeconds(20));
        z.Spust();
        return z;
    }

    public async void PrepniPauzu()
    {
        if (schuzka is { } s)
        {
            if (s.Pozastaveno) s.Pokracuj();
            else
            {
                s.Pozastav();
                konecHovoru.Pozastaveno(hovorTrva);
            }
            lista.NastavStav(s.Pozastaveno ? StavListy.Pauza : StavListy.Nahrava);
        }
        else if (video is { } v)
        {
            try
            {
                if (v.Pozastaveno) await v.Pokracuj();
                else await v.Pozastav();
            }
            catch (Exception e)
            {
                Uloziste.Zapis("video: pauza " + e);
            }
            if (video == v) lista.NastavStav(v.Pozastaveno ? StavListy.Pauza : StavListy.Nahrava);
        }
    }

    public async void StopNahravani() => await Zastav();

    /// <summary>Zastaví schůzku (dokončí ji na pozadí) nebo video.</summary>
    private async Task Zastav()
    {
        if (schuzka is { } s)
        {
            var z = zivy;
            schuzka = null;
            zivy = null;
            schuzkaAuto = false;
            Klid();
            try
            {
                var m = await Task.Run(() =>
                {
                    s.Stop();
                    s.Dispose();
                    var m = Zpracovani.DokonciSchuzku(s.Slozka);
                    z?.Dokonci();
                    z?.Dispose();
                    return m;
                });
                if (Oznameni.Zapnuto(n, Oznameni.Ulozeno))
                    lista.UkazBublinu(m.Soubor != null ? "Schůzka je uložená" : "Schůzku se nepodařilo dokončit", 4);
            }
            catch (Exception e)
            {
                Uloziste.Zapis("schůzka: dokončení " + e);
                await Task.Run(() => z?.Dispose());      // živý přepis nesmí běžet dál bez schůzky
            }
            _ = knihovna?.Nacti();
            _ = Prace();
        }
        else if (video != null)
        {
            await StopVidea();
        }
    }

    /// <summary>Lišta podle toho, co zrovna běží: panel nahrávání, nebo klid.</summary>
    private void Klid()
    {
        if (schuzka != null || video != null)
        {
            bool pauza = schuzka?.Pozastaveno ?? video!.Pozastaveno;
            lista.Uroven = schuzka != null ? () => schuzka?.Uroven ?? 0 : () => video?.Uroven ?? 0;
            lista.NastavStav(pauza ? StavListy.Pauza : StavListy.Nahrava);
            return;
        }
        lista.Uroven = null;
        lista.CasNahravani = null;
        lista.Spektrum = null;
        lista.Video = false;
        lista.NastavStav(StavListy.Klid);
    }

    #endregion

    #region Hovory

    /// <summary>Každou sekundu: rozpoznání hovoru, nabídka ukončení a nabídka nahrávání.</summary>
    private void KrokHovoru()
    {
        SnimekHovoru s;
        try
        {
            s = SnimekSystemu.Vezmi();
        }
        catch (Exception e)
        {
            Uloziste.Zapis("hovory: snímek " + e.Message);
            return;
        }
        var ted = DateTime.UtcNow;
        bool nahrava = schuzka != null;
        var a = detekce.Krok(s, ted, AutoNahravani.Vysledek(n.OrgAutoNahravani, n.AutoNahravani),
            nahrava && schuzkaAuto, nahrava && !schuzkaAuto, video != null || spoustiVideo || diktat != null || prepisuje);
        if (a == AkceHovoru.Zacni && !ZacniSchuzku(s, true)) detekce.ZacatekSelhal();
        else if (a == AkceHovoru.Ukonci && schuzka != null && schuzkaAuto) StopNahravani();

        hovorTrva = detekce.Druh != 0;
        var k = konecHovoru.Krok(hovorTrva, ted, n.ZastavitPoHovoru && Oznameni.Zapnuto(n, Oznameni.KonecHovoru),
            schuzka != null, schuzka?.Pozastaveno == true, schuzkaAuto);
        if (k == AkceKonce.Nabidni)
            lista.UkazBublinu("Hovor skončil. Ukončit nahrávání?", 15, ("Ukončit", StopNahravani));
        else if (k == AkceKonce.Pokracuj)
            lista.UkazBublinu("Hovor běží a nahrávání stojí", 15, ("Pokračovat", () => { if (schuzka?.Pozastaveno == true) PrepniPauzu(); }));

        var nabidnout = nabidka.Krok(s, ted, schuzka != null || video != null, diktat != null);
        if (nabidnout == true) lista.UkazBublinu("Nahrát schůzku?", 15, ("Nahrát", () => ZacniSchuzku(s, false)));
        else if (nabidnout == false) lista.SkryjBublinu();
    }

    #endregion

    #region Video

    public IntPtr? OknoVidea => video?.Okno;
    public bool NahravaVideo => video != null;

    public async void ZacniVideo() => await SpustVideo(IntPtr.Zero);

    /// <summary>Nahraje okno (Zero = celá obrazovka); běžící video jen přepne zdroj.</summary>
    public async void NahrajOkno(IntPtr okno)
    {
        if (video is { } v)
        {
            try { await v.Prepni(okno); }
            catch (Exception e) { Uloziste.Zapis("video: přepnutí " + e); }
            return;
        }
        await SpustVideo(okno);
    }

    private async Task SpustVideo(IntPtr okno)
    {
        if (video != null || schuzka != null || spoustiVideo) return;
        spoustiVideo = true;
        try
        {
            var obrazovka = ObrazovkaVidea.Vybrana(n.ObrazovkaVidea);
            var v = await Task.Run(() => NahravacVidea.Spust(Uloziste.Videa, obrazovka, okno));
            video = v;
            OrgNahravky.Zapamatuj(v.Soubor, n.AktivniOrg);
            File.WriteAllText(v.Soubor + ".odeslat", "");
            var z = zivy = NovyZivyPrepis(ZivyPrepis.SouborVidea(v.Soubor));
            BlokZvuku blok = (stopa, pozice, f, data, od, pocet) => z.Pridej(stopa, pozice, f, data.AsSpan(od, pocet));
            v.Zivy = () => blok;
            v.Zastaveno += text => ui.BeginInvoke(async () =>
            {
                if (video == v) await StopVidea();
                lista.UkazBublinu(text, 8);                   // důvod zastavení zůstane poslední
            });
            lista.Video = true;
            lista.CasNahravani = () => v.Delka;
            lista.Uroven = () => v.Uroven;
            lista.Spektrum = () => v.Pasma() ?? [];
            lista.NastavStav(StavListy.Nahrava);
            if (n.KameraUVidea) UkazKameru();
        }
        catch (VideoNejde e)
        {
            lista.UkazBublinu(e.Message, 6);
        }
        catch (Exception e)
        {
            Uloziste.Zapis("video: start " + e);
            lista.UkazBublinu("Video nejde spustit", 5);
        }
        finally
        {
            spoustiVideo = false;
        }
    }

    private async Task StopVidea()
    {
        var v = video;
        if (v == null) return;
        var z = zivy;
        video = null;
        zivy = null;
        ZavriKameru();
        Klid();
        try
        {
            bool ok = await v.Stop();
            var delka = v.Delka.TotalSeconds;
            v.Dispose();
            File.WriteAllText(v.Soubor + ".delka", Math.Round(delka, 1).ToString(CultureInfo.InvariantCulture));
            File.WriteAllText(v.Soubor + ".odeslat", "");
            await Task.Run(() =>
            {
                z?.Dokonci();
                z?.Dispose();
            });
            if (Oznameni.Zapnuto(n, Oznameni.Ulozeno))
                lista.UkazBublinu(ok ? "Video je uložené a odesílá se" : "Video se neuložilo celé", 4);
        }
        catch (Exception e)
        {
            Uloziste.Zapis("video: stop " + e);
            v.Dispose();
            await Task.Run(() => z?.Dispose());          // živý přepis nesmí běžet dál bez videa
        }
        _ = knihovna?.Nacti();
        _ = Prace();
    }

    public void VyberObrazovku(string id)
    {
        n.ObrazovkaVidea = id;
        n.Uloz(Uloziste.SouborNastaveni);
    }

    public void PrepniKameru(bool? zapnout)
    {
        n.KameraUVidea = zapnout == true;
        n.Uloz(Uloziste.SouborNastaveni);
        if (video == null) return;
        if (n.KameraUVidea) UkazKameru();
        else ZavriKameru();
    }

    private void UkazKameru()
    {
        if (kamera != null) return;
        var k = new KameraOkno(n, () => n.Uloz(Uloziste.SouborNastaveni));
        k.Chyba += text => ui.BeginInvoke(() => lista.UkazBublinu(text, 5));
        k.Closed += (_, _) => { if (kamera == k) kamera = null; };
        kamera = k;
        k.Show();
    }

    private void ZavriKameru()
    {
        var k = kamera;
        kamera = null;
        k?.Close();
    }

    /// <summary>Chyba odeslání videa jako bublina, pokud ji člověk nevypnul.</summary>
    private void ChybaVidea(string text)
    {
        var druh = Oznameni.ProChybu(text);
        if (druh == null || Oznameni.Zapnuto(n, druh)) lista.UkazBublinu(text, 6);
    }

    #endregion

    #region Přepis v počítači

    private StavPocitace StavPocitace() => new(ram, jader, model != null, pomalyVTetoRelaci);

    public string StavPrepisuText()
    {
        if (stahovani is int p) return $"Stahuji model {p} %";
        var (kde, duvod) = VolbaPrepisu.Rozhodni(n.Prepis, StavPocitace());
        return (kde == KdePrepsat.Pocitac ? "Přepisuje se v počítači" : "Přepisuje se na serveru") + " (" + duvod + ")";
    }

    /// <summary>Vybere model, podle volby ho stáhne a ověří kontrolní nahrávkou, případně načte předem.</summary>
    public void PripravPrepis() => _ = PripravPrepisAsync();

    private async Task PripravPrepisAsync()
    {
        if (pripravuje) return;
        pripravuje = true;
        try
        {
            var koren = Uloziste.KorenModelu;
            var (pouzit, stahnout) = ModelPrepisu.Vyber(ModelPrepisu.Poradi,
                m => m.JePripraven(Uloziste.SlozkaModelu(m)), m => ModelPrepisu.Zamitnut(koren, m, Uloziste.Verze));
            PouzijModel(pouzit);
            if (stahnout != null && VolbaPrepisu.StahovatModel(n.Prepis, StavPocitace()))
            {
                var slozka = Uloziste.SlozkaModelu(stahnout);
                bool stazeno;
                using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
                {
                    ZobrazStahovani(0);
                    stazeno = await Task.Run(() => new StahovacModelu(http, stahnout).Stahni(slozka,
                        p => ui.BeginInvoke(() => ZobrazStahovani(p)), Uloziste.Zapis));
                }
                ZobrazStahovani(null);
                if (stazeno)
                {
                    string text = "";
                    string? chyba = null;
                    try
                    {
                        using var lp = new LokalniPrepis(stahnout, slozka, VolbaPrepisu.Vlaken(Pocitac.FyzickychJader()));
                        await lp.Nacti();
                        text = await lp.Prepis(KontrolniZvuk.Nacti());
                    }
                    catch (Exception e) { chyba = "kontrolní přepis spadl: " + e.Message; }   // jako nesedící přepis
                    Uloziste.Zapis($"model {stahnout.Nazev}: kontrolní přepis „{text}“");
                    if (chyba == null && KontrolaPrepisu.Prosel(text))
                    {
                        PouzijModel(stahnout);
                        ModelPrepisu.UklidOstatni(koren, stahnout);
                    }
                    else ModelPrepisu.Zamitni(koren, stahnout, Uloziste.Verze, chyba ?? "kontrolní přepis nesedí: " + text);
                }
            }
            if (VolbaPrepisu.NacistPredem(n.Prepis, StavPocitace())) await NactiModel();
        }
        catch (Exception e)
        {
            Uloziste.Zapis("přepis: příprava " + e);
            ZobrazStahovani(null);
        }
        finally
        {
            pripravuje = false;
            nastaveniOkno?.ObnovStavPrepisu();
        }
    }

    private void ZobrazStahovani(int? procent)
    {
        stahovani = procent;
        lista.NastavStahovani(procent);
        nastaveniOkno?.ObnovStavPrepisu();
    }

    /// <summary>Jeden model pro diktát i živý přepis; jiný model uvolní ten starý.</summary>
    private void PouzijModel(DefiniceModelu? m)
    {
        if (m == model) return;
        model = m;
        var stary = lokalni;
        var staryUkol = nacteni;
        lokalni = m == null ? null : new LokalniPrepis(m, Uloziste.SlozkaModelu(m), VolbaPrepisu.Vlaken(Pocitac.FyzickychJader()));
        nacteni = null;
        if (stary != null) _ = (staryUkol ?? Task.CompletedTask).ContinueWith(_ => stary.Dispose());
    }

    /// <summary>Načte model jednou; null, když žádný není nebo se nenačetl.</summary>
    private async Task<LokalniPrepis?> NactiModel()
    {
        var lp = lokalni;
        if (lp == null) return null;
        nacteni ??= lp.Nacti();
        try
        {
            await nacteni;
            return lp;
        }
        catch (Exception e)
        {
            // Diktát jde zatím na server; načíst se zkusí znovu příště.
            Uloziste.Zapis("přepis: načtení modelu " + e.Message);
            if (lp == lokalni) nacteni = null;
            return null;
        }
    }

    #endregion

    #region Knihovna a okna

    public void UkazKnihovnu()
    {
        if (JenNahravani.Aktivni && Uloziste.Kod != null && JenNahravani.Hovory is { } hovory)
        {
            OpravneniWin.Otevri(hovory);
            return;
        }
        if (web != null) { web.Activate(); return; }
        if (knihovna != null) { knihovna.Activate(); return; }
        if (!n.PuvodniKnihovna && WebKnihovna.VerzeRuntime() != null) OtevriWeb();
        else OtevriKnihovnu();
    }

    private void OtevriWeb()
    {
        var w = new WebKnihovna(this);
        web = w;
        w.Closed += (_, _) => { if (web == w) web = null; };
        w.Selhalo += (proc, siti) => ui.BeginInvoke(() =>
        {
            if (web == w) web = null;
            w.Close();
            var k = OtevriKnihovnu();
            k.NastavPruhWebu(siti ? "Nová knihovna se nenačetla, chybí připojení" : "Nová knihovna se nenačetla (" + proc + ")",
                "Zkusit znovu", () =>
                {
                    k.Close();
                    OtevriWeb();
                });
        });
        w.Show();
    }

    private Knihovna OtevriKnihovnu()
    {
        var k = new Knihovna(NactiServer, Uloziste.Schuzky, StahniZvuk, UkazNastaveni, Uloziste.Videa,
            (id, druh, nazev) => Server.Prejmenuj(id, druh, nazev),
            Uloziste.Kod != null ? new TymZdroj(async () => (await Server.OrgNahravky())!,
                async p => (await Server.OrgNahravka(p.Typ, p.Kdo, p.Id))!, StahniOrgZvuk) : null,
            new PresunZdroj(() => Orgy, () => orgMoje, async (klic, org) =>
                {
                    var chyba = await Server.OrgPresun(klic, org);
                    if (chyba == null) await NactiMoje();     // detail a nabídka hned ukážou novou organizaci
                    return chyba!;
                }, () => _ = NactiMoje()),
            new SdileniZdroj(async (typ, id, kdo) => (await Server.OrgSdileni(typ, id, kdo))!,
                async (typ, id, kdo, pro) =>
                {
                    var (stav, chyba) = await Server.OrgSdilej(typ, id, kdo, pro);
                    return (stav!, chyba);
                }))
        {
            ObnovitPredplatne = ObnovitPredplatne,
            VycistitVideo = v =>
            {
                videaKCisteni.Enqueue(v);
                _ = Prace();
            },
        };
        k.NastavPredplatne(Predplatne.Neaktivni);
        k.Closed += (_, _) => { if (knihovna == k) knihovna = null; };
        knihovna = k;
        k.Show();
        return k;
    }

    /// <summary>Seznam ze serveru: nahrávky a videa; null = server nedostupný.</summary>
    private async Task<List<NahravkaServer>> NactiServer()
    {
        var nahravky = await Server.Nahravky();
        if (nahravky == null) return null!;
        return nahravky.Concat(await Server.Videa() ?? []).ToList();
    }

    private async Task<string?> StahniZvuk(string id)
    {
        var cil = Path.Combine(Uloziste.SlozkaZvuku, id + ".m4a");
        return File.Exists(cil) || await Server.StahniZvuk(id, cil) ? cil : null;
    }

    private async Task<string> StahniOrgZvuk(NahravkaOrg p)
    {
        var cil = Path.Combine(Uloziste.SlozkaZvuku, "org-" + p.Kdo + "-" + p.Id + ".m4a");
        return File.Exists(cil) || await Server.StahniOrgZvuk(p.Kdo, p.Id, cil) ? cil : null!;
    }

    /// <summary>Přepne mezi původní a webovou knihovnou; otevřenou otevře znovu v novém druhu.</summary>
    public void PrepniPuvodni(bool puvodni)
    {
        n.PuvodniKnihovna = puvodni;
        n.Uloz(Uloziste.SouborNastaveni);
        if (knihovna == null && web == null) return;
        knihovna?.Close();
        web?.Close();
        knihovna = null;
        web = null;
        UkazKnihovnu();
    }

    public async void UkazNastaveni()
    {
        if (nastaveniOkno != null)
        {
            nastaveniOkno.Activate();
            return;
        }
        var w = new NastaveniOkno(this, n);
        w.Closed += (_, _) => { if (nastaveniOkno == w) nastaveniOkno = null; };
        nastaveniOkno = w;
        w.Show();
        w.Activate();
        // Přihlášený účet se ukáže jménem ze serveru.
        if (Uloziste.Kod != null && await Server.Ja() is { } ja && ja.Jmeno != null && Uloziste.Kod != null)
            w.NastavStavKodu("Přihlášen: " + ja.Jmeno);
    }

    /// <summary>Nastavení ve webové knihovně, je-li otevřená, jinak okno.</summary>
    public void UkazNastaveniKdekoli()
    {
        if (web is { StavWebu: WebKnihovna.Stav.Ok } w)
        {
            w.Activate();
            w.Jdi("nastaveni");
            return;
        }
        UkazNastaveni();
    }

    public void UkazPruvodce()
    {
        if (pruvodce != null)
        {
            pruvodce.Activate();
            return;
        }
        var w = new Pruvodce(this, n);
        w.Closed += (_, _) => { if (pruvodce == w) pruvodce = null; };
        pruvodce = w;
        w.Show();
    }

    /// <summary>Odeslat znovu: schůzce se vynulují pokusy, video se znovu označí k odeslání.</summary>
    public void OdesliZnovu(string? video, string? slozka)
    {
        if (slozka != null)
        {
            MetadataSchuzky.Uprav(slozka, m =>
            {
                m.Pokusy = 0;
                m.DalsiPokus = null;
            });
            _ = Task.Run(() => fronta.Dohon(ignorovatPauzu: true));
        }
        if (video != null)
        {
            try
            {
                File.Delete(video + ".chyba");
                File.WriteAllText(video + ".odeslat", "");
            }
            catch (Exception e)
            {
                Uloziste.Zapis("video: odeslat znovu " + e.Message);
            }
            _ = Prace();
        }
    }

    public async Task<string> UvolnitMisto()
    {
        var v = await ProvedUklid();
        long? volno = null;
        try { volno = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Uloziste.Nahravky))!).AvailableFreeSpace; }
        catch { }
        return Uklid.Hlaska(v, volno);
    }

    /// <summary>Úklid disku; videa, jejichž odkaz server zná, se smí smazat.</summary>
    private async Task<Uklid.Vysledek> ProvedUklid()
    {
        uklidBezi = true;
        try
        {
            var odkazy = (await Server.Videa() ?? []).Select(v => v.Odkaz).OfType<string>().ToHashSet();
            var v = await Task.Run(() => new Uklid(Uloziste.Nahravky) { VideoNaServeru = odkazy.Contains }.Proved());
            n.PosledniUklid = DateTime.Now;
            n.Uloz(Uloziste.SouborNastaveni);
            Uloziste.Zapis($"úklid: smazáno {v.Smazane.Count} souborů, {Uklid.Lidsky(v.Uvolneno)}");
            return v;
        }
        finally
        {
            uklidBezi = false;
        }
    }

    #endregion

    #region Účet

    public async Task<(bool Ok, string Text)> PoslatKod(string email, string? pozvanka)
    {
        return await Server.PoslatKod(email, pozvanka) switch
        {
            VysledekVolani.Ok => (true, ""),
            VysledekVolani.NeplatnyKod => (false, "Pozvánka neplatí"),
            _ => (false, "Kód se nepodařilo poslat, zkus to znovu"),
        };
    }

    public async Task<(bool Ok, string Text)> OverEmail(string email, string kod)
    {
        var (v, p) = await Server.OverEmailovyKod(email, kod);
        if (v != VysledekVolani.Ok || p == null)
            return (false, v switch
            {
                VysledekVolani.NeplatnyKod => "Kód neplatí",
                VysledekVolani.PredplatneNeaktivni => "Předplatné neaktivní",
                _ => "Server nejde zastihnout",
            });
        Uloziste.Kod = p.Token;
        n.Email = p.Email;
        n.Uloz(Uloziste.SouborNastaveni);
        await PoPrihlaseni();
        return (true, "Přihlášen: " + p.Jmeno);
    }

    /// <summary>Přihlášení kódem z CRM.</summary>
    public async Task<(bool Ok, string Text)> Prihlas(string kod)
    {
        var (v, kdo) = await Server.OverKod(kod);
        if (v != VysledekVolani.Ok)
            return (false, v switch
            {
                VysledekVolani.NeplatnyKod => "Kód neplatí",
                VysledekVolani.PredplatneNeaktivni => "Předplatné neaktivní",
                _ => "Server nejde zastihnout",
            });
        Uloziste.Kod = kod;
        await PoPrihlaseni();
        return (true, "Přihlášen: " + kdo);
    }

    private async Task PoPrihlaseni()
    {
        await Server.Ja();
        await NactiOrg();
        _ = Prace();
    }

    public async Task Odhlasit()
    {
        await Server.Odhlasit();
        Uloziste.Kod = null;
        JenNahravani.Nastav(null);
        stavOrg = null;
        Orgy = [];
        orgMoje = new();
        lista.NastavOrg(null);
        n.WebVycistit = true;
        n.Uloz(Uloziste.SouborNastaveni);
        if (web != null) await web.Odhlas();
    }

    /// <summary>Bez kódu si vyžádá potvrzovací kód, s kódem účet smaže a odhlásí.</summary>
    public async Task<VysledekSmazani> SmazatUcet(string? kod)
    {
        var v = await Server.SmazatUcet(kod);
        if (v.Ok && kod != null) await Odhlasit();
        return v;
    }

    private void ZmenaPredplatneho(bool neaktivni)
    {
        lista.NastavPredplatne(neaktivni);
        knihovna?.NastavPredplatne(neaktivni);
        web?.Udalost(new { typ = "predplatne", neaktivni });
    }

    public void ObnovitPredplatne() => OpravneniWin.Otevri(Predplatne.AdresaObnovy);

    private void ZmenaFronty(VysledekFronty v)
    {
        _ = knihovna?.Nacti();
        if (v == VysledekFronty.NeplatnyKod)
            lista.UkazBublinu("Server tě nezná. Přihlas se znovu v Nastavení.", 6, ("Nastavení", UkazNastaveni));
        else if (v == VysledekFronty.PredplatneNeaktivni)
            lista.UkazPredplatne();
    }

    #endregion

    #region Organizace

    public List<OrgPolozka> Orgy { get; private set; } = [];

    public string? AktivniOrgId => n.AktivniOrg ?? stavOrg?.Id;

    public void VyberOrg(string id)
    {
        NastavOrg(id);
        web?.Udalost(new { typ = "org", id });
    }

    /// <summary>Volba z webu; "" = osobní.</summary>
    public void VyberOrgZWebu(string id) => NastavOrg(id);

    private void NastavOrg(string id)
    {
        n.AktivniOrg = id.Length > 0 ? id : null;
        n.Uloz(Uloziste.SouborNastaveni);
        lista.NastavOrg(Orgy.FirstOrDefault(o => o.Id == id)?.Nazev);
        _ = NactiOrg();
    }

    public void ObnovOrg() => _ = NactiOrg();

    public async Task<StavOrg?> NactiOrg()
    {
        if (Uloziste.Kod == null) return null;
        var (_, stav) = await Server.Org();
        if (stav == null) return null;
        stavOrg = stav;
        Orgy = stav.Organizace;
        n.OrgAutoNahravani = stav.AutoNahravani;
        n.Uloz(Uloziste.SouborNastaveni);
        lista.NastavOrg(stav.Nazev);
        await NactiMoje();
        return stav;
    }

    private async Task NactiMoje()
    {
        if (await Server.OrgMoje() is { } moje) orgMoje = moje;
    }

    public async Task<StavOrg?> NastavSdileni(bool sdilet)
    {
        var stav = await Server.OrgSdilet(sdilet);
        if (stav != null) stavOrg = stav;
        return stav;
    }

    #endregion

    #region Aktualizace a konec

    public async Task<string> ZkontrolujAktualizaci()
    {
        var info = await Server.AktualizaceWindows();
        if (info == null) return "Server nejde zastihnout";
        if (!Aktualizace.JeNovejsi(info.Verze, Uloziste.Verze)) return "Máš nejnovější verzi";
        Directory.CreateDirectory(Uloziste.SlozkaAktualizaci);
        var exe = Path.Combine(Uloziste.SlozkaAktualizaci, $"MelraLin-{info.Verze}.exe");
        if (!await Server.StahniAktualizaci(exe)) return "Aktualizace se nestáhla";
        if (!Aktualizace.SedeSha256(exe, info.Sha256))
        {
            try { File.Delete(exe); } catch { }
            return "Stažená aktualizace nesedí, zahozena";
        }
        await Zastav();
        Uloziste.OdblokujExe(exe);
        // Nová verze se spustí až po skončení téhle, aby se mohla nainstalovat na její místo.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & start \"\" \"{exe}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        Uloziste.Zapis("aktualizace: instaluji verzi " + info.Verze);
        Ukonci();
        return "Instaluji verzi " + info.Verze;
    }

    /// <summary>Zastaví nahrávání, háček, časovače a okna a ukončí aplikaci.</summary>
    public async void Ukonci()
    {
        lista.Hide();
        tikHovoru.Stop();
        tikPrace.Stop();
        hak?.Dispose();
        hak = null;
        diktat?.Dispose();
        diktat = null;
        try
        {
            await Zastav();
        }
        catch (Exception e)
        {
            Uloziste.Zapis("konec: " + e);
        }
        lokalni?.Dispose();
        foreach (Window w in Application.Current.Windows.OfType<Window>().ToList())
            w.Close();
        Application.Current.Shutdown();
    }

    #endregion

    #region Práce na pozadí

    private bool Zaneprazdneno => schuzka != null || video != null || diktat != null || prepisuje;

    /// <summary>
    /// Zhruba jednou za minutu: fronta odesílání, stopy pro server, zvuk a odeslání videí,
    /// čištění a úklid disku. Běží nejvýš jednou naráz, mimo UI vlákno.
    /// </summary>
    private async Task Prace()
    {
        if (praceBezi) return;
        praceBezi = true;
        bool uklid = Uklid.JeCas(n.MazatStare, n.PosledniUklid, DateTime.Now, schuzka != null || video != null,
            diktat != null, uklidBezi);
        try
        {
            await Task.Run(async () =>
            {
                // Bez přihlášení se nic neodesílá; neaktivní předplatné se jen ověří znovu.
                if (Uloziste.Kod != null && Predplatne.Neaktivni) await Server.Ja();
                if (Uloziste.Kod != null && !Predplatne.Neaktivni)
                {
                    await fronta.Dohon();
                    await SuroveStopy.PosliSchuzky(Uloziste.Schuzky, Server, StopyNaServer.Priprav, Uloziste.Zapis);
                    await SuroveStopy.PosliVidea(Uloziste.Videa, Server, StopyNaServer.Vytahni, Uloziste.Zapis,
                        () => video != null);
                    await ZvukVidea.PosliNaServer(Uloziste.Videa, Server, videaKCisteni.Enqueue, Uloziste.Zapis,
                        () => video != null);
                    await OdesilaniVidea.Dohon(Uloziste.Videa, Server, Uloziste.Zapis,
                        text => ui.BeginInvoke(() => ChybaVidea(text)));
                }
                Cisteni();
            });
            if (uklid) await ProvedUklid();
        }
        catch (Exception e)
        {
            Uloziste.Zapis("práce na pozadí: " + e);
        }
        finally
        {
            praceBezi = false;
        }
        _ = knihovna?.Nacti();
    }

    /// <summary>Fronta čištění: schůzky a videa po jednom, ne během nahrávání a diktátu.</summary>
    private void Cisteni()
    {
        if (Directory.Exists(Uloziste.Schuzky))
            foreach (var slozka in Directory.GetDirectories(Uloziste.Schuzky))
            {
                if (Zaneprazdneno) return;
                var m = MetadataSchuzky.Nacti(slozka);
                if (m == null || m.Stav != "completed") continue;
                if (!CisteniFronta.MaBytCisteno(slozka, m))
                {
                    CisteniZvuku.UklidSchuzku(slozka);
                    continue;
                }
                try
                {
                    CisteniZvuku.VycistiSchuzku(slozka, CancellationToken.None);
                    ui.BeginInvoke(() =>
                    {
                        if (Oznameni.Zapnuto(n, Oznameni.Zvuk)) lista.UkazBublinu("Zvuk schůzky je vyčištěný", 3);
                    });
                }
                catch (Exception e)
                {
                    Uloziste.Zapis("čištění " + Path.GetFileName(slozka) + ": " + e.Message);
                    MetadataSchuzky.Uprav(slozka, x => x.CisteniChyba++);
                }
            }
        while (!Zaneprazdneno && videaKCisteni.TryDequeue(out var v))
        {
            if (!ZvukVidea.MaBytCisteno(v)) continue;
            try
            {
                CisteniZvuku.VycistiVideo(v, CancellationToken.None);
            }
            catch (Exception e)
            {
                Uloziste.Zapis("čištění " + Path.GetFileName(v) + ": " + e.Message);
                try { File.WriteAllText(ZvukVidea.SouborChyb(v), (ZvukVidea.Chyby(v) + 1).ToString()); } catch { }
            }
        }
    }

    #endregion
}
