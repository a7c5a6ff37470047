/*
 * Drives a settings window that builds radio-button groups for the dictation key and transcription
 * mode from the stored settings. It then moves the account section between e-mail entry, six-digit
 * code entry, a signed-in panel and an account-deletion step. Every server action goes through the
 * optional controller `o`; when it is null the handlers return early and changes only reach the
 * `Nastaveni` object. `zaneprazdneno` lets only one sign-in request run at a time, `smazava` does
 * the same for deletion, and `nacita` mutes the Checked handlers during construction. Organisation
 * data is fetched after Loaded, and it also replaces the connector address that is shown and
 * copied.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelraLin.Jadro;

namespace MelraLin.Okna
{
    /// <summary>
    /// Okno nastavení: účet (e-mail + ověřovací kód), organizace, klávesa a přepis
    /// diktování, slovník oprav a konektor.
    /// </summary>
    public partial class NastaveniOkno : Window
    {
        /// <summary>
        /// Nullable controller; every use either tests it for null or calls it with `?.`, so the
        /// window can be shown without one.
        /// </summary>
        private readonly Ovladac? o;
        private readonly Nastaveni n;
        /// <summary>
        /// True while a send-code, verify or sign-in request is awaited. The three handlers share
        /// it, so only one of them runs at a time, and the code field cannot trigger a second
        /// verification while the first is pending.
        /// </summary>
        private bool zaneprazdneno;
        /// <summary>
        /// Klavesa_Checked and Prepis_Checked ignore events while this is true. The constructor
        /// clears it only after all initial states are set.
        /// </summary>
        private bool nacita = true;
        /// <summary>
        /// True while a deletion request (code request or confirmation) is awaited. It blocks
        /// repeated deletion calls and keeps the confirm button disabled.
        /// </summary>
        private bool smazava;

        /// <summary>
        /// Adresa MCP konektoru; výchozí hodnotu přepíše stav organizace ze serveru.
        /// </summary>
        private string adresaKonektoru = "https://mcp.sluzba.example/mcp";

        /// <summary>
        /// Builds the dynamic controls from the settings, sets the signed-in state from the stored
        /// code, and defers the organisation fetch until the window has loaded.
        /// </summary>
        public NastaveniOkno(Ovladac? ovladac, Nastaveni nastaveni)
        {
            InitializeComponent();
            o = ovladac;
            n = nastaveni;
            PoziceOken.Nastav(this);
            SourceInitialized += (_, _) => Knihovna.TmavyTitulek(this);

            // One button per enum value; the one matching the stored key starts checked. Tag
            // carries the enum value, which Klavesa_Checked casts back.
            foreach (var volba in Enum.GetValues<KlavesaVolba>())
            {
                var rb = new RadioButton
                {
                    Content = VirtualniKlavesy.Nazev(volba),
                    Tag = volba,
                    GroupName = "klavesa",
                    Style = (Style)FindResource("Kapsle"),
                    IsChecked = volba == n.Klavesa,
                    Margin = new Thickness(0, 0, 6, 6),
                };
                // The handler is attached after IsChecked was set in the initializer, so the
                // initial check does not trigger a save.
                rb.Checked += Klavesa_Checked;
                Klavesa.Children.Add(rb);
            }

            // The array order is the display order of the three transcription options; Tag again
            // holds the enum value for Prepis_Checked.
            foreach (var (volba, nazev) in new[]
            {
                (PrepisDiktatu.VPocitaci, "V počítači"),
                (PrepisDiktatu.NaServeru, "Na serveru"),
                (PrepisDiktatu.Automaticky, "Automaticky"),
            })
            {
                var rb = new RadioButton
                {
                    Content = nazev,
                    Tag = volba,
                    GroupName = "prepis",
                    Style = (Style)FindResource("Kapsle"),
                    IsChecked = volba == n.Prepis,
                    Margin = new Thickness(0, 0, 6, 6),
                };
                rb.Checked += Prepis_Checked;
                Prepis.Children.Add(rb);
            }
            ObnovStavPrepisu();

            Cistit.IsChecked = n.CisteniZvuku;
            PoPrihlaseni.IsChecked = n.SpoustetPoPrihlaseni;
            ObnovUpozorneniSpousteni();
            UkazAutoNahravani();
            PuvodniKnihovna.IsChecked = n.PuvodniKnihovna;

            // Ve verzi jen pro nahrávání se u přihlášeného účtu blok konektoru skryje.
            UkazJenNahravani(JenNahravani.Aktivni && Uloziste.Kod != null);
            // A fresh list copy is bound here, and each edit below rebinds a new copy, because a
            // plain List does not notify the view of changes.
            Pravidla.ItemsSource = n.Slovnik.ToList();
            Verze.Text = $"Verze {Uloziste.Verze}";
            Konektor.Text = adresaKonektoru;

            // Signed in is judged only by whether a stored code exists.
            NastavPrihlasen(Uloziste.Kod != null, "Přihlášen");
            nacita = false;

            // The organisation fetch needs the server, so it runs after the window appears instead
            // of blocking the constructor.
            Loaded += async (_, _) => await NactiOrg();
        }

        /// <summary>
        /// Ve verzi jen pro nahrávání skryje řádek s konektorem, nápovědu, čáru
        /// a volbu původní knihovny.
        /// </summary>
        /// <param name="jen">True = verze jen pro nahrávání.</param>
        public void UkazJenNahravani(bool jen)
        {
            // One visibility value is applied to all four elements, so they always appear or
            // disappear together.
            var vis = jen ? Visibility.Collapsed : Visibility.Visible;
            RadekKonektor.Visibility = vis;
            NapovedaKonektor.Visibility = vis;
            CaraKonektor.Visibility = vis;
            PuvodniKnihovna.Visibility = vis;
        }

        /// <summary>Stáhne organizace přihlášeného účtu a vykreslí přepínač.</summary>
        public async System.Threading.Tasks.Task NactiOrg()
        {
            // Without a controller, stav stays null, and UkazOrg then hides the organisation
            // panel.
            var stav = o == null ? null : await o.NactiOrg();
            UkazOrg(stav);
        }

        /// <summary>
        /// Přepínač organizace (a povolení „sdílet se správci") u přihlášeného
        /// účtu. Schováno bez stavu organizace nebo bez přihlášení.
        /// </summary>
        /// <param name="stav">Stav uživatele a organizace.</param>
        public void UkazOrg(StavOrg? stav)
        {
            Organizace.Children.Clear();
            // The panel is visible only when both a state was received and a stored code exists. A
            // state that arrives after sign-out therefore stays hidden.
            PanelOrg.Visibility = stav == null || Uloziste.Kod == null ? Visibility.Collapsed : Visibility.Visible;
            // The sharing checkbox appears only when Role equals the exact string "admin"; any
            // other role or a null state hides it.
            SdiletSAdminy.Visibility = stav?.Role == "admin" ? Visibility.Visible : Visibility.Collapsed;
            SdiletSAdminy.IsChecked = stav?.SdiletSAdminy ?? false;
            // Re-reads the organisation override so the auto-recording switch matches the current
            // settings after every update, including a null state.
            UkazAutoNahravani();
            if (stav == null) return;
            // The server state replaces the connector address, and Konektor_Click then copies the
            // new value.
            adresaKonektoru = stav.AdresaMcp;
            Konektor.Text = adresaKonektoru;
            // NactiOrg is passed as the callback, so choosing another organisation reloads the
            // list from the server.
            NaplnOrg(Organizace, stav, o, () => NactiOrg());
        }

        /// <summary>
        /// Vykreslí přepínač organizací do daného panelu. Výběr organizace předá
        /// ovladači a zavolá <paramref name="poVyberu"/>.
        /// </summary>
        public static void NaplnOrg(System.Windows.Controls.Panel panel, StavOrg stav,
            Ovladac? o, Action poVyberu)
        {
            panel.Children.Clear();
            foreach (var org in stav.Organizace)
            {
                // Example: name "Tým" with a non-empty role gives "Tým  ·  " followed by the
                // role's display name; an empty role gives just "Tým".
                var popis = org.Nazev + (org.Role.Length > 0 ? "  ·  " + ParsovaniOrg.NazevRole(org.Role) : "");
                // With two or more organisations every button is enabled. With one, it is enabled
                // only if its Id equals stav.Id, so the single choice cannot be clicked away.
                var kapsle = new RadioButton
                {
                    Content = popis,
                    Tag = org.Id,
                    GroupName = "org",
                    Style = (Style)Application.Current.FindResource("Kapsle"),
                    IsChecked = org.Id == stav.Id,
                    Margin = new Thickness(0, 0, 6, 6),
                    IsEnabled = stav.Organizace.Count > 1 || org.Id == stav.Id,
                };
                // Checked fires only when a button becomes checked. Clicking the current
                // organisation does nothing, and the initial IsChecked set above runs before this
                // handler exists.
                kapsle.Checked += (_, _) =>
                {
                    // Tag holds the organisation Id; a non-string Tag or a missing controller
                    // makes the click do nothing.
                    if (o != null && kapsle.Tag is string id)
                    {
                        o.VyberOrg(id);
                        poVyberu();
                    }
                };
                panel.Children.Add(kapsle);
            }
        }

        /// <summary>
        /// The checkbox is disabled while the request runs. A returned state redraws the panel; a
        /// null result refetches, so the checkbox falls back to the server's value.
        /// </summary>
        private async void Sdileni_Click(object sender, RoutedEventArgs e)
        {
            if (o == null) return;
            SdiletSAdminy.IsEnabled = false;
            var stav = await o.NastavSdileni(SdiletSAdminy.IsChecked == true);
            SdiletSAdminy.IsEnabled = true;
            if (stav != null) UkazOrg(stav);
            else await NactiOrg();
        }

        public void NastavStavKodu(string text) => StavKodu.Text = text;

        /// <summary>
        /// Přihlášený vs. nepřihlášený stav okna.
        /// </summary>
        /// <param name="prihlasen">True, pokud je uživatel přihlášen.</param>
        /// <param name="text">Text stavu přihlášení.</param>
        public void NastavPrihlasen(bool prihlasen, string text = "")
        {
            // The deletion step is hidden only on sign-out; signing in leaves its current
            // visibility unchanged.
            if (!prihlasen) PanelSmazani.Visibility = Visibility.Collapsed;
            PanelPrihlasen.Visibility = prihlasen ? Visibility.Visible : Visibility.Collapsed;
            PanelEmail.Visibility = prihlasen ? Visibility.Collapsed : Visibility.Visible;
            // The code and code-entry panels are always collapsed, so every call restarts the flow
            // at the e-mail step or the signed-in view.
            PanelKod.Visibility = PanelCrm.Visibility = Visibility.Collapsed;
            TlCrm.Visibility = prihlasen ? Visibility.Collapsed : Visibility.Visible;
            if (prihlasen)
            {
                PanelPozvanka.Visibility = Visibility.Collapsed;
                Pozvanka.Clear();
            }
            // Example: signed out with the invitation field closed shows the button; signed in, or
            // with the field already open, hides it.
            TlPozvanka.Visibility = prihlasen || PanelPozvanka.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            // The consent line follows the e-mail panel, so it is visible exactly when the e-mail
            // is being entered.
            Souhlas.Visibility = PanelEmail.Visibility;
            Chyba.Visibility = Visibility.Collapsed;
            if (prihlasen) StavKodu.Text = text;
            // E-mail z nastavení předvyplníme jen v době, kdy zadáváme nový (po odhlášení).
            if (!prihlasen && string.IsNullOrEmpty(Email.Text) && o?.Nastaveni.Email is { Length: > 0 } ulozeny)
                Email.Text = ulozeny;
        }

        /// <summary>Přepne na krok zadání kódu z e-mailu.</summary>
        public void UkazKrokKodu(string email)
        {
            PanelEmail.Visibility = Visibility.Collapsed;
            PanelCrm.Visibility = Visibility.Collapsed;
            PanelPozvanka.Visibility = Visibility.Collapsed;
            TlPozvanka.Visibility = Visibility.Collapsed;
            Souhlas.Visibility = Visibility.Collapsed;
            Pozvanka.Clear();
            PanelKod.Visibility = Visibility.Visible;
            KodEmail.Clear();
            // The message line is reused to show which address the code went to.
            Chyba.Text = email;
            Chyba.Visibility = Visibility.Visible;
            KodEmail.Focus();
        }

        /// <summary>
        /// Empty text hides the message line instead of leaving an empty block.
        /// </summary>
        private void Zprava(string text)
        {
            Chyba.Text = text;
            Chyba.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Enter v poli e-mailu pošle kód (jako tlačítko „Poslat kód").</summary>
        private void Email_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Reuses the click handler, so Enter is subject to the same guards against double
            // sending.
            if (e.Key == System.Windows.Input.Key.Enter) PoslatKod_Click(sender, e);
        }

        private async void PoslatKod_Click(object sender, RoutedEventArgs e)
        {
            var email = Email.Text.Trim();
            // The only address check is the presence of '@'; input without it returns silently
            // without a message.
            if (o == null || zaneprazdneno || !email.Contains('@')) return;
            zaneprazdneno = true;
            TlPoslat.IsEnabled = false;
            Zprava("Posílám…");
            // An invitation is sent only when its field is visible and not blank; otherwise null
            // is passed.
            var pozvanka = PanelPozvanka.Visibility == Visibility.Visible ? Pozvanka.Text.Trim() : "";
            var (ok, chyba) = await o.PoslatKod(email, pozvanka.Length > 0 ? pozvanka : null);
            // The flag and button are restored before branching, so both success and failure
            // unlock the form.
            zaneprazdneno = false;
            TlPoslat.IsEnabled = true;
            if (ok) UkazKrokKodu(email);
            else Zprava(chyba);
        }

        private async void KodEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Normalises the field to the output of Parsovani.Cislice, cut to six characters. For
            // example, a seven-character result "1234567" becomes "123456".
            var cisly = Parsovani.Cislice(KodEmail.Text);
            if (cisly.Length > 6) cisly = cisly[..6];
            // Writing Text back raises TextChanged again. The second pass sees unchanged text and
            // continues, so returning here prevents a double verification.
            if (cisly != KodEmail.Text)
            {
                KodEmail.Text = cisly;
                KodEmail.CaretIndex = cisly.Length;
                return;
            }
            // Verification starts only at exactly six characters, with a controller present and no
            // request pending.
            if (cisly.Length != 6 || o == null || zaneprazdneno) return;
            zaneprazdneno = true;
            KodEmail.IsEnabled = false;
            // The address comes from the e-mail field, which UkazKrokKodu hides but does not
            // clear.
            var email = Email.Text.Trim();
            Zprava("Ověřuji…");
            var (ok, text) = await o.OverEmail(email, cisly);
            zaneprazdneno = false;
            KodEmail.IsEnabled = true;
            if (ok)
            {
                NastavPrihlasen(true, text);
                // The organisation fetch is not awaited; it finishes on its own after the
                // signed-in view is shown.
                NactiOrg();
            }
            else
            {
                // Clearing raises TextChanged with empty text, which stops at the length check, so
                // it sends nothing.
                KodEmail.Clear();
                KodEmail.Focus();
                Zprava(text);
            }
        }

        private void Zpet_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the e-mail step; the typed address is kept because NastavPrihlasen
            // prefills only an empty field.
            NastavPrihlasen(false);
            Email.Focus();
        }

        /// <summary>Otevře zpracování osobních údajů v prohlížeči.</summary>
        private void Soukromi_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Shell execute hands the address to the system's default handler; any exception is
            // swallowed and nothing opens.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { /* bez výchozího prohlížeče se nic neotevře */ }
            // Marking the event handled stops the hyperlink from doing its own navigation.
            e.Handled = true;
        }

        /// <summary>Ukáže pole pro pozvánkový kód.</summary>
        private void Pozvanka_Click(object sender, RoutedEventArgs e)
        {
            PanelPozvanka.Visibility = Visibility.Visible;
            TlPozvanka.Visibility = Visibility.Collapsed;
            Pozvanka.Focus();
        }

        /// <summary>
        /// Předvyplní e-mail a otevře pole pozvánky s daným kódem.
        /// </summary>
        public void UkazPozvanku(string email, string kod)
        {
            // The form is reset first, so the e-mail set afterwards overrides any stored address
            // prefilled by NastavPrihlasen.
            NastavPrihlasen(false);
            Email.Text = email;
            // Reuses the click handler to open and focus the field; the code is filled in
            // afterwards.
            Pozvanka_Click(this, new RoutedEventArgs());
            Pozvanka.Text = kod;
        }

        /// <summary>Ukáže nebo schová pole pro kód z CRM.</summary>
        private void Crm_Click(object sender, RoutedEventArgs e)
        {
            PanelCrm.Visibility = PanelCrm.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            if (PanelCrm.Visibility == Visibility.Visible) Kod.Focus();
        }

        private async void Prihlasit_Click(object sender, RoutedEventArgs e)
        {
            if (o == null || zaneprazdneno) return;
            zaneprazdneno = true;
            TlPrihlasit.IsEnabled = false;
            Zprava("Ověřuji…");
            // The second tuple item holds the display name on success and the error text on
            // failure.
            var (ok, jmeno) = await o.Prihlas(Kod.Password.Trim());
            // The secret field is cleared whatever the outcome.
            Kod.Clear();
            zaneprazdneno = false;
            TlPrihlasit.IsEnabled = true;
            if (ok)
            {
                NastavPrihlasen(true, jmeno);
                NactiOrg();
            }
            else
            {
                Zprava(jmeno);
            }
        }

        /// <summary>
        /// Po potvrzení pošle kód pro smazání účtu; samotné smazání proběhne až
        /// po zadání kódu.
        /// </summary>
        private async void SmazatUcet_Click(object sender, RoutedEventArgs e)
        {
            if (o == null || smazava) return;
            // Nothing is sent to the server unless the user confirms the dialog.
            if (!Potvrzeni.Zeptej(this, "Smazat účet?",
                    "Smaže se účet a všechny nahrávky, přepisy a shrnutí na serveru. Nejde to vrátit.",
                    "Smazat", "Zrušit")) return;
            await PoslatKodSmazani();
        }

        /// <summary>
        /// Pošle potvrzovací kód na e-mail účtu a otevře krok s ním; volá se
        /// i z „Poslat znovu".
        /// </summary>
        private async System.Threading.Tasks.Task PoslatKodSmazani()
        {
            // The guard is repeated here because the resend button calls this method directly.
            if (o == null || smazava) return;
            smazava = true;
            TlSmazatUcet.IsEnabled = TlPoslatZnovu.IsEnabled = false;
            // A null code asks the server to send a confirmation code; PotvrditSmazani_Click calls
            // the same method with the code to delete.
            var vysledek = await o.SmazatUcet(null);
            smazava = false;
            TlSmazatUcet.IsEnabled = TlPoslatZnovu.IsEnabled = true;
            if (!vysledek.Ok)
            {
                // If the deletion step is already open (resend), the error goes inside it;
                // otherwise it goes to the general message line.
                if (PanelSmazani.Visibility == Visibility.Visible) ChybaSmazani(vysledek.Chyba ?? "");
                else Zprava(vysledek.Chyba ?? "");
                return;
            }
            Zprava("");
            UkazKrokSmazani(vysledek.Email);
        }

        /// <summary>Potvrzovací krok s kódem z e-mailu.</summary>
        public void UkazKrokSmazani(string email)
        {
            PanelSmazani.Visibility = Visibility.Visible;
            // A null or empty address falls back to a generic sentence.
            SmazaniEmail.Text = email is { Length: > 0 }
                ? "Kód jsme poslali na " + email
                : "Kód jsme poslali na e-mail";
            ChybaSmazani("");
            KodSmazani.Clear();
            KodSmazani.Focus();
        }

        private void ChybaSmazani(string text)
        {
            SmazaniChyba.Text = text;
            SmazaniChyba.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void KodSmazani_TextChanged(object sender, TextChangedEventArgs e)
        {
            var cisly = Parsovani.Cislice(KodSmazani.Text);
            // Same digit normalisation as the sign-in code field, including the early return after
            // writing the text back.
            if (cisly.Length > 6) cisly = cisly[..6];
            if (cisly != KodSmazani.Text)
            {
                KodSmazani.Text = cisly;
                KodSmazani.CaretIndex = cisly.Length;
                return;
            }
            // The confirm button is enabled only at six digits and with no request pending.
            TlPotvrditSmazani.IsEnabled = cisly.Length == 6 && !smazava;
        }

        private void KodSmazani_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter follows the button's enabled state, so it cannot confirm a partial code.
            if (e.Key == System.Windows.Input.Key.Enter && TlPotvrditSmazani.IsEnabled)
                PotvrditSmazani_Click(sender, e);
        }

        private async void PotvrditSmazani_Click(object sender, RoutedEventArgs e)
        {
            // The text is parsed again here instead of relying on the button state, because this
            // handler is also reached from Enter.
            var cisly = Parsovani.Cislice(KodSmazani.Text);
            if (o == null || smazava || cisly.Length != 6) return;
            smazava = true;
            TlPotvrditSmazani.IsEnabled = TlPoslatZnovu.IsEnabled = KodSmazani.IsEnabled = false;
            ChybaSmazani("");
            var vysledek = await o.SmazatUcet(cisly);
            smazava = false;
            // The confirm button is not re-enabled here. After a failure, the Clear below runs
            // TextChanged, which enables it again only at six digits; after success the panel
            // hides.
            TlPoslatZnovu.IsEnabled = KodSmazani.IsEnabled = true;
            if (!vysledek.Ok)
            {
                ChybaSmazani(vysledek.Chyba ?? "");
                KodSmazani.Clear();
                KodSmazani.Focus();
                return;
            }
            // On success the window returns to the signed-out state with no organisations.
            PanelSmazani.Visibility = Visibility.Collapsed;
            // Clearing before NastavPrihlasen lets it prefill the address stored in the settings.
            Email.Clear();
            NastavPrihlasen(false);
            UkazOrg(null);
            Zprava("Účet je smazán.");
        }

        private async void PoslatZnovu_Click(object sender, RoutedEventArgs e) =>
            await PoslatKodSmazani();

        private void ZrusitSmazani_Click(object sender, RoutedEventArgs e)
        {
            PanelSmazani.Visibility = Visibility.Collapsed;
            KodSmazani.Clear();
        }

        private async void Odhlasit_Click(object sender, RoutedEventArgs e)
        {
            // The deletion step is hidden even when no controller is present.
            PanelSmazani.Visibility = Visibility.Collapsed;
            if (o == null) return;
            await o.Odhlasit();
            // Cleared first for the same reason as after deletion, so the stored address can be
            // prefilled.
            Email.Clear();
            NastavPrihlasen(false);
            UkazOrg(null);
        }

        private void Klavesa_Checked(object sender, RoutedEventArgs e)
        {
            if (nacita || sender is not RadioButton rb) return;
            // Tag holds a KlavesaVolba set in the constructor, so this cast matches the buttons
            // built there.
            n.Klavesa = (KlavesaVolba)rb.Tag;
            o?.UlozNastaveni();
        }

        /// <summary>Obnoví text o stavu přepisu.</summary>
        public void ObnovStavPrepisu() => StavPrepisu.Text = o?.StavPrepisuText() ?? "";

        private void Prepis_Checked(object sender, RoutedEventArgs e)
        {
            if (nacita || sender is not RadioButton rb) return;
            n.Prepis = (PrepisDiktatu)rb.Tag;
            o?.UlozNastaveni();
            // Po změně hned připravíme přepis a obnovíme jeho stav.
            o?.PripravPrepis();
            ObnovStavPrepisu();
        }

        /// <summary>
        /// Both checkboxes share this handler, so each click stores both values, not only the one
        /// clicked.
        /// </summary>
        private void Volby_Click(object sender, RoutedEventArgs e)
        {
            n.CisteniZvuku = Cistit.IsChecked == true;
            n.SpoustetPoPrihlaseni = PoPrihlaseni.IsChecked == true;
            o?.UlozNastaveni();
            ObnovUpozorneniSpousteni();
        }

        /// <summary>
        /// Pokud je Windows nastaven tak, že při přihlášení nic nespouští, náš přepínač se neuplatní.
        /// </summary>
        private void ObnovUpozorneniSpousteni() =>
            PoPrihlaseniVypnuto.Visibility = PoPrihlaseni.IsChecked == true && Uloziste.SpousteniVypnutoWindows()
                ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Přepínač automatického nahrávání zakážeme, když ho pevně určuje organizace;
        /// jinak ukazuje volbu uživatele.
        /// </summary>
        private void UkazAutoNahravani()
        {
            // Example: when the organisation forces the value, the checkbox shows the forced
            // result, is disabled, and the organisation note appears.
            var vynut = AutoNahravani.Vynucene(n.OrgAutoNahravani);
            AutoNahravat.IsChecked = AutoNahravani.Vysledek(n.OrgAutoNahravani, n.AutoNahravani);
            AutoNahravat.IsEnabled = !vynut;
            AutoNahravatOrg.Visibility = vynut ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Uloží volbu uživatele, pokud ji neurčuje organizace.</summary>
        private void AutoNahravat_Click(object sender, RoutedEventArgs e)
        {
            // If the value is forced, a click only restores the forced display and saves nothing.
            if (AutoNahravani.Vynucene(n.OrgAutoNahravani))
            {
                UkazAutoNahravani();
                return;
            }
            n.AutoNahravani = AutoNahravat.IsChecked == true;
            o?.UlozNastaveni();
        }

        /// <summary>
        /// Přepne na původní knihovnu nebo zpět.
        /// </summary>
        private void PuvodniKnihovna_Click(object sender, RoutedEventArgs e) =>
            o?.PrepniPuvodni(PuvodniKnihovna.IsChecked == true);

        private void PridatOpravu_Click(object sender, RoutedEventArgs e)
        {
            // Slovnik.Pridej returns the list that is assigned back; the input fields are cleared
            // whatever it does with the entry.
            n.Slovnik = Slovnik.Pridej(n.Slovnik, OpravaZ.Text, OpravaNa.Text);
            OpravaZ.Clear();
            OpravaNa.Clear();
            Pravidla.ItemsSource = n.Slovnik.ToList();
            o?.UlozNastaveni();
        }

        private void SmazatOpravu_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not Oprava op) return;
            // Removes every rule with the same Klic, duplicates included, not just the clicked
            // one.
            n.Slovnik.RemoveAll(x => x.Klic == op.Klic);
            Pravidla.ItemsSource = n.Slovnik.ToList();
            o?.UlozNastaveni();
        }

        private async void Aktualizace_Click(object sender, RoutedEventArgs e)
        {
            if (o == null) return;
            TlAktualizace.IsEnabled = false;
            // The version text is rebuilt from scratch, so repeated checks do not pile up results.
            Verze.Text = $"Verze {Uloziste.Verze}  ·  {await o.ZkontrolujAktualizaci()}";
            TlAktualizace.IsEnabled = true;
        }

        /// <summary>Zkopíruje adresu MCP konektoru do schránky se zpětnou vazbou.</summary>
        private void Konektor_Click(object sender, RoutedEventArgs e) => Kopiruj(TlKonektor, adresaKonektoru);

        /// <summary>
        /// Zkopíruje text do schránky a na tlačítko na chvíli napíše „Zkopírováno".
        /// </summary>
        public static void Kopiruj(Button tl, string text)
        {
            // A button whose Tag is already set gets that Tag back as its content when the timer
            // fires.
            var puvodni = tl.Tag ??= tl.Content;              // při dalším kliku už Content nese „Zkopírováno"
            try { Clipboard.SetText(text); tl.Content = "Zkopírováno"; } catch { /* schránku může držet jiný proces */ }
            // Each click starts its own timer. Example: two clicks one second apart restore the
            // content 0.5 s after the second click, still to the original text held in Tag.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            // Stopping on the first tick makes each timer restore the content once.
            t.Tick += (_, _) => { t.Stop(); tl.Content = puvodni; };
            t.Start();
        }

        /// <summary>Otevře průvodce nastavením konektoru.</summary>
        private void Pruvodce_Click(object sender, RoutedEventArgs e) => o?.UkazPruvodce();
    }
}
