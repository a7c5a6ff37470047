/*
 * Runs a floating, non-activating WPF tool window for recording and dictation. At rest it shows as
 * a collapsed pill; otherwise it shows dictation bars, transcription dots or a recording panel
 * with pause and stop buttons. State changes go through NastavStav and then ProvedStav, which
 * switch the sub-panels, choose the edge and position again, and start or stop a 30 Hz timer that
 * drives Prekresli. Umisti turns logical sizes into monitor pixels and writes the result back into
 * podelTed, the logical offset along the current edge. Timers watch the mouse (60 ms) to collapse
 * or expand the window and the monitor (500 ms) to re-place it. Panel and pill transitions are
 * animated per frame through CompositionTarget.Rendering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelraLin.Jadro;
using MelraLin.Video;

namespace MelraLin.Okna;

/// <summary>
/// Plovoucí lišta: v klidu sbalená pilulka, podle stavu ukazuje diktát,
/// přepis nebo panel nahrávání.
/// </summary>
public partial class Lista : Window
{
    /// <summary>
    /// Controller that receives every button and menu action and supplies the settings. The code
    /// checks it for null throughout; without it the window only renders: it never collapses, never
    /// watches the mouse or monitor, and clicks do nothing.
    /// </summary>
    private readonly Ovladac o;
    private Bublina? bublina;
    // Bublina při najetí na tlačítko; textové bubliny řídí Ovladac, tahle je vlastní.
    private Bublina? bublinaNajeti;
    /// <summary>
    /// Button whose hover bubble is showing. MouseLeave hides the bubble only if this is still the
    /// same button, so a late leave from a previous button does not hide the new bubble.
    /// </summary>
    private Button? najetoNa;
    private string? orgNazev;
    /// <summary>
    /// Download progress from 0 to 100, or null when hidden; the dictate button's hover text shows
    /// it.
    /// </summary>
    private int? stahovaniProcent;
    /// <summary>
    /// About 33 ms per tick, i.e. 30 frames per second; each tick redraws and reads fresh input
    /// (cist: true).
    /// </summary>
    private readonly DispatcherTimer tik = new() { Interval = System.TimeSpan.FromSeconds(1.0 / 30) };
    /// <summary>
    /// Microphone levels during dictation; Prekresli trims it to the last 5 values but draws only
    /// the newest one.
    /// </summary>
    private readonly LinkedList<float> historie = new();
    /// <summary>
    /// Animation phase for the dictation bars and transcription dots; each tick adds 0.35 · 33.3 /
    /// 50 ≈ 0.233.
    /// </summary>
    private double faze;
    /// <summary>
    /// Polls every 1.5 s and closes the subscription popup only once the mouse is over neither the
    /// window nor the popup; until then it keeps ticking.
    /// </summary>
    private readonly DispatcherTimer zavritPruh = new() { Interval = System.TimeSpan.FromSeconds(1.5) };

    public StavListy Stav { get; private set; } = StavListy.Klid;

    // Co má panel doplnit: čas nahrávání a úroveň mikrofonu.
    public System.Func<float>? Uroven { get; set; }
    /// <summary>
    /// Read by PopisTlacitka to show elapsed time in the stop button's bubble while recording or
    /// paused.
    /// </summary>
    public System.Func<System.TimeSpan>? CasNahravani { get; set; }

    // Jen pro texty bublin: jestli se nahrává video.
    public bool Video { get; set; }

    // Spektrum zvuku pro vlnu panelu nahrávání.
    public System.Func<double[]>? Spektrum { get; set; }

    /// <summary>
    /// Envelope of the spectrum bands for the panel's bars; Krok reports whether it accepted new
    /// data, which decides whether KresliPanel redraws.
    /// </summary>
    private readonly ObalkaVlny obalka = new();

    // Zmrazený štětec sdílený všemi instancemi.
    private static Brush Zmraz(Brush b)
    {
        // Freezing makes the brush immutable, so one static instance can be shared by every window
        // and thread.
        b.Freeze();
        return b;
    }
    private static readonly Brush BilaPanelu = Zmraz(new SolidColorBrush(Color.FromRgb(245, 242, 235)));
    private static readonly Brush PozadiPanelu = Zmraz(new SolidColorBrush(Color.FromRgb(26, 26, 26)));
    private static readonly Brush ObrysPanelu = Zmraz(new SolidColorBrush(Color.FromRgb(92, 92, 92)));

    /// <summary>
    /// Edge the window currently sits on, as chosen by NastavHranuPodleStavu or after a drag.
    /// </summary>
    public HranaListy Hrana => hranaTed;

    // Dočasná hrana panelu (náhled). Když má hodnotu, má přednost před hranou z nastavení.
    public HranaListy? PanelHranaNahled { get; set; }

    // Panel nahrávání: nahrává se nebo je pauza.
    private bool RezimPanelu => Stav is StavListy.Pauza or StavListy.Nahrava;
    /// <summary>
    /// Current edge, plus the offset along that edge in logical units measured from the start of
    /// the work area; the offset can be null, and PolohaUHrany receives that null unchanged.
    /// </summary>
    private HranaListy hranaTed = HranaListy.Vpravo;
    private double? podelTed;
    public bool Sbalena { get; private set; }
    /// <summary>
    /// Exposed only for vertical edges, where the offset along the edge is a vertical distance.
    /// </summary>
    public double? OdsazeniY => PolohaPanelu.Vodorovne(hranaTed) ? null : podelTed;
    /// <summary>
    /// Screen and work area used for the last pixel placement; HlidejMonitor compares the current
    /// mouse screen with them to detect a change.
    /// </summary>
    private System.Windows.Forms.Screen? obrazovka;
    private System.Drawing.Rectangle plochaPouzita;
    /// <summary>
    /// Whether the geometry is currently laid out as the recording panel; ProvedStav compares it
    /// with the new state to detect a switch between pill and panel.
    /// </summary>
    private bool panelUmisten;

    // Hlídání myši nad lištou a odložené sbalení.
    private readonly DispatcherTimer hlidaniMysi = new() { Interval = System.TimeSpan.FromMilliseconds(60) };
    /// <summary>
    /// One-shot delay of 0.12 s before collapsing; AktualizujSbaleni stops and restarts it on every
    /// change.
    /// </summary>
    private readonly DispatcherTimer sbalitPozdeji = new() { Interval = System.TimeSpan.FromSeconds(ZpozdeniSbaleni) };
    private bool mysNad;
    /// <summary>
    /// True while DragMove runs; the timers, the DPI handler and AktualizujSbaleni skip their work
    /// during a drag.
    /// </summary>
    private bool tahne;
    /// <summary>
    /// Set while the context menu or the subscription popup is open; it keeps the window expanded.
    /// </summary>
    private bool menuOtevrene;
    // Animace panelu: (šířka, měřítko, průhlednost vln a tlačítek, průhlednost vnitřku).
    private (double sirka, double meritko, double vlny, double text) panel = (98, 1, 1, 1);
    /// <summary>
    /// Start and target of the panel animation; NastavFaziAnimace interpolates each tuple field
    /// between them.
    /// </summary>
    private (double sirka, double meritko, double vlny, double text) animOd, animDo;
    private double animTrvani;
    private readonly Stopwatch animPanelu = new();
    /// <summary>
    /// Callback run once when the panel animation finishes; NastavStav uses it to apply the idle
    /// state after the panel shrinks.
    /// </summary>
    private System.Action? poAnimaci;

    // Sbalená pilulka: zpoždění sbalení, délka rozbalení, přesah citlivé zóny a rozměry.
    private const double ZpozdeniSbaleni = 0.12;
    /// <summary>
    /// Length in seconds of the pill's expand clip animation.
    /// </summary>
    private const double DelkaAnimace = 0.18;
    /// <summary>
    /// Extra margin in logical units around the window that still counts as the mouse being over
    /// it.
    /// </summary>
    private const double ZonaNavic = 3;
    /// <summary>
    /// Width of the collapsed pill. HlidejMys also uses it as the half-height of the collapsed
    /// hover zone, which gives 44 units, the same as VyskaSbalene.
    /// </summary>
    private const double SirkaSbalene = 22;
    private const double VyskaSbalene = 44;
    private const double OdsazeniSbalene = 2;
    /// <summary>
    /// Clock for the pill expand animation; NastavSbaleni and ProvedStav reset it.
    /// </summary>
    private readonly Stopwatch animace = new();
    /// <summary>
    /// Checks every 500 ms whether the window is still visible and whether its screen has changed.
    /// </summary>
    private readonly DispatcherTimer sledovaniMonitoru = new() { Interval = System.TimeSpan.FromMilliseconds(500) };

    public Lista(Ovladac ovladac)
    {
        InitializeComponent();
        o = ovladac;

        // Each tick redraws and samples the level or spectrum; the paths with cist: false only
        // redraw.
        tik.Tick += (_, _) => Prekresli(cist: true);

        hlidaniMysi.Tick += (_, _) => HlidejMys();
        sledovaniMonitoru.Tick += (_, _) => HlidejMonitor();
        // Stops itself first, so each start of the timer collapses the window once.
        sbalitPozdeji.Tick += (_, _) =>
        {
            sbalitPozdeji.Stop();
            NastavSbaleni(sbalit: true, animovat: true);
        };

        // Bublina se ukazuje hned po najetí.
        foreach (Button b in new[] { TlDiktovat, TlNahrat, TlVideo, TlZrusit, TlHotovo, TlPauza, TlStop }) {
            // Each lambda captures its own b, because a foreach variable is new on each iteration.
            b.MouseEnter += (_, _) => UkazNajeti(b);
            b.MouseLeave += (_, _) => { if (najetoNa == b) SkryjNajeti(); };
        }

        // WPF tries these placements in order: first right-aligned with the target and 8 units
        // below it, then 8 units above it if there is no room below.
        PruhPredplatne.CustomPopupPlacementCallback = (popup, cil, _) => new[]
        {
            new CustomPopupPlacement(new Point(cil.Width - popup.Width, cil.Height + 8), PopupPrimaryAxis.Horizontal),
            new CustomPopupPlacement(new Point(cil.Width - popup.Width, -popup.Height - 8), PopupPrimaryAxis.Horizontal),
        };
        // The popup stays open while the mouse is over it, even after the mouse has left the
        // window.
        zavritPruh.Tick += (_, _) =>
        {
            if (!mysNad && (PruhPredplatne.Child is not FrameworkElement f || !f.IsMouseOver))
            {
                zavritPruh.Stop();
                PruhPredplatne.IsOpen = false;
            }
        };

        // Runs once the native handle exists. The tool-window style keeps the window off the
        // taskbar, and the no-activate style means clicks on it do not take focus from the active
        // application.
        SourceInitialized += (_, _) =>
        {
            var pomocnik = new System.Windows.Interop.WindowInteropHelper(this);
            IntPtr hwnd = pomocnik.Handle;
            int styl = Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
            Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, styl | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE);
        };

        // Size, edge and position are fixed before the first collapse; the collapse is not
        // animated, so the pill appears collapsed at once.
        Loaded += (_, _) =>
        {
            Prizpusob();
            NastavHranuPodleStavu();
            Umisti(Native.ObrazovkaMyse());

            // Bez ovladače (jen vykreslení) se lišta nesbaluje a nehlídá myš ani monitor.
            if (o != null)
            {
                NastavSbaleni(sbalit: true, animovat: false);
                hlidaniMysi.Start();
                sledovaniMonitoru.Start();
            }
        };

        // Sets the size before loading; IsLoaded is still false, so nothing is placed yet.
        Prizpusob();
    }

    private void Prizpusob(bool novaPoloha = false, System.Windows.Forms.Screen? kam = null)
    {
        // Rozměr podle obsahu těla, ne podle aktuální velikosti okna.
        Telo.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The body is measured without limits, so the window takes the size of its content, e.g.
        // 30×92 at rest or 98×30 for the horizontal panel.
        Size velikost = Telo.DesiredSize;
        if (System.Math.Abs(Width - velikost.Width) < 0.5 && System.Math.Abs(Height - velikost.Height) < 0.5 && !novaPoloha)
        {
            return;
        }

        // Střed podél hrany zůstane na místě.
        bool vodor = PolohaPanelu.Vodorovne(hranaTed);
        // Before the first sizing Width and Height are NaN and count as 0. The centre along the
        // edge is the old offset plus half the old length: offset 100 with height 92 gives a
        // centre of 146.
        double staraDelka = vodor ? (double.IsNaN(Width) ? 0 : Width) : (double.IsNaN(Height) ? 0 : Height);
        double? podel = podelTed != null ? podelTed.Value + staraDelka / 2 : null;

        // Clearing the minimums lets the window shrink to the new content size.
        MinWidth = 0;
        MinHeight = 0;
        Width = velikost.Width;
        Height = velikost.Height;

        if (IsLoaded)
        {
            if (!novaPoloha)
            {
                // Keeps the centre: for a centre of 146 and a new height of 110 the offset becomes
                // 91. With novaPoloha the caller has already set the offset, and it is kept.
                podelTed = podel != null ? podel.Value - (vodor ? velikost.Width : velikost.Height) / 2 : null;
            }
            // Panel zůstává na své obrazovce, klidová lišta jde za myší.
            Umisti(kam ?? (RezimPanelu ? obrazovka ?? Native.ObrazovkaMyse() : Native.ObrazovkaMyse()));
        }
        // Moves the open text bubble to the new position; it is also moved when the size did not
        // change the placement.
        bublina?.Umisti(this);
    }

    public void UmistiKOkraji(double? y)
    {
        // The idle bar always sits on the right edge; y is the logical offset from the top of the
        // work area, and null is passed on as it is.
        hranaTed = HranaListy.Vpravo;
        podelTed = y;
        Umisti(Native.ObrazovkaMyse());
    }

    // Hrana a poloha podle stavu: panel má náhled nebo uloženou polohu, klidová lišta svou výšku.
    private void NastavHranuPodleStavu()
    {
        // A preview edge takes precedence and clears the offset. Otherwise PolohaPanelu.Vychozi
        // chooses from the saved panel edge and offset, with the idle bar's height also passed in.
        if (RezimPanelu)
        {
            if (PanelHranaNahled is HranaListy nahled)
            {
                hranaTed = nahled;
                podelTed = null;
                return;
            }
            (hranaTed, podelTed) = PolohaPanelu.Vychozi(o?.Nastaveni.PanelHrana, o?.Nastaveni.PanelPodel, o?.Nastaveni.ListaY);
            return;
        }
        // Outside the panel the bar returns to the right edge at its saved height.
        hranaTed = HranaListy.Vpravo;
        podelTed = o?.Nastaveni.ListaY;
    }

    private static MelraLin.Jadro.Obdelnik Plocha(System.Windows.Forms.Screen s) =>
        new(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height);

    private void Umisti(System.Windows.Forms.Screen? s)
    {
        // Before the first sizing Width and Height may be NaN, so the actual rendered size is used
        // instead.
        double sirka = double.IsNaN(Width) ? ActualWidth : Width;
        double vyska = double.IsNaN(Height) ? ActualHeight : Height;
        bool vodor = PolohaPanelu.Vodorovne(hranaTed);

        // Bez okna nebo obrazovky se lišta umístí podle hlavní pracovní plochy v logických jednotkách.
        IntPtr hwnd;
        try
        {
            // EnsureHandle creates the native window if it does not exist yet; any failure falls
            // back to logical placement.
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        }
        catch
        {
            hwnd = IntPtr.Zero;
        }
        if (s == null || hwnd == IntPtr.Zero)
        {
            // The fallback uses the primary work area in logical units with scale 1 and sets Left
            // and Top directly.
            Rect wa = SystemParameters.WorkArea;
            (int levo, int nahore) = UmisteniListy.PolohaUHrany(new MelraLin.Jadro.Obdelnik((int)wa.X, (int)wa.Y, (int)wa.Width, (int)wa.Height), 1.0, sirka, vyska, hranaTed, podelTed);
            Left = levo;
            Top = nahore;

            // The offset is taken back from where the window actually landed, so podelTed holds
            // the position PolohaUHrany chose.
            podelTed = vodor ? levo - wa.X : nahore - wa.Y;
            bublina?.Umisti(this);
            return;
        }

        // Scale of the target monitor; at 1.5 a 30×92 window becomes 45×138 pixels.
        double meritko = Native.Meritko(s);
        MelraLin.Jadro.Obdelnik plochaPx = Plocha(s);
        (int levoPx, int nahorePx) = UmisteniListy.PolohaUHrany(plochaPx, meritko, sirka, vyska, hranaTed, podelTed);
        // Poloha i rozměr v pixelech monitoru.
        Native.SetWindowPos(hwnd, IntPtr.Zero, levoPx, nahorePx,
            (int)System.Math.Round(sirka * meritko), (int)System.Math.Round(vyska * meritko),
            Native.SWP_NOACTIVATE | Native.SWP_NOZORDER);
        // The screen and work area are stored only on the pixel path; HlidejMonitor uses them as
        // the reference.
        obrazovka = s;
        plochaPouzita = s.WorkingArea;
        // Converts the pixel position back to logical units relative to the work area: a top of
        // 600 px on a screen starting at 0 with scale 1.5 gives 400.
        podelTed = vodor ? (double)(levoPx - plochaPx.X) / meritko : (double)(nahorePx - plochaPx.Y) / meritko;
        bublina?.Umisti(this);
        if (bublinaNajeti?.IsVisible == true)
        {
            // The hover bubble is moved only when it is visible, because it is created lazily and
            // hidden otherwise.
            bublinaNajeti.Umisti(this);
        }
    }

    protected override void OnDpiChanged(DpiScale staryDpi, DpiScale novyDpi)
    {
        base.OnDpiChanged(staryDpi, novyDpi);
        // Nothing is placed before loading or without a controller.
        if (o == null || !IsLoaded)
        {
            return;
        }
        // Background priority runs this after WPF's pending layout and render work for the new
        // DPI.
        Dispatcher.BeginInvoke(() =>
        {
            // Znovu se umístí, jen když DPI okna odpovídá sledovanému monitoru.
            if (obrazovka == null || tahne)
            {
                return;
            }
            double aktualni = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
            // If the window's DPI (e.g. 1.25) does not yet match the tracked monitor (e.g. 1.5),
            // placement waits for a later DPI change.
            if (System.Math.Abs(aktualni - Native.Meritko(obrazovka)) > 0.01)
            {
                return;
            }

            Umisti(obrazovka);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    // Kontroluje, jestli lišta zůstala vidět a jestli se nezměnila obrazovka.
    private void HlidejMonitor()
    {
        // A drag places the window itself afterwards through PoTazeni, so it is skipped here.
        if (tahne || !IsVisible || !IsLoaded)
        {
            return;
        }
        try
        {
            // The screen under the mouse is the candidate destination.
            System.Windows.Forms.Screen? s = Native.ObrazovkaMyse();
            if (s == null)
            {
                return;
            }

            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var vse = System.Windows.Forms.Screen.AllScreens.Select(Plocha).ToList();
            // Visible means that the window's pixel rectangle passes JeViditelne against the work
            // areas of all screens.
            bool vidim = hwnd != IntPtr.Zero && Native.GetWindowRect(hwnd, out Native.RECT r)
                && UmisteniListy.JeViditelne(new MelraLin.Jadro.Obdelnik(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), vse);
            // A change means no screen has been stored yet, the mouse is on a different device, or
            // the stored screen's work area has changed.
            bool zmena = obrazovka == null || s.DeviceName != obrazovka.DeviceName || s.WorkingArea != plochaPouzita;

            // Viditelná lišta na nezměněné obrazovce zůstává, kde je.
            if (vidim && !zmena)
            {
                // Once any check has failed, the window is moved to the mouse's screen.
                return;
            }

            // Viditelnou lištu mimo klid nebo s otevřenou nabídkou nepřesouvej.
            if (vidim && (Stav != StavListy.Klid || menuOtevrene))
            {
                // A visible window that is recording, dictating or showing a menu stays put even
                // when the screen changes; an idle one follows the mouse, and an invisible one is
                // always recovered.
                return;
            }
            NastavHranuPodleStavu();
            Umisti(s);
        }
        catch (System.Exception ex)
        {
            // Failures are only logged, so the timer keeps running.
            Uloziste.Zapis($"lišta: monitor {ex.Message}");
        }
    }

    private void PoTazeni()
    {
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Without a rectangle the logical Top is used as the idle offset on the right edge.
        if (hwnd == IntPtr.Zero || !Native.GetWindowRect(hwnd, out Native.RECT r))
        {
            UmistiKOkraji(Top);
            return;
        }

        // Obrazovku určí střed okna.
        var stred = new System.Drawing.Point((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2);
        // The screen that contains the window's centre decides where it lands, even if the window
        // overlaps two monitors.
        System.Windows.Forms.Screen s = System.Windows.Forms.Screen.FromPoint(stred);
        double meritko = Native.Meritko(s);

        // Klidová lišta si pamatuje jen odsazení shora.
        if (!RezimPanelu)
        {
            // Only the vertical offset, converted to logical units, is kept; the bar snaps back to
            // the right edge.
            hranaTed = HranaListy.Vpravo;
            podelTed = (r.Top - s.WorkingArea.Y) / meritko;
            Umisti(s);
            return;
        }

        MelraLin.Jadro.Obdelnik plocha = Plocha(s);
        // The panel snaps to the edge nearest its centre.
        hranaTed = PolohaPanelu.Nejblizsi(plocha, stred.X, stred.Y);

        // Panel se přichytí k nejbližší hraně a jeho střed zůstane v místě puštění.
        bool vodor = PolohaPanelu.Vodorovne(hranaTed);
        // Subtracts 49, half of the panel's full length of 98, so the centre stays where the panel
        // was dropped: a centre at 600 px with scale 1.5 gives 400 − 49 = 351.
        podelTed = ((vodor ? stred.X - plocha.X : stred.Y - plocha.Y) / meritko) - 49;
        // Edge orientation may have changed, so size, layout and bars are rebuilt before
        // placement.
        NastavRozmerPanelu();
        RozlozPanel();
        Prekresli(cist: false);
        // novaPoloha keeps the offset computed above instead of re-centring it from the old size.
        Prizpusob(novaPoloha: true, kam: s);
        // The idle position is saved by the drag handler instead; here only the panel's edge and
        // offset are stored.
        o?.UlozPoziciPanelu(hranaTed, podelTed);
    }

    public void NastavStav(StavListy s)
    {
        // The previous state decides whether ProvedStav slides the panel out of the shrunken
        // shape.
        StavListy puvodni = Stav;
        bool zKlidu = puvodni == StavListy.Klid;

        // Z panelu do klidu: panel se nejdřív stáhne a klid se provede až po animaci.
        if (puvodni is (StavListy.Pauza or StavListy.Nahrava) && s == StavListy.Klid && o != null && IsLoaded && IsVisible && !Sbalena)
        {
            // Stav is set to idle at once, so RezimPanelu is false during the shrink; RozlozPanel
            // still runs because PanelNahravani stays visible.
            Stav = s;
            tik.Stop();
            SkryjNajeti();
            // Clicks on the shrinking panel are ignored until ProvedStav turns hit testing back
            // on.
            PanelNahravani.IsHitTestVisible = false;
            // Shrinks over 0.2 s to 30 wide at scale 0.25 with everything transparent, then
            // applies the idle state with zKlidu false.
            AnimujPanel((30, 0.25, 0, 0), 0.20, () => ProvedStav(StavListy.Klid, false));

            return;
        }
        // All other transitions apply at once; a collapsed, hidden or unloaded window also skips
        // the shrink.
        ProvedStav(s, zKlidu);
    }

    private void ProvedStav(StavListy s, bool zKlidu)
    {
        // Exactly one of the pill's inner panels, or the recording panel, is visible for each
        // state.
        Stav = s;
        bool jePanel = s is StavListy.Pauza or StavListy.Nahrava;

        PanelKlid.Visibility = s == StavListy.Klid ? Visibility.Visible : Visibility.Collapsed;
        PanelDiktat.Visibility = s == StavListy.Diktuje ? Visibility.Visible : Visibility.Collapsed;
        PanelPrepis.Visibility = s == StavListy.Prepisuje ? Visibility.Visible : Visibility.Collapsed;
        Obsah.Visibility = jePanel ? Visibility.Collapsed : Visibility.Visible;
        PanelNahravani.Visibility = jePanel ? Visibility.Visible : Visibility.Collapsed;
        PanelNahravani.IsHitTestVisible = true;

        // Tlačítko pauzy je vidět vždy, ikona se mění podle stavu.
        IkonaPauza.Visibility = s == StavListy.Pauza ? Visibility.Collapsed : Visibility.Visible;
        // In pause the pause icon is swapped for the resume icon.
        IkonaPokracovat.Visibility = s == StavListy.Pauza ? Visibility.Visible : Visibility.Collapsed;
        TlPauza.Visibility = Visibility.Visible;
        // The subscription dot is shown outside the recording panel only.
        TeckaPredplatne.Visibility = PredplatneNeaktivni && !jePanel ? Visibility.Visible : Visibility.Collapsed;

        // Při přechodu mezi pilulkou a panelem se znovu určí hrana a poloha.
        bool zmenaGeometrie = jePanel != panelUmisten;
        // The edge and offset are chosen again only when switching between pill and panel, so a
        // state change within one of them keeps a dragged position.
        if (zmenaGeometrie)
        {
            panelUmisten = jePanel;
            NastavHranuPodleStavu();
        }
        if (jePanel)
        {
            // Cancels a running pill expand, whose clip would otherwise cut the panel.
            CompositionTarget.Rendering -= KrokAnimace;
            animace.Reset();
            Telo.Clip = null;
            Pruh.Background = PozadiPanelu;
            Pruh.BorderBrush = ObrysPanelu;
            Pruh.BorderThickness = new Thickness(1);
            Pruh.CornerRadius = new CornerRadius(14.5);
            NastavRozmerPanelu();
            // Pause is narrower (84) than recording (98); RozlozPanel trims the bar symmetrically.
            double cilSirka = s == StavListy.Pauza ? 84 : 98;
            if (zKlidu && zmenaGeometrie && IsLoaded)
            {
                // Z klidu se panel vysune ze smrštěného tvaru.
                obalka.Vynuluj();
                // Entering from idle starts at the shrunken shape and grows over 0.3 s to full
                // size.
                panel = (30, 0.25, 0, 0);
                AnimujPanel((cilSirka, 1, 1, 1), 0.30);
            }
            else if (System.Math.Abs(panel.sirka - cilSirka) > 0.1 || panel.meritko < 1 || panel.vlny < 1 || panel.text < 1)
            {
                // Jinak se panel plynule dorovná na cílový tvar.
                obalka.Vynuluj();
                // From another panel state, e.g. recording to pause with width 98→84, the panel
                // only re-targets over 0.22 s; no animation runs if it is already in shape.
                AnimujPanel((cilSirka, 1, 1, 1), 0.22);
            }
        }
        else
        {
            // Leaving the panel drops any pending callback and resets the tuple to the full,
            // opaque state.
            ZastavAnimaciPanelu();
            panel = (98, 1, 1, 1);
            Meritko.ScaleX = Meritko.ScaleY = 1;
            Vnitrek.Opacity = 1;
            bool upozorneni = s != StavListy.Klid;
            Pruh.Background = new SolidColorBrush(Color.FromArgb(235, 20, 20, 20));
            // Dictation and transcription get a 2-unit green border; idle gets a thin translucent
            // one.
            Pruh.BorderBrush = upozorneni ? new SolidColorBrush(Color.FromRgb(107, 204, 158)) : new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
            Pruh.BorderThickness = new Thickness(upozorneni ? 2 : 1);
            Pruh.Margin = new Thickness(upozorneni ? 0.5 : 1);
            Pruh.CornerRadius = new CornerRadius(upozorneni ? 14.5 : 14);
            Telo.Width = 30;
            // Dictation and transcription are taller (110) than idle (92).
            Telo.Height = s is StavListy.Prepisuje or StavListy.Diktuje ? 110 : 92;
        }

        SkryjNajeti();
        // Clearing the history means dictation bars start from a level of 0.
        historie.Clear();
        if (s == StavListy.Klid)
        {
            // The idle bar draws nothing that animates, so the timer runs only outside idle.
            tik.Stop();
        }
        else
        {
            tik.Start();
        }
        RozlozPanel();
        Prekresli(cist: false);

        // Polohu přepočítat jen když se geometrie skutečně změnila.
        System.Windows.Forms.Screen? kam = zmenaGeometrie && jePanel ? (obrazovka ?? Native.ObrazovkaMyse()) : null;
        // Entering the panel places it on the tracked screen, or the mouse's screen if none is
        // stored. Leaving the panel passes null, and Prizpusob then uses the mouse's screen
        // because the state is no longer the panel.
        Prizpusob(zmenaGeometrie, kam);

        // Any state other than idle keeps the window expanded; idle may schedule a collapse.
        AktualizujSbaleni();
    }

    // Rozměr těla a plochy vln podle hrany: vodorovně široký, svisle vysoký.
    private void NastavRozmerPanelu()
    {
        // 98×30 on top or bottom edges and 30×98 on left or right; the bar canvas matches the
        // body.
        bool vodor = PolohaPanelu.Vodorovne(hranaTed);
        Telo.Width = vodor ? 30 + 68 : 30;
        Telo.Height = vodor ? 30 : 30 + 68;
        VlnyPanel.Width = Telo.Width;
        VlnyPanel.Height = Telo.Height;
    }

    // Rozloží panel podle aktuální fáze animace: okraj pruhu, tlačítka na koncích a průhlednosti.
    private void RozlozPanel()
    {
        // Runs during the shrink to idle too, because the panel is still visible then.
        if (!RezimPanelu && PanelNahravani.Visibility != Visibility.Visible)
            return;
        bool vodor = PolohaPanelu.Vodorovne(hranaTed);
        double sirka = 98;
        double sirkaTed = panel.sirka;

        // Pruh se stahuje k prostředku, tlačítka drží u jeho konců.
        double orez = (sirka - sirkaTed) / 2;
        // Trims the bar equally at both ends: a width of 84 gives 7 units per side.
        Pruh.Margin = vodor ? new Thickness(orez + 0.5, 0.5, orez + 0.5, 0.5) : new Thickness(0.5, orez + 0.5, 0.5, orez + 0.5);
        double linka = orez + 3;                    // od vnějšího okraje
        // The stop button sits 3 units inside the far end: 7 + 84 − 3 − 24 = 64, and the pause
        // button sits at 7 + 3 = 10.
        double vnejsi = orez + sirkaTed - 3 - 24;   // tlačítko 24

        Canvas.SetLeft(TlPauza, vodor ? linka : 3);
        Canvas.SetTop(TlPauza, vodor ? 3 : linka);
        Canvas.SetLeft(TlStop, vodor ? vnejsi : 3);
        Canvas.SetTop(TlStop, vodor ? 3 : vnejsi);
        // Both buttons and the bars share the waves opacity; the inner content uses the text
        // opacity.
        double pruhlednost = TlStop.Opacity = VlnyPanel.Opacity = panel.vlny;
        TlPauza.Opacity = pruhlednost;
        Meritko.ScaleX = Meritko.ScaleY = panel.meritko;
        Vnitrek.Opacity = panel.text;
    }

    private void AnimujPanel((double sirka, double meritko, double vlny, double text) cil, double trvani, System.Action? potom = null)
    {
        // Removing before adding keeps exactly one frame handler attached.
        CompositionTarget.Rendering -= KrokPanelu;
        // Starts from the current tuple, so an interrupted animation continues from where it was;
        // a callback pending from an earlier animation is replaced and never runs.
        animOd = panel;
        animDo = cil;
        animTrvani = trvani;
        poAnimaci = potom;
        animPanelu.Restart();
        CompositionTarget.Rendering += KrokPanelu;
        // Lays out the first frame immediately, before the next render.
        RozlozPanel();
    }

    private void ZastavAnimaciPanelu()
    {
        CompositionTarget.Rendering -= KrokPanelu;
        animPanelu.Reset();
        // Drops the pending callback without running it.
        poAnimaci = null;
    }

    // Krok animace panelu při každém snímku.
    private void KrokPanelu(object? sender, System.EventArgs e)
    {
        // Progress from 0 to 1; the 0.01 floor prevents division by zero for a zero duration.
        double x = System.Math.Min(1, animPanelu.Elapsed.TotalSeconds / System.Math.Max(0.01, animTrvani));
        NastavFaziAnimace(x);
        if (x >= 1)
            DokonciAnimaci();
    }

    /// <summary>Drží snímek animace panelu v dané fázi 0–1.</summary>
    public void NastavFaziAnimace(double x)
    {
        // Smoothstep limited to a sub-range: with od 0.2 and po 1, t 0.6 gives u 0.5 and returns
        // 0.5.
        static double Hladce(double t, double od, double po)
        {
            double u = System.Math.Clamp((t - od) / (po - od), 0, 1);
            return u * u * (3 - 2 * u);
        }

        // Growing scale or text means the panel is sliding out; otherwise it is shrinking.
        bool vysouvani = animDo.meritko > animOd.meritko || animDo.text > animOd.text;
        // A pure width change uses the whole timeline. When sliding out the width grows over
        // 20–100 % (at x 0.6 it is 0.5, so 30 + 68·0.5 = 64); when shrinking it narrows in the
        // first 70 %.
        double fazeSirky = (animDo.meritko == animOd.meritko && animDo.text == animOd.text && animDo.vlny == animOd.vlny)
            ? Hladce(x, 0, 1)
            : (vysouvani ? Hladce(x, 0.20, 1) : Hladce(x, 0, 0.70));
        // When sliding out the scale eases out over the first 55 %; when shrinking it drops only
        // after 45 %, once the width has mostly collapsed.
        double fazeMeritka = vysouvani ? 1 - System.Math.Pow(1 - Hladce(x, 0, 0.55), 2) : Hladce(x, 0.45, 1);
        double prech = vysouvani ? Hladce(x, 0.45, 1) : Hladce(x, 0, 0.40);
        // Text fades in during the first quarter when sliding out and fades out in the last
        // quarter when shrinking.
        double text = vysouvani ? Hladce(x, 0, 0.25) : Hladce(x, 0.75, 1);
        panel = (
            animOd.sirka + (animDo.sirka - animOd.sirka) * fazeSirky,
            animOd.meritko + (animDo.meritko - animOd.meritko) * fazeMeritka,
            animOd.vlny + (animDo.vlny - animOd.vlny) * prech,
            animOd.text + (animDo.text - animOd.text) * text
        );
        RozlozPanel();
    }

    public void ZastavAnimaciNa(double x)
    {
        // Freezes on phase x; the stopwatch and callback are kept, so DokonciAnimaci can still
        // finish and run the callback.
        CompositionTarget.Rendering -= KrokPanelu;
        NastavFaziAnimace(x);
    }

    /// <summary>Nastaví panel přímo do cílového stavu, bez čekání na animaci.</summary>
    public void DokonciAnimaci()
    {
        // With nothing running and no callback there is nothing to finish.
        if (!animPanelu.IsRunning && poAnimaci == null)
        {
            return;
        }
        CompositionTarget.Rendering -= KrokPanelu;
        animPanelu.Reset();
        panel = animDo;
        RozlozPanel();
        // The callback is cleared before it is invoked, so a callback that starts a new animation
        // keeps its own callback.
        System.Action? a = poAnimaci;
        poAnimaci = null;
        a?.Invoke();
    }

    public void NastavHistorii(IEnumerable<float> h)
    {
        // Replaces the history and resets the phase, then redraws without sampling the microphone.
        historie.Clear();
        foreach (float v in h)
        {
            historie.AddLast(v);
        }
        faze = 0;
        Prekresli(cist: false);
    }

    // Nastaví výšky vlny panelu přímo.
    public void NastavVlnu(IReadOnlyList<double> v)
    {
        // Sets the bar heights directly and redraws without reading the spectrum.
        obalka.Nastav(v);
        Prekresli(cist: false);
    }

    public IReadOnlyList<double> VyskyVlny => obalka.Hodnoty;

    // Jeden krok vlny ze spektra pásem.
    public void KrokVlny(double[] pasma)
    {
        // Feeds one spectrum step into the envelope and redraws without sampling.
        obalka.Krok(pasma);
        Prekresli(cist: false);
    }

    private void Prekresli(bool cist = true)
    {
        // The panel has its own drawing; there the timer's cist flag controls whether the spectrum
        // is read.
        if (RezimPanelu)
        {
            KresliPanel(cist);
            return;
        }

        if (cist)
        {
            // The phase advances only on timer ticks; redraws that come from calls keep the
            // current phase.
            faze += 0.35 * tik.Interval.TotalMilliseconds / 50;

            // Při diktátu se ukládá posledních pár úrovní mikrofonu.
            if (Stav == StavListy.Diktuje && Uroven != null)
            {
                historie.AddLast(Uroven());
                // Keeps the newest 5 levels.
                while (historie.Count > 5)
                {
                    historie.RemoveFirst();
                }
            }
        }

        // Every redraw rebuilds the shapes from scratch.
        VlnyDiktat.Children.Clear();
        VlnyPanel.Children.Clear();
        TeckyPrepis.Children.Clear();

        if (Stav == StavListy.Prepisuje)
        {
            for (int i = 0; i < 3; i++)
            {
                // Brightness ranges from 0.35 to 1; each dot lags the previous one by 0.9 rad, so
                // the light runs down the three stacked dots.
                double jas = 0.35 + 0.65 * System.Math.Max(0, System.Math.Sin(faze * 0.6 - i * 0.9));
                var tecka = new System.Windows.Shapes.Ellipse { Width = 4, Height = 4, Fill = Brushes.White, Opacity = jas };
                Canvas.SetLeft(tecka, TeckyPrepis.Width / 2 - 2);
                // Dots are 6 units apart vertically around the centre.
                Canvas.SetTop(tecka, TeckyPrepis.Height / 2 + (i - 1) * 6 - 2);
                TeckyPrepis.Children.Add(tecka);
            }
            return;
        }

        if (Stav != StavListy.Diktuje)
        {
            return;
        }

        // Sloupečky podle nejnovější úrovně, kreslené uprostřed plochy.
        Canvas plocha = VlnyDiktat;
        // Only the newest level drives the bars; an empty history gives 0.
        double u = historie.Count > 0 ? historie.Last!.Value : 0;
        const int pocet = 11;
        const int stred = pocet / 2;
        double cx = plocha.Width / 2;
        double cy = plocha.Height / 2;

        for (int i = 0; i < pocet; i++)
        {
            // Here x is a vertical offset: the 11 horizontal bars are stacked 3.6 units apart
            // around the centre.
            double x = (i - stred) * 3.6;
            double az = 0.5 + 0.5 * System.Math.Sin(faze + i * 1.3);
            // Weight falls off towards the ends: 1 at the middle bar and 0.3 at the outermost.
            double sila = 1 - 0.7 * System.Math.Abs(i - stred) / System.Math.Max(1, stred);
            // The middle bar at level 1 and full swing is 2.5 + 14 = 16.5 wide; at level 0 bars
            // vary from 2.5 to 4.5.
            double sirka = 2.5 + (2 + 12 * u) * az * sila;
            var sloupec = new System.Windows.Shapes.Rectangle
            {
                Width = sirka,
                Height = 2,
                RadiusX = 1,
                RadiusY = 1,
                Fill = Brushes.White,
            };
            Canvas.SetLeft(sloupec, cx - sirka / 2);
            Canvas.SetTop(sloupec, cy + x - 1);
            plocha.Children.Add(sloupec);
        }
    }

    // Vlna panelu nahrávání podle obálky kmitočtových pásem; při pauze řada teček.
    private void KresliPanel(bool cist)
    {
        // Na tik se vlna překreslí jen tehdy, když obálka dostala nová data,
        // nebo když ještě nic nakresleno není.
        if (cist && !(Stav == StavListy.Nahrava && obalka.Krok(Spektrum?.Invoke()))
                 && VlnyPanel.Children.Count > 0)
        {
            // Because of short-circuiting, the spectrum is read only while recording, and a step
            // that brings no new data leaves the existing bars untouched.
            return;
        }
        VlnyPanel.Children.Clear();

        bool vodor = PolohaPanelu.Vodorovne(hranaTed);
        double cx = VlnyPanel.Width / 2;
        double cy = VlnyPanel.Height / 2;

        // Pauza má pevnou řadu teček, která nereaguje na zvuk.
        if (Stav == StavListy.Pauza)
        {
            // Five dots 4.6 units apart along the panel's axis, each 2.5 wide and centred by
            // subtracting 1.25.
            for (int i = 0; i < 5; i++)
            {
                double posun = (i - 2) * 4.6;
                var tecka = new System.Windows.Shapes.Ellipse { Width = 2.5, Height = 2.5, Fill = BilaPanelu };
                Canvas.SetLeft(tecka, (vodor ? cx + posun : cx) - 1.25);
                Canvas.SetTop(tecka, (vodor ? cy : cy + posun) - 1.25);
                VlnyPanel.Children.Add(tecka);
            }
            return;
        }

        // Sloupce čtou obálku pásem; pásmo ke sloupci vybírá VlnaPanelu.PasmoCarky.
        IReadOnlyList<double> vyska = obalka.Hodnoty;
        // Eleven bars 3.4 units apart; PasmoCarky chooses which band each bar shows.
        const int sloupcu = 11;
        for (int i = 0; i < sloupcu; i++)
        {
            double posun = (i - 5) * 3.4;
            // An envelope value of 0 gives a 2-unit stub and 1 gives a 15-unit bar.
            double v = 2 + 13 * vyska[MelraLin.Jadro.VlnaPanelu.PasmoCarky(i)];
            var sloupec = new System.Windows.Shapes.Rectangle
            {
                Width = vodor ? 2 : v,
                Height = vodor ? v : 2,
                RadiusX = 1,
                RadiusY = 1,
                Fill = BilaPanelu
            };
            // Bars run across the panel's axis and are centred on it in either orientation.
            Canvas.SetLeft(sloupec, vodor ? cx + posun - 1 : cx - v / 2);
            Canvas.SetTop(sloupec, vodor ? cy - v / 2 : cy + posun - 1);
            VlnyPanel.Children.Add(sloupec);
        }
    }

    private void HlidejMys()
    {
        // During a drag the pointer is always over the window, so the check is skipped.
        if (tahne || !IsVisible)
        {
            return;
        }

        // Myš i okno se porovnávají v pixelech monitoru, s malým přesahem kolem okna.
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Cursor and window rectangle are both in monitor pixels, so the logical constants are
        // multiplied by the window's scale.
        if (hwnd == IntPtr.Zero || !Native.GetCursorPos(out Native.POINT kurzor) || !Native.GetWindowRect(hwnd, out Native.RECT okno))
        {
            return;
        }
        double meritko = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        double levo = okno.Left;
        double nahore = okno.Top;
        double pravo = okno.Right;
        double dole = okno.Bottom;
        if (Sbalena)
        {
            // When collapsed, only the pill counts: 22 units wide, 2 units in from the right, 44
            // units tall around the vertical centre. At scale 1.5 that is 33×66 px.
            pravo = okno.Right - OdsazeniSbalene * meritko;
            levo = pravo - SirkaSbalene * meritko;
            double stred = (okno.Top + okno.Bottom) / 2.0;
            nahore = stred - SirkaSbalene * meritko;
            dole = stred + SirkaSbalene * meritko;
        }
        double zona = ZonaNavic * meritko;
        // The margin is 3 units (4.5 px at 1.5) on each side; right and bottom bounds are
        // exclusive.
        bool uvnitr = kurzor.X >= levo - zona && kurzor.X < pravo + zona
            && kurzor.Y >= nahore - zona && kurzor.Y < dole + zona;
        // Acts only on a change, so collapse timers are not restarted every 60 ms.
        if (uvnitr == mysNad)
        {
            return;
        }
        mysNad = uvnitr;
        AktualizujSbaleni();
    }

    private void AktualizujSbaleni()
    {
        // No controller, a running drag or an unloaded window leaves the collapse state alone.
        if (o == null || tahne || !IsLoaded)
        {
            return;
        }

        // Any scheduled collapse is cancelled first and is only scheduled again at the end.
        sbalitPozdeji.Stop();

        // Při neaktivním předplatném otevře najetí pruh; po odjetí se pruh zavře se zpožděním.
        if (PredplatneNeaktivni && mysNad)
        {
            // The pill expands without animation before the popup opens.
            zavritPruh.Stop();
            if (!PruhPredplatne.IsOpen)
            {
                NastavSbaleni(false, false);
                PruhPredplatne.IsOpen = true;
            }
        }
        else if (PruhPredplatne.IsOpen && !mysNad)
        {
            // The popup is closed later by the polling timer, not here.
            zavritPruh.Start();
        }
        // The mouse, an open menu or any state other than idle keeps the window expanded.
        if (mysNad || menuOtevrene || Stav != StavListy.Klid)
        {
            NastavSbaleni(sbalit: false, animovat: true);
            return;
        }
        if (!Sbalena)
        {
            // Idle and not hovered collapses after 0.12 s; an already collapsed pill needs
            // nothing.
            sbalitPozdeji.Start();
        }
    }

    public void NastavSbaleni(bool sbalit, bool animovat)
    {
        // Barva okraje sbalené pilulky podle stavu a předplatného.
        Pilulka.BorderBrush = Stav is StavListy.Diktuje or StavListy.Nahrava or StavListy.Pauza
            ? new SolidColorBrush(Color.FromRgb(255, 59, 48))
            : (PredplatneNeaktivni ? new SolidColorBrush(Color.FromRgb(255, 176, 32)) : new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)));

        // The border colour is recomputed even when the state does not change, which lets
        // NastavPredplatne refresh only the colour.
        if (sbalit == Sbalena)
        {
            return;
        }
        Sbalena = sbalit;
        // A running expand is cancelled and the clip removed in both directions.
        CompositionTarget.Rendering -= KrokAnimace;
        animace.Reset();
        Telo.Clip = null;
        SbalenaLista.Visibility = sbalit ? Visibility.Visible : Visibility.Collapsed;
        // Hidden, not Collapsed, keeps the body's layout size, so the window does not resize when
        // it collapses.
        Telo.Visibility = sbalit ? Visibility.Hidden : Visibility.Visible;

        if (sbalit)
        {
            SkryjNajeti();

            // Kontextová nabídka u skrytého těla by neměla smysl.
            ContextMenu? m = Telo.ContextMenu;
            // An open context menu is closed when collapsing.
            if (m != null && m.IsOpen)
            {
                m.IsOpen = false;
            }
        }
        else if (animovat && !RezimPanelu)
        {
            // Only the pill expands with a clip; the first frame is drawn at once so the full body
            // never flashes.
            animace.Start();
            KrokAnimace(null, System.EventArgs.Empty);
            CompositionTarget.Rendering += KrokAnimace;
        }
    }

    // Rozbalení: ořez těla roste ze sbaleného tvaru u pravého okraje (smoothstep po DelkaAnimace).
    private void KrokAnimace(object? sender, System.EventArgs e)
    {
        // Stops when time runs out, when the window collapses again, or before layout has given
        // the body a size.
        double aktualni = Telo.ActualWidth;
        double vyskaTela = Telo.ActualHeight;
        double x = System.Math.Min(1, animace.Elapsed.TotalSeconds / DelkaAnimace);
        if (x >= 1 || Sbalena || aktualni <= 0)
        {
            CompositionTarget.Rendering -= KrokAnimace;
            animace.Reset();
            Telo.Clip = null;
            return;
        }
        // Smoothstep: t 0.5 stays 0.5, and the start and end are eased.
        double t = x * x * (3 - 2 * x);
        double cilSirka = System.Math.Min(SirkaSbalene, aktualni);
        double cilVyska = System.Math.Min(VyskaSbalene, vyskaTela);
        double aktSirka = cilSirka + (aktualni - cilSirka) * t;
        double aktVyska = cilVyska + (vyskaTela - cilVyska) * t;
        // The clip's right edge moves from 2 units inside the body to its edge. For a 30×92 body
        // at t 0 the clip is 22×44 with its left edge at 6 and top at 24.
        double vnitrni = aktualni - 2 * (1 - t);
        // The corner radius is at most half the smaller side, so the clip stays a valid pill
        // shape.
        double korner = System.Math.Min(Telo.CornerRadius.TopLeft, System.Math.Min(aktSirka, aktVyska) / 2);
        Telo.Clip = new RectangleGeometry(new Rect(vnitrni - aktSirka, (vyskaTela - aktVyska) / 2, aktSirka, aktVyska), korner, korner);
    }

    private void Menu_Closed(object sender, RoutedEventArgs e)
    {
        // Closing the menu may let the idle window collapse.
        menuOtevrene = false;
        AktualizujSbaleni();
    }

    public bool PredplatneNeaktivni { get; private set; }

    public void NastavPredplatne(bool neaktivni)
    {
        // The popup closes as soon as the subscription is active again.
        PredplatneNeaktivni = neaktivni;
        // Tečka upozorňuje na předplatné jen mimo panel nahrávání.
        TeckaPredplatne.Visibility = neaktivni && !RezimPanelu ? Visibility.Visible : Visibility.Collapsed;
        if (!neaktivni)
        {
            PruhPredplatne.IsOpen = false;
        }

        // Rozměr okna a barva okraje pilulky se přepočítají.
        Prizpusob();
        // Passing the current collapsed state changes nothing except the border colour.
        NastavSbaleni(Sbalena, animovat: false);
    }

    // Ukáže pruh předplatného; bez myši nad lištou se sám zavře.
    public void UkazPredplatne()
    {
        // Showing the popup also marks the subscription as inactive.
        if (!PredplatneNeaktivni)
        {
            NastavPredplatne(true);
        }

        NastavSbaleni(sbalit: false, animovat: true);
        PruhPredplatne.IsOpen = true;
        if (!mysNad)
        {
            // Without the mouse over the window, the polling timer closes the popup after it
            // leaves both.
            zavritPruh.Start();
        }
    }

    private void Obnovit_Click(object sender, RoutedEventArgs e)
    {
        // The popup closes before the controller is asked to renew.
        PruhPredplatne.IsOpen = false;
        o?.ObnovitPredplatne();
    }

    private void Pruh_Opened(object? sender, System.EventArgs e)
    {
        // The open popup counts as an open menu and keeps the window expanded.
        menuOtevrene = true;
        AktualizujSbaleni();
    }

    private void Pruh_Closed(object? sender, System.EventArgs e)
    {
        menuOtevrene = false;
        AktualizujSbaleni();
    }

    private (string nazev, string? klavesa, string? cas, string? org) PopisTlacitka(Button b)
    {
        // The key comes from the controller's settings, then the live preview, and otherwise none.
        MelraLin.Jadro.KlavesaVolba volba = o?.Nastaveni.Klavesa ?? KlavesaNahled ?? MelraLin.Jadro.KlavesaVolba.Vypnuto;
        string? klavesa = volba == MelraLin.Jadro.KlavesaVolba.Vypnuto ? null : MelraLin.Jadro.VirtualniKlavesy.Nazev(volba);
        // Elapsed time is shown only while recording or paused, formatted by Formaty.Delka.
        string? cas = CasNahravani != null && (Stav is StavListy.Nahrava or StavListy.Pauza)
            ? MelraLin.Jadro.Formaty.Delka(CasNahravani().TotalSeconds)
            : null;
        string? org = orgNazev;
        if (b == TlDiktovat)
        {
            // The dictate button uses the organisation slot for download progress, e.g. "Stahuji
            // model 40 %".
            return ("Diktovat", klavesa, null, stahovaniProcent is int p ? $"Stahuji model {p} %" : null);
        }
        if (b == TlNahrat)
        {
            return ("Nahrát schůzku", null, null, org);
        }
        if (b == TlVideo)
        {
            return ("Nahrát video", null, null, org);
        }
        if (b == TlStop)
        {
            return (Video ? "Zastavit video" : "Zastavit schůzku", null, cas, org);
        }
        if (b == TlPauza)
        {
            string nazev = Stav == StavListy.Pauza ? "Pokračovat v nahrávání" : (Video ? "Pozastavit video" : "Pozastavit schůzku");
            return (nazev, null, null, null);
        }
        if (b == TlZrusit)
        {
            return ("Zrušit", null, null, null);
        }
        // Any other button, including TlHotovo, is described as inserting the text.
        return ("Vložit text", klavesa, null, null);
    }

    public void UkazNajeti(Button b)
    {
        // A collapsed pill or a hidden button gets no bubble.
        if (Sbalena || !b.IsVisible)
        {
            return;
        }
        najetoNa = b;
        // Bublina vydrží, dokud myš tlačítko neopustí.
        var (nazev, klavesa, cas, org) = PopisTlacitka(b);
        // The hover bubble is created once and reused; it is separate from the text bubble.
        bublinaNajeti ??= new Bublina();
        bublinaNajeti.Ukaz(nazev, this, 3600, klavesa, cas, org, b);
    }

    public void SkryjNajeti()
    {
        najetoNa = null;
        if (bublinaNajeti?.IsVisible == true)
        {
            bublinaNajeti.Hide();
        }
    }

    // Bublina při najetí, ke čtení zvenku.
    public Bublina? BublinaNajeti => bublinaNajeti;

    // Volba z nastavení živě bez závislosti na ovladači.
    public MelraLin.Jadro.KlavesaVolba? KlavesaNahled { get; set; }

    public void UkazBublinu(string text, string klavesa, double sekund = 3.0)
    {
        // All three overloads reuse one lazily created text bubble.
        bublina ??= new Bublina();
        bublina.Ukaz(text, this, sekund, klavesa, null, null, null);
    }

    public void UkazBublinu(string text, double sekund = 3.0)
    {
        bublina ??= new Bublina();
        bublina.Ukaz(text, this, sekund);
    }

    // Bublina s tlačítky, jejichž akce dodá volající.
    public void UkazBublinu(string text, double sekund, params (string, System.Action)[] tlacitka)
    {
        bublina ??= new Bublina();
        bublina.Ukaz(text, this, sekund, tlacitka);
    }

    // Text právě viditelné bubliny, jinak null.
    public string? TextBubliny => bublina is { IsVisible: true } ? bublina.Zprava : null;

    public void SkryjBublinu()
    {
        // Hide is called only on a visible bubble; an uncreated one is left as it is.
        if (bublina?.IsVisible == true)
        {
            bublina.Hide();
        }
    }

    private void Telo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Tah za tělo; po puštění se lišta přichytí a klidová poloha se uloží.
        if (e.ClickCount != 1)
        {
            // A double click does not start a drag.
            return;
        }
        // DragMove blocks until the button is released; tahne pauses the timers for that time.
        // DragMove throws if the button is no longer pressed, and the empty catch ignores that.
        tahne = true;
        try
        {
            DragMove();
        }
        catch
        {
        }
        tahne = false;

        // Snaps to an edge; in panel mode PoTazeni saves the position itself.
        PoTazeni();
        if (!RezimPanelu)
        {
            if (podelTed is double p)
            {
                // The idle bar saves only its logical offset from the top.
                o?.UlozPoziciListy(p);
            }
        }
    }

    /// <summary>Nastaví název organizace, který se ukazuje v bublinách.</summary>
    public void NastavOrg(string? nazev)
    {
        // Null or empty becomes null, so bubbles show no organisation line.
        orgNazev = nazev is { Length: > 0 } ? nazev : null;
    }

    /// <summary>
    /// Průběh stahování modelu jako oblouk kolem tlačítka diktování (procent · 3,6°);
    /// null oblouk schová. Volá se z libovolného vlákna (průběh stahování).
    /// </summary>
    public void NastavStahovani(int? procent)
    {
        // Progress may arrive from any thread; the call is re-queued on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => NastavStahovani(procent));
            return;
        }
        stahovaniProcent = procent is int p ? System.Math.Clamp(p, 0, 100) : null;
        if (stahovaniProcent is not int pr)
        {
            StahovaniOblouk.Visibility = Visibility.Collapsed;
            StahovaniOblouk.Data = null;
        }
        else
        {
            // Oblouk ve čtverci tlačítka (24×24) od horního bodu po směru hodin.
            const double Stred = 12, Polomer = 10;
            // Draws in a 24×24 square with radius 10 around (12, 12), starting at the top.
            StahovaniOblouk.Width = StahovaniOblouk.Height = 2 * Stred;
            if (pr >= 100)
            {
                // At 100 % a full circle is drawn, because an arc whose end point equals its start
                // point draws nothing.
                StahovaniOblouk.Data = new EllipseGeometry(new Point(Stred, Stred), Polomer, Polomer);
            }
            else
            {
                // Each percent is 3.6°: 25 % gives 90°, ending at (22, 12); above 50 % the
                // large-arc flag is set.
                double uhel = pr * 3.6 * System.Math.PI / 180;
                var konec = new Point(Stred + Polomer * System.Math.Sin(uhel), Stred - Polomer * System.Math.Cos(uhel));
                var obrazec = new PathFigure { StartPoint = new Point(Stred, Stred - Polomer), IsClosed = false };
                obrazec.Segments.Add(new ArcSegment(konec, new Size(Polomer, Polomer), 0, pr > 50,
                    SweepDirection.Clockwise, true));
                StahovaniOblouk.Data = new PathGeometry(new[] { obrazec });
            }
            StahovaniOblouk.Visibility = Visibility.Visible;
        }

        // Otevřená bublina u tlačítka diktování ukáže nový stav.
        if (najetoNa == TlDiktovat)
        {
            // Redrawing the dictate button's bubble shows the new percentage.
            UkazNajeti(TlDiktovat);
        }
    }

    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        menuOtevrene = true;
        // The header depends on the recording-only mode and a stored code.
        MenuKnihovna.Header = MelraLin.Jadro.JenNahravani.Aktivni && Uloziste.Kod != null
            ? "Hovory" : "Knihovna";
        MenuKamera.IsChecked = o?.Nastaveni.KameraUVidea ?? false;
        AktualizujSbaleni();
        NaplnMenuOkno();

        // Obrazovky k nahrání videa se doplňují až teď, mezitím mohl přibýt monitor.
        // Volba je vidět jen při víc než jedné obrazovce a mimo nahrávání videa;
        // vybraná se pozná podle Screen.DeviceName.
        MenuObrazovka.Items.Clear();
        var obrazovky = ObrazovkaVidea.Seznam();
        // The screen choice is hidden with a single screen and while video is recording; a screen
        // is checked when its DeviceName matches the selected one.
        MenuObrazovka.Visibility = obrazovky.Count > 1 && o?.NahravaVideo != true
            ? Visibility.Visible : Visibility.Collapsed;
        string? vybrana = ObrazovkaVidea.Vybrana(o?.Nastaveni.ObrazovkaVidea)?.DeviceName;
        foreach (var (id, nazev, s) in obrazovky)
        {
            var polozka = new MenuItem { Header = nazev, IsCheckable = true, IsChecked = s.DeviceName == vybrana };
            polozka.Click += (_, _) => o?.VyberObrazovku(id);
            MenuObrazovka.Items.Add(polozka);
        }

        MenuOrg.Items.Clear();
        var organizace = o?.Orgy ?? new List<OrgPolozka>();
        // The organisation submenu appears only with more than one organisation; the checked one
        // matches AktivniOrgId.
        MenuOrg.Visibility = organizace.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        foreach (OrgPolozka org in organizace)
        {
            var polozka = new MenuItem { Header = org.Nazev, IsCheckable = true, IsChecked = org.Id == o?.AktivniOrgId };
            polozka.Click += (_, _) => o?.VyberOrg(org.Id);
            MenuOrg.Items.Add(polozka);
        }
        // The controller refreshes organisation data whenever the menu opens.
        o?.ObnovOrg();

        MenuDiktaty.Items.Clear();
        List<string> diktaty = o?.Nastaveni.PosledniDiktaty ?? new List<string>();
        if (diktaty.Count == 0)
        {
            // With no dictations the submenu shows a disabled placeholder.
            MenuDiktaty.Items.Add(new MenuItem { Header = "Zatím nic", IsEnabled = false });
            return;
        }
        var vsechna = new MenuItem { Header = "Kopírovat všechna" };
        // Copies all dictations separated by a blank line.
        vsechna.Click += (_, _) => o?.KopirujDiktat(string.Join(System.Environment.NewLine + System.Environment.NewLine, diktaty));
        MenuDiktaty.Items.Add(vsechna);
        MenuDiktaty.Items.Add(new Separator());
        foreach (string d in diktaty)
        {
            // Headers are limited to 60 characters plus an ellipsis; clicking copies the full
            // text.
            string nahled = d.Length > 60 ? d.Substring(0, 60) + "…" : d;
            var polozka = new MenuItem { Header = nahled };
            polozka.Click += (_, _) => o?.KopirujDiktat(d);
            MenuDiktaty.Items.Add(polozka);
        }
    }

    // Ikona položky nabídky z písma ikon.
    private TextBlock Znak(string z) => new() { Text = z, Style = (Style)FindResource("IkonaMenu") };

    private void NaplnMenuOkno()
    {
        MenuOkno.Items.Clear();
        // Výběr okna k nahrání videa; bez ovladače nebo při jiném nahrávání se skryje.
        IntPtr? aktivni = o?.OknoVidea;
        // Without a controller, or while another kind of recording runs, window selection is
        // hidden.
        if (o == null || o.NahravaJinak)
        {
            MenuOkno.Visibility = Visibility.Collapsed;
            return;
        }
        MenuOkno.Visibility = Visibility.Visible;
        List<OknoKNahrani> okna;
        try
        {
            // Listing failures are logged and leave the list empty.
            okna = SeznamOken.Seznam(true);
        }
        catch (System.Exception ex)
        {
            Uloziste.Zapis( $"video: seznam oken {ex.Message}");
            okna = new List<OknoKNahrani>();
        }

        if (aktivni != null)
        {
            var cele = new MenuItem { Header = "Celá obrazovka" };

            // Fajfka, když se nahrává celá obrazovka.
            cele.Icon = Znak(aktivni == IntPtr.Zero ? "\uE73E" : "\uE7F4");
            // The whole-screen entry appears only when OknoVidea is non-null; IntPtr.Zero means
            // the whole screen, and that glyph is also used for the active window below.
            cele.Click += (_, _) => o?.NahrajOkno(IntPtr.Zero);
            MenuOkno.Items.Add(cele);
            if (okna.Count > 0)
            {
                MenuOkno.Items.Add(new Separator());
            }
        }
        if (okna.Count == 0 && aktivni == null)
        {
            // The placeholder appears only when there is neither a whole-screen entry nor any
            // window.
            MenuOkno.Items.Add(new MenuItem { Header = "Žádné otevřené okno", IsEnabled = false });
        }
        foreach (OknoKNahrani z in okna)
        {
            var p = new MenuItem
            {
                Header = z.Nazev,
                Icon = aktivni == z.Hwnd ? (object?)Znak("\uE73E") : z.Ikona is { } i ? new System.Windows.Controls.Image { Source = i, Width = 16, Height = 16 } : null,
            };
            // Windows without an icon get no icon; the handle is copied to a local so each item's
            // click targets its own window.
            IntPtr h = z.Hwnd;
            p.Click += (_, _) => o?.NahrajOkno(h);
            MenuOkno.Items.Add(p);
        }
    }

    /// <summary>
    /// Every button and menu handler forwards to the controller and does nothing without one.
    /// </summary>
    private void Diktovat_Click(object sender, RoutedEventArgs e) => o?.DiktatTlacitkem();

    private void Nahrat_Click(object sender, RoutedEventArgs e) => o?.ZacniSchuzku();

    private void Zrusit_Click(object sender, RoutedEventArgs e) => o?.ZrusDiktat();

    private void Hotovo_Click(object sender, RoutedEventArgs e) => o?.UkonciDiktat();

    private void Pauza_Click(object sender, RoutedEventArgs e) => o?.PrepniPauzu();

    private void Stop_Click(object sender, RoutedEventArgs e) => o?.StopNahravani();

    private void Video_Click(object sender, RoutedEventArgs e) => o?.ZacniVideo();

    private void Knihovna_Click(object sender, RoutedEventArgs e) => o?.UkazKnihovnu();

    private void Nastaveni_Click(object sender, RoutedEventArgs e) => o?.UkazNastaveniKdekoli();

    private void Kamera_Click(object sender, RoutedEventArgs e) => o?.PrepniKameru(MenuKamera.IsChecked);

    private void Konec_Click(object sender, RoutedEventArgs e) => o?.Ukonci();
}
