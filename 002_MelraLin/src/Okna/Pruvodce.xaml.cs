using System;
using System.Windows;
using System.Windows.Controls;
using MelraLin.Jadro;

namespace MelraLin.Okna;

/// <summary>
/// Průvodce prvním spuštěním: mikrofon, spouštění po přihlášení, klávesa diktování
/// s vyzkoušením, organizace a adresa konektoru. Poslední krok si zapamatuje,
/// že se průvodce ukázal.
/// </summary>
public partial class Pruvodce : Window
{
    public enum Krok { Mikrofon, Spousteni, Klavesa, Organizace, Konektor, Hotovo }

    private static readonly string[] Nadpisy =
        ["Mikrofon", "Spouštění", "Diktování klávesou", "Organizace", "Konektor pro AI asistenta", "Hotovo"];

    private readonly Ovladac? o;
    private readonly Nastaveni n;
    private readonly StackPanel[] panely;
    private string adresaKonektoru = StavOrg.VychoziMcp;

    /// <summary>Zjistí, jestli Windows povoluje mikrofon; null = nezjištěno, bere se jako povolený.</summary>
    public Func<bool?> ZjistiMikrofon { get; set; } = OpravneniWin.Mikrofon;

    public Krok Aktualni { get; private set; }

    public Pruvodce(Ovladac? ovladac, Nastaveni nastaveni)
    {
        InitializeComponent();
        o = ovladac;
        n = nastaveni;
        SourceInitialized += (_, _) => Knihovna.TmavyTitulek(this);
        panely = [KrokMikrofon, KrokSpousteni, KrokKlavesa, KrokOrganizace, KrokKonektor, KrokHotovo];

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
            rb.Checked += Klavesa_Checked;
            Klavesa.Children.Add(rb);
        }

        PoPrihlaseni.IsChecked = n.SpoustetPoPrihlaseni;
        ObnovUpozorneniSpousteni();
        Konektor.Text = adresaKonektoru;
        UkazOrg(null);
        UkazKrok(0);

        Loaded += async (_, _) =>
        {
            ZkontrolujMikrofon();
            if (o != null) UkazOrg(await o.NactiOrg());
        };
        // Po návratu z nastavení Windows nebo z přihlášení se stav zjistí znovu.
        Activated += async (_, _) =>
        {
            if (!IsLoaded) return;
            if (Aktualni == Krok.Mikrofon) ZkontrolujMikrofon();
            else if (Aktualni == Krok.Organizace && o != null) UkazOrg(await o.NactiOrg());
        };
    }

    private void ZkontrolujMikrofon() => NastavMikrofon(ZjistiMikrofon() != false);

    /// <summary>Povolený mikrofon ukáže fajfku, zakázaný varování s tlačítkem do nastavení Windows.</summary>
    public void NastavMikrofon(bool povolen)
    {
        MikrofonPovolen.Visibility = povolen ? Visibility.Visible : Visibility.Collapsed;
        MikrofonZakazan.Visibility = povolen ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OtevritMikrofon_Click(object sender, RoutedEventArgs e) =>
        OpravneniWin.Otevri("ms-settings:privacy-microphone");

    /// <summary>
    /// Ukáže krok podle pořadí (0 = mikrofon). Poslední krok zapamatuje, že průvodce proběhl.
    /// </summary>
    public void UkazKrok(int krok)
    {
        krok = Math.Clamp(krok, 0, panely.Length - 1);
        Aktualni = (Krok)krok;
        for (int i = 0; i < panely.Length; i++)
        {
            panely[i].Visibility = i == krok ? Visibility.Visible : Visibility.Collapsed;
        }
        Poradi.Text = $"Krok {krok + 1} z {panely.Length}";
        Nadpis.Text = Nadpisy[krok];
        TlZpet.Visibility = krok > 0 ? Visibility.Visible : Visibility.Hidden;
        TlDalsi.Content = Aktualni == Krok.Hotovo ? "Dokončit" : "Další";
        if (Aktualni == Krok.Hotovo)
        {
            n.PruvodceUkazan = true;
            o?.UlozNastaveni();
        }
    }

    private void Zpet_Click(object sender, RoutedEventArgs e) => UkazKrok((int)Aktualni - 1);

    private void Dalsi_Click(object sender, RoutedEventArgs e)
    {
        if (Aktualni == Krok.Hotovo) Close();
        else UkazKrok((int)Aktualni + 1);
    }

    private void PoPrihlaseni_Click(object sender, RoutedEventArgs e)
    {
        n.SpoustetPoPrihlaseni = PoPrihlaseni.IsChecked == true;
        o?.UlozNastaveni();
        ObnovUpozorneniSpousteni();
    }

    /// <summary>Když Windows po přihlášení nic nespouští, volba se neuplatní.</summary>
    private void ObnovUpozorneniSpousteni() =>
        PoPrihlaseniVypnuto.Visibility = PoPrihlaseni.IsChecked == true && Uloziste.SpousteniVypnutoWindows()
            ? Visibility.Visible : Visibility.Collapsed;

    private void Klavesa_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb) return;
        n.Klavesa = (KlavesaVolba)rb.Tag;
        o?.UlozNastaveni();
    }

    /// <summary>Ukáže text nadiktovaný během kroku s klávesou.</summary>
    public void UkazDiktat(string text)
    {
        TextDiktatu.Text = text;
        Diktat.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Přepínač organizací přihlášeného účtu; bez stavu nabídne přihlášení,
    /// nebo u přihlášeného oznámí, že se organizace nenačetly.
    /// </summary>
    public void UkazOrg(StavOrg? stav)
    {
        Organizace.Children.Clear();
        TlPrihlasit.Visibility = stav == null && Uloziste.Kod == null ? Visibility.Visible : Visibility.Collapsed;
        if (stav == null)
        {
            OrgPopis.Text = Uloziste.Kod == null
                ? "Po přihlášení se nahrávky ukládají do vaší organizace a vyberete si ji tady."
                : "Organizace se nepodařilo načíst. Vyberete ji později v nastavení.";
            return;
        }
        OrgPopis.Text = stav.Organizace.Count > 1
            ? "Vyberte organizaci, do které se budou nahrávky ukládat."
            : "Nahrávky se ukládají do organizace:";
        adresaKonektoru = stav.AdresaMcp;
        Konektor.Text = adresaKonektoru;
        NastaveniOkno.NaplnOrg(Organizace, stav, o, async () =>
        {
            if (o != null) UkazOrg(await o.NactiOrg());
        });
    }

    private void Prihlasit_Click(object sender, RoutedEventArgs e) => o?.UkazNastaveni();

    private void Konektor_Click(object sender, RoutedEventArgs e) => NastaveniOkno.Kopiruj(TlKonektor, adresaKonektoru);
}
