using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelraLin.Okna;

/// <summary>Otázka ano/ne v tmavém vzhledu aplikace.</summary>
public static class Potvrzeni
{
    /// <summary>Zeptá se; true, když člověk zvolí <paramref name="ano"/>.</summary>
    public static bool Zeptej(Window? vlastnik, string nadpis, string text, string ano, string ne)
    {
        var d = new Dialog(vlastnik, nadpis, text);
        d.Tlacitko(ne, false);
        d.Tlacitko(ano, true);
        return d.ShowDialog() == true;
    }
}

/// <summary>Zadání textu a prosté oznámení v tmavém vzhledu aplikace.</summary>
public static class Vstup
{
    /// <summary>Zeptá se na text; null, když se zadání zruší.</summary>
    public static string? Zeptej(Window? vlastnik, string zprava, string? vychozi)
    {
        var d = new Dialog(vlastnik, zprava, "");
        var pole = new TextBox
        {
            Text = vychozi ?? "",
            FontSize = 14,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 12, 0, 0),
            Background = (Brush)d.FindResource("PanelVyber"),
            Foreground = (Brush)d.FindResource("Text"),
            CaretBrush = (Brush)d.FindResource("Text"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
        };
        d.Obsah.Children.Add(pole);
        d.Tlacitko("Zrušit", false);
        d.Tlacitko("OK", true);
        d.Loaded += (_, _) => { pole.Focus(); pole.SelectAll(); };
        return d.ShowDialog() == true ? pole.Text : null;
    }

    /// <summary>Ukáže zprávu s tlačítkem OK.</summary>
    public static void Oznam(Window? vlastnik, string nadpis, string text)
    {
        var d = new Dialog(vlastnik, nadpis, text);
        d.Tlacitko("OK", true);
        d.ShowDialog();
    }
}

/// <summary>Malé modální okno bez rámu: nadpis, text, volitelný obsah a tlačítka vpravo dole.</summary>
internal sealed class Dialog : Window
{
    public readonly StackPanel Obsah = new();
    readonly StackPanel tlacitka = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };

    public Dialog(Window? vlastnik, string nadpis, string text)
    {
        Style = (Style)FindResource("Okno");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        Width = 420;
        Title = nadpis;
        // vlastníkem může být jen okno, které už má HWND
        if (vlastnik != null && new System.Windows.Interop.WindowInteropHelper(vlastnik).Handle != IntPtr.Zero)
        {
            Owner = vlastnik;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Obsah.Children.Add(new TextBlock
        {
            Text = nadpis,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        if (text.Length > 0)
            Obsah.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 14,
                LineHeight = 21,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = (Brush)FindResource("Sedy"),
            });
        var koren = new DockPanel();
        DockPanel.SetDock(tlacitka, Dock.Bottom);
        koren.Children.Add(tlacitka);
        koren.Children.Add(Obsah);
        Content = new Border
        {
            Background = (Brush)FindResource("Pozadi"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 18, 20, 16),
            Child = koren,
        };
        // okno bez titulku se táhne za plochu
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
    }

    /// <summary>Přidá tlačítko; <paramref name="ano"/> je hlavní volba (Enter), jinak zrušení (Esc).</summary>
    public void Tlacitko(string popis, bool ano)
    {
        var b = new Button
        {
            Content = popis,
            Style = (Style)FindResource(ano ? "TlHlavni" : "Tl"),
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(8, 0, 0, 0),
            FontSize = 14,
            IsDefault = ano,
            IsCancel = !ano,
            MinWidth = 80,
        };
        if (ano) b.Click += (_, _) => DialogResult = true;   // zrušení zavře okno samo (IsCancel)
        tlacitka.Children.Add(b);
        // jen s OK zavírá Esc také (bez výsledku)
        if (ano && tlacitka.Children.Count == 1)
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
