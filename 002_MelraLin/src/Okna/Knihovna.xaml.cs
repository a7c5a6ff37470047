/*
 * Shows a window that merges local meetings, local videos, server recordings and optional team
 * recordings into one list, newest first, with a detail pane for the selected item. Nacti guards
 * against overlapping loads and calls NactiUvnitr, which merges the sources into vse and
 * tymPolozky; Filtruj then picks one list and sets it as the ListBox source. A selection change
 * either updates the shown detail in place (same Id after a refresh) or runs Ukaz, which loads
 * text, sound or video, the waveform and the sharing state. Each Ukaz increments vyberCislo, and
 * every await afterwards compares it so results for an earlier selection are dropped. Three timers
 * share the window: tik drives the time display while playing, obnova redraws a live transcript,
 * and samoObnova reloads the list while any item is still in progress.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelraLin.Jadro;
using Brush = System.Windows.Media.Brush;
using Clipboard = System.Windows.Clipboard;
using Formaty = MelraLin.Jadro.Formaty;
using MessageBox = System.Windows.MessageBox;

namespace MelraLin.Okna;

/// <summary>Knihovna nahrávek: seznam shrnutí a přehrávač s vlnou u lišty.</summary>
public partial class Knihovna : Window
{
    /// <summary>
    /// One client shared by all windows, used only by OverVideo; a request longer than 20 seconds
    /// fails and counts as an unreachable video.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Optional sources: without tym the team filter stays hidden and no team audio or detail is
    /// fetched, without presun the move menu and the organization chip never show, and without
    /// sdileni the share button stays hidden.
    /// </summary>
    readonly TymZdroj? tym;
    readonly PresunZdroj? presun;
    readonly SdileniZdroj? sdileni;
    /// <summary>
    /// Team items are kept apart from vse; Filtruj shows this list only when the team filter is
    /// checked. Each load rebuilds it but reuses the fetched summary, transcript and audio file of
    /// entries whose state did not change.
    /// </summary>
    List<Polozka> tymPolozky = [];
    // dokud se některá nahrávka nahrává nebo zpracovává, seznam se sám obnovuje
    readonly DispatcherTimer samoObnova = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Id whose detail is on screen; VyberZmenen compares it with the reselected item to tell a
    /// list refresh from a real selection change, and clearing it forces a full redraw.
    /// </summary>
    string? zobrazeneId;
    /// <summary>
    /// Path or URL currently loaded in Media (or null); it is used to detect a newer sound file, to
    /// start full screen and to decide what the copy button copies.
    /// </summary>
    string? zobrazenySoubor;
    /// <summary>
    /// Full merged list of own recordings, sorted newest first; items without a time sort last.
    /// </summary>
    List<Polozka> vse = [];
    /// <summary>
    /// True while Nacti runs; samoObnova skips its tick meanwhile, and a second Nacti only sets
    /// nactiZnovu.
    /// </summary>
    bool nacita;
    readonly Func<Task<List<NahravkaServer>>> nactiServer;
    readonly Func<string, Task<string?>>? stahniZvuk;
    readonly Action? nastaveni;
    readonly Func<string, string, string, Task<VysledekVolani>>? prejmenujNaServeru;
    /// <summary>
    /// Item whose name is being edited; while set, the auto refresh pauses and a refresh does not
    /// overwrite the edited title.
    /// </summary>
    Polozka? prejmenovana;
    readonly string korenSchuzek;
    readonly string? korenVidei;
    /// <summary>
    /// Runs only while playing (started in Prehrat_Click, stopped in Zastav) and moves the time
    /// text and waveform colouring forward four times a second.
    /// </summary>
    readonly DispatcherTimer tik = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Selection counter: Ukaz increments it, and any async work captures it first and applies its
    /// result only if it is still equal, so a slow download for an earlier item cannot paint over
    /// the current one.
    /// </summary>
    int vyberCislo;
    bool hraje;
    /// <summary>
    /// Playback speed, applied to Media, the clean-audio player and the full-screen player;
    /// Rychlost_Click cycles it.
    /// </summary>
    double rychlost = 1.0;
    /// <summary>
    /// Polls the live transcript file of the selected item every 10 seconds, for the whole life of
    /// the window.
    /// </summary>
    readonly DispatcherTimer obnova = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Last write time seen for the live transcript file; Obnov redraws only when it differs.
    /// </summary>
    DateTime zivyCas;
    Action? pruhWebAkce;
    /// <summary>
    /// Set when Nacti is called during a running load, so the loop in Nacti runs the load once more
    /// instead of starting a parallel one.
    /// </summary>
    bool nactiZnovu;
    MenuItem? menuPresun;
    (string typ, string id, string? kdo)? sdilenaNahravka;
    /// <summary>
    /// Last loaded sharing state of the shown recording; the share menu reads it and every save
    /// replaces it.
    /// </summary>
    StavSdileni? stavSdileni;
    /// <summary>
    /// Id the action confirmation banner belongs to; Ukaz hides the banner and resets icons only
    /// when the shown Id changes.
    /// </summary>
    string? zobrazenaAkce;
    /// <summary>
    /// Glyph put on an action button after a successful copy; VratIkony puts the normal glyphs
    /// back.
    /// </summary>
    const string Fajfka = "\uE73E";
    /// <summary>
    /// Server link to try once when the local video file fails to play; set only for local videos
    /// and cleared after one attempt.
    /// </summary>
    string? zalozniOdkaz;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// tym, sdileni, presun, korenVidei and prejmenujNaServeru are assigned before
    /// InitializeComponent, and the context menu is extended right after it because it needs the
    /// XAML menu and resources; a failure there is logged and the window still opens.
    /// </summary>
    public Knihovna(Func<Task<List<NahravkaServer>>> nactiServer, string korenSchuzek,
        Func<string, Task<string?>>? stahniZvuk = null, Action? nastaveni = null,
        string? korenVidei = null, Func<string, string, string, Task<VysledekVolani>>? prejmenujNaServeru = null,
        TymZdroj? tym = null, PresunZdroj? presun = null, SdileniZdroj? sdileni = null)
    {
        this.tym = tym;
        this.sdileni = sdileni;
        this.presun = presun;
        this.korenVidei = korenVidei;
        this.prejmenujNaServeru = prejmenujNaServeru;
        InitializeComponent();
        try { MenuSeznamu_Pripoj(); } catch (Exception e) { Uloziste.Zapis("knihovna: menu seznamu " + e); }
        this.nactiServer = nactiServer;
        this.stahniZvuk = stahniZvuk;
        this.nastaveni = nastaveni;
        this.korenSchuzek = korenSchuzek;

        // The time display is refreshed from the tik timer, which only runs during playback.
        tik.Tick += (_, _) => AktualizujCas();
        obnova.Tick += (_, _) => Obnov();
        obnova.Start();
        // The window handle exists only from SourceInitialized on, so the title colour is set
        // there.
        SourceInitialized += (_, _) => TmavyTitulek(this);
        // The first load waits for Loaded, so every XAML element already exists when the list is
        // filled; the team filter shows only when a team source was given.
        Loaded += async (_, _) =>
        {
            try { FiltrTym.Visibility = tym != null ? Visibility.Visible : Visibility.Collapsed; }
            catch (Exception e) { Uloziste.Zapis("knihovna: tým " + e); }
            await Nacti();
        };
        // Self refresh: skipped while the window is hidden, a rename is open or a load runs;
        // otherwise it reloads only when some own or team item is still transitional, so a
        // finished list is not reloaded every 15 seconds.
        samoObnova.Tick += async (_, _) =>
        {
            if (!IsVisible || prejmenovana != null || nacita) return;
            try { if (vse.Any(p => p.Prechodny) || tymPolozky.Any(p => p.Prechodny)) await Nacti(); }
            catch (Exception e) { Uloziste.Zapis("knihovna: obnova " + e); }
        };
        samoObnova.Start();
        // Stops all timers and closes both players when the window closes, so no tick or audio
        // keeps running.
        Closed += (_, _) =>
        {
            tik.Stop();
            obnova.Stop();
            samoObnova.Stop();
            Media.Close();
            ZavriZvukVidea();
        };
    }

    /// <summary>Tmavý titulek okna (Windows 10/11).</summary>
    public static void TmavyTitulek(Window w)
    {
        // Any failure (such as a missing handle or an unsupported system call) is swallowed,
        // leaving the default title bar.
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            var zapnuto = 1;
            // Sets attribute 20 to 1, passing 4 as the byte size of the int.
            DwmSetWindowAttribute(hwnd, 20, ref zapnuto, 4);
        }
        catch { }
    }

    /// <summary>Živý přepis: sám překreslí záložku Přepis, když se jeho soubor změní.</summary>
    void Obnov()
    {
        // Works only for a selected item that has a live transcript file and no final transcript
        // yet; once the final text arrives the polling does nothing.
        if (Seznam.SelectedItem is not Polozka p || p.ZivyPrepis == null || p.Prepis.Length > 0) return;
        DateTime cas;
        // A missing file gives the default time; that differs from a real time once, so the text
        // is redrawn once and then stays quiet. A read error skips this tick.
        try { cas = File.Exists(p.ZivyPrepis) ? File.GetLastWriteTimeUtc(p.ZivyPrepis) : default; }
        catch { return; }
        if (cas == zivyCas) return;            // nic se nestalo, není co překreslovat
        zivyCas = cas;
        // The file time is recorded even when the summary tab is shown; the transcript is redrawn
        // only if its tab is checked.
        if (ZalPrepis.IsChecked == true) VykresliText();
    }

    public Action? ObnovitPredplatne { get; set; }
    /// <summary>
    /// Shows the subscription bar when the subscription is inactive and hides it otherwise.
    /// </summary>
    public void NastavPredplatne(bool neaktivni) =>
        PruhPredplatne.Visibility = neaktivni ? Visibility.Visible : Visibility.Collapsed;
    void ObnovitPredplatne_Click(object sender, RoutedEventArgs e) => ObnovitPredplatne?.Invoke();

    // Pruh s hláškou a volitelným tlačítkem nad seznamem:
    public void NastavPruhWebu(string? text, string? tlacitko, Action? akce)
    {
        pruhWebAkce = akce;
        PruhWeb.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        PruhWebText.Text = text ?? "";
        PruhWebTl.Content = tlacitko ?? "";
        PruhWebTl.Visibility = akce == null || tlacitko == null ? Visibility.Collapsed : Visibility.Visible;
    }
    void PruhWebTl_Click(object sender, RoutedEventArgs e)
    {
        // Exceptions thrown by the caller's action are logged so a click cannot bring the window
        // down.
        try { pruhWebAkce?.Invoke(); }
        catch (Exception ex) { Uloziste.Zapis("knihovna: pruh webu " + ex); }
    }

    /// <summary>
    /// Called with a local video path to start cleaning its audio; UkazVideo invokes it when the
    /// video still needs cleaning.
    /// </summary>
    public Action<string>? VycistitVideo { get; set; }
    /// <summary>Odznak stavu čištění zvuku u přehrávače.</summary>
    void UkazCisteni(StavCisteni? c)
    {
        Cisteni.Visibility = c == null ? Visibility.Collapsed : Visibility.Visible;
        CisteniText.Text = c == StavCisteni.Vycisteno ? "Vyčištěno"
            : c == StavCisteni.Cisti ? "Čistí se…" : "Původní zvuk";
        CisteniIkona.Text = c == StavCisteni.Vycisteno ? Fajfka : c == StavCisteni.Cisti ? "\uE895" : "\uE767";
        CisteniText.Foreground = CisteniIkona.Foreground = (Brush)FindResource(
            c is StavCisteni.Vycisteno or StavCisteni.Cisti ? "Text" : "Sedy");
        Cisteni.ToolTip = c == StavCisteni.Vycisteno ? "Vyčištěný zvuk (bez ozvěny, šumu a ostrých výšek)"
            : c == StavCisteni.Cisti ? "Zvuk se čistí na pozadí, pak se přehrávání samo přepne"
            : "Původní zvuk (čištění vypnuté nebo se nepovedlo)";
    }

    #region Seznam

    /// <summary>
    /// Loads the list without overlap: a call during a running load sets nactiZnovu and returns at
    /// once, so that caller's Task completes before the repeated load does. The do/while repeats as
    /// long as the flag was set during a pass.
    /// </summary>
    public async Task Nacti()
    {
        if (nacita)
        {
            nactiZnovu = true;
            return;
        }
        nacita = true;
        try
        {
            do
            {
                nactiZnovu = false;
                await NactiUvnitr();
            } while (nactiZnovu);
        }
        catch (Exception e)
        {
            Uloziste.Zapis("knihovna: načtení " + e);
            try
            {
                // The local-only fallback is used only when nothing is shown yet, so a failed
                // reload never replaces a list that already has server data.
                if (vse.Count == 0)
                {
                    vse = MistniSchuzky().Values.Concat(MistniVidea())
                        .OrderByDescending(p => p.Cas ?? DateTime.MinValue).ToList();
                    Filtruj();
                }
            }
            catch { }
            try
            {
                StavSeznamu.Text = "Něco se nenačetlo";
                StavSeznamu.Visibility = Visibility.Visible;
            }
            catch { }
        }
        finally { nacita = false; }
    }

    /// <summary>
    /// A cached team item is reusable only if it came from the team, and the server state and
    /// preliminary flag are unchanged; otherwise its texts are fetched again.
    /// </summary>
    static bool Stejny(Polozka? st, NahravkaOrg n) =>
        st?.Tym != null && st.Tym.Stav == n.Stav && st.Tym.Predbezne == n.Predbezne;

    /// <summary>
    /// Merges all sources; nothing here catches exceptions, so a failure ends in the handler of
    /// Nacti.
    /// </summary>
    async Task NactiUvnitr()
    {
        StavSeznamu.Visibility = Visibility.Collapsed;
        var mistni = MistniSchuzky();
        // The team request is started before the server call is awaited, so both requests run at
        // the same time.
        var tymUkol = tym?.Seznam();
        var server = await nactiServer();
        if (tymUkol != null)
        {
            var org = await tymUkol;
            if (org != null)
            {
                // načtené shrnutí a přepis se drží, dokud se nahrávka v týmu nezměnila
                var stare = tymPolozky.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
                tymPolozky = org.Select(n =>
                {
                    // Team key built from type, owner and id: Typ "a", Kdo "b", Id "c" gives
                    // "a/b/c". The same key finds the cached item on the next load.
                    var klic = $"{n.Typ}/{n.Kdo}/{n.Id}";
                    stare.TryGetValue(klic, out var st);
                    // When the state changed, summary becomes null and transcript empty, which
                    // makes UkazUvnitr and VyberZmenen fetch the detail again through
                    // NactiDetailTymu. The downloaded audio file is kept either way.
                    var stejny = Stejny(st, n);
                    return new Polozka
                    {
                        Id = klic,
                        Nazev = n.Nazev,
                        Druh = n.Druh,
                        Stav = n.Stav,
                        Cas = Formaty.CasNahravky(n.Id, n.Zacatek),
                        Delka = n.Delka,
                        Shrnuti = stejny ? st!.Shrnuti : null,
                        Prepis = stejny ? st!.Prepis : "",
                        Predbezne = stejny ? st!.Predbezne : n.Predbezne,
                        PredbeznyPrepis = stejny ? st!.PredbeznyPrepis : n.PredbeznyPrepis,
                        Odkaz = n.Odkaz,
                        Tym = n,
                        Soubor = st?.Soubor,
                    };
                }).ToList();
            }
        }
        // Null from the server callback means no list; the message depends on whether a login code
        // is stored. The merge still goes on with local items.
        if (server == null)
        {
            StavSeznamu.Text = Uloziste.Kod == null ? "Nejsi přihlášený — přihlas se v Nastavení" : "Server nedostupný";
            StavSeznamu.Visibility = Visibility.Visible;
        }
        var zeServeru = server ?? new List<NahravkaServer>();
        // Server Ids by value, null as the empty string, first of duplicates wins; used to find
        // local meetings the server does not know.
        var podleId = zeServeru.GroupBy(s => s.Id ?? "").ToDictionary(g => g.Key, g => g.First());
        var polozky = new List<Polozka>();
        // Each server recording is combined with the local meeting of the same Id: the server wins
        // for name, state and texts, the local side supplies the audio file, live transcript and
        // cleaning state, and the duration falls back to the local one when the server reports 0.
        foreach (var h in zeServeru)
        {
            mistni.TryGetValue(h.Id, out var m);
            polozky.Add(new Polozka
            {
                Id = h.Id,
                Nazev = h.Nazev,
                Druh = h.Druh,
                Stav = h.Stav,
                Cas = Formaty.CasNahravky(h.Id, h.Zacatek),
                Delka = h.Delka > 0 ? h.Delka : m?.Delka ?? 0,
                Shrnuti = h.Shrnuti,
                Prepis = h.Prepis,
                Soubor = m?.Soubor,
                Odkaz = h.Odkaz,
                ZivyPrepis = m?.ZivyPrepis,
                Cisteni = m?.Cisteni,
                Smazano = h.VideoSmazano,
                Predbezne = h.Predbezne,
                PredbeznyPrepis = h.PredbeznyPrepis,
            });
        }
        // Local meetings unknown to the server are added unchanged, with their local states such
        // as not sent or private.
        foreach (var m in mistni.Values.Where(m => !podleId.ContainsKey(m.Id)))
            polozky.Add(m);
        // místní videa doplní serverové, nebo se přidají jako neodeslaná
        foreach (var v in MistniVidea())
        {
            // A local video matches a video item with the same Id or with the "video-" prefix,
            // e.g. local "x" matches server "video-x". A match is replaced by a merged item that
            // keeps the server Id, texts and state but takes the local link first, plus the local
            // live transcript and cleaning data.
            var i = polozky.FindIndex(p => (p.Id == v.Id || p.Id == "video-" + v.Id) && p.Druh == "video");
            if (i < 0)
            {
                polozky.Add(v);
                continue;
            }
            var s = polozky[i];
            polozky[i] = new Polozka
            {
                Id = s.Id,
                Nazev = s.Nazev,
                Druh = "video",
                Stav = s.Stav,
                Cas = s.Cas,
                Delka = s.Delka > 0 ? s.Delka : v.Delka,
                Shrnuti = s.Shrnuti,
                Prepis = s.Prepis,
                Odkaz = v.Odkaz ?? s.Odkaz,
                ZivyPrepis = v.ZivyPrepis,
                Smazano = s.Smazano,
                Cisteni = v.Cisteni,
                CistyZvuk = v.CistyZvuk,
                Predbezne = s.Predbezne,
                PredbeznyPrepis = s.PredbeznyPrepis,
            };
        }
        // A custom name saved on disk overrides the name from the server or the metadata.
        foreach (var p in polozky)
        {
            var soubor = SouborNazvu(p);
            if (soubor != null && NazvyNahravek.Precti(soubor) is { } nazev) p.Nazev = nazev;
        }
        // Newest first; items without a time get DateTime.MinValue and end up last.
        vse = polozky.OrderByDescending(p => p.Cas ?? DateTime.MinValue).ToList();
        Filtruj();
    }

    /// <summary>Soubor s vlastním názvem nahrávky: u videa, u složky schůzky, jinak ve složce názvů.</summary>
    public string? SouborNazvu(Polozka p)
    {
        // Ids that are empty, contain characters invalid in file names or contain ".." get no name
        // file, so an Id cannot point outside the folders.
        if (p.Id.Length == 0 || p.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || p.Id.Contains("..")) return null;
        if (p.Druh == "video")
        {
            // For a video the name file belongs to an existing .mkv; for a meeting it belongs to
            // an existing folder. If neither exists the code falls through to the shared folder.
            var video = korenVidei == null ? null : Path.Combine(korenVidei, NazvyNahravek.IdVidea(p.Id) + ".mkv");
            if (video != null && File.Exists(video)) return NazvyNahravek.SouborVidea(video);
        }
        else
        {
            var slozka = Path.Combine(korenSchuzek, p.Id);
            if (Directory.Exists(slozka)) return NazvyNahravek.SouborSchuzky(slozka);
        }
        // Fallback folder "nazvy" next to the meetings root: with a root of C:\data\schuzky the
        // file is C:\data\nazvy\<Id>.nazev.
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(korenSchuzek))!, "nazvy", p.Id + ".nazev");
    }

    /// <summary>
    /// Adds the move item to the list's context menu and adjusts the menu each time it opens.
    /// </summary>
    void MenuSeznamu_Pripoj()
    {
        menuPresun = new MenuItem
        {
            Header = "Přesunout do organizace",
            Icon = new TextBlock { Text = "\uE8DE", Style = (Style)FindResource("IkonaMenu") },
        };
        MenuSeznamu.Items.Add(menuPresun);
        MenuSeznamu.Opened += (_, _) =>
        {
            // Organizations are reloaded on every opening, before KdePolozka reads them.
            presun?.Obnov();                                 // organizace se mohly změnit zvenku
            var p = Seznam.SelectedItem as Polozka;
            menuPresun.Visibility = KdePolozka(p) != null ? Visibility.Visible : Visibility.Collapsed;
            if (p != null) NaplnPresun(menuPresun, p);
            // The first menu item is treated as rename and is hidden for team items; if no item is
            // left visible the menu closes instead of showing empty.
            if (MenuSeznamu.Items[0] is MenuItem prejmenovat)
                prejmenovat.Visibility = p?.Tym == null ? Visibility.Visible : Visibility.Collapsed;
            if (!MenuSeznamu.Items.OfType<MenuItem>().Any(x => x.Visibility == Visibility.Visible)) MenuSeznamu.IsOpen = false;
        };
    }

    /// <summary>Kde ta nahrávka leží (jen když je člověk ve víc organizacích).</summary>
    (string klic, string orgId)? KdePolozka(Polozka? p)
    {
        // Returns where the item lives only when the user is in at least two organizations, since
        // with one there is nowhere to move it; null also when the item is unknown to presun.
        if (presun == null || p == null || presun.Organizace().Count < 2) return null;
        var moje = presun.Moje();
        // týmová nahrávka podle svého klíče, vlastní podle místních klíčů
        var klice = p.Tym != null ? new[] { p.Tym.Typ + "/" + p.Tym.Id } : ParsovaniOrg.KliceMistni(p.Id, p.Druh);
        foreach (var k in klice)
            if (moje.TryGetValue(k, out var orgId)) return (k, orgId);
        return null;
    }

    /// <summary>
    /// Rebuilds the organization list each time; the organization holding the item is checked.
    /// Nothing is added when the item has no known place.
    /// </summary>
    void NaplnPresun(ItemsControl cil, Polozka p)
    {
        cil.Items.Clear();
        if (KdePolozka(p) is not { } misto || presun == null) return;
        var (klic, kde) = misto;
        foreach (var org in presun.Organizace())
        {
            var mi = new MenuItem { Header = org.Nazev, IsCheckable = false, IsChecked = org.Id == kde };
            var orgId = org.Id;
            mi.Click += async (_, _) =>
            {
                // Clicking the current organization does nothing; after a successful move the list
                // is reloaded and the selected item shown again so the chip updates, and an error
                // text is shown in a message box.
                if (orgId == kde) return;
                var chyba = await presun.Presun(klic, orgId);
                if (chyba != null) MessageBox.Show(this, chyba, "Nepřesunuto");
                else { await Nacti(); Ukaz(Seznam.SelectedItem as Polozka); }
            };
            cil.Items.Add(mi);
        }
    }

    /// <summary>
    /// async void wrapper so a click or selection handler can start the switch while exceptions end
    /// up in the log.
    /// </summary>
    async void PrepniSoubor(string soubor)
    {
        try { await PrepniSouborUvnitr(soubor); }
        catch (Exception e) { Uloziste.Zapis("knihovna: přepnutí zvuku " + e); }
    }

    /// <summary>
    /// Swaps the sound file of the item on screen without interrupting it: the play state is kept
    /// and the old position is parked in cekajiciPozice, which Media_MediaOpened applies once the
    /// new file is open. The waveform is replaced only if the selection did not change meanwhile.
    /// </summary>
    async Task PrepniSouborUvnitr(string soubor)
    {
        var pozice = Media.Position;
        var hralo = hraje;
        var cislo = vyberCislo;
        Media.Source = new Uri(soubor);
        Media.SpeedRatio = rychlost;
        zobrazenySoubor = soubor;
        cekajiciPozice = pozice;
        if (hralo) Media.Play(); else Media.Pause();
        Uloziste.Zapis("knihovna: přehrávač přepnut na " + Path.GetFileName(soubor));
        var v = await NactiVlnu(soubor);
        if (cislo == vyberCislo) NastavVlnu(v);
    }
    /// <summary>
    /// Hides the action confirmation 2.5 seconds after the last Ohlas.
    /// </summary>
    readonly DispatcherTimer hlaskaKonec = new() { Interval = TimeSpan.FromSeconds(2.5) };

    /// <summary>
    /// Right click selects the row under the cursor so the context menu acts on it; a right click
    /// outside any row is marked handled, which keeps the menu closed.
    /// </summary>
    void Seznam_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // pravé tlačítko vybere řádek, na kterém se menu otevírá; mimo řádky se menu neotevře
        if (ItemsControl.ContainerFromElement(Seznam, (DependencyObject)e.OriginalSource) is ListBoxItem radek)
        {
            radek.IsSelected = true;
            return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Replaces the own list from outside and refilters; the team list is left as it is.
    /// </summary>
    public void NastavPolozky(List<Polozka> p)
    {
        vse = p;
        Filtruj();
    }

    // Videa z disku.
    List<Polozka> MistniVidea()
    {
        var vysledek = new List<Polozka>();
        if (korenVidei == null || !Directory.Exists(korenVidei)) return vysledek;
        foreach (var cesta in Directory.GetFiles(korenVidei, "*.mkv"))
            try
            {
                var id = Path.GetFileNameWithoutExtension(cesta);
                var odkazSoubor = cesta + ".odkaz";
                var delkaSoubor = cesta + ".delka";
                var odkaz = File.Exists(odkazSoubor) ? File.ReadAllText(odkazSoubor).Trim() : null;
                // The length is parsed with the invariant culture, so "12.5" means 12.5 seconds; a
                // missing or unreadable file leaves 0.
                double.TryParse(File.Exists(delkaSoubor) ? File.ReadAllText(delkaSoubor) : "",
                    System.Globalization.CultureInfo.InvariantCulture, out var delka);
                // Still recording when there is no length and no link yet and the file was written
                // within the last 30 seconds.
                var rozpracovana = !File.Exists(delkaSoubor) && odkaz == null &&
                                DateTime.Now - File.GetLastWriteTime(cesta) < TimeSpan.FromSeconds(30);
                var chyba = File.Exists(cesta + ".chyba") ? File.ReadAllText(cesta + ".chyba").Trim() : null;
                // State order: recording first, then a link means uploaded (empty state), an error
                // means not sent, a queued marker means uploading, and anything else is not sent.
                var stav = rozpracovana ? "nahrava-se"
                    : odkaz != null ? "" : chyba != null ? "neodeslano"
                    : File.Exists(cesta + ".odeslat") ? "odesila-se" : "neodeslano";
                vysledek.Add(new Polozka
                {
                    Id = id,
                    Nazev = "Video",
                    Druh = "video",
                    Stav = stav,                 // "" = odkaz na serveru
                    Chyba = odkaz == null ? chyba : null,
                    Cas = Formaty.CasNahravky(id, null),
                    Delka = delka,
                    Odkaz = string.IsNullOrEmpty(odkaz) ? null : odkaz,
                    ZivyPrepis = ZivyPrepis.SouborVidea(cesta),
                    Cisteni = rozpracovana ? null : ZvukVidea.Stav(cesta),
                    CistyZvuk = rozpracovana ? null : ZvukVidea.Hotovy(cesta),
                });
            }
            catch { }
        return vysledek;
    }

    /// <summary>Schůzky z disku podle jejich metadat.</summary>
    Dictionary<string, Polozka> MistniSchuzky()
    {
        var slovnik = new Dictionary<string, Polozka>();
        if (!Directory.Exists(korenSchuzek)) return slovnik;
        foreach (var slozka in Directory.GetDirectories(korenSchuzek))
        {
            var m = MetadataSchuzky.Nacti(slozka);
            // Folders without readable metadata are skipped.
            if (m == null) continue;
            var zivy = ZivyPrepis.SouborSchuzky(slozka);
            if (m.Stav != "completed")            // ještě se nahrává nebo zpracovává
            {
                // Of unfinished meetings only recording and processing are listed (as recording
                // and uploading); any other unfinished state is left out.
                if (m.Stav is "recording" or "processing")
                    slovnik[m.Id] = new Polozka
                    {
                        Id = m.Id, Nazev = m.Nazev, Druh = "schuzka",
                        Stav = m.Stav == "recording" ? "nahrava-se" : "odesila-se",
                        Cas = Formaty.CasNahravky(m.Id, m.Zacatek), ZivyPrepis = zivy,
                    };
                continue;
            }
            var soubor = m.Soubor != null ? Path.Combine(slozka, m.Soubor) : null;
            // State of a finished meeting, in priority order: private, sent and waiting for a
            // transcript, failed and not sent, otherwise still uploading.
            slovnik[m.Id] = new Polozka
            {
                Id = m.Id,
                Nazev = m.Nazev,
                Druh = "schuzka",
                Stav = m.Soukroma ? "soukroma" : m.Odeslano ? "ceka-prepis"
                     : m.PosledniChyba != null ? "neodeslano" : "odesila-se",
                Cas = Formaty.CasNahravky(m.Id, m.Zacatek),
                Delka = m.DelkaSekund,
                Soubor = soubor != null && File.Exists(soubor) ? soubor : null,
                Uklizeno = m.ZvukUklizen != null ? m.ZvukUklizenPoDnech ?? 7 : null,
                ZivyPrepis = zivy,
                Cisteni = CisteniFronta.Stav(slozka, m),
            };
        }
        return slovnik;
    }

    /// <summary>
    /// The team filter overrides the others; otherwise the video filter shows only videos, the
    /// meeting filter shows only non-videos, and with neither all items show. With both checked the
    /// video filter wins.
    /// </summary>
    void Filtruj()
    {
        if (Seznam == null) return;                       // během InitializeComponent ještě seznam není
        var vybrane = (Seznam.SelectedItem as Polozka)?.Id;
        var videa = FiltrVidea.IsChecked == true;
        var schuzky = FiltrSchuzky.IsChecked == true;
        var tym = FiltrTym.IsChecked == true;
        var pouzit = tym ? tymPolozky : vse;
        var lista = pouzit.Where(p => tym ? true
            : videa ? p.Druh == "video" : !schuzky || p.Druh != "video").ToList();
        Seznam.ItemsSource = lista;
        // The previous selection is kept by Id across the new item objects, otherwise the first
        // item is selected, which triggers the selection handler.
        Seznam.SelectedItem = lista.FirstOrDefault(x => x.Id == vybrane) ?? lista.FirstOrDefault();
    }

    void Filtr_Checked(object sender, RoutedEventArgs e) => Filtruj();

    /// <summary>
    /// Exceptions during a selection change are logged so the list keeps working.
    /// </summary>
    void Seznam_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try { VyberZmenen(); }
        catch (Exception ex) { Uloziste.Zapis("knihovna: výběr " + ex); }
    }

    /// <summary>
    /// When a refresh reselects the item already shown, only the parts that may have changed are
    /// updated, so playback and the loaded file stay as they are; any other selection goes through
    /// Ukaz.
    /// </summary>
    void VyberZmenen()
    {
        var p = Seznam.SelectedItem as Polozka;
        // Obnova seznamu vybere tutéž nahrávku znovu: detail se jen doplní, přehrávání se nepřeruší.
        if (p != null && p.Id == zobrazeneId && Detail.Visibility == Visibility.Visible)
        {
            // The title is left alone while the user is editing the name.
            if (prejmenovana == null) DetailNazev.Text = p.Nazev;
            if (Prehravac.Visibility != Visibility.Visible) BezZvuku.Text = TextBezZvuku(p);
            VykresliText();
            // A team item that lost its texts because its state changed gets them fetched again.
            if (p.Tym != null && p.Shrnuti == null && p.Prepis.Length == 0) _ = NactiDetailTymu(p, vyberCislo);
            // For own meetings only: if the merged item now points to another audio file than the
            // one playing, the player switches to it and keeps its position.
            if (p.Tym == null && p.Druh != "video" && p.Soubor != null
                && zobrazenySoubor != null && p.Soubor != zobrazenySoubor)
                PrepniSoubor(p.Soubor);                    // mezitím se objevil jiný zvukový soubor
            // A video whose clean audio finished while the original was playing gets the clean
            // player attached and its waveform recalculated from the clean file.
            if (p.Druh == "video" && p.CistyZvuk != null && zvukVidea == null && zobrazenySoubor != null
                && MistniVideo(p) == zobrazenySoubor)      // vyčistilo se na pozadí, až když se hrálo
            {
                PouzijZvukVidea(p.CistyZvuk);
                _ = ObnovVlnu(p.CistyZvuk);
            }
            // The cleaning badge is shown for meetings and local videos and hidden for videos
            // played from a link.
            if (Prehravac.Visibility == Visibility.Visible)
                UkazCisteni(p.Druh != "video" || MistniVideo(p) != null ? p.Cisteni : null);
            NastavAkce(p);
            return;
        }
        Ukaz(p);
    }

    /// <summary>
    /// Recomputes the waveform for a file and applies it only if the selection is still the same.
    /// </summary>
    async Task ObnovVlnu(string soubor)
    {
        var cislo = vyberCislo;
        var v = await NactiVlnu(soubor);
        if (cislo == vyberCislo) NastavVlnu(v);
    }

    /// <summary>Proč tu nahrávka nemá zvuk.</summary>
    static string TextBezZvuku(Polozka p)
    {
        if (p.Stav == "nahrava-se") return "Nahrává se";
        if (p.Druh == "video" && p.Smazano) return "Video bylo po 90 dnech smazáno";
        if (p.Druh != "video")
            return p.Uklizeno is { } u ? $"Zvuk je jen na serveru (uklizeno z počítače po {u} dnech)" : "Zvuk není k dispozici";
        return p.Odkaz
            ?? (p.Chyba != null ? "Neodesláno: " + p.Chyba
            : p.Stav == "odesila-se" ? "Video se odesílá"
            : p.Stav == "neodeslano" ? "Neodesláno" : "Video je na odkazu");
    }

    /// <summary>Celé shrnutí a přepis týmové nahrávky, která je vybraná.</summary>
    async Task NactiDetailTymu(Polozka p, int cislo)
    {
        if (tym == null || p.Tym == null) return;
        var detail = await tym.Detail(p.Tym);
        if (detail == null) return;
        p.Shrnuti = detail.Shrnuti;
        p.Prepis = detail.Prepis;
        p.Predbezne = detail.Predbezne;
        p.PredbeznyPrepis = detail.PredbeznyPrepis;
        if (cislo == vyberCislo && Seznam.SelectedItem == (object)p) VykresliText();
    }

    #endregion

    #region Detail

    /// <summary>
    /// async void wrapper for starting the detail view; exceptions are logged with the item Id.
    /// </summary>
    async void Ukaz(Polozka? p)
    {
        try { await UkazUvnitr(p); }
        catch (Exception e) { Uloziste.Zapis($"knihovna: detail {p?.Id}: {e}"); }
    }

    /// <summary>
    /// Resets everything tied to the previous item, increments vyberCislo and then fills the
    /// detail; after each await the counter is checked so a stale download is not shown.
    /// </summary>
    async Task UkazUvnitr(Polozka? p)
    {
        Zastav();
        Media.Close();
        ZavriZvukVidea();   // vedlejší přehrávač zvuku nesmí hrát do další nahrávky
        zobrazenySoubor = null;
        cekajiciPozice = null;
        zalozniOdkaz = null;
        var cislo = ++vyberCislo;
        zobrazeneId = p?.Id;
        // Clearing the key makes VykresliText rebuild even when the new item would produce the
        // same key.
        posledniText = null;              // jiná nahrávka = vykreslí se znovu (viz VykresliText)
        if (p == null)
        {
            Detail.Visibility = Visibility.Hidden;
            return;
        }
        Detail.Visibility = Visibility.Visible;
        // The confirmation banner and icons belong to the item they were shown for; reselecting
        // the same Id keeps them.
        if (zobrazenaAkce != p.Id)                 // potvrzení od kliknutí platí jen pro tu nahrávku
        {
            Hlaska.Visibility = Visibility.Collapsed;
            VratIkony();
            zobrazenaAkce = p.Id;
        }
        NastavAkce(p);
        NastavKapsliOrg(p);
        // Sharing state loads in the background and shows the button later if it arrives for this
        // selection.
        _ = NactiSdileni(p, cislo);
        // Selecting another item cancels an open rename without saving.
        if (prejmenovana != null && prejmenovana != p) KonecPrejmenovani();
        DetailNazev.Text = p.Nazev;
        CasTed.Text = "0:00";
        CasCelkem.Text = Formaty.Delka(p.Delka);
        NastavVlnu(null);
        osaPozice = 0;
        VykresliText();
        NastavVideo(false);

        if (p.Druh == "video")
        {
            await UkazVideo(p, cislo);
            return;
        }
        var soubor = p.Soubor;
        // Own items in these states exist only locally, so no download is attempted for them.
        bool mistni = p.Tym == null && p.Stav is "neodeslano" or "soukroma" or "odesila-se" or "nahrava-se";
        // Team audio is downloaded through the team source and stored on the item, so selecting it
        // again, also after a reload, does not download it again.
        if (p.Tym != null)                    // nahrávka týmu: zvuk se stáhne a zapamatuje
        {
            if (p.Shrnuti == null && p.Prepis.Length == 0) _ = NactiDetailTymu(p, cislo);
            if (soubor == null && p.Druh != "video" && tym != null)   // u videí zvuk není a být nemá
            {
                Prehravac.Visibility = Visibility.Collapsed;
                BezZvuku.Text = "Načítám zvuk…";
                BezZvuku.Visibility = Visibility.Visible;
                UkazCisteni(null);
                NastavAkce(p);
                soubor = await tym.Zvuk(p.Tym);
                if (cislo != vyberCislo) return;
                if (soubor != null) p.Soubor = soubor;
            }
        }
        else if (soubor == null && !mistni && p.Druh != "video" && stahniZvuk != null)
        {
            Prehravac.Visibility = Visibility.Collapsed;
            BezZvuku.Text = "Načítám zvuk…";
            BezZvuku.Visibility = Visibility.Visible;
            soubor = await stahniZvuk(p.Id);
            if (cislo != vyberCislo) return;
        }
        Prehravac.Visibility = soubor != null ? Visibility.Visible : Visibility.Collapsed;
        BezZvuku.Text = TextBezZvuku(p);
        // The no-sound text shows when there is no file, except for local meetings that are simply
        // not recorded to a file, unless they are still recording.
        BezZvuku.Visibility = soubor == null && (!mistni || p.Druh == "video" || p.Stav == "nahrava-se")
            ? Visibility.Visible : Visibility.Collapsed;
        UkazCisteni(soubor == null ? null : p.Cisteni);
        if (soubor != null)
        {
            Media.Source = new Uri(soubor);
            Media.SpeedRatio = rychlost;
            zobrazenySoubor = soubor;
            NastavAkce(p);        // až teď je jasné, jestli je u schůzky skutečně zvuk
            // The envelope is cached by file and write time, so reselecting the item does not
            // decode it again.
            var vlna = await NactiVlnu(soubor);    // obálka se pro soubor počítá jen jednou
            if (cislo == vyberCislo) NastavVlnu(vlna);
        }
    }

    /// <summary>Kapsle s názvem organizace, ve které nahrávka leží.</summary>
    void NastavKapsliOrg(Polozka p)
    {
        var nazev = KdePolozka(p) is { } kde
            ? presun?.Organizace().FirstOrDefault(o => o.Id == kde.orgId)?.Nazev
            : null;
        TlPresun.Visibility = nazev != null ? Visibility.Visible : Visibility.Collapsed;
        if (nazev != null) TlPresunText.Text = nazev;
    }

    /// <summary>
    /// Keeps room next to the title: a width of 300 gives 256, and the title never gets narrower
    /// than 60.
    /// </summary>
    void TitulekMisto_SizeChanged(object sender, SizeChangedEventArgs e) =>
        DetailNazev.MaxWidth = Math.Max(60, TitulekMisto.ActualWidth - 44);

    /// <summary>
    /// Starts editing the title of an own item; team items cannot be renamed. The text is selected
    /// so typing replaces it.
    /// </summary>
    public void ZacniPrejmenovat()
    {
        if (Seznam.SelectedItem is not Polozka p || p.Tym != null) return;
        prejmenovana = p;
        DetailNazevEdit.Text = p.Nazev;
        Titulek.Visibility = Visibility.Hidden;
        DetailNazevEdit.Visibility = Visibility.Visible;
        DetailNazevEdit.Focus();
        DetailNazevEdit.SelectAll();
    }

    void KonecPrejmenovani()
    {
        prejmenovana = null;
        DetailNazevEdit.Visibility = Visibility.Collapsed;
        Titulek.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Ends editing first, so the lost focus that follows does not save a second time. An empty or
    /// unchanged cleaned name saves nothing; otherwise the name goes to the local file, the item
    /// and the title, and the server rename Task is returned (null without a callback).
    /// </summary>
    public Task? UlozNazev()
    {
        var p = prejmenovana;
        if (p == null) return null;
        var nazev = NazvyNahravek.Ocisti(DetailNazevEdit.Text);
        KonecPrejmenovani();
        if (nazev.Length == 0 || nazev == p.Nazev) return null;
        var soubor = SouborNazvu(p);
        if (soubor != null) NazvyNahravek.Uloz(soubor, nazev);
        p.Nazev = nazev;
        if (Seznam.SelectedItem == (object)p) DetailNazev.Text = nazev;
        return prejmenujNaServeru?.Invoke(p.Id, p.Druh, nazev);
    }

    void DetailNazev_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ZacniPrejmenovat();

    /// <summary>
    /// Enter saves and Escape cancels; both mark the key handled.
    /// </summary>
    void DetailNazevEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _ = UlozNazev();
            return;
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            KonecPrejmenovani();
        }
    }

    /// <summary>
    /// Clicking away saves the name as if Enter was pressed.
    /// </summary>
    void DetailNazevEdit_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (prejmenovana != null) _ = UlozNazev();
    }

    void Prejmenovat_Click(object sender, RoutedEventArgs e) => ZacniPrejmenovat();

    /// <summary>
    /// NaN height lets the video frame size to its content; 0 collapses it while keeping the
    /// element.
    /// </summary>
    void NastavVideo(bool video)
    {
        VideoRam.Height = video ? double.NaN : 0;
        VideoRam.Margin = video ? new Thickness(0, 18, 0, 12) : new Thickness(0);
        TlCelaObrazovka.Visibility = video ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Ověří, že video na odkazu jde načíst (stačí si říct o první bajt).</summary>
    static async Task<(string? zdroj, string? od)> OverVideo(string odkaz)
    {
        var zdroj = odkaz.TrimEnd('/') + ".mp4";
        try
        {
            using var zadost = new HttpRequestMessage(HttpMethod.Get, zdroj);
            zadost.Headers.Range = new RangeHeaderValue(0, 0);
            using var reakce = await http.SendAsync(zadost, HttpCompletionOption.ResponseHeadersRead);
            var stav = (int)reakce.StatusCode;
            Uloziste.Zapis($"knihovna: video {zdroj}: HTTP {stav}");
            return stav switch
            {
                200 or 206 => (zdroj, null),                                      // může se hrát
                410 => (null, "Video bylo po 90 dnech smazáno"),
                404 => (null, "Video se na serveru ještě připravuje"),
                _ => (null, "Video teď nejde načíst"),
            };
        }
        catch (Exception e)
        {
            Uloziste.Zapis($"knihovna: video {zdroj}: {e.Message}");
            return (null, "Video teď nejde načíst");
        }
    }

    /// <summary>
    /// Path of the local .mkv for an own video that is no longer recording; it must exist and not
    /// be empty. Errors give null.
    /// </summary>
    string? MistniVideo(Polozka p)
    {
        if (korenVidei == null || p.Tym != null || p.Stav == "nahrava-se") return null;
        try
        {
            var soubor = Path.Combine(korenVidei, NazvyNahravek.IdVidea(p.Id) + ".mkv");
            return File.Exists(soubor) && new FileInfo(soubor).Length > 0 ? soubor : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A local file is preferred; if it still needs cleaning and no clean audio exists, cleaning is
    /// requested. Without a local file, a deleted video shows its message, and an http link is
    /// checked before playing.
    /// </summary>
    async Task UkazVideo(Polozka p, int cislo)
    {
        UkazCisteni(null);
        var mistni = MistniVideo(p);
        if (mistni != null && p.CistyZvuk == null && ZvukVidea.MaBytCisteno(mistni)) VycistitVideo?.Invoke(mistni);
        string? soubor = mistni;
        string? chyba = null;
        if (soubor == null && p.Smazano)
            chyba = "Video bylo po 90 dnech smazáno";
        else if (soubor == null && p.Stav != "nahrava-se" && p.Odkaz is { } o && o.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            Prehravac.Visibility = Visibility.Collapsed;
            BezZvuku.Text = "Načítám video…";
            BezZvuku.Visibility = Visibility.Visible;
            (soubor, chyba) = await OverVideo(o);
            if (cislo != vyberCislo) return;
        }
        if (soubor == null)
        {
            Prehravac.Visibility = Visibility.Collapsed;
            BezZvuku.Text = chyba ?? TextBezZvuku(p);
            BezZvuku.Visibility = Visibility.Visible;
            return;
        }
        // Only a local file gets the link as a second chance; a video from the link has nothing to
        // fall back to.
        zalozniOdkaz = mistni != null ? p.Odkaz : null;   // když místní soubor nejde přehrát, zkusí se odkaz
        PustVideo(soubor);
        if (mistni != null)
        {
            UkazCisteni(p.Cisteni);
            if (p.CistyZvuk != null) PouzijZvukVidea(p.CistyZvuk);
            // The waveform is taken from the clean audio when it exists, otherwise from the video
            // file.
            var vlna = await NactiVlnu(p.CistyZvuk ?? mistni);   // čistý zvuk do vlny, když už je hotový
            if (cislo == vyberCislo) NastavVlnu(vlna);
        }
    }

    /// <summary>Pustí video z disku nebo z odkazu.</summary>
    void PustVideo(string zdroj)
    {
        BezZvuku.Visibility = Visibility.Collapsed;
        Prehravac.Visibility = Visibility.Visible;
        NastavVideo(true);
        ZavriZvukVidea();
        zobrazenySoubor = zdroj;
        Media.Source = new Uri(zdroj);
        Media.SpeedRatio = rychlost;
        Media.Pause();
    }

    /// <summary>
    /// On a playback error the player stops and the badge hides. For a video with a fallback link
    /// the link is cleared first, so this happens once, then checked and played; otherwise a
    /// can't-play message replaces the player.
    /// </summary>
    async void Media_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        try
        {
            Uloziste.Zapis("knihovna: přehrávač " + zobrazenySoubor + ": " + e.ErrorException?.Message);
            Zastav();
            ZavriZvukVidea();
            UkazCisteni(null);
            var cislo = vyberCislo;
            if (Seznam.SelectedItem is Polozka p && p.Druh == "video" && zalozniOdkaz is { } odkaz)
            {
                zalozniOdkaz = null;
                var (zdroj, chyba) = await OverVideo(odkaz);
                if (cislo != vyberCislo) return;
                if (zdroj != null) { PustVideo(zdroj); return; }
                BezZvuku.Text = chyba ?? TextBezZvuku(p);
            }
            else BezZvuku.Text = (Seznam.SelectedItem as Polozka)?.Druh == "video"
                ? "Video nejde přehrát" : "Zvuk nejde přehrát";
            Prehravac.Visibility = Visibility.Collapsed;
            NastavVideo(false);
            BezZvuku.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Uloziste.Zapis("knihovna: přehrávač " + ex); }
    }

    /// <summary>
    /// Clicking the picture toggles playback like the play button.
    /// </summary>
    void VideoObraz_Click(object sender, MouseButtonEventArgs e) => Prehrat_Click(sender, e);

    /// <summary>
    /// Opens the current source in a borderless maximized window with its own player at the same
    /// position while the main player pauses. On close the new position is copied back, but only if
    /// the main player still holds the same source.
    /// </summary>
    void CelaObrazovka_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var zdroj = zobrazenySoubor;
            if (zdroj == null) return;
            var pozice = Media.Position;
            Zastav();
            var m = new MediaElement
            {
                LoadedBehavior = System.Windows.Controls.MediaState.Manual,
                UnloadedBehavior = MediaState.Close,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            var w = new Window
            {
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                ResizeMode = ResizeMode.NoResize,
                Background = System.Windows.Media.Brushes.Black,
                Owner = this,
                Title = DetailNazev.Text,
                Content = m,
                ShowInTaskbar = false,
            };
            // Play state of the full-screen window only; it starts playing and is independent of
            // hraje.
            var bezi = true;               // celá obrazovka přehrává sama za sebe
            var mz = (MediaPlayer?)null;   // vyčištěný zvuk hraje zvlášť, obraz je ztlumený
            var zvuk = zvukVidea?.Source;
            // With clean audio the full-screen picture is muted and the clean file plays in a
            // separate player at the same speed.
            if (zvuk != null)
            {
                m.IsMuted = true;
                mz = new MediaPlayer();
                // The audio player opens asynchronously, so its position and play state are set
                // once it has opened.
                mz.MediaOpened += (_, _) => { try { mz.Position = m.Position; if (bezi) mz.Play(); } catch { } };
                mz.Open(zvuk);
                mz.SpeedRatio = rychlost;
            }
            void Prepni()
            {
                if (bezi) { m.Pause(); mz?.Pause(); }
                else { m.Play(); mz?.Play(); }
                bezi = !bezi;
            }
            void Posunout(double sekundy)
            {
                m.Position += TimeSpan.FromSeconds(sekundy);
                if (mz != null) mz.Position = m.Position;
            }
            // Every 500 ms, while playing, the audio is moved back to the picture when they drift
            // apart by more than 0.25 seconds.
            var hlidac = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            hlidac.Tick += (_, _) =>        // zvuk se drží u obrazu
            {
                if (mz != null && bezi && mz.NaturalDuration.HasTimeSpan
                    && Math.Abs((mz.Position - m.Position).TotalSeconds) > 0.25)
                    mz.Position = m.Position;
            };
            hlidac.Start();
            // The start position can be applied once the full-screen media has opened.
            m.MediaOpened += (_, _) =>
            {
                try { m.Position = pozice; if (mz != null) mz.Position = pozice; } catch { }
            };
            m.MouseLeftButtonUp += (_, _) => Prepni();
            w.MouseDoubleClick += (_, _) => w.Close();
            // Escape closes, Space toggles, and the arrows jump 15 seconds back or forward, moving
            // the audio with the picture.
            w.KeyDown += (_, k) =>
            {
                if (k.Key == Key.Escape) w.Close();
                else if (k.Key == Key.Space) Prepni();
                else if (k.Key == Key.Left) Posunout(-15);
                else if (k.Key == Key.Right) Posunout(15);
            };
            w.Closed += (_, _) =>
            {
                try
                {
                    hlidac.Stop();
                    var p = m.Position;
                    m.Close();
                    mz?.Close();
                    if (zobrazenySoubor == zdroj) { NastavPozici(p); AktualizujCas(); }
                }
                catch (Exception chyba) { Uloziste.Zapis("knihovna: celá obrazovka " + chyba.Message); }
            };
            m.Source = new Uri(zdroj);
            m.SpeedRatio = rychlost;
            w.Show();
            m.Play();
        }
        catch (Exception ex) { Uloziste.Zapis("knihovna: celá obrazovka " + ex); }
    }

    /// <summary>Otevře okno s nastavením.</summary>
    void Nastaveni_Click(object sender, RoutedEventArgs e) => nastaveni?.Invoke();

    #endregion

    #region Text

    /// <summary>
    /// Switching between the summary and transcript tabs redraws the text and updates the copy
    /// button; the null check covers events fired before the list exists.
    /// </summary>
    void Zalozka_Checked(object sender, RoutedEventArgs e)
    {
        VykresliText();
        if (Seznam != null && Seznam.SelectedItem is Polozka p) NastavAkce(p);
    }

    /// <summary>Klíč naposledy vykresleného textu — beze změny se nepřekresluje.</summary>
    string? posledniText;

    void VykresliText()
    {
        // The text panel may not exist yet while the XAML loads.
        if (Text == null) return;
        var p = Seznam.SelectedItem as Polozka;
        var prepis = ZalPrepis.IsChecked == true;
        var klic = p == null ? "" : string.Join("\x1", p.Id, prepis, p.Stav, p.Predbezne, p.PredbeznyPrepis,
            prepis ? p.TextPrepisu : Formaty.ShrnutiText(p.Shrnuti));
        // With an unchanged key and a filled panel nothing is rebuilt, so the frequent refresh
        // timers cost nothing when the text is the same.
        if (klic == posledniText && Text.Children.Count > 0) return;   // nic se nezměnilo
        posledniText = klic;
        Text.Children.Clear();
        if (p == null) return;

        // Transcript tab: a label marks a preliminary transcript; without any text the state
        // description is shown in grey.
        if (prepis)
        {
            var t = p.TextPrepisu;
            if (t.Length > 0 && p.PredbeznyPrepis) Text.Children.Add(Stitek("Předběžný přepis"));
            Text.Children.Add(Odstavec(t.Length > 0 ? t : Formaty.Stav(p.Stav), t.Length == 0));
            return;
        }
        var s = p.Shrnuti;
        if (s == null)
        {
            // Without a summary, states still heading for a transcript promise a summary later;
            // all others say there is none.
            Text.Children.Add(Odstavec(p.Stav is "ceka-prepis" or "prijato" or "odesila-se" or "nahrava-se" or "prepisuje"
                ? "Shrnutí bude hotové po přepisu" : "Bez shrnutí", true));
            return;
        }
        if (p.Predbezne) Text.Children.Add(Stitek("Předběžné shrnutí"));
        if (s.Text.Length > 0) Text.Children.Add(Odstavec(s.Text));

        Blok("Klíčové body", s.KlicoveBody);
        Blok("Námitky", s.Namitky);
        Blok("Další kroky", s.DalsiKroky);

        // Adds a heading and one bullet row per entry; an empty list adds nothing, heading
        // included.
        void Blok(string nadpis, List<string> body)
        {
            if (body.Count == 0) return;

            Text.Children.Add(new TextBlock
            {
                Text = nadpis,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 18, 0, 6),
            });
            foreach (var v in body)
            {
                var radek = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                radek.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
                radek.ColumnDefinitions.Add(new ColumnDefinition());
                radek.Children.Add(new TextBlock { Text = "•", FontSize = 15, Foreground = (Brush)FindResource("Sedy") });
                var odstavec = Odstavec(v);
                Grid.SetColumn(odstavec, 1);
                radek.Children.Add(odstavec);
                Text.Children.Add(radek);
            }
        }
    }

    /// <summary>
    /// Small grey rounded label marking preliminary text.
    /// </summary>
    Border Stitek(string text) => new()
    {
        Child = new TextBlock { Text = text, FontSize = 12, Foreground = (Brush)FindResource("Sedy") },
        Background = (Brush)FindResource("PanelVyber"),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(8, 2, 8, 3),
        Margin = new Thickness(0, 0, 0, 10),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        ToolTip = "Z živého přepisu, přesné se doplní samo",
    };

    /// <summary>
    /// Wrapping paragraph; grey is used for placeholder texts.
    /// </summary>
    TextBlock Odstavec(string t, bool sedy = false) => new()
    {
        Text = t,
        FontSize = 15,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 23,
        Foreground = (Brush)FindResource(sedy ? "Sedy" : "Text"),
    };

    #endregion

    #region Sdílení zvenku

    /// <summary>
    /// Returns what to pass to the sharing service, or null when the item cannot be shared: team
    /// items need their share flag, own items must already be on the server.
    /// </summary>
    static (string typ, string id, string? kdo)? CoSdilet(Polozka p)
    {
        if (p.Tym != null) return p.Tym.MuzeSdilet ? (p.Tym.Typ, p.Tym.Id, p.Tym.Kdo) : null;

        // sdílet jde jen to, co už je na serveru
        if (p.Id.Length == 0 || p.Stav is "neodeslano" or "soukroma" or "odesila-se" or "nahrava-se") return null;
        // The first local key is split at its first '/', e.g. "a/b/c" gives type "a" and id "b/c";
        // a key without '/' cannot be shared.
        var d = ParsovaniOrg.KliceMistni(p.Id, p.Druh)[0].Split('/', 2);
        return d.Length == 2 ? (d[0], d[1], null) : null;
    }

    /// <summary>
    /// The button is hidden and the old state cleared at once; it reappears only when a state was
    /// loaded and the selection did not change. Errors are logged and leave the button hidden.
    /// </summary>
    async Task NactiSdileni(Polozka p, int cislo)
    {
        TlSdilet.Visibility = Visibility.Collapsed;
        stavSdileni = null;
        sdilenaNahravka = null;
        if (sdileni == null || CoSdilet(p) is not { } co) return;
        StavSdileni? st = null;
        try { st = await sdileni.Nacti!(co.typ, co.id, co.kdo); }
        catch (Exception e) { Uloziste.Zapis("knihovna: sdílení " + e.Message); }
        if (cislo != vyberCislo || st == null) return;
        sdilenaNahravka = co;
        UkazSdileni(st);
        TlSdilet.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The count badge is shown only when at least one member is shared with.
    /// </summary>
    void UkazSdileni(StavSdileni st)
    {
        stavSdileni = st;
        IkSdilet.Text = st.Sdileno.Count > 0 ? "\uE716" : "\uE8FA";
        SdiletPocet.Text = st.Sdileno.Count.ToString();
        SdiletPocet.Visibility = st.Sdileno.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a fresh menu of organization members from the loaded state; the menu stays open while
    /// several members are toggled.
    /// </summary>
    void Sdilet_Click(object sender, RoutedEventArgs e)
    {
        if (sdileni == null || stavSdileni is not { } st || sdilenaNahravka is not { } co) return;
        var (typ, id, kdo) = co;
        var m = new ContextMenu { PlacementTarget = TlSdilet, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        if (st.Clenove.Count == 0)
            m.Items.Add(new MenuItem { Header = "V organizaci nikdo další není", IsEnabled = false });
        foreach (var c in st.Clenove)
        {
            var radek = new DockPanel { MinWidth = 220, LastChildFill = true };
            var role = new TextBlock { Text = ParsovaniOrg.NazevRole(c.Role), Foreground = (Brush)FindResource("Sedy"), Margin = new Thickness(16, 0, 0, 0) };
            DockPanel.SetDock(role, Dock.Right);
            radek.Children.Add(role);
            radek.Children.Add(new TextBlock { Text = c.Jmeno, TextTrimming = TextTrimming.CharacterEllipsis });

            var mi = new MenuItem { Header = radek, IsCheckable = true, IsChecked = st.Sdileno.Contains(c.Id), StaysOpenOnClick = true };
            var uid = c.Id;
            mi.Click += async (_, _) =>
            {
                // Toggles one member: if the id was in the shared list it is removed, otherwise
                // added, and the whole new list is saved. The menu is disabled during the save.
                if (stavSdileni is not { } n) return;
                var s = n.Sdileno.ToList();
                if (!s.Remove(uid)) s.Add(uid);
                m.IsEnabled = false;
                var (novy, chyba) = await sdileni.Uloz!(typ, id, kdo, s);
                m.IsEnabled = true;
                // The new state is applied only if the same recording is still shown, and then
                // every check mark is set again from stavSdileni through the ids stored in Tag, so
                // a failed save restores the old marks.
                if (novy != null && sdilenaNahravka == (typ, id, kdo)) UkazSdileni(novy);
                if (chyba != null) { m.IsOpen = false; MessageBox.Show(this, chyba, "Nesdíleno"); }
                foreach (var x in m.Items.OfType<MenuItem>())
                    if (x.Tag is string tag) x.IsChecked = stavSdileni?.Sdileno.Contains(tag) == true;
            };
            mi.Tag = uid;
            m.Items.Add(mi);
        }
        m.IsOpen = true;
    }

    /// <summary>
    /// Opens the organization list under the chip; an empty list opens nothing.
    /// </summary>
    void Presun_Click(object sender, RoutedEventArgs e)
    {
        if (Seznam.SelectedItem is not Polozka p) return;
        var m = new ContextMenu { PlacementTarget = TlPresun, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        NaplnPresun(m, p);
        if (m.Items.Count > 0) m.IsOpen = true;
    }

    /// <summary>Složka schůzky nebo soubor videa na tomhle počítači (mimo tým).</summary>
    string? MistniCesta(Polozka p)
    {
        if (p.Tym != null || p.Stav == "nahrava-se" || p.Id.Length == 0 ||
            p.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || p.Id.Contains("..")) return null;
        try
        {
            if (p.Druh == "video") return MistniVideo(p);
            var sl = Path.Combine(korenSchuzek, p.Id);
            return Directory.Exists(sl) ? sl : null;
        }
        catch { return null; }
    }

    /// <summary>Právě přehrávaný zvukový soubor vybrané schůzky, pokud je na disku.</summary>
    string? ZvukKeKopirovani(Polozka p)
    {
        if (p.Druh != "video" && zobrazenySoubor != null && zobrazeneId == p.Id &&
            File.Exists(zobrazenySoubor)) return zobrazenySoubor;
        return null;
    }

    /// <summary>Tlačítka akcí podle toho, co o nahrávce víme na místě.</summary>
    void NastavAkce(Polozka p)
    {
        static Visibility V(bool b) => b ? Visibility.Visible : Visibility.Collapsed;
        var mistni = MistniCesta(p);
        TlZvuk.Visibility = V(ZvukKeKopirovani(p) != null);
        TlOdkaz.Visibility = TlProhlizec.Visibility = V(p.Druh == "video" && p.Odkaz != null);
        var prepis = ZalPrepis.IsChecked == true;
        TlKopirovat.Visibility = V(prepis ? p.TextPrepisu.Length > 0 : Formaty.ShrnutiText(p.Shrnuti).Length > 0);
        TlKopirovat.ToolTip = prepis ? "Kopírovat přepis" : "Kopírovat shrnutí";
        TlSlozka.Visibility = V(mistni != null);
        TlSmazat.Visibility = V(mistni != null);
        TlPrejmenovat.Visibility = V(p.Tym == null);     // týmové nahrávky přejmenovat nejde
        DetailNazev.Cursor = p.Tym == null ? System.Windows.Input.Cursors.IBeam : null;
        DetailNazev.ToolTip = p.Tym == null ? "Přejmenovat" : null;
    }

    /// <summary>Vrátí tlačítkům akcí jejich ikony.</summary>
    void VratIkony()
    {
        IkZvuk.Text = "\uE8D6"; IkOdkaz.Text = "\uE71B"; IkKopirovat.Text = "\uE8C8";
    }

    /// <summary>
    /// Shows a short confirmation and optionally marks one button. Removing the handler before
    /// adding it keeps exactly one subscription, and restarting the timer gives each message its
    /// full 2.5 seconds.
    /// </summary>
    void Ohlas(string text, TextBlock? ikona = null)
    {
        VratIkony();
        if (ikona != null) ikona.Text = Fajfka;
        Hlaska.Text = text;
        Hlaska.Visibility = Visibility.Visible;
        hlaskaKonec.Stop();
        hlaskaKonec.Tick -= HlaskaKonec_Tick;
        hlaskaKonec.Tick += HlaskaKonec_Tick;
        hlaskaKonec.Start();
    }

    void HlaskaKonec_Tick(object? sender, EventArgs e)
    {
        hlaskaKonec.Stop();
        Hlaska.Visibility = Visibility.Collapsed;
        VratIkony();
    }

    /// <summary>Zvuk vybrané nahrávky do schránky jako soubor: Ctrl+V ho vloží jako
    /// přílohu do e-mailu nebo jako soubor do jiné složky.</summary>
    void KopirovatZvuk_Click(object sender, RoutedEventArgs e)
    {
        if (Seznam.SelectedItem is not Polozka p || ZvukKeKopirovani(p) is not { } zdroj) return;
        try
        {
            // pod názvem nahrávky, ne pod interním id
            var kopie = SdilenyZvuk(p, zdroj);
            var soubory = new StringCollection { kopie };
            Clipboard.SetFileDropList(soubory);
            Ohlas("Zvuk zkopírován, vlož Ctrl+V", IkZvuk);
        }
        catch (Exception ex) { Uloziste.Zapis("knihovna: kopírování zvuku " + ex.Message); Ohlas("Zvuk nejde zkopírovat"); }
    }

    /// <summary>Kopie (nebo pevný odkaz) zvuku v dočasné složce pod názvem nahrávky;
    /// když se nepovede, vrátí původní soubor.</summary>
    static string SdilenyZvuk(Polozka p, string zdroj)
    {
        var jmeno = string.Concat(p.Nazev.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)).Trim().TrimEnd('.');
        if (jmeno.Length == 0) jmeno = "Schůzka";
        if (jmeno.Length > 80) jmeno = jmeno[..80].Trim();       // název z živého přepisu může být plná věta
        // One temp subfolder per Id, with invalid characters replaced by '_', so different
        // recordings never share a copy.
        var slozka = Path.Combine(Path.GetTempPath(), "melralin-sdileni", string.Concat(p.Id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
        var kopie = Path.Combine(slozka, jmeno + Path.GetExtension(zdroj));
        try
        {
            // stejně velká kopie už připravená je
            if (File.Exists(kopie) && new FileInfo(kopie).Length == new FileInfo(zdroj).Length) return kopie;
            // The folder is emptied first so a copy under an old name does not stay behind after a
            // rename.
            try { Directory.Delete(slozka, true); }
            catch { }
            Directory.CreateDirectory(slozka);
            // A hard link avoids copying large audio; when it cannot be made the file is copied.
            // If still nothing exists, or anything throws, the original path is returned.
            if (!CreateHardLink(kopie, zdroj, nint.Zero)) File.Copy(zdroj, kopie, overwrite: true);
            return File.Exists(kopie) ? kopie : zdroj;
        }
        catch { return zdroj; }
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateHardLink(string novy, string existujici, nint bezpecnost);

    /// <summary>
    /// Copies the link of the selected item; clipboard errors are ignored.
    /// </summary>
    void Odkaz_Click(object sender, RoutedEventArgs e)
    {
        if (Seznam.SelectedItem is not Polozka { Odkaz: { } } p) return;
        try { Clipboard.SetText(p.Odkaz!); Ohlas("Odkaz zkopírován", IkOdkaz); } catch { }
    }

    void Prohlizec_Click(object sender, RoutedEventArgs e)
    {
        if (Seznam.SelectedItem is not Polozka { Odkaz: { } o } || !o.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        try { Process.Start(new ProcessStartInfo(o) { UseShellExecute = true }); }
        catch (Exception ex) { Uloziste.Zapis("knihovna: prohlížeč " + ex.Message); }
    }

    /// <summary>
    /// Copies the text of the active tab; an empty text does nothing.
    /// </summary>
    void Kopirovat_Click(object sender, RoutedEventArgs e)
    {
        if (Seznam.SelectedItem is not Polozka p) return;
        var prepis = ZalPrepis.IsChecked == true;
        var text = prepis ? p.TextPrepisu : Formaty.ShrnutiText(p.Shrnuti);
        if (text.Length == 0) return;
        try { Clipboard.SetText(text); Ohlas(prepis ? "Přepis zkopírován" : "Shrnutí zkopírováno", IkKopirovat); } catch { }
    }

    /// <summary>
    /// For a meeting its audio file is selected in Explorer if it exists inside the meeting folder,
    /// otherwise the folder opens; for a video the file itself is selected.
    /// </summary>
    void Slozka_Click(object sender, RoutedEventArgs e)
    {
        if (Seznam.SelectedItem is not Polozka p || MistniCesta(p) is not { } cesta) return;
        try
        {
            // u videa se označí jeho soubor, u schůzky její zvuk, jinak se otevře celá složka
            string? vybrat = p.Druh != "video"
                ? p.Soubor is { } sz && File.Exists(sz) && sz.StartsWith(cesta, StringComparison.OrdinalIgnoreCase) ? sz : null
                : cesta;
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            psi.Arguments = vybrat != null ? $"/select,\"{vybrat}\"" : $"\"{cesta}\"";
            Process.Start(psi);
        }
        catch (Exception ex) { Uloziste.Zapis("knihovna: složka " + ex.Message); }
    }

    /// <summary>Přesune všechno, co tu nahrávka na disku má, do Koše.</summary>
    async void Smazat_Click(object sender, RoutedEventArgs e)
    {
        if (Seznam.SelectedItem is not Polozka p || MistniCesta(p) is not { } cesta) return;
        var zustane = p.Druh == "video"   // na serveru zůstane, co už je odeslané
            ? p.Odkaz != null
            : p.Stav is not ("neodeslano" or "soukroma" or "odesila-se");
        if (!Potvrzeni.Zeptej(this, "Smazat nahrávku?",
                "Nahrávka z tohoto počítače půjde do Koše." + (zustane ? " Na serveru zůstane." : ""), "Přesunout do Koše", "Zrušit"))
            return;
        try
        {
            Zastav();
            Media.Close();
            ZavriZvukVidea();
            zobrazenySoubor = null;
            zobrazeneId = null;
            // video má vedle mkv i další soubory se stejným jménem, schůzka je celá složka
            var soubory = p.Druh == "video" ? SouboryVidea(cesta) : new List<string>();
            await Task.Run(() =>
            {
                if (p.Druh == "video")
                    foreach (var f in soubory)
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(cesta,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            });
            Uloziste.Zapis($"knihovna: {p.Id} do Koše ({(p.Druh == "video" ? soubory.Count + " souborů" : "složka")})");
        }
        catch (Exception ex)
        {
            Uloziste.Zapis("knihovna: smazání " + p.Id + ": " + ex.Message);
            Ohlas("Nejde smazat");
        }
        // The list reloads and the detail refreshes even when deleting failed.
        await Nacti();
        Ukaz(Seznam.SelectedItem as Polozka);
    }

    /// <summary>Všechny soubory jednoho videa (stejné jméno, jiné přípony).</summary>
    static List<string> SouboryVidea(string video)
    {
        var slozka = Path.GetDirectoryName(video)!;
        var id = Path.GetFileNameWithoutExtension(video);
        return Directory.GetFiles(slozka, id + ".*")
            .Where(f => Path.GetFileName(f).StartsWith(id + ".", StringComparison.Ordinal))
            .ToList();
    }

    #endregion

    #region Přehrávání

    /// <summary>
    /// While set, the video's own sound is muted and this player follows its position, speed and
    /// play state.
    /// </summary>
    MediaPlayer? zvukVidea;             // vyčištěný zvuk místo toho, co má video na stopě
    float[]? vlna;                      // obálka právě vybrané nahrávky
    /// <summary>
    /// Played fraction of the timeline from 0 to 1; it colours the waveform and, while dragging,
    /// gives the time text.
    /// </summary>
    double osaPozice;                   // 0–1: poloha na ose
    /// <summary>
    /// Position to jump to when the next source opens; Media_MediaOpened applies and clears it.
    /// </summary>
    TimeSpan? cekajiciPozice;           // kam skočit, až se soubor otevře

    /// <summary>Barva nepřehrané části vlny.</summary>
    static readonly SolidColorBrush SedaVlna = new(System.Windows.Media.Color.FromRgb(0x4A, 0x4A, 0x4A));
    // obálky podle souboru a času jeho změny, ať se nedekódují znovu
    static readonly Dictionary<string, float[]?> vlny = [];

    /// <summary>
    /// Opens the clean audio in a separate player and mutes the video. Position and play state are
    /// taken from the video once the audio opens; if it fails, it is closed only if it is still the
    /// current one, which unmutes the video.
    /// </summary>
    void PouzijZvukVidea(string soubor)
    {
        try
        {
            ZavriZvukVidea();
            var z = new MediaPlayer();
            z.MediaOpened += (_, _) =>
            {
                try
                {
                    z.Position = Media.Position;
                    if (hraje) z.Play(); else z.Pause();
                }
                catch { }
            };
            z.MediaFailed += (_, e) =>
            {
                Uloziste.Zapis("knihovna: zvuk videa " + soubor + ": " + e.ErrorException?.Message);
                if (zvukVidea == z) ZavriZvukVidea();
            };
            z.Open(new Uri(soubor));
            z.SpeedRatio = rychlost;
            zvukVidea = z;
            Media.IsMuted = true;
            Uloziste.Zapis("knihovna: video hraje vyčištěný zvuk " + Path.GetFileName(soubor));
        }
        catch (Exception ex)
        {
            Uloziste.Zapis("knihovna: zvuk videa " + ex);
            ZavriZvukVidea();
        }
    }

    /// <summary>
    /// The field is cleared before closing, so a late failure of the old player no longer matches
    /// it; the video is unmuted in every case.
    /// </summary>
    void ZavriZvukVidea()
    {
        var z = zvukVidea;
        zvukVidea = null;
        try { Media.IsMuted = false; } catch { }
        try { z?.Close(); } catch { }
    }

    /// <summary>
    /// Moves the video and, if present, the clean audio together.
    /// </summary>
    void NastavPozici(TimeSpan t)
    {
        Media.Position = t;
        if (zvukVidea != null) zvukVidea.Position = t;
    }

    /// <summary>
    /// Toggles playback of the video and clean audio together and swaps the play and pause icons.
    /// </summary>
    void Prehrat_Click(object sender, RoutedEventArgs e)
    {
        if (hraje) Zastav();
        else
        {
            Media.Play();
            zvukVidea?.Play();
            hraje = true;
            tik.Start();
        }
        IkonaPrehrat.Visibility = hraje ? Visibility.Collapsed : Visibility.Visible;
        IkonaZastavit.Visibility = hraje ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Pauses only when something plays, but always resets the flag, timer and icons, so it is safe
    /// to call before loading a new item.
    /// </summary>
    void Zastav()
    {
        if (hraje)
        {
            Media.Pause();
            zvukVidea?.Pause();
        }
        hraje = false;
        tik.Stop();
        IkonaPrehrat.Visibility = Visibility.Visible;
        IkonaZastavit.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Jumps relative to the current position and clamps to the media: at 0:10, jumping back 15
    /// seconds lands on 0:00. Nothing happens before the duration is known.
    /// </summary>
    void Posun(double s)
    {
        if (!Media.NaturalDuration.HasTimeSpan) return;
        var cil = Media.Position + TimeSpan.FromSeconds(s);
        var konec = Media.NaturalDuration.TimeSpan;
        NastavPozici(cil < TimeSpan.Zero ? TimeSpan.Zero : cil > konec ? konec : cil);
        AktualizujCas();
    }

    void Zpet_Click(object sender, RoutedEventArgs e) => Posun(-15);

    void Vpred_Click(object sender, RoutedEventArgs e) => Posun(15);

    /// <summary>
    /// Cycles the speed 1 → 1.5 → 2 → 1 and shows it with the Czech decimal comma, e.g. "1,5×".
    /// </summary>
    void Rychlost_Click(object sender, RoutedEventArgs e)
    {
        rychlost = rychlost >= 2 ? 1 : rychlost + 0.5;
        Media.SpeedRatio = rychlost;
        if (zvukVidea != null) zvukVidea.SpeedRatio = rychlost;
        Rychlost.Text = rychlost.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("cs-CZ")) + "×";
    }

    /// <summary>Obálka zvuku pro vlnu (160 hodnot), spočítaná na pozadí a zapamatovaná.</summary>
    static async Task<float[]?> NactiVlnu(string soubor)
    {
        string klic;
        // A file that cannot be read returns null, and null is not cached, so the next call tries
        // again.
        try { klic = soubor + "|" + File.GetLastWriteTimeUtc(soubor).Ticks; }
        catch { return null; }
        lock (vlny)
            if (vlny.TryGetValue(klic, out var ulozena)) return ulozena;
        var v = await Task.Run<float[]?>(() =>
        {
            try
            {
                using var cteni = new NAudio.Wave.AudioFileReader(soubor);
                var kanaly = Math.Max(1, cteni.WaveFormat.Channels);
                var pocitadlo = new Vlna.Pocitadlo(cteni.Length / 4 / kanaly, Vlna.Useku);
                var buf = new float[cteni.WaveFormat.SampleRate * kanaly];
                var mono = new float[buf.Length / kanaly];
                int precteno;
                while ((precteno = cteni.Read(buf, 0, buf.Length)) > 0)
                {
                    var vzorku = precteno / kanaly;
                    for (int i = 0; i < vzorku; i++)
                    {
                        float soucet = 0;
                        for (int k = 0; k < kanaly; k++) soucet += buf[i * kanaly + k];
                        mono[i] = soucet / kanaly;
                    }
                    pocitadlo.Pridej(mono.AsSpan(0, vzorku));
                }
                return pocitadlo.Hodnoty();
            }
            catch { return null; }
        });
        if (v != null)
            lock (vlny) vlny[klic] = v;
        return v;
    }

    /// <summary>
    /// Stores the envelope and redraws; null draws a flat line.
    /// </summary>
    void NastavVlnu(float[]? v)
    {
        vlna = v;
        KresliVlnu();
    }

    /// <summary>
    /// During a drag the time text comes from the timeline fraction, not from Media.Position.
    /// </summary>
    void AktualizujCasText()
    {
        if (Media.NaturalDuration.HasTimeSpan)
            CasTed.Text = Formaty.Delka(osaPozice * Media.NaturalDuration.TimeSpan.TotalSeconds);
    }

    /// <summary>
    /// Draws at most one bar per 3 pixels: a 300 px timeline with 160 values gives 100 bars, bar i
    /// taking the maximum of values i*160/100 up to the next bar's start. Heights scale to the
    /// height minus 4, with at least 2 px; bars whose centre is left of the played fraction use the
    /// text colour.
    /// </summary>
    void KresliVlnu()
    {
        VlnaPlatno.Children.Clear();
        var sirka = Osa.ActualWidth;
        var vyska = Osa.ActualHeight;
        if (sirka <= 0 || vyska <= 0) return;
        // Without an envelope every bar gets the same small height, forming a flat line.
        var hodnoty = vlna ?? Enumerable.Repeat(0.08f, Vlna.Useku).ToArray();   // bez obálky plochá čára
        var pocet = Math.Max(1, Math.Min(hodnoty.Length, (int)(sirka / 3)));
        var krok = sirka / pocet;
        var sloupec = Math.Max(1, krok - 1.2);
        var prehrana = (Brush)FindResource("Text");
        for (int i = 0; i < pocet; i++)
        {
            int od = i * hodnoty.Length / pocet;
            int po = Math.Max(od + 1, (i + 1) * hodnoty.Length / pocet);
            float max = 0;
            for (int j = od; j < po && j < hodnoty.Length; j++) max = Math.Max(max, hodnoty[j]);
            var h = Math.Max(2, max * (vyska - 4));
            var r = new System.Windows.Shapes.Rectangle
            {
                Width = sloupec,
                Height = h,
                RadiusX = sloupec / 2,
                RadiusY = sloupec / 2,
                Fill = (i + 0.5) / pocet <= osaPozice ? prehrana : SedaVlna,
            };
            Canvas.SetLeft(r, i * krok);
            Canvas.SetTop(r, (vyska - h) / 2);
            VlnaPlatno.Children.Add(r);
        }
    }

    /// <summary>Přebarví jen sloupce, které přešly přes ukazatel.</summary>
    void ObarviVlnu()
    {
        var prehrana = (Brush)FindResource("Text");
        var pocet = VlnaPlatno.Children.Count;
        for (int i = 0; i < pocet; i++)
        {
            if (VlnaPlatno.Children[i] is not System.Windows.Shapes.Rectangle r) continue;
            var prehrano = (i + 0.5) / pocet <= osaPozice;
            if (prehrano != (r.Fill == prehrana)) r.Fill = prehrano ? prehrana : SedaVlna;
        }
    }

    /// <summary>
    /// Bar count depends on the width, so the waveform is redrawn on resize.
    /// </summary>
    void Osa_SizeChanged(object sender, SizeChangedEventArgs e) => KresliVlnu();

    /// <summary>
    /// Maps the mouse to a fraction clamped to 0..1, e.g. x 150 on a 300 px timeline gives 0.5 and
    /// seeks to half the duration once it is known.
    /// </summary>
    void PosunNaMys(System.Windows.Input.MouseEventArgs e)
    {
        var sirka = Osa.ActualWidth;
        if (sirka <= 0) return;
        osaPozice = Math.Clamp(e.GetPosition(Osa).X / sirka, 0, 1);
        ObarviVlnu();
        if (Media.NaturalDuration.HasTimeSpan)
            NastavPozici(TimeSpan.FromSeconds(osaPozice * Media.NaturalDuration.TimeSpan.TotalSeconds));
        AktualizujCasText();
    }

    /// <summary>
    /// Capturing the mouse lets a drag continue outside the timeline; moves count only while
    /// captured.
    /// </summary>
    void Osa_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Osa.CaptureMouse();
        PosunNaMys(e);
    }

    void Osa_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (Osa.IsMouseCaptured) PosunNaMys(e);
    }

    void Osa_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!Osa.IsMouseCaptured) return;
        PosunNaMys(e);
        Osa.ReleaseMouseCapture();
    }

    /// <summary>
    /// Applies the position kept from a file switch once the new file is open, then shows the
    /// duration.
    /// </summary>
    void Media_MediaOpened(object sender, RoutedEventArgs e)
    {
        if (cekajiciPozice is { } pozice)
        {
            cekajiciPozice = null;
            NastavPozici(pozice);
        }
        AktualizujCas();
    }

    /// <summary>
    /// At the end playback stops and rewinds to the start.
    /// </summary>
    void Media_MediaEnded(object sender, RoutedEventArgs e)
    {
        Zastav();
        NastavPozici(TimeSpan.Zero);
        AktualizujCas();
    }

    /// <summary>
    /// Called by tik and after seeks. The clean audio is moved back to the video when they drift
    /// apart by more than 0.25 seconds; the timeline fraction is left alone while the user drags.
    /// </summary>
    void AktualizujCas()
    {
        if (!Media.NaturalDuration.HasTimeSpan) return;
        var celkem = Media.NaturalDuration.TimeSpan.TotalSeconds;
        CasCelkem.Text = Formaty.Delka(celkem);
        CasTed.Text = Formaty.Delka(Media.Position.TotalSeconds);
        // vyčištěný zvuk se drží u obrazu
        if (hraje && zvukVidea is { } z && z.NaturalDuration.HasTimeSpan
            && Math.Abs((z.Position - Media.Position).TotalSeconds) > 0.25)
            z.Position = Media.Position;
        if (!Osa.IsMouseCaptured)
        {
            osaPozice = celkem > 0 ? Media.Position.TotalSeconds / celkem : 0;
            ObarviVlnu();
        }
    }

    #endregion
}
