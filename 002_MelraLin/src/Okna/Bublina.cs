/*
 * Shows a borderless, transparent message popup beside a Lista window, with optional action
 * buttons, and hides it again when a timer fires. Ukaz fills the text and buttons, shows the
 * window, forces a layout pass, positions it through Umisti and restarts the hide timer. Umisti
 * prefers Win32 placement in device pixels from the bar's window rectangle, and falls back to WPF
 * Left/Top in device-independent units. Any later size change repositions the popup against its
 * Owner, and window creation adds the non-activating tool-window styles.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MelraLin.Jadro;

namespace MelraLin.Okna;

/// <summary>
/// Bublina se zprávou u lišty. Nekrade fokus (WS_EX_NOACTIVATE), může nést tlačítka s akcemi
/// a po zadané době se sama skryje.
/// </summary>
public sealed class Bublina : Window
{
    private readonly TextBlock text;
    private readonly StackPanel tlacitka;
    private readonly Border ramecek;
    private readonly DispatcherTimer skryt = new();
    private FrameworkElement cil;
    /// <summary>
    /// Replaced on every Ukaz call, while button handlers read it by index, so reused buttons run
    /// the latest callbacks.
    /// </summary>
    private (string, Action)[] akce = [];                 // akce tlačítek z posledního Ukaz
    private static readonly Brush Bila = Brushes.White;

    public string Zprava { get; private set; }           // text bubliny

    public void Ukaz(string zprava, Lista lista, double sekund,
        params (string, Action)[] tl) => Ukaz(zprava, lista, sekund, null, null, null, null, tl);

    /// <summary>Ukáže zprávu u lišty, volitelně s časem, klávesou, doplňkem a tlačítky.
    /// Je-li zadán prvek <paramref name="u"/>, bublina se umístí u něj. Po <paramref name="sekund"/> se skryje.</summary>
    public void Ukaz(string zprava, Lista lista, double sekund, string klavesa, string cas,
        string doplnek, FrameworkElement u, params (string, Action)[] tl)
    {
        akce = tl;
        // Buttons are rebuilt only when the count or a caption at the same index differs; showing
        // OK and ✕ again keeps both buttons and swaps only their actions.
        if (tl.Length != tlacitka.Children.Count
            || tl.Where((t, i) => (tlacitka.Children[i] as Button)?.Content as string != t.Item1).Any())
        {
            tlacitka.Children.Clear();
            foreach (var (znak, _) in tl)
            {
                // Captured per button and equal to its index in tl, which is the index its click
                // handler uses in akce.
                int i = tlacitka.Children.Count;
                var b = new Button { Content = znak, Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(12, 4, 12, 4), FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Style = (Style)Application.Current.FindResource(znak == "✕" ? "Tl" : "TlHlavni") };
                // The timer is stopped and the popup hidden before the action runs.
                b.Click += (_, _) => { skryt.Stop(); Hide(); akce[i].Item2(); };
                tlacitka.Children.Add(b);
            }
        }
        tlacitka.Visibility = tl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ramecek.CornerRadius = new CornerRadius(tl.Length > 0 ? 22 : 18);
        ramecek.MinHeight = tl.Length > 0 ? 44 : 36;
        text.Inlines.Clear();
        text.Inlines.Add(new Run(zprava));
        if (cas != null)
        {
            text.Inlines.Add(new Run("  " + cas) { FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30)) });
        }
        if (klavesa != null) text.Inlines.Add(new Run("  " + klavesa) { FontWeight = FontWeights.Bold });
        if (doplnek != null) text.Inlines.Add(new Run("  " + doplnek)
            { FontSize = 13, FontWeight = FontWeights.Normal, Foreground = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)) });
        // Tabular numerals keep each digit the same width, so a changing time does not shift the
        // text.
        Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
        Zprava = zprava;
        cil = u;
        // Owner is set only on the first call; later calls with another bar keep the first owner,
        // and PriZmeneVelikosti uses it.
        Owner ??= lista;
        Show();
        // The layout pass updates ActualWidth and ActualHeight for the new content before Umisti
        // reads them.
        UpdateLayout();
        Umisti(lista);
        // Stopping before the interval changes restarts the countdown, so each call gets its full
        // duration.
        skryt.Stop();
        skryt.Interval = TimeSpan.FromSeconds(sekund);
        skryt.Start();
    }

    private void Skryj(object sender, EventArgs e) { skryt.Stop(); Hide(); }

    /// <summary>Umístí bublinu vedle lišty podle hrany, u které lišta stojí; je-li zvolen viditelný prvek
    /// uvnitř lišty, zarovná se k jeho středu, jinak ke středu lišty.</summary>
    public void Umisti(Lista l)
    {
        // Umisti does not move a hidden popup.
        if (!IsVisible) return;
        var hListy = new WindowInteropHelper(l).Handle;
        var hBubliny = new WindowInteropHelper(this).Handle;
        bool vodorovna = l.Hrana is HranaListy.Dole or HranaListy.Nahore;
        // The anchor defaults to the centre of the bar, in device-independent units relative to
        // the bar.
        double vz = l.ActualHeight / 2, vs = l.ActualWidth / 2;
        if (cil is { IsVisible: true } c && c.IsDescendantOf(l))  // zvolený prvek musí ležet v okně lišty
        {
            var p = c.TranslatePoint(new Point(c.ActualWidth / 2, c.ActualHeight / 2), l);
            vs = p.X;
            vz = p.Y;
        }
        // Without both window handles or the bar's rectangle, placement falls back to WPF
        // coordinates with an 8-unit gap.
        if (hListy == nint.Zero || hBubliny == nint.Zero || !Native.GetWindowRect(hListy, out var r))
        {
            Left = vodorovna ? l.Left + vs - ActualWidth / 2 : l.Left + (l.Hrana == HranaListy.Vlevo ? l.ActualWidth + 8 : -ActualWidth - 8);
            Top  = vodorovna ? l.Top + (l.Hrana == HranaListy.Dole ? -ActualHeight - 8 : l.ActualHeight + 8) : l.Top + vz - ActualHeight / 2;
            return;
        }
        // From here the values are device pixels; the horizontal DPI scale converts both axes. At
        // zoom 1.5, a width of 200 becomes 300 and the gap of 8 becomes 12.
        double zoom = VisualTreeHelper.GetDpi(l).DpiScaleX;
        int sirka = (int)Math.Round(ActualWidth * zoom);
        int vyska = (int)Math.Round(ActualHeight * zoom);
        int mezera = (int)Math.Round(8 * zoom);
        int x, y;
        if (vodorovna)
        {
            x = r.Left + (int)Math.Round(vs * zoom) - sirka / 2;
            // A bar on the bottom edge puts the popup above it, and any other horizontal bar puts
            // it below.
            y = l.Hrana == HranaListy.Dole ? r.Top - vyska - mezera : r.Bottom + mezera;
        }
        else
        {
            // A bar on the left edge puts the popup to its right, and otherwise to its left.
            x = l.Hrana == HranaListy.Vlevo ? r.Right + mezera : r.Left - sirka - mezera;
            y = r.Top + (int)Math.Round(vz * zoom) - vyska / 2;
        }
        // The flags keep the popup's z-order and leave focus with the current window.
        Native.SetWindowPos(hBubliny, nint.Zero, x, y, sirka, vyska,
            Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }

    public Bublina()
    {
        text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Bila };
        tlacitka = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        ramecek = new Border { MinHeight = 36, Padding = new Thickness(16, 7, 16, 7),
            CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(Color.FromArgb(217, 30, 30, 30)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { text, tlacitka } } };
        Content = ramecek;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        skryt.Tick += Skryj;
        SourceInitialized += NastavStyl;
        SizeChanged += PriZmeneVelikosti;
    }

    /// <summary>Okno nepřebírá aktivaci a nezobrazuje se v přepínači oken (WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW).</summary>
    private void NastavStyl(object sender, EventArgs e)
    {
        var h = new WindowInteropHelper(this).Handle;
        // The extended style is read and OR-ed, so existing bits are kept.
        Native.SetWindowLong(h, Native.GWL_EXSTYLE, Native.GetWindowLong(h, Native.GWL_EXSTYLE) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
    }

    /// <summary>
    /// As content changes size, the popup stays anchored to the bar it was first shown with.
    /// </summary>
    private void PriZmeneVelikosti(object sender, SizeChangedEventArgs e) { if (Owner is Lista l) Umisti(l); }
}
