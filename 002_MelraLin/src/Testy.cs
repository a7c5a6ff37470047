/*
 * Command-line self-tests for the app's windows, audio mixing, screen recording, local
 * transcription, live transcription and meeting cleanup. Each public entry point collects log
 * lines in a list and turns any exception into exit code 1. Whatever happens, it writes the log
 * into the folder it was given and then ends the process with `Environment.Exit`, so a caller
 * learns the result only from that file and the exit code. The async entry points step the WPF
 * dispatcher through `Pockej` between UI actions. Private helpers render elements or screen
 * regions to PNG, synthesize WAV input (`Ton`, `Zapis16`, `Samohlaska`) and probe recordings
 * through FFmpeg (`Over`, `Stred`).
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelraLin;

/// <summary>
/// Samočinné zkoušky spouštěné z příkazové řádky: snímky oken, kódování zvuku, video,
/// přepis a čištění. Záznam se zapíše do složky z parametru a proces skončí kódem výsledku.
/// </summary>
internal static class Testy
{
    /// <summary>
    /// Backgrounds that `PlochaSvetla` and `PlochaTmava` give the recording panel renders, so each
    /// panel state is saved once over a light surface and once over a dark one.
    /// </summary>
    private static readonly Brush PlochaSvetla = new SolidColorBrush(Color.FromRgb(230, 233, 240));
    private static readonly Brush PlochaTmava = new SolidColorBrush(Color.FromRgb(22, 26, 43));

    /// <summary>
    /// Win32 call that moves the real cursor to screen pixel coordinates. `SkutecnaMys` uses it to
    /// produce genuine hover input instead of raised WPF events.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// Win32 mouse input. The flags-only calls in `SkutecnaMys` pass zero movement, so the button
    /// events happen wherever the cursor already is.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, uint data, nuint extra);

    /// <summary>
    /// Builds the main windows with test data, drives them through their states and saves PNG
    /// snapshots plus `snimky.txt` into `slozka`. It is async void, so no caller can await it, and
    /// every exception is caught inside. The first failed check throws, which skips all later
    /// checks; the catch block then records the exception and sets exit code 1. Needs a running WPF
    /// `Application` and a visible desktop, because it moves the real mouse and copies screen
    /// pixels.
    /// </summary>
    public static async void Snimky(string slozka)
    {
        // `log` and `kod` live outside the try block so the final write and exit still run after a
        // failure.
        List<string> log = new();
        int kod = 0;
        try
        {
            // The output folder is created first, because every later `Uloz` and the final log
            // write assume it exists.
            Directory.CreateDirectory(slozka);
            // A fresh GUID-named temp folder per run. `Uloziste.Slozka` and `Uloziste.Nahravky`
            // are pointed into it before any window is built, so separate runs never share these
            // paths.
            string tmp = Path.Combine(Path.GetTempPath(), "melralin-snimky-" + Guid.NewGuid().ToString("N"));
            Uloziste.Slozka = Path.Combine(tmp, "nastaveni");
            Uloziste.Nahravky = Path.Combine(tmp, "nahravky");

            // The bar window is shown before any state is set, because `ActualWidth` and
            // `ActualHeight` stay zero until the window has been laid out.
            Okna.Lista lista = new(null) { };
            lista.Show();

            // A one-entry history level handed to `NastavHistorii` for every
            // idle/dictation/transcription snapshot. Each tuple pairs a state with the output file
            // name and the height the bar must have in that state.
            float[] v = [0.6f];
            (Okna.StavListy S, string Nazev, double Vyska)[] stavy =
            [
                (Okna.StavListy.Klid, "lista-klid", 92),
                (Okna.StavListy.Diktuje, "lista-diktat", 110),
                (Okna.StavListy.Prepisuje, "lista-prepis", 110),
            ];
            // Fixes the key that the bar previews to the right Ctrl option, so the snapshots do
            // not depend on the user's settings.
            lista.KlavesaNahled = Jadro.KlavesaVolba.PravyCtrl;
            // The expected width is always 30, and the height comes from the tuple. For example,
            // the dictation state must measure 30x110.
            foreach (var (s, nazev, vyska) in stavy)
            {
                // `Uroven` is cleared and the history is set again on every pass, so each state
                // starts from the same input level.
                lista.NastavStav(s);
                lista.Uroven = null;
                lista.NastavHistorii(v);
                // The wait lets layout and rendering finish before the size is read and the image
                // is taken.
                await Pockej();
                Uloz((FrameworkElement)lista.Content, Path.Combine(slozka, nazev + ".png"), Brushes.White, 3);
                log.Add($"{nazev}: {lista.ActualWidth}x{lista.ActualHeight}");
                // Only the idle state also gets a real screen capture, which shows the bar's
                // shadow and position on the desktop.
                if (s == Okna.StavListy.Klid)
                {
                    ZachytObrazovku(lista, Path.Combine(slozka, "obrazovka-lista-klid.png"), log);
                }
                // A tolerance of 0.5 DIP allows rounding only. A width of 30.4 passes, while 30.6
                // throws and ends the run with code 1.
                if (Math.Abs(lista.ActualWidth - 30) > 0.5 || Math.Abs(lista.ActualHeight - vyska) > 0.5)
                {
                    throw new Exception($"{nazev}: lišta má {lista.ActualWidth}x{lista.ActualHeight}, Mac 30x{vyska}");
                }
            }

            // Recording-panel checks. `PanelNahravani` leaves a preview edge set, which the next
            // lines clear.
            await PanelNahravani(lista, slozka, log);

            // Bublina při najetí myší na tlačítko.
            lista.PanelHranaNahled = null;
            lista.NastavStav(Okna.StavListy.Klid);
            await Pockej();
            // Shows the hover bubble on the dictate button directly, without the mouse. It must
            // become visible with exactly the text "Diktovat".
            lista.UkazNajeti(lista.TlDiktovat);
            await Pockej();
            Uloz((FrameworkElement)lista.BublinaNajeti.Content, Path.Combine(slozka, "bublina-najeti-diktovat.png"), Brushes.White, 3);
            log.Add($"najetí diktovat: {lista.BublinaNajeti.Zprava}, viditelná {lista.BublinaNajeti.IsVisible}");
            if (!lista.BublinaNajeti.IsVisible || lista.BublinaNajeti.Zprava != "Diktovat")
            {
                throw new Exception("bublina při najetí se neukázala");
            }
            lista.SkryjNajeti();

            // The real-mouse step moves the system cursor and right-clicks. It fails if the
            // context menu does not open.
            await SkutecnaMys(lista, slozka, log);

            // Sbalená lišta.
            lista.NastavSbaleni(true, false);
            await Pockej();
            Uloz((FrameworkElement)lista.Content, Path.Combine(slozka, "lista-sbalena.png"), Brushes.White, 3);
            log.Add($"lista-sbalena: {lista.Sbalena}");
            if (!lista.Sbalena)
            {
                throw new Exception("lišta se nesbalila");
            }
            lista.NastavSbaleni(false, false);
            // The toast is looked up among all open `Okna.Bublina` windows as the one that is not
            // the hover bubble. `First` throws if no such window exists, which fails the run.
            lista.UkazBublinu("Zkopírováno do schránky", "Ctrl+V", 30);
            await Pockej();
            Uloz((FrameworkElement)Application.Current.Windows.OfType<Okna.Bublina>().First(b => b != lista.BublinaNajeti).Content, Path.Combine(slozka, "bublina.png"), Brushes.White, 3);

            // Lišta s předplatným.
            lista.NastavPredplatne(true);
            await Pockej();
            Uloz((FrameworkElement)lista.Content, Path.Combine(slozka, "lista-predplatne.png"), Brushes.White, 3);
            log.Add($"lista-predplatne: {lista.ActualWidth}x{lista.ActualHeight}");
            if (Math.Abs(lista.ActualHeight - 92) > 0.5)
            {
                throw new Exception($"lišta s předplatným nemá 92: {lista.ActualHeight}");
            }
            lista.UkazPredplatne();
            await Pockej();
            Uloz((FrameworkElement)lista.PruhPredplatne.Child, Path.Combine(slozka, "lista-predplatne-pruh.png"), Brushes.White, 3);
            log.Add($"pruh předplatného: {lista.PruhPredplatne.IsOpen}");
            if (!lista.PruhPredplatne.IsOpen)
            {
                throw new Exception("pruh předplatného se neotevřel");
            }
            lista.PruhPredplatne.IsOpen = false;
            lista.NastavPredplatne(false);

            // Lišta při stahování.
            lista.NastavStahovani(42);
            await Pockej();
            Uloz((FrameworkElement)lista.Content, Path.Combine(slozka, "lista-stahovani.png"), Brushes.White, 3);
            log.Add($"lista-stahovani: {lista.ActualWidth}x{lista.ActualHeight}");
            if (Math.Abs(lista.ActualHeight - 92) > 0.5)
            {
                throw new Exception($"lišta při stahování nemá 92: {lista.ActualHeight}");
            }
            lista.UkazNajeti(lista.TlDiktovat);
            await Pockej();
            Uloz((FrameworkElement)lista.BublinaNajeti.Content, Path.Combine(slozka, "bublina-najeti-stahovani.png"), Brushes.White, 3);
            lista.SkryjNajeti();
            lista.NastavStahovani(null);

            // Místní vyčištěná schůzka a rozdělaná schůzka s živým přepisem.
            string mistni = Path.Combine(Uloziste.Schuzky, "2026-10-23_09-30-00");
            new Jadro.MetadataSchuzky
            {
                Id = "2026-10-23_09-30-00",
                Nazev = "Schůzka",
                Zacatek = "2026-10-23T07:30:00Z",
                DelkaSekund = 1260,
                Stav = "completed",
                PosledniChyba = "zvuk se neodeslal",
                Soubor = "smichano.wav",
                Cisteni = 1,
            }.Uloz(mistni);
            // A meeting still in the `recording` state, with a live transcript file next to it.
            // The word "kilometrů" in that file is what the live-transcript check further down
            // looks for.
            string rozdelana = Path.Combine(Uloziste.Schuzky, "2026-10-24_10-00-00");
            new Jadro.MetadataSchuzky { Id = "2026-10-24_10-00-00", Nazev = "Schůzka", Zacatek = DateTime.UtcNow.ToString("o"), Stav = "recording" }.Uloz(rozdelana);
            File.WriteAllText(Jadro.ZivyPrepis.SouborSchuzky(rozdelana), "## Přepis\n\n**[00:00]** Dobrý den, tady Ave Lišta, slyšíme se?\n\n**[00:21]** Dneska jsem ujel šest set kilometrů a večer si dám kuřecí maso s rýží.\n");
            Ton(Path.Combine(mistni, "smichano.wav"), 16000, 440, 0.2f, 3);
            // Audio that stands for a server recording. It lives in the temp folder, outside the
            // meetings folder, and only the Library's audio callback hands it out.
            string zeServeru = Path.Combine(tmp, "ze-serveru.wav");
            Ton(zeServeru, 16000, 330, 0.2f, 2);

            // Knihovna: nahrávky ze serveru, místní schůzky a videa.
            Directory.CreateDirectory(Uloziste.Videa);
            // A 100-byte placeholder video plus two side files next to it, one holding a share
            // link and one holding a length of 184. They make the video appear as shared in the
            // Library list.
            File.WriteAllBytes(Path.Combine(Uloziste.Videa, "2026-10-23_11-05-00.mkv"), new byte[100]);
            File.WriteAllText(Path.Combine(Uloziste.Videa, "2026-10-23_11-05-00.mkv.odkaz"), "https://lista.example/v/ukazka123");
            File.WriteAllText(Path.Combine(Uloziste.Videa, "2026-10-23_11-05-00.mkv.delka"), "184");
            // Collects every rename the Library sends through its server callback. Two entries are
            // expected by the end: the video rename and the meeting rename. The rename cancelled
            // with Esc must not add one.
            List<string> prejmenovano = new();
            // The Library gets only test callbacks. The server list comes from `UkazkovaData`, and
            // audio is returned only for the one server recording id, null otherwise. The settings
            // callback just writes a log line, and the rename callback records "id kind name" and
            // returns a default `VysledekVolani`.
            Okna.Knihovna knihovna = new(() => Task.FromResult(UkazkovaData()), Uloziste.Schuzky, id => Task.FromResult<string>(id == "2026-10-22_10-15-00" ? zeServeru : null), () => { log.Add("ozubené kolečko"); }, Uloziste.Videa, (id, druh, nazev) => { prejmenovano.Add($"{id} {druh} {nazev}"); return Task.FromResult(default(Jadro.VysledekVolani)); });
            knihovna.Show();
            // The longer wait gives the asynchronous list load time to fill `Seznam` before items
            // are selected.
            await Pockej(800);
            knihovna.Seznam.SelectedItem = knihovna.Seznam.Items.OfType<Okna.Polozka>().First(p => p.Id == "2026-10-22_10-15-00");
            await Pockej();
            Uloz((FrameworkElement)knihovna.Content, Path.Combine(slozka, "knihovna-shrnuti.png"), (Brush)knihovna.FindResource("Pozadi"), 1.5);
            // The summary label is expected as the first `Border` in the text panel that wraps a
            // `TextBlock`. For the preliminary summary it must read "Předběžné shrnutí".
            string? stitek = knihovna.Text.Children.OfType<Border>().Select(b => (b.Child as TextBlock)?.Text).FirstOrDefault();
            log.Add("štítek shrnutí: " + (stitek ?? "žádný"));
            if (stitek != "Předběžné shrnutí")
            {
                throw new Exception("u předběžného shrnutí chybí štítek");
            }
            knihovna.NastavPredplatne(true);
            await Pockej();
            Uloz((FrameworkElement)knihovna.Content, Path.Combine(slozka, "knihovna-predplatne.png"), (Brush)knihovna.FindResource("Pozadi"), 1.5);
            knihovna.NastavPredplatne(false);
            // The transcript tab is selected, then a Click routed event is raised on the copy
            // button. This runs the button's handlers without mouse input, and the status text
            // must then confirm the copy.
            knihovna.ZalPrepis.IsChecked = true;
            await Pockej();
            knihovna.TlKopirovat.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Pockej();
            Uloz((FrameworkElement)knihovna.Content, Path.Combine(slozka, "knihovna-prepis.png"), (Brush)knihovna.FindResource("Pozadi"), 1.5);
            log.Add($"kopírování: {knihovna.Hlaska.Text} ({knihovna.TlKopirovat.ToolTip})");
            if (knihovna.Hlaska.Text != "Přepis zkopírován")
            {
                throw new Exception("kopírování přepisu bez hlášky");
            }
            // Switches back to the summary tab and selects the local meeting. It must show the
            // "Vyčištěno" badge and the delete and show-in-folder actions.
            knihovna.ZalShrnuti.IsChecked = true;
            knihovna.Seznam.SelectedItem = knihovna.Seznam.Items.OfType<Okna.Polozka>().First(p => p.Id == "2026-10-23_09-30-00");
            await Pockej();
            Uloz((FrameworkElement)knihovna.Content, Path.Combine(slozka, "knihovna-ceka.png"), (Brush)knihovna.FindResource("Pozadi"), 1.5);
            log.Add($"knihovna: {knihovna.Seznam.Items.Count} položek, čištění {(knihovna.Cisteni.Visibility == Visibility.Visible ? knihovna.CisteniText.Text : "skryto")}");
            if (knihovna.Cisteni.Visibility != Visibility.Visible || knihovna.CisteniText.Text != "Vyčištěno")
            {
                throw new Exception("u vyčištěné schůzky chybí značka Vyčištěno");
            }
            log.Add($"akce místní schůzky: smazat {knihovna.TlSmazat.Visibility}, složka {knihovna.TlSlozka.Visibility}, zvuk {knihovna.TlZvuk.Visibility}");
            if (knihovna.TlSmazat.Visibility != Visibility.Visible || knihovna.TlSlozka.Visibility != Visibility.Visible)
            {
                throw new Exception("u místní schůzky chybí Smazat / Zobrazit ve složce");
            }
            // Rozdělaná schůzka ukazuje živý přepis.
            knihovna.Seznam.SelectedItem = knihovna.Seznam.Items.OfType<Okna.Polozka>().First(p => p.Id == "2026-10-24_10-00-00");
            knihovna.ZalPrepis.IsChecked = true;
            await Pockej();
            Uloz((FrameworkElement)knihovna.Content, Path.Combine(slozka, "knihovna-zivy.png"), (Brush)knihovna.FindResource("Pozadi"), 1.5);
            string zive = string.Join(" ", knihovna.Text.Children.OfType<TextBlock>().Select(t => t.Text));
            log.Add("živý přepis v Knihovně: " + zive);
            if (!zive.Contains("kilometrů"))
            {
                throw new Exception("v Knihovně chybí živý přepis");
            }
            knihovna.ZalShrnuti.IsChecked = true;

            // Videa v Knihovně: u sdíleného videa je Kopírovat odkaz.
            knihovna.FiltrVidea.IsChecked = true;
            await Pockej();
            knihovna.Seznam.SelectedItem = knihovna.Seznam.Items.OfType<Okna.Polozka>().First(p => p.Id == "2026-10-23_11-05-00");
            await Pockej();
            Uloz((FrameworkElement)knihovna.Content, Path.Combine(slozka, "knihovna-video.png"), (Brush)knihovna.FindResource("Pozadi"), 1.5);
            log.Add($"knihovna videa: {knihovna.Seznam.Items.Count} položek, odkaz {(knihovna.TlOdkaz.Visibility == Visibility.Visible ? "ano" : "ne")}");
            if (knihovna.TlOdkaz.Visibility != Visibility.Visible)
            {
                throw new Exception("u videa chybí Kopírovat odkaz");
            }

            // Přejmenování videa: název se uloží vedle videa a ukáže v seznamu i detailu.
            knihovna.ZacniPrejmenovat();
            await Pockej();
            knihovna.DetailNazevEdit.Text = "Návod pro Evu";
            Uloz((FrameworkElement)knihovna.Content, Path.Combine(slozka, "knihovna-prejmenovani.png"), (Brush)knihovna.FindResource("Pozadi"), 1.5);
            await (knihovna.UlozNazev() ?? Task.CompletedTask);
            await Pockej();
            if (Jadro.NazvyNahravek.Precti(Jadro.NazvyNahravek.SouborVidea(Path.Combine(Uloziste.Videa, "2026-10-23_11-05-00.mkv"))) != "Návod pro Evu")
            {
                throw new Exception("název videa se neuložil do .nazev");
            }
            if (knihovna.Seznam.Items.OfType<Okna.Polozka>().First(p => p.Id == "2026-10-23_11-05-00").Nazev != "Návod pro Evu"
                || knihovna.DetailNazev.Text != "Návod pro Evu")
            {
                throw new Exception("seznam nebo detail neukazuje nový název");
            }
            // Esc název nezmění.
            knihovna.ZacniPrejmenovat();
            knihovna.DetailNazevEdit.Text = "Zahodit";
            knihovna.DetailNazevEdit.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(knihovna.DetailNazevEdit)!, 0, Key.Escape) { RoutedEvent = Keyboard.KeyDownEvent });
            if (knihovna.DetailNazev.Text != "Návod pro Evu" || knihovna.DetailNazevEdit.Visibility == Visibility.Visible)
            {
                throw new Exception("Esc nezrušil přejmenování");
            }

            // Přejmenování místní schůzky se potvrzuje Enterem, mezery se sloučí.
            knihovna.FiltrVse.IsChecked = true;
            await Pockej();
            knihovna.Seznam.SelectedItem = knihovna.Seznam.Items.OfType<Okna.Polozka>().First(p => p.Id == "2026-10-23_09-30-00");
            await Pockej();
            knihovna.ZacniPrejmenovat();
            knihovna.DetailNazevEdit.Text = "  Hovor   s Karlem ";
            knihovna.DetailNazevEdit.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(knihovna.DetailNazevEdit)!, 0, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
            await Pockej();
            if (Jadro.NazvyNahravek.Precti(Jadro.NazvyNahravek.SouborSchuzky(mistni)) != "Hovor s Karlem")
            {
                throw new Exception("název schůzky se neuložil do nazev.txt");
            }
            // Reloading the list checks that the custom name survives a fresh load and is not
            // replaced by the server or metadata name.
            await knihovna.Nacti();
            await Pockej();
            if (knihovna.Seznam.Items.OfType<Okna.Polozka>().First(p => p.Id == "2026-10-23_09-30-00").Nazev != "Hovor s Karlem")
            {
                throw new Exception("po načtení zmizel vlastní název");
            }
            log.Add("přejmenování: " + string.Join("; ", prejmenovano));
            if (prejmenovano.Count != 2)
            {
                throw new Exception("přejmenování se neposlalo na server");
            }

            // Nastavení: přihlášení, pozvánka, kód a smazání účtu.
            Okna.NastaveniOkno nastaveni = new(null, new Jadro.Nastaveni { Slovnik = [new("to by mu", "Tobimu"), new("dafi", "Duffy")] });
            nastaveni.Show();
            nastaveni.NastavPrihlasen(true, "Přihlášen: uzivatel");
            await Pockej();
            Uloz((FrameworkElement)nastaveni.Content, Path.Combine(slozka, "nastaveni.png"), (Brush)nastaveni.FindResource("Pozadi"), 1.5);
            nastaveni.UkazPozvanku("tester@firma.example", "AVE-BETA-XXXX");
            await Pockej();
            Uloz((FrameworkElement)nastaveni.Content, Path.Combine(slozka, "nastaveni-pozvanka.png"), (Brush)nastaveni.FindResource("Pozadi"), 1.5);
            nastaveni.NastavPrihlasen(false, "");
            nastaveni.UkazKrokKodu("uzivatel@lista.example");
            await Pockej();
            Uloz((FrameworkElement)nastaveni.Content, Path.Combine(slozka, "nastaveni-kod.png"), (Brush)nastaveni.FindResource("Pozadi"), 1.5);
            nastaveni.NastavPrihlasen(true, "Přihlášen: uzivatel");
            nastaveni.UkazKrokSmazani("u***@lista.example");
            await Pockej();
            Uloz((FrameworkElement)nastaveni.Content, Path.Combine(slozka, "nastaveni-smazani.png"), (Brush)nastaveni.FindResource("Pozadi"), 1.5);
            log.Add("nastavení OK");

            // Průvodce: mikrofon, organizace a postupně všechny kroky.
            Okna.Pruvodce pruvodce = new(null, new Jadro.Nastaveni()) { ZjistiMikrofon = () => false };
            pruvodce.Show();
            await Pockej();
            pruvodce.NastavMikrofon(false);
            await Pockej();
            Uloz((FrameworkElement)pruvodce.Content, Path.Combine(slozka, "pruvodce-1-mikrofon.png"), (Brush)pruvodce.FindResource("Pozadi"), 1.5);
            pruvodce.NastavMikrofon(true);
            await Pockej();
            Uloz((FrameworkElement)pruvodce.Content, Path.Combine(slozka, "pruvodce-1-mikrofon-ok.png"), (Brush)pruvodce.FindResource("Pozadi"), 1.5);
            // Organisation data with two memberships is loaded before the steps are walked, so the
            // organisation step renders with content.
            pruvodce.UkazOrg(new Jadro.StavOrg("ukazka", "Ukázková firma", "vlastnik",
            [
                new("ukazka", "Ukázková firma", "vlastnik", "business"),
                new("druhy", "Druhý tým", "clen", "business"),
            ], false, "https://mcp.lista.example/mcp", "vypnuto"));
            // Step 0 was already captured above, so the loop starts at 1. Files are numbered k+1;
            // for example, k=2 gives pruvodce-3-klavesa.png. At that step a sample dictation is
            // also shown and captured as the "-ok" variant.
            string[] nazvyKroku = ["mikrofon", "spousteni", "klavesa", "organizace", "konektor", "hotovo"];
            for (int k = 1; k < nazvyKroku.Length; k++)
            {
                pruvodce.UkazKrok(k);
                await Pockej();
                Uloz((FrameworkElement)pruvodce.Content, Path.Combine(slozka, $"pruvodce-{k + 1}-{nazvyKroku[k]}.png"), (Brush)pruvodce.FindResource("Pozadi"), 1.5);
                if (k == 2)
                {
                    pruvodce.UkazDiktat("Dneska jsem ujel šest set kilometrů.");
                    await Pockej();
                    Uloz((FrameworkElement)pruvodce.Content, Path.Combine(slozka, "pruvodce-3-klavesa-ok.png"), (Brush)pruvodce.FindResource("Pozadi"), 1.5);
                }
            }
            // After the last `UkazKrok` the wizard must report the `Hotovo` step.
            if (pruvodce.Aktualni != Okna.Pruvodce.Krok.Hotovo)
            {
                throw new Exception("průvodce neskončil krokem Hotovo");
            }
            log.Add($"průvodce: {pruvodce.ActualWidth}x{pruvodce.ActualHeight}");
            pruvodce.Close();

            // Výběr obrazovky pro video.
            foreach (var (klic, nazev, obr) in MelraLin.Video.ObrazovkaVidea.Seznam())
            {
                log.Add($"{nazev}: {obr.DeviceName}, {klic}, ddagrab {MelraLin.Video.ObrazovkaVidea.Vystup(obr.DeviceName)?.ToString() ?? "ne"}");
                if (MelraLin.Video.ObrazovkaVidea.Vybrana(klic)?.DeviceName != obr.DeviceName)
                {
                    throw new Exception("obrazovka: výběr nesedí");
                }
            }
            // Nepřipojená zapamatovaná obrazovka se chová jako hlavní.
            if (MelraLin.Video.ObrazovkaVidea.Vybrana("odpojena")?.Primary != true)
            {
                throw new Exception("obrazovka: odpojená není hlavní");
            }

            // Okno kamery: velikost, poloha v pracovní ploše, zavření a nové otevření.
            Jadro.Nastaveni nastaveniKamery = new();
            // `nastaveniKamery` is kept, so the second window is created from the same settings
            // object after the first one has closed.
            MelraLin.Video.KameraOkno kamera = new(nastaveniKamery, () => { });
            string? chybaKamery = null;
            kamera.Chyba += t => chybaKamery = t;
            kamera.Show();
            // Kamera nabíhá déle; čeká se nejvýš osm vteřin, dokud nepřijde chyba.
            for (int i = 0; i < 40 && chybaKamery == null; i++)
            {
                await Pockej(200);
            }
            Rect pl = SystemParameters.WorkArea;
            log.Add($"kamera: {kamera.ActualWidth}x{kamera.ActualHeight} na {kamera.Left},{kamera.Top} (plocha {pl}), chyba: {chybaKamery ?? "žádná"}");
            // The camera window must be exactly 200 wide, must not start left of the work area and
            // must not reach below its bottom edge.
            if (kamera.ActualWidth != 200 || kamera.Left < pl.Left || kamera.Top + kamera.ActualHeight > pl.Bottom)
            {
                throw new Exception("kamera: špatná velikost nebo poloha");
            }
            Uloz((FrameworkElement)kamera.Content, Path.Combine(slozka, "kamera.png"), Brushes.White, 1);
            kamera.Close();
            // Closing, waiting and opening a second camera window checks that the camera can be
            // reopened. A failure here can only show up as an exception.
            await Pockej(1000);
            MelraLin.Video.KameraOkno kameraZnovu = new(nastaveniKamery, () => { });
            kameraZnovu.Show();
            await Pockej(500);
            kameraZnovu.Close();
            await Pockej(500);
            log.Add("kamera: zavřít a znovu otevřít OK");
        }
        catch (Exception ex)
        {
            log.Add("CHYBA: " + ex);
            kod = 1;
        }
        // Runs after both success and failure, so `snimky.txt` always exists when the process
        // exits.
        File.WriteAllLines(Path.Combine(slozka, "snimky.txt"), log);
        Environment.Exit(kod);
    }

    /// <summary>
    /// Panel při nahrávání: vlnka z hlasu se zkouší na syntetické samohlásce v normální
    /// hlasitosti i potichu, v tichu má stát; pak snímky panelu u různých hran a stavů.
    /// </summary>
    private static async Task PanelNahravani(Okna.Lista lista, string slozka, List<string> log)
    {
        // The voice level is checked first, without any window. A 0.4 s synthetic vowel at −24
        // dBFS must lift some height to at least 0.3, the same vowel at −40 dBFS must give a
        // smaller total, and 1 s of zeros must give only zeros.
        double[] hlas = VyskyZeZvuku(Samohlaska(-24, 0.4));
        log.Add("vlnka z hlasu −24 dBFS: " + string.Join(" ", hlas.Select(x => x.ToString("F2"))));
        if (hlas.Max() < 0.3)
        {
            throw new Exception("vlnka z hlasu se nezvedla");
        }
        double[] tichy = VyskyZeZvuku(Samohlaska(-40, 0.4));
        log.Add("vlnka z hlasu −40 dBFS: " + string.Join(" ", tichy.Select(x => x.ToString("F2"))));
        if (tichy.Sum() >= hlas.Sum())
        {
            throw new Exception("tišší hlas nedal nižší vlnku");
        }
        double[] ticho = VyskyZeZvuku(new float[48000]);
        if (ticho.Any(x => x != 0))
        {
            throw new Exception("v tichu se vlnka hýbe");
        }

        // Puts the bar into a given panel state from a clean start. It passes through `Klid`,
        // applies the edge and video flag, enters `Nahrava` and, for pause, moves on to `Pauza`.
        // `DokonciAnimaci` then jumps to the end state, so the snapshot shows no transition.
        async Task Snimek(string nazev, Okna.StavListy s, bool video, Jadro.HranaListy hrana, IReadOnlyList<double> v)
        {
            lista.NastavStav(Okna.StavListy.Klid);
            lista.PanelHranaNahled = hrana;
            lista.Video = video;
            lista.NastavStav(Okna.StavListy.Nahrava);
            if (s == Okna.StavListy.Pauza)
            {
                lista.NastavStav(Okna.StavListy.Pauza);
            }
            lista.DokonciAnimaci();
            // The heights are copied once, so the `Spektrum` callback returns the same values on
            // every frame and the animated wave stays fixed for the snapshot.
            double[] pevna = v.ToArray();
            lista.Spektrum = () => pevna;
            lista.NastavVlnu(v);
            await Pockej();
            (double sirka, double vyska) = hrana is Jadro.HranaListy.Dole or Jadro.HranaListy.Nahore ? (98, 30) : (30, 98);
            Uloz((FrameworkElement)lista.Content, Path.Combine(slozka, nazev + "-svetle.png"), PlochaSvetla, 4);
            Uloz((FrameworkElement)lista.Content, Path.Combine(slozka, nazev + "-tmave.png"), PlochaTmava, 4);
            log.Add($"{nazev}: {lista.ActualWidth}x{lista.ActualHeight}, hrana {lista.Hrana}");
            if (Math.Abs(lista.ActualWidth - sirka) > 0.5 || Math.Abs(lista.ActualHeight - vyska) > 0.5)
            {
                throw new Exception($"{nazev}: panel má {lista.ActualWidth}x{lista.ActualHeight}, má mít {sirka}x{vyska}");
            }
        }

        await Snimek("panel-schuzka", Okna.StavListy.Nahrava, false, Jadro.HranaListy.Dole, hlas);
        // A fixed elapsed time of 754 s (12:34) makes the timer in the screen capture stable. It
        // is cleared again after the video panel.
        lista.CasNahravani = () => TimeSpan.FromSeconds(754);
        // The wider capture margins (40, and 90 with the bubble) keep the shadow and the hover
        // bubble inside the screenshot.
        ZachytObrazovku(lista, Path.Combine(slozka, "obrazovka-panel-dole.png"), log, 40);
        lista.UkazNajeti(lista.TlStop);
        await Pockej();
        ZachytObrazovku(lista, Path.Combine(slozka, "obrazovka-panel-bublina.png"), log, 90);
        log.Add("najetí stop v panelu: " + lista.BublinaNajeti?.Zprava);
        lista.SkryjNajeti();
        await Snimek("panel-video", Okna.StavListy.Nahrava, true, Jadro.HranaListy.Dole, hlas);
        lista.UkazNajeti(lista.TlStop);
        await Pockej();
        // The null-forgiving operator relies on `UkazNajeti` having created the hover bubble just
        // before.
        Uloz((FrameworkElement)lista.BublinaNajeti!.Content, Path.Combine(slozka, "bublina-najeti-stop.png"), Brushes.White, 3);
        log.Add("najetí stop: " + lista.BublinaNajeti!.Zprava);
        lista.SkryjNajeti();
        lista.CasNahravani = null;
        await Snimek("panel-ticho", Okna.StavListy.Nahrava, false, Jadro.HranaListy.Dole, ticho);
        await Snimek("panel-pauza", Okna.StavListy.Pauza, false, Jadro.HranaListy.Dole, hlas);
        await Snimek("panel-svisle", Okna.StavListy.Nahrava, false, Jadro.HranaListy.Vpravo, hlas);
        ZachytObrazovku(lista, Path.Combine(slozka, "obrazovka-panel-vpravo.png"), log, 40);
        await Snimek("panel-svisle-pauza", Okna.StavListy.Pauza, true, Jadro.HranaListy.Vpravo, hlas);

        // Bez spektra se vlnka po chvíli má uklidnit na nulu.
        lista.NastavStav(Okna.StavListy.Klid);
        lista.PanelHranaNahled = Jadro.HranaListy.Dole;
        lista.NastavStav(Okna.StavListy.Nahrava);
        lista.DokonciAnimaci();
        lista.Spektrum = null;
        lista.NastavVlnu(hlas);
        double[] hlasVse = lista.VyskyVlny.ToArray();
        for (int i = 0; i < 30; i++)
        {
            lista.KrokVlny(null);
        }
        double[] poSekunde = lista.VyskyVlny.ToArray();
        for (int i = 0; i < 30; i++)
        {
            lista.KrokVlny(null);
        }
        log.Add($"ticho v panelu: hlas {string.Join(" ", hlasVse.Select(x => x.ToString("F2")))}, po 1 s {string.Join(" ", poSekunde.Select(x => x.ToString("F2")))}, po 2 s {string.Join(" ", lista.VyskyVlny.Select(x => x.ToString("F2")))}");
        if (hlasVse.All(x => x == 0) || poSekunde.Any(x => x != 0) || lista.VyskyVlny.Any(x => x != 0))
        {
            throw new Exception("v tichu vlnka nestojí");
        }

        // Náběh animace zachycený v několika bodech a půlka přechodu do pauzy.
        lista.NastavStav(Okna.StavListy.Klid);
        lista.NastavStav(Okna.StavListy.Nahrava);
        double[] hlasPevne = hlas.ToArray();
        lista.Spektrum = () => hlasPevne;
        lista.NastavVlnu(hlas);
        foreach (double cil in new[] { 0.1, 0.35, 0.65 })
        {
            lista.ZastavAnimaciNa(cil);
            await Pockej(120);
            Uloz((FrameworkElement)lista.Content, Path.Combine(slozka, $"panel-start-{(int)(cil * 100):D2}-tmave.png"), PlochaTmava, 4);
        }
        lista.DokonciAnimaci();
        // The transition into pause is frozen at its midpoint for one dark snapshot, then
        // finished. The spectrum and video flag are reset, so later steps see a plain bar.
        lista.NastavStav(Okna.StavListy.Pauza);
        lista.ZastavAnimaciNa(0.5);
        await Pockej(120);
        Uloz((FrameworkElement)lista.Content, Path.Combine(slozka, "panel-pauza-pulka-tmave.png"), PlochaTmava, 4);
        lista.DokonciAnimaci();
        lista.Spektrum = null;
        lista.Video = false;
    }

    /// <summary>
    /// Waits a fixed time, then queues an empty action at `ApplicationIdle` priority. The await
    /// returns only after work queued at higher priority, such as layout and render, has run.
    /// </summary>
    private static async Task Pockej(int ms = 300)
    {
        await Task.Delay(ms);
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Uloží prvek jako PNG na zadaném pozadí a v zadaném měřítku. U běžných oken se bere
    /// celý vizuální strom okna, u lišty a bubliny jen jejich obsah.
    /// </summary>
    private static void Uloz(FrameworkElement e, string soubor, Brush pozadi, double meritko)
    {
        // For ordinary windows the window's first visual child is rendered instead of `Content`,
        // so the whole window tree appears in the image. The bar and bubble windows keep their
        // content only.
        if (e.Parent is Window w && VisualTreeHelper.GetChildrenCount(w) > 0 && VisualTreeHelper.GetChild(w, 0) is FrameworkElement vnitrni
            && w is not (Okna.Lista or Okna.Bublina))
        {
            e = vnitrni;
        }
        // `UpdateLayout` makes `ActualWidth` and `ActualHeight` current before the bitmap size is
        // derived from them.
        e.UpdateLayout();
        // The pixel size is the DIP size times the scale, rounded up. For example, a 30x92 bar at
        // scale 3 becomes 90x276 pixels.
        int w1 = (int)Math.Ceiling(e.ActualWidth * meritko);
        int h1 = (int)Math.Ceiling(e.ActualHeight * meritko);
        DrawingVisual dv = new();
        using (DrawingContext dc = dv.RenderOpen())
        {
            dc.DrawRectangle(pozadi, null, new Rect(0, 0, e.ActualWidth, e.ActualHeight));
        }
        // A DPI of 96 times the scale maps one DIP to `meritko` pixels, so the element fills the
        // bitmap exactly. `Math.Max(1, …)` keeps a zero-size element from producing an invalid
        // bitmap.
        RenderTargetBitmap rtb = new(Math.Max(1, w1), Math.Max(1, h1), 96 * meritko, 96 * meritko, System.Windows.Media.PixelFormats.Pbgra32);
        // Render calls draw on top of each other, so the background rectangle goes first and shows
        // through any transparent parts of the element.
        rtb.Render(dv);
        rtb.Render(e);
        PngBitmapEncoder enc = new();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using FileStream fs = File.Create(soubor);
        enc.Save(fs);
    }

    /// <summary>
    /// Najetí skutečnou myší na tlačítko a pravý klik na lištu, který má otevřít menu.
    /// Snímek obrazovky kolem kurzoru se uloží do složky.
    /// </summary>
    private static async Task SkutecnaMys(Okna.Lista lista, string slozka, List<string> log)
    {
        // The cursor is placed 3 px left of the record button's centre and then onto it. The two
        // positions produce a real move over the button.
        Point bod = StredNaObrazovce(lista.TlNahrat);
        SetCursorPos((int)bod.X - 3, (int)bod.Y);
        await Pockej(150);
        SetCursorPos((int)bod.X, (int)bod.Y);
        await Pockej(400);
        // Whether a hover bubble appeared is only logged. The check that fails this step is the
        // menu check.
        log.Add("najetí skutečnou myší: bublina " + (lista.BublinaNajeti?.IsVisible == true ? lista.BublinaNajeti.Zprava : "ne"));

        // Pravý klik na lištu má otevřít menu.
        mouse_event(0x0008, 0, 0, 0, 0); // RIGHTDOWN
        mouse_event(0x0010, 0, 0, 0, 0); // RIGHTUP
        await Pockej(600);
        log.Add("pravý klik: menu " + (lista.Menu.IsOpen ? "otevřené" : "zavřené") + ", položky " + string.Join(", ", lista.Menu.Items.OfType<System.Windows.Controls.MenuItem>().Where(m => m.Visibility == Visibility.Visible).Select(m => m.Header)));
        try
        {
            // Copies the whole primary screen, then cuts a region of at most 480x380 starting 320
            // px left of and 160 px above the cursor. For example, with the cursor at x=1000 the
            // region starts at x=680. The start is clamped at 0 and the size at the screen edge.
            System.Drawing.Rectangle plocha = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
            using System.Drawing.Bitmap cela = new(plocha.Width, plocha.Height);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(cela))
            {
                g.CopyFromScreen(plocha.Location, System.Drawing.Point.Empty, plocha.Size);
            }
            int x = Math.Max(0, (int)bod.X - 320);
            int y = Math.Max(0, (int)bod.Y - 160);
            using System.Drawing.Bitmap vyrez = cela.Clone(new System.Drawing.Rectangle(x, y, Math.Min(480, plocha.Width - x), Math.Min(380, plocha.Height - y)), cela.PixelFormat);
            vyrez.Save(Path.Combine(slozka, "obrazovka-pravy-klik.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception e)
        {
            // A failed screenshot is only logged, so the menu check below still runs.
            log.Add("snímek menu nešel: " + e.Message);
        }
        // The menu state is read before the menu is closed. The cursor is then parked at 0,0, so
        // it does not keep hover state alive for the next snapshots.
        bool otevrene = lista.Menu.IsOpen;
        lista.Menu.IsOpen = false;
        lista.SkryjNajeti();
        SetCursorPos(0, 0);
        await Pockej();
        if (!otevrene)
        {
            throw new Exception("pravý klik na lištu neotevřel menu");
        }
    }

    /// <summary>
    /// Uloží výřez obrazovky v místě okna i s okrajem kolem, aby byl vidět stín a poloha.
    /// </summary>
    private static void ZachytObrazovku(Window w, string soubor, List<string> log, int okraj = 24)
    {
        try
        {
            // `PointToScreen` returns device pixels while `ActualWidth` is in DIPs, so the size is
            // scaled by the window's DPI. For example, 30 DIP at 150 % becomes 45 px, plus 2×24
            // margin, which gives 93 px.
            DpiScale dpi = VisualTreeHelper.GetDpi(w);
            Point prvek = w.PointToScreen(new Point(0, 0));
            int x = (int)prvek.X - okraj;
            int y = (int)prvek.Y - okraj;
            int sirka = (int)Math.Ceiling(w.ActualWidth * dpi.DpiScaleX) + 2 * okraj;
            int vyska = (int)Math.Ceiling(w.ActualHeight * dpi.DpiScaleY) + 2 * okraj;
            using System.Drawing.Bitmap bitmapa = new(sirka, vyska);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmapa))
            {
                g.CopyFromScreen(x, y, 0, 0, bitmapa.Size);
            }
            bitmapa.Save(soubor, System.Drawing.Imaging.ImageFormat.Png);
            log.Add($"obrazovka: {soubor} {sirka}x{vyska} na {x},{y}, DPI {dpi.PixelsPerInchX}");
        }
        catch (Exception e)
        {
            // Snímek obrazovky smí selhat, zbytek běhu tím nekončí.
            log.Add("obrazovka nešla: " + e.Message);
        }
    }

    /// <summary>
    /// Ukázková data ze serveru: předběžně shrnutá schůzka s přepisem, schůzka čekající
    /// na přepis a shrnuté video.
    /// </summary>
    private static List<Jadro.NahravkaServer> UkazkovaData() => new()
    {
        new() { Id = "2026-10-22_10-15-00", Nazev = "Jan Novák — triáž", Zacatek = "2026-10-22T08:15:00Z", Delka = 1847, Stav = "shrnuto", Predbezne = true,
            Shrnuti = new() { Text = "Krátký rozbor prodejního hovoru: proč se nepodařilo uzavřít a co příště dělat jinak. Finance se řešily brzy, ale málo do hloubky.",
                KlicoveBody = ["Prospekt řekl, že kdyby to dávalo smysl, našel by řešení. Closer to neověřil a šel dál.", "Zmínil nabídku od lékaře, nikdo se nezeptal na cenu.", "Na konci: moc drahé, platí dům a opravu auta."],
                DalsiKroky = ["Projít záznam s důrazem na námitky a discovery.", "Příště rozlišit: nemá peníze vůbec, nebo je nechce dát na tohle."] },
            Prepis = "[00:00] no show, no show, a pak druhý show, ale ten bych nechtěl počítat,\n[00:05] protože tam jsme se vlastně ani nedostali k nabídce…" },
        new() { Id = "2026-10-23_08-30-00", Nazev = "Schůzka", Zacatek = "2026-10-23T06:30:00Z", Delka = 605, Stav = "ceka-prepis" },
        new() { Id = "2026-10-21_16-40-00", Nazev = "Eva Malá — copywriting", Zacatek = "2026-10-21T14:40:00Z", Delka = 2250, Stav = "shrnuto", Druh = "video",
            Shrnuti = new() { Text = "Hooky pro nové statiky." } },
    };

    /// <summary>
    /// Kódování zvuku schůzky: dvě stopy s různým vzorkováním se smíchají do jednoho
    /// souboru a zdrojové stopy se smažou.
    /// </summary>
    public static void Kodovani(string slozka)
    {
        // Mixes two synthetic tracks of a meeting and checks the result, writing `kodovani.txt`.
        // Unlike the other tests, a failed check sets the exit code without throwing, so all
        // results are still logged.
        List<string> log = new();
        int kod = 0;
        try
        {
            Directory.CreateDirectory(slozka);
            string tmp = Path.Combine(Path.GetTempPath(), "melralin-kodovani-" + Guid.NewGuid().ToString("N"));
            string zvuk = Path.Combine(tmp, "2026-10-23_10-00-00");
            Directory.CreateDirectory(zvuk);
            // The microphone track is a quiet 12 s tone at 44.1 kHz, and the system track a louder
            // 10 s tone at 48 kHz. The mix must last 12 s, the length of the longer track.
            Ton(Path.Combine(zvuk, "mic.wav"), 44100, 300, 0.05f, 12);
            Ton(Path.Combine(zvuk, "system.wav"), 48000, 500, 0.3f, 10);

            // Metadata in the `processing` state is written first, then `DokonciSchuzku` is called
            // with the meeting folder.
            new Jadro.MetadataSchuzky { Id = "2026-10-23_10-00-00", Stav = "processing", Zacatek = DateTime.UtcNow.ToString("o") }.Uloz(zvuk);
            Jadro.MetadataSchuzky vysledek = Zvuk.Zpracovani.DokonciSchuzku(zvuk);
            // `soubor` is null when no output file is named. The next checks use `?.` and a null
            // test before touching it.
            FileInfo soubor = vysledek.Soubor != null ? new FileInfo(Path.Combine(zvuk, vysledek.Soubor)) : null!;
            log.Add($"stav={vysledek.Stav} soubor={vysledek.Soubor} velikost={soubor?.Length} delka={vysledek.DelkaSekund}s chyba={vysledek.PosledniChyba}");
            log.Add($"zdrojové stopy smazány: {!File.Exists(Path.Combine(zvuk, "mic.wav")) && !File.Exists(Path.Combine(zvuk, "system.wav"))}");
            // Passes only with state `completed`, an output file of at least 1000 bytes and a
            // length of exactly 12 s.
            if (vysledek.Stav != "completed" || soubor == null || soubor.Length < 1000 || vysledek.DelkaSekund != 12)
            {
                kod = 1;
            }
            // Smíchaný M4A se musí dát přečíst.
            if (vysledek.Soubor == "smichano.m4a")
            {
                using NAudio.Wave.MediaFoundationReader r = new(soubor!.FullName);
                log.Add($"m4a: {r.WaveFormat}, {r.TotalTime.TotalSeconds:0.0} s");
            }
        }
        catch (Exception ex)
        {
            log.Add("CHYBA: " + ex);
            kod = 1;
        }
        File.WriteAllLines(Path.Combine(slozka, "kodovani.txt"), log);
        Environment.Exit(kod);
    }

    /// <summary>
    /// Nahrávání obrazovky přes FFmpeg: běžné zastavení, pád procesu a přepínání mezi
    /// obrazovkou a oknem.
    /// </summary>
    public static void Video(string slozka)
    {
        // Records the primary screen through FFmpeg in several scenarios and checks each file with
        // `Over`, writing `video.txt`.
        List<string> log = new();
        int kod = 0;
        try
        {
            Directory.CreateDirectory(slozka);
            string tmp = Path.Combine(Path.GetTempPath(), "melralin-video-" + Guid.NewGuid().ToString("N"));
            log.Add($"ffmpeg přibalený: {MelraLin.Video.Ffmpeg.Pribaleny}");
            // Times the `Cesta()` call; the log reports that time as unpacking.
            DateTime t0 = DateTime.UtcNow;
            log.Add($"ffmpeg: {MelraLin.Video.Ffmpeg.Cesta()} ({(DateTime.UtcNow - t0).TotalSeconds:0.0} s rozbalení)");
            log.Add("kodér: " + MelraLin.Video.Ffmpeg.Koder());
            // Runs the encoder probe for two H.264 encoders with a 30 s limit each. Only FFmpeg's
            // exit code is logged; the probes do not affect the result.
            foreach (string k in new[] { "h264_mf", "libopenh264" })
            {
                log.Add($"zkouška {k}: {MelraLin.Video.Ffmpeg.Spust(Jadro.PrikazVidea.ZkouskaKoderu(k), TimeSpan.FromSeconds(30)).Kod}");
            }

            System.Drawing.Rectangle hranice = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
            log.Add($"obrazovka: {hranice.Width}x{hranice.Height}");

            // A) nahrávání zastavené normálně, B) nahrávání ukončené pádem procesu.
            MelraLin.Video.NahravacVidea v = Task.Run(() => MelraLin.Video.NahravacVidea.Spust(tmp, System.Windows.Forms.Screen.PrimaryScreen, 0)).GetAwaiter().GetResult();
            Thread.Sleep(8000);
            bool stop = Task.Run(() => v.Stop()).GetAwaiter().GetResult();
            log.Add($"A) stop={stop}, {v.Delka.TotalSeconds:0.0} s, {new FileInfo(v.Soubor).Length} B");
            if (!Over(v.Soubor, log, 6))
            {
                kod = 1;
            }
            File.Copy(v.Soubor, Path.Combine(slozka, "ukazka.mkv"), true);

            // Scenario B kills the recording process after about 7 s through `TestZabij`, then
            // disposes the recorder. The file left behind must still decode with both audio tracks
            // and at least 3 s.
            v = Task.Run(() => MelraLin.Video.NahravacVidea.Spust(tmp, System.Windows.Forms.Screen.PrimaryScreen, 0)).GetAwaiter().GetResult();
            Thread.Sleep(7000);
            v.TestZabij();
            v.Dispose();
            log.Add($"B) po pádu {new FileInfo(v.Soubor).Length} B");
            if (!Over(v.Soubor, log, 3))
            {
                kod = 1;
            }

            // The window-capture scenarios report failure through their return value. They do not
            // throw.
            if (!VideoOkna(tmp, slozka, log))
            {
                kod = 1;
            }
        }
        catch (Exception ex)
        {
            log.Add("CHYBA: " + ex);
            kod = 1;
        }
        File.WriteAllLines(Path.Combine(slozka, "video.txt"), log);
        Environment.Exit(kod);
    }

    /// <summary>
    /// Nahrávání okna: červené testovací okno v seznamu oken, přepínání mezi oknem
    /// a obrazovkou, zavření nahrávaného okna, pauza s přepnutím a barvy v záznamu.
    /// </summary>
    private static bool VideoOkna(string tmp, string slozka, List<string> log)
    {
        // Kills a helper process and waits up to 5 s. Errors are swallowed, because the process
        // may already have exited.
        static void Zavri(System.Diagnostics.Process p) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
        // A window handle of zero means the recorder is capturing the screen.
        static string Kde(MelraLin.Video.NahravacVidea v) => v.Okno != IntPtr.Zero ? "okno" : "obrazovka";
        bool ok = true;
        System.Windows.Forms.Screen obrazovka = System.Windows.Forms.Screen.PrimaryScreen!;
        List<System.Diagnostics.Process> spustene = [];

        // Testovací okno vzniká v podprocesu; čeká se, až se jeho titulek objeví v seznamu oken.
        (System.Diagnostics.Process Proces, IntPtr Hwnd) Okno(string titul)
        {
            string powershell =
                "Add-Type -AssemblyName System.Windows.Forms; $f = New-Object System.Windows.Forms.Form; $f.Text = '" + titul.Replace("'", "''") +
                "'; $f.BackColor = [System.Drawing.Color]::FromArgb(230, 20, 20); $f.StartPosition = 'Manual'; " +
                $"$f.Location = New-Object System.Drawing.Point({obrazovka.Bounds.Left + 10}, {obrazovka.Bounds.Top + 10}); $f.Size = New-Object System.Drawing.Size(400, 300); " +
                "[System.Windows.Forms.Application]::Run($f)";
            System.Diagnostics.ProcessStartInfo psi = new("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // `ArgumentList` passes each argument separately, so the script needs no extra
            // command-line quoting.
            foreach (string a in new[] { "-NoProfile", "-Command", powershell })
            {
                psi.ArgumentList.Add(a);
            }
            System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi)!;
            // Every started process is recorded right away, so the `finally` block kills it even
            // if the window never appears.
            spustene.Add(p);
            // Polls the window list up to 100 times every 200 ms, about 20 s. Once the title shows
            // up, it waits another 700 ms before returning.
            for (int i = 0; i < 100; i++)
            {
                MelraLin.Video.OknoKNahrani? x = MelraLin.Video.SeznamOken.Seznam(false).FirstOrDefault(o => o.Nazev == titul);
                if (x != null)
                {
                    Thread.Sleep(700);
                    return (p, x.Hwnd);
                }
                Thread.Sleep(200);
            }
            throw new Exception("testovací okno " + titul + " se neukázalo");
        }

        try
        {
            // C) start s oknem, přepnutí na obrazovku a zpět, zavření okna.
            (System.Diagnostics.Process o1, IntPtr h1) = Okno("Ave test okno 1");
            // The menu list must contain the test window by its handle and must not contain the
            // app's own bar, "Ave Lišta". Either fault marks the run bad but does not stop it.
            List<MelraLin.Video.OknoKNahrani> seznam = MelraLin.Video.SeznamOken.Seznam(true);
            log.Add($"C) okna v menu ({seznam.Count}): " + string.Join(" | ", seznam.Take(8).Select(x => x.Nazev + (x.Ikona != null ? " [ikona]" : ""))));
            if (!seznam.Any(x => x.Hwnd == h1))
            {
                log.Add("   testovací okno v seznamu chybí -> ŠPATNĚ");
                ok = false;
            }
            if (seznam.Any(x => x.Nazev.Contains("Ave Lišta")))
            {
                log.Add("   lišta je v seznamu -> ŠPATNĚ");
                ok = false;
            }
            // Scenario C timeline: window for about 4 s, screen for about 4 s, window again for
            // about 3 s, then the window is closed. After that the recorder must have fallen back
            // to the screen. The total length must reach 12 s.
            MelraLin.Video.NahravacVidea v = Task.Run(() => MelraLin.Video.NahravacVidea.Spust(tmp, obrazovka, h1)).GetAwaiter().GetResult();
            Thread.Sleep(4000);
            log.Add("C) start s oknem: " + Kde(v));
            Task.Run(() => v.Prepni(IntPtr.Zero)).GetAwaiter().GetResult();
            Thread.Sleep(4000);
            log.Add("C) přepnuto: " + Kde(v));
            Task.Run(() => v.Prepni(h1)).GetAwaiter().GetResult();
            Thread.Sleep(3000);
            log.Add("C) zpět na okno: " + Kde(v));
            Zavri(o1);
            Thread.Sleep(3000);
            log.Add("C) okno zavřené: " + Kde(v) + " (čekám obrazovka)");
            if (v.Okno != IntPtr.Zero)
            {
                ok = false;
            }
            bool stop = Task.Run(() => v.Stop()).GetAwaiter().GetResult();
            // Also logs how many leftover part files match the recording's id with a `.dil`
            // suffix.
            log.Add($"C) stop={stop}, {v.Delka.TotalSeconds:0.0} s, {new FileInfo(v.Soubor).Length} B, zbylé díly {Directory.GetFiles(tmp, Jadro.KusyVidea.Id(v.Soubor) + ".dil*").Length}");
            if (!Over(v.Soubor, log, 12))
            {
                ok = false;
            }
            // Červená je vidět jen v úsecích, kdy se nahrávalo okno.
            List<(int r, int g, int b)?> barvy = new double[] { 3, 8, 11.5, 14.5 }.Select(t => Stred(v.Soubor, t)).ToList();
            log.Add("C) střed rámu v 3/8/11,5/14,5 s: " + string.Join(", ", barvy.Select(b => b.HasValue ? $"#{b.Value.r:X2}{b.Value.g:X2}{b.Value.b:X2}" : "?")));
            if (!Cervena(barvy[0]) || Cervena(barvy[1]) || !Cervena(barvy[2]) || Cervena(barvy[3]))
            {
                log.Add("   barvy nesedí -> ŠPATNĚ");
                ok = false;
            }
            // A failed copy of the sample video is ignored; it is only an artifact for inspection.
            try
            {
                File.Copy(v.Soubor, Path.Combine(slozka, "video-okno.mkv"), true);
            }
            catch
            {
            }

            // D) z obrazovky na okno, zpět, pauza s přepnutím na okno a pokračování.
            (System.Diagnostics.Process o2, IntPtr h2) = Okno("Ave test okno 2");
            MelraLin.Video.NahravacVidea d = Task.Run(() => MelraLin.Video.NahravacVidea.Spust(tmp, obrazovka, 0)).GetAwaiter().GetResult();
            Thread.Sleep(3000);
            Task.Run(() => d.Prepni(h2)).GetAwaiter().GetResult();
            Thread.Sleep(3000);
            log.Add("D) z obrazovky na okno (nový díl): " + Kde(d));
            if (d.Okno != h2)
            {
                ok = false;
            }
            Task.Run(() => d.Prepni(IntPtr.Zero)).GetAwaiter().GetResult();
            Thread.Sleep(2000);
            Task.Run(() => d.Pozastav()).GetAwaiter().GetResult();
            Task.Run(() => d.Prepni(h2)).GetAwaiter().GetResult();
            Task.Run(() => d.Pokracuj()).GetAwaiter().GetResult();
            Thread.Sleep(3000);
            log.Add("D) po pauze: " + Kde(d));
            if (d.Okno != h2)
            {
                ok = false;
            }
            bool stopd = Task.Run(() => d.Stop()).GetAwaiter().GetResult();
            log.Add($"D) stop={stopd}, {d.Delka.TotalSeconds:0.0} s, {new FileInfo(d.Soubor).Length} B, zbylé díly {Directory.GetFiles(tmp, Jadro.KusyVidea.Id(d.Soubor) + ".dil*").Length}");
            if (!Over(d.Soubor, log, 9))
            {
                ok = false;
            }
            Zavri(o2);
        }
        catch (Exception ex)
        {
            log.Add("C/D) CHYBA: " + ex);
            ok = false;
        }
        finally
        {
            // Kills every helper window process, whether or not the scenarios succeeded.
            spustene.ForEach(Zavri);                  // testovací okna nezůstanou běžet ani po chybě
        }
        log.Add("okna: " + (ok ? "OK" : "ŠPATNĚ"));
        return ok;
    }

    /// <summary>Průměrná barva středu snímku v daném čase; null, když se snímek nepodařilo vytáhnout.</summary>
    private static (int r, int g, int b)? Stred(string soubor, double t)
    {
        // A unique temp file receives the raw pixel; the `finally` block deletes it in every case.
        string vystup = Path.Combine(Path.GetTempPath(), "melralin-stred-" + Guid.NewGuid().ToString("N") + ".raw");
        try
        {
            // Seeks to `t`, takes one frame, crops the centre 16x16 and scales it to 1x1, which
            // averages it into a single RGB24 pixel of 3 bytes. Invariant culture keeps the seek
            // value as "11.5" even under a locale that uses a decimal comma.
            int kod = MelraLin.Video.Ffmpeg.Spust(["-hide_banner", "-v", "error", "-y",
                "-ss", t.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", soubor,
                "-frames:v", "1", "-vf", "crop=16:16:(iw-16)/2:(ih-16)/2,scale=1:1",
                "-f", "rawvideo", "-pix_fmt", "rgb24", vystup], TimeSpan.FromSeconds(30)).Kod;
            byte[] p = File.Exists(vystup) ? File.ReadAllBytes(vystup) : [];
            // A non-zero exit code or fewer than 3 bytes yields null, which `Cervena` treats as
            // not red.
            return kod != 0 || p.Length < 3 ? null : (p[0], p[1], p[2]);
        }
        finally
        {
            try { File.Delete(vystup); } catch { }
        }
    }

    /// <summary>Červená testovacího okna.</summary>
    internal static bool Cervena((int r, int g, int b)? x) => x is { } c && c.r > 170 && c.g < 90 && c.b < 90;

    /// <summary>Střed prvku v souřadnicích obrazovky.</summary>
    internal static Point StredNaObrazovce(FrameworkElement e) => e.PointToScreen(new Point(e.ActualWidth / 2, e.ActualHeight / 2));

    /// <summary>Soubor se celý dekóduje FFmpegem; ověří se video, dvě zvukové stopy a délka.</summary>
    private static bool Over(string soubor, List<string> log, double minSekund)
    {
        // Decodes every stream to the null muxer with a 60 s limit, so a damaged file shows up as
        // errors or a non-zero exit code.
        var (kod, vystup) = MelraLin.Video.Ffmpeg.Spust(["-hide_banner", "-v", "info", "-i", soubor, "-map", "0", "-f", "null", "-"], TimeSpan.FromSeconds(60));
        // Only the input description before "Output #0" is searched, so the output stream listing
        // is not counted twice.
        string vstup = vystup.Contains("Output #0") ? vystup.Substring(0, vystup.IndexOf("Output #0")) : vystup;
        // Keeps at most 12 lines that describe input streams, the duration or errors; "rror"
        // matches both "Error" and "error".
        List<string> signatury = vstup.Split('\n').Select(x => x.Trim())
            .Where(x => x.StartsWith("Stream #0") || x.StartsWith("Duration") || x.Contains("rror"))
            .Take(12).ToList();
        log.AddRange(signatury.Select(x => "   " + x));
        // At least one H.264 video stream and exactly two audio streams are required.
        int obraz = signatury.Count(x => x.StartsWith("Stream #0") && x.Contains("Video: h264"));
        int zvuk = signatury.Count(x => x.StartsWith("Stream #0") && x.Contains("Audio:"));
        double sek = 0;
        // The last `time=` progress value is the decoded length. For example, time=00:00:08.04
        // gives 8.04 s, and no match leaves 0, which fails the check.
        var cas = System.Text.RegularExpressions.Regex.Matches(vystup, @"time=(\d+):(\d+):(\d+\.\d+)");
        if (cas.Count > 0)
        {
            var m = cas[^1].Groups;
            sek = int.Parse(m[1].Value) * 3600 + int.Parse(m[2].Value) * 60 + double.Parse(m[3].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
        bool ok = kod == 0 && obraz >= 1 && zvuk == 2 && sek >= minSekund;
        log.Add($"   ověření: kód {kod}, obraz {obraz}, zvuk {zvuk}, {sek:0.0} s -> {(ok ? "OK" : "ŠPATNĚ")}");
        return ok;
    }

    /// <summary>
    /// Stáhne a ověří model přepisu, dvakrát přepíše kontrolní nahrávku a porovná ji
    /// s očekávaným textem. Končí kódem 3, když shoda nedosáhne minima.
    /// </summary>
    public static async void Prepis(string slozka, string wav, string kterym = null)
    {
        List<string> log = new();
        int kod = 0;
        Jadro.DefiniceModelu model = kterym == "stary" ? Jadro.ModelPrepisu.Stary
            : kterym == "novy" ? Jadro.ModelPrepisu.Novy : Jadro.ModelPrepisu.Poradi[0];
        // The log name depends only on whether the chosen model is `Stary`, so the default choice
        // is written as "novy" unless `Poradi[0]` is the old model.
        string soubor = "prepis-" + (model == Jadro.ModelPrepisu.Stary ? "stary" : "novy") + ".txt";
        // Each line goes both to the log and to the console, so progress is visible while the
        // model downloads.
        void Log(string t) { log.Add(t); Console.WriteLine(t); }
        try
        {
            Directory.CreateDirectory(slozka);
            long ram = MelraLin.Prepis.Pocitac.Ram();
            int logicka = MelraLin.Prepis.Pocitac.LogickychJader();
            int fyz = MelraLin.Prepis.Pocitac.FyzickychJader();
            Log($"model: {model.Nazev} ({model.Popis})");
            Log($"počítač: RAM {ram / 1024.0 / 1024 / 1024:0.0} GB, logických jader {logicka}, fyzických {fyz}, vláken {Jadro.VolbaPrepisu.Vlaken(fyz)}, {Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")}");

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            string cil = Uloziste.SlozkaModelu(model);
            // Records whether the model was ready before the download call, so the log can tell a
            // cached model from a fresh download.
            bool predtim = model.JePripraven(cil);
            // The client has no timeout, so a long model download is not cut off.
            using (HttpClient http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
            {
                // Progress is logged in steps of 10 %. Starting at −10 means 0 % is logged first.
                // After a jump such as 0 → 15, the next line appears at 25 % or more.
                int posl = -10;
                if (!await new Jadro.StahovacModelu(http, model).Stahni(cil, p =>
                {
                    // Průběh se hlásí po deseti procentech.
                    if (p >= posl + 10) { posl = p; Log($"stahuji {p} %"); }
                }, Log))
                {
                    throw new Exception("model se nestáhl");
                }
            }
            Log($"model: {(predtim ? "z cache" : "stažen")} za {sw.Elapsed.TotalSeconds:0.0} s, {cil}");
            // Every model file is hashed again after the download, and a single mismatch throws.
            foreach (Jadro.SouborModelu s in model.Soubory)
            {
                if (Jadro.ModelPrepisu.Sha256(Path.Combine(cil, s.Nazev)) != s.Sha256)
                {
                    throw new Exception("sha256 nesedí: " + s.Nazev);
                }
            }
            Log("sha256: vše sedí");

            // The automatic choice is logged for this machine's RAM and core count; it does not
            // affect the result.
            Jadro.StavPocitace stav = new(ram, logicka, true, false);
            Log($"volba Automaticky: {Jadro.VolbaPrepisu.Rozhodni(Jadro.PrepisDiktatu.Automaticky, stav)}");

            float[] zvuk;
            using (FileStream fs = File.OpenRead(wav))
            {
                zvuk = MelraLin.Prepis.KontrolniZvuk.Cti(fs);
            }
            float[] vestaveny = MelraLin.Prepis.KontrolniZvuk.Nacti();
            // Audio length is its sample count divided by 16000, so both clips are assumed to be
            // 16 kHz mono.
            Log($"kontrolní zvuk v exe: {vestaveny.Length / 16000.0:0.00} s");
            double delka = zvuk.Length / 16000.0;
            using MelraLin.Prepis.LokalniPrepis lp = new(model, cil, Jadro.VolbaPrepisu.Vlaken(fyz));

            sw.Restart();
            await lp.Nacti();
            Log($"načtení modelu: {sw.Elapsed.TotalSeconds:0.00} s, paměť procesu {System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1048576} MB");
            Log($"úseků řeči: {lp.Useky(zvuk).Count()}");

            double shoda = 0;
            // Transcribes twice, so the second timing shows the warm model. Only the match from
            // the last pass decides the result. The real-time factor is compute time over audio
            // length; for example, 2 s for 8 s of audio is 0.250.
            for (int i = 1; i <= 2; i++)
            {
                sw.Restart();
                string p = await lp.Prepis(zvuk);
                double s = sw.Elapsed.TotalSeconds;
                Log($"přepis {i}: {delka:0.00} s zvuku za {s:0.00} s, RTF {s / delka:0.000}, pomalý {Jadro.VolbaPrepisu.JePomaly(s, delka)}");
                Log($"text {i}: {p}");
                shoda = Jadro.KontrolaPrepisu.Shoda("Dobrý den, tady Ave Lišta. Dneska jsem ujel 600 kilometrů a večer si dám kuřecí maso s rýží.", p);
                Log($"shoda {i}: {shoda:0.00} (min {0.6:0.00})");
            }
            // The whole clip is also sent through `PrepisUseku`; its text is only logged.
            string ticho = lp.PrepisUseku(zvuk);
            Log("úsek bez VAD: " + ticho);

            if (shoda < 0.6)
            {
                Log("VÝSLEDEK: model přepisuje nesmysly");
                kod = 3;
            }
            else
            {
                Log("VÝSLEDEK: model přepisuje česky správně");
            }
        }
        catch (Exception ex)
        {
            Log("CHYBA: " + ex);
            kod = 1;
        }
        File.WriteAllLines(Path.Combine(slozka, soubor), log);
        Environment.Exit(kod);
    }

    /// <summary>První model přepisu, který je už stažený; null, když žádný.</summary>
    private static Jadro.DefiniceModelu? PripravenyModel()
    {
        // Returns the first model in `Poradi` whose folder already holds a ready model, or null.
        // Nothing is downloaded.
        return Jadro.ModelPrepisu.Poradi.FirstOrDefault(m => m.JePripraven(Uloziste.SlozkaModelu(m)));
    }

    /// <summary>
    /// Živý přepis se skutečným modelem: nahrávka se podává po 10ms kusech jako při
    /// nahrávání, uprostřed se diktuje a kolo přepisu se má odložit. Výsledný přepis se
    /// zapíše do složky.
    /// </summary>
    public static async void Zivy(string slozka, string wav)
    {
        List<string> log = new();
        int kod = 0;
        void Log(string t) { log.Add(t); Console.WriteLine(t); }
        try
        {
            Directory.CreateDirectory(slozka);
            Jadro.DefiniceModelu model = PripravenyModel() ?? throw new Exception("žádný model není stažený (spusť nejdřív --test-prepis)");
            using MelraLin.Prepis.LokalniPrepis lp = new(model, Uloziste.SlozkaModelu(model), Jadro.VolbaPrepisu.Vlaken(MelraLin.Prepis.Pocitac.FyzickychJader()));
            await lp.Nacti();
            Log($"model {model.Nazev} načten");
            float[] zdroj;
            using (FileStream fs = File.OpenRead(wav))
            {
                zdroj = MelraLin.Prepis.KontrolniZvuk.Cti(fs);
            }
            // Šestkrát kontrolní nahrávka, za každou vteřina ticha.
            List<float> spojene = new();
            // Six copies of the reference clip, each followed by 1 s of silence at 16 kHz, are
            // then resampled to 48 kHz for the first track.
            for (int i = 0; i < 6; i++)
            {
                spojene.AddRange(zdroj);
                spojene.AddRange(new float[16000]);
            }
            float[] a = Jadro.Wav.Prevzorkuj(spojene.ToArray(), 16000, 48000);
            string soubor = Jadro.ZivyPrepis.SouborSchuzky(slozka);
            bool diktuje = false;
            // The fourth callback returns false while `diktuje` is set. The test expects at least
            // one round to be deferred then (`Odlozeno` must end above zero). Rounds use
            // `PrepisUseku` of the loaded model.
            Jadro.ZivyPrepis p = new(soubor, () => true, x => lp.PrepisUseku(x), () => !diktuje, Log, TimeSpan.FromSeconds(5));
            p.Spust();
            System.Diagnostics.Stopwatch hodiny = System.Diagnostics.Stopwatch.StartNew();
            double delka = a.Length / 48000.0;
            const int krok = 480; // 10 ms při 48 kHz
            long s1 = 0;
            // Feeds 10 ms blocks of 480 samples to track 0.
            for (int pos = 0; pos < a.Length; pos += krok)
            {
                int n = Math.Min(krok, a.Length - pos);
                p.Pridej(0, pos, 48000, a.AsSpan(pos, n));
                // Druhá stopa je ticho v 44,1 kHz.
                int n2 = (int)((pos + n) * 44100L / 48000) - (int)s1;
                if (n2 > 0)
                {
                    p.Pridej(1, s1, 44100, new float[n2]);
                    s1 += n2;
                }
                double mluva = pos / 48000.0;
                // Dictation is simulated between 35 % and 60 % of the recording.
                diktuje = mluva > delka * 0.35 && mluva < delka * 0.6;
                // Zvuk se podává čtyřikrát rychleji než v reálném čase.
                double za = mluva / 4 - hodiny.Elapsed.TotalSeconds;
                if (za > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(za));
                }
            }
            diktuje = false;
            Log($"nahráno {delka:0.0} s za {hodiny.Elapsed.TotalSeconds:0.0} s, kol {p.Kol}, odloženo {p.Odlozeno}");
            // `Dokonci` runs on a pool thread so the dispatcher stays free while the last round
            // finishes.
            await Task.Run(p.Dokonci);
            p.Dispose();
            foreach ((double mluvaS, double vypocetS, double doS) in p.Mereni)
            {
                Log($"kolo: zvuk {mluvaS:0.0} s, výpočet {vypocetS:0.00} s, přepsáno do {doS:0} s");
            }
            string obsah = File.Exists(soubor) ? File.ReadAllText(soubor) : "";
            Log("--- prepis-zivy.md ---");
            Log(obsah);
            // Counts transcript lines by the "**[" timestamp markers. It requires at least two
            // lines, the "## Přepis" heading, and "kilometr" in at least four of the six
            // repetitions.
            int radky = obsah.Split("**[").Length - 1;
            int kilometru = System.Text.RegularExpressions.Regex.Matches(obsah.ToLowerInvariant(), "kilometr").Count;
            Log($"řádků {radky}, „kilometr“ {kilometru}×, odloženo {p.Odlozeno}");
            if (!obsah.StartsWith("## Přepis") || radky < 2 || kilometru < 4)
            {
                Log("ŠPATNĚ: přepis chybí nebo je neúplný");
                kod = 1;
            }
            if (p.Odlozeno == 0)
            {
                Log("ŠPATNĚ: kolo se během diktování neodložilo");
                kod = 1;
            }
        }
        catch (Exception ex)
        {
            Log("CHYBA: " + ex);
            kod = 1;
        }
        File.WriteAllLines(Path.Combine(slozka, "zivy.txt"), log);
        Environment.Exit(kod);
    }

    /// <summary>
    /// Čištění schůzky: ze syntetických stop mikrofonu (šum, hlas, ozvěna počítače)
    /// a počítače se udělá rychlá směs, pak se schůzka vyčistí. Kontroluje se hlasitost,
    /// odstup hlasu od šumu a přepis vyčištěného hlasu.
    /// </summary>
    public static async void Cisteni(string slozka, string wav)
    {
        List<string> log = new();
        int kod = 0;
        void Log(string t) { log.Add(t); Console.WriteLine(t); }
        // Převede soubor na 16 kHz WAV ve složce výsledků a vrátí odstup hlasu od šumu v dB.
        double Odstup(string soubor)
        {
            // Writes a 16 kHz mono copy named after the input with a "-16k" suffix into the
            // results folder.
            string cesta16k = Path.Combine(slozka, Path.GetFileNameWithoutExtension(soubor) + "-16k.wav");
            MelraLin.Video.Ffmpeg.Spust(["-hide_banner", "-y", "-i", soubor, "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", cesta16k], TimeSpan.FromMinutes(2));
            using FileStream fs = File.OpenRead(cesta16k);
            float[] x = MelraLin.Prepis.KontrolniZvuk.Cti(fs);
            double Rms(int od, int po)
            {
                double suma = 0;
                for (int i = od; i < po; i++)
                {
                    suma += x[i] * x[i];
                }
                // Adding 1e-9 keeps the logarithm finite when a range is pure silence.
                return Math.Sqrt(suma / (po - od)) + 1e-9;
            }
            // Compares RMS over samples 52000–160000 (3.25–10 s, where the first voice plays) with
            // 4000–40000 (0.25–2.5 s, noise only), in dB.
            return 20 * Math.Log10(Rms(52000, 160000) / Rms(4000, 40000));
        }
        try
        {
            Directory.CreateDirectory(slozka);
            Log($"deep-filter přibalený: {Zvuk.DeepFilter.Pribaleny}");
            DateTime t0 = DateTime.UtcNow;
            Log($"deep-filter: {Zvuk.DeepFilter.Cesta()} ({(DateTime.UtcNow - t0).TotalSeconds:0.0} s rozbalení)");
            float[] kontrolni;
            using (FileStream fs = File.OpenRead(wav))
            {
                kontrolni = MelraLin.Prepis.KontrolniZvuk.Cti(fs);
            }
            float[] hlas48 = Jadro.Wav.Prevzorkuj(kontrolni, 16000, 48000);
            float[] hlas441 = Jadro.Wav.Prevzorkuj(kontrolni, 16000, 44100);
            string tmp = Path.Combine(Path.GetTempPath(), "melralin-cisteni-" + Guid.NewGuid().ToString("N"));
            string zvuk = Path.Combine(tmp, "2026-10-24_09-00-00");
            Directory.CreateDirectory(zvuk);
            // A fixed seed makes the noise identical in every run, so results can be compared
            // between runs.
            Random rnd = new(7);
            // Mikrofon: šum po celou dobu a hlas od 3. sekundy každých 20 s.
            float[] mic = new float[48000 * 150];
            for (int i = 0; i < mic.Length; i++)
            {
                mic[i] = (float)((rnd.NextDouble() * 2 - 1) * 0.006);
            }
            for (int s = 3; s + 8 < 150; s += 20)
            {
                for (int i = 0; i < hlas48.Length; i++)
                {
                    mic[s * 48000 + i] += hlas48[i] * 0.06f;
                }
            }
            // Počítač: hlas od 13. sekundy každých 20 s.
            float[] sys = new float[44100 * 150];
            for (int s = 13; s + 8 < 150; s += 20)
            {
                for (int i = 0; i < hlas441.Length; i++)
                {
                    sys[s * 44100 + i] += hlas441[i] * 0.5f;
                }
            }
            // Ozvěna počítače v mikrofonu: o 0,3 s později a slabší.
            for (int s = 13; s + 8 < 150; s += 20)
            {
                for (int i = 0; i < hlas48.Length; i++)
                {
                    mic[s * 48000 + 14400 + i] += hlas48[i] * 0.5f * 0.3f;
                }
            }
            Zapis16(Path.Combine(zvuk, "mic.wav"), mic, 48000);
            Zapis16(Path.Combine(zvuk, "system.wav"), sys, 44100);

            // Po rychlém smíchání musí stopy zůstat pro čištění.
            new Jadro.MetadataSchuzky { Id = "2026-10-24_09-00-00", Stav = "processing", Zacatek = DateTime.UtcNow.ToString("o") }.Uloz(zvuk);
            Jadro.MetadataSchuzky rychla = Zvuk.Zpracovani.DokonciSchuzku(zvuk);
            Log($"rychlé smíchání: {rychla.Stav}, {rychla.Soubor}, {rychla.DelkaSekund} s, stopy zůstaly: {Jadro.CisteniFronta.MaStopy(zvuk)}");
            if (rychla.Stav != "completed" || !Jadro.CisteniFronta.MaStopy(zvuk))
            {
                throw new Exception("po smíchání chybí stopy pro čištění");
            }
            Log($"čekat s odesláním: {Jadro.CisteniFronta.MaOdesilaniCekat(zvuk, rychla, DateTime.UtcNow)}");
            string vystup = Path.Combine(slozka, "rychla" + Path.GetExtension(rychla.Soubor));
            File.Copy(Path.Combine(zvuk, rychla.Soubor), vystup, true);

            System.Diagnostics.Stopwatch cas = System.Diagnostics.Stopwatch.StartNew();
            // Runs without cancellation. Afterwards the metadata must point to an existing file
            // with `Cisteni` = 1, and the source tracks must be gone.
            Zvuk.CisteniZvuku.Vysledek cisteni = Zvuk.CisteniZvuku.VycistiSchuzku(zvuk, System.Threading.CancellationToken.None);
            Log($"čištění: {cas.Elapsed.TotalSeconds:0.0} s pro {150} s zvuku ({cisteni.Popis}), deep-filter {cisteni.DeepFilter}, délka {cisteni.Sekund:0.00} s");
            // Po čištění jsou zdrojové stopy i rychlá verze pryč a metadata ukazují na čistý soubor.
            Jadro.MetadataSchuzky metadata = Jadro.MetadataSchuzky.Nacti(zvuk);
            string ciste = Path.Combine(zvuk, metadata.Soubor);
            Log($"metadata: soubor {metadata.Soubor}, cisteni {metadata.Cisteni}; stopy smazány {!Jadro.CisteniFronta.MaStopy(zvuk)}; rychlá verze smazána {!File.Exists(Path.Combine(zvuk, "smichano.m4a")) && !File.Exists(Path.Combine(zvuk, "smichano.wav"))}");
            if (metadata.Cisteni != 1 || !File.Exists(ciste) || Jadro.CisteniFronta.MaStopy(zvuk))
            {
                kod = 1;
            }
            // A bundled DeepFilter that was not used is an error. Without a bundled one, that
            // check is skipped.
            if (Zvuk.DeepFilter.Pribaleny && !cisteni.DeepFilter)
            {
                Log("ŠPATNĚ: deep-filter je přibalený, ale nepoužil se");
                kod = 1;
            }
            // The cleanup description must report echo removal on the microphone ("AEC mikrofon").
            if (!cisteni.Popis.Contains("AEC mikrofon"))
            {
                Log("ŠPATNĚ: ozvěna v mikrofonu se neodstranila (AEC)");
                kod = 1;
            }

            File.Copy(ciste, Path.Combine(slozka, "ciste.m4a"), true);
            // Measures loudness with FFmpeg's EBU R128 filter and takes the last integrated value.
            // It must fall between −20.5 and −15.5 LUFS, that is −18 ± 2.5. A missing value is
            // NaN, which fails the check, since every comparison with NaN is false.
            string mereni = MelraLin.Video.Ffmpeg.Spust(["-hide_banner", "-nostats", "-i", ciste,
                "-af", "ebur128=framelog=quiet", "-f", "null", "-"], TimeSpan.FromMinutes(2)).Vystup;
            System.Text.RegularExpressions.MatchCollection m = System.Text.RegularExpressions.Regex.Matches(mereni, @"I:\s+(-?[\d.]+) LUFS");
            double lufs = m.Count > 0 ? double.Parse(m[^1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : double.NaN;
            Log($"hlasitost: {lufs:0.0} LUFS (cíl −18)");
            if (!(lufs > -20.5 && lufs < -15.5))
            {
                kod = 1;
            }

            // Cleanup must improve the voice-to-noise ratio by at least 6 dB over the quick mix.
            double snr1 = Odstup(vystup);
            double snr2 = Odstup(ciste);
            Log($"odstup hlas/šum: rychlá verze {snr1:0.0} dB, vyčištěná {snr2:0.0} dB (zlepšení {snr2 - snr1:0.0} dB)");
            if (snr2 - snr1 < 6)
            {
                Log("ŠPATNĚ: šum se nezmenšil");
                kod = 1;
            }
            Jadro.DefiniceModelu model = PripravenyModel();
            if (model != null)
            {
                using MelraLin.Prepis.LokalniPrepis lp = new(model, Uloziste.SlozkaModelu(model), Jadro.VolbaPrepisu.Vlaken(MelraLin.Prepis.Pocitac.FyzickychJader()));
                float[] ciste16k;
                // Reads ciste-16k.wav, the name `Odstup` writes when the cleaned file's base name
                // is "ciste".
                using (FileStream fs = File.OpenRead(Path.Combine(slozka, "ciste-16k.wav")))
                {
                    ciste16k = MelraLin.Prepis.KontrolniZvuk.Cti(fs);
                }
                // Transcribes 9 s starting at 2 s, at 16 kHz samples 32000 onward. This covers the
                // first voice, which starts at 3 s.
                string p = await lp.Prepis(ciste16k.AsSpan(32000, 144000).ToArray());
                double shoda = Jadro.KontrolaPrepisu.Shoda("Dobrý den, tady Ave Lišta. Dneska jsem ujel 600 kilometrů a večer si dám kuřecí maso s rýží.", p);
                Log($"přepis vyčištěného hlasu: shoda {shoda:0.00} („{p}“)");
                if (shoda < 0.6)
                {
                    kod = 1;
                }
            }
            else
            {
                Log("přepis vyčištěného hlasu: bez modelu, přeskočeno");
            }
        }
        catch (Exception ex)
        {
            Log("CHYBA: " + ex);
            kod = 1;
        }
        Log(kod == 0 ? "VÝSLEDEK: OK" : "VÝSLEDEK: ŠPATNĚ");
        File.WriteAllLines(Path.Combine(slozka, "cisteni.txt"), log);
        Environment.Exit(kod);
    }

    /// <summary>
    /// Clamps the samples to [−1, 1] in place, which also changes the caller's array, then writes
    /// 16-bit mono PCM at rate `fr`.
    /// </summary>
    private static void Zapis16(string soubor, float[] v, int fr)
    {
        for (int i = 0; i < v.Length; i++)
        {
            v[i] = Math.Clamp(v[i], -1, 1);
        }
        using NAudio.Wave.WaveFileWriter w = new(soubor, new NAudio.Wave.WaveFormat(fr, 16, 1));
        w.WriteSamples(v, 0, v.Length);
    }

    /// <summary>Syntetická samohláska: harmonické 140 Hz s formanty, upravená na zadanou hlasitost v dBFS.</summary>
    private static float[] Samohlaska(double dbfs, double sekund, int fs = 48000)
    {
        // Sums harmonics of 140 Hz below 4500 Hz, h = 1 to 32, since 32·140 = 4480 and 33·140 =
        // 4620. Each is weighted by three Gaussian peaks at 700, 1200 and 2600 Hz plus a 0.5/h
        // slope, and its phase is offset by h.
        float[] zvuk = new float[(int)(fs * sekund)];
        for (int h = 1; h * 140 < 4500; h++)
        {
            double hz = h * 140.0;
            double obalka = Math.Exp(-Math.Pow((hz - 700) / 250, 2)) + 0.6 * Math.Exp(-Math.Pow((hz - 1200) / 300, 2))
                + 0.25 * Math.Exp(-Math.Pow((hz - 2600) / 400, 2)) + 0.5 / h;
            for (int i = 0; i < zvuk.Length; i++)
            {
                zvuk[i] += (float)(obalka * Math.Sin(2 * Math.PI * hz * i / fs + h));
            }
        }
        // Scales to the requested RMS: `kam` = 10^(dbfs/20), so −24 dBFS gives about 0.063 of full
        // scale.
        double hodnota = Math.Sqrt(zvuk.Average(x => (double)x * x)), kam = Math.Pow(10, dbfs / 20);
        for (int i = 0; i < zvuk.Length; i++)
        {
            zvuk[i] = (float)(zvuk[i] * kam / hodnota);
        }
        return zvuk;
    }

    /// <summary>
    /// Turns audio into wave heights the same way live recording would: 10 ms blocks go to the band
    /// analysis with a running time in ms, and every third block (30 ms) takes one envelope step.
    /// For example, 0.4 s at 48 kHz gives 40 blocks and 13 steps. A trailing partial block is
    /// dropped.
    /// </summary>
    private static double[] VyskyZeZvuku(float[] zvuk, int fs = 48000)
    {
        Jadro.AnalyzaPasem a = new();
        Jadro.ObalkaVlny o = new();
        int n = fs / 100;
        long cas = 0;
        for (int i = 0; i + n <= zvuk.Length; i += n)
        {
            cas += 10;
            a.Pridej(zvuk.AsSpan(i, n), fs, cas);
            if (i / n % 3 == 2)
            {
                o.Krok(a.Pasma(cas));
            }
        }
        return o.Hodnoty.ToArray();
    }

    /// <summary>
    /// Writes a pure sine of amplitude `amp` as 16-bit mono. For example, 16000 Hz × 3 s gives
    /// 48000 samples.
    /// </summary>
    private static void Ton(string soubor, int fr, double hz, float amp, double s)
    {
        using NAudio.Wave.WaveFileWriter w = new(soubor, new NAudio.Wave.WaveFormat(fr, 16, 1));
        float[] v = Enumerable.Range(0, (int)(fr * s)).Select(i => (float)(amp * Math.Sin(2 * Math.PI * hz * i / fr))).ToArray();
        w.WriteSamples(v, 0, v.Length);
    }
}
