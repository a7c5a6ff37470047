/*
 * Shows a borderless, always-on-top round window with a horizontally mirrored live picture from
 * the first colour camera found. The constructor sizes and places the window from the settings.
 * Loaded moves it onto the chosen screen and starts capture, and Closed stops it. Frames arrive
 * off the UI thread in Snimek, are copied into a shared byte buffer and drawn into a
 * WriteableBitmap on the dispatcher, with the kresli flag dropping frames while one is still
 * pending. Dragging inside the circle moves the window and dragging near its rim resizes it; both
 * write position and size back through the save callback, and failures are reported as text
 * through Chyba.
 */
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media.Imaging;
using MelraLin.Jadro;
using Ellipse = System.Windows.Shapes.Ellipse;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;

namespace MelraLin.Video;

// Plovoucí kruh se zrcadleným obrazem z kamery. Za okraj se mění velikost, jinak se dá
// přetáhnout; poloha a velikost se ukládají do nastavení.
internal sealed class KameraOkno : Window
{
    public event Action<string>? Chyba;

    /// <summary>
    /// Min and Max bound the diameter in logical units; Okraj is the width of the band inside the
    /// rim where a press starts a resize instead of a move.
    /// </summary>
    private const double Min = 120, Max = 480, Okraj = 16;
    private readonly Nastaveni nast;
    private readonly Action ulozit;
    /// <summary>
    /// Scaling X by -1 around the centre origin flips the picture horizontally, so it behaves like
    /// a mirror.
    /// </summary>
    private readonly System.Windows.Controls.Image obraz = new()
    {
        Stretch = System.Windows.Media.Stretch.UniformToFill,
        RenderTransformOrigin = new Point(0.5, 0.5),
        RenderTransform = new System.Windows.Media.ScaleTransform(-1, 1)
    };
    private readonly Ellipse ramecek = new() { Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(60, 255, 255, 255)), StrokeThickness = 2 };
    private Windows.Media.Capture.MediaCapture? kamera;
    private Windows.Media.Capture.Frames.MediaFrameReader? ctecka;
    private WriteableBitmap? bitmapa;
    /// <summary>
    /// Reused for every frame and reallocated only when the frame size changes; the capture thread
    /// writes it and the dispatcher reads it, so kresli keeps the two apart.
    /// </summary>
    private byte[] buf = [];
    /// <summary>
    /// 1 while a frame is queued or being drawn, 0 otherwise; only changed through Interlocked.
    /// </summary>
    private int kresli;
    private readonly System.Windows.Forms.Screen? obr;
    /// <summary>
    /// konec is set once in Zastav and checked by capture start and frame handling, so no work
    /// continues after closing.
    /// </summary>
    private bool konec, zmenaVelikosti;
    private Point start;
    private double startVel;

    public KameraOkno(Nastaveni n, Action uloz)
    {
        nast = n; ulozit = uloz;
        WindowStyle = System.Windows.WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; ResizeMode = System.Windows.ResizeMode.NoResize;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false;
        Title = "Ave Lišta kamera";

        // A missing size becomes 200; a stored 600 is clamped to 480.
        double d = Math.Clamp(n.KameraVelikost ?? 200, Min, Max);
        Width = Height = d;
        var pracovni = SystemParameters.WorkArea;
        Left = n.KameraX ?? pracovni.Left + 24;
        Top = n.KameraY ?? pracovni.Bottom - d - 24;
        obr = ObrazovkaVidea.Vybrana(n.ObrazovkaVidea);
        // Na té vybrané se ukládaná pozice neřeší — slouží jen pro hlavní monitor.
        if (obr?.Primary != false
            && (Left < pracovni.Left || Left + d > pracovni.Right || Top < pracovni.Top || Top + d > pracovni.Bottom))
        {
            // Fallback corner is 24 units from the left and bottom of the work area, e.g. bottom
            // 1040 and diameter 200 give Top 816.
            Left = pracovni.Left + 24;
            Top = pracovni.Bottom - d - 24;
        }

        var g = new System.Windows.Controls.Grid { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 20, 20)) };
        g.Children.Add(obraz); g.Children.Add(ramecek);
        g.Clip = new System.Windows.Media.EllipseGeometry();
        // The clip follows the actual size so the content stays a circle after every resize.
        SizeChanged += (_, _) =>
        {
            ((System.Windows.Media.EllipseGeometry)g.Clip).Center = new Point(ActualWidth / 2, ActualHeight / 2);
            ((System.Windows.Media.EllipseGeometry)g.Clip).RadiusX = ActualWidth / 2;
            ((System.Windows.Media.EllipseGeometry)g.Clip).RadiusY = ActualHeight / 2;
        };
        Content = g;

        MouseLeftButtonDown += Dolu; MouseMove += Pohyb; MouseLeftButtonUp += Nahoru;
        // Placement on another monitor needs the window handle, which exists only once the window
        // is loaded, so it runs before capture starts.
        Loaded += async (_, _) => { NaObrazovku(); await Spust(); };
        Closed += (_, _) => Zastav();
    }

    private void NaObrazovku()
    {
        // The primary monitor is already handled in the constructor, in logical units.
        if (obr == null || obr.Primary) return;
        IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var a = obr.WorkingArea;
        // A window already lying wholly inside that monitor's working area, in device pixels,
        // keeps its saved position.
        if (Native.GetWindowRect(h, out var rect) && rect.Left >= a.Left && rect.Top >= a.Top && rect.Right <= a.Right && rect.Bottom <= a.Bottom)
            return;
        // Offsets are scaled to device pixels; the flags are SWP_NOSIZE, SWP_NOZORDER and
        // SWP_NOACTIVATE, so only the position changes.
        double m = Native.Meritko(obr);
        Native.SetWindowPos(h, IntPtr.Zero, a.Left + (int)(24 * m), a.Bottom - (int)((Height + 24) * m), 0, 0,
            0x0001 | 0x0004 | 0x0010);
    }

    private bool UOkraje(Point p)
    {
        double rs = ActualWidth / 2;
        // Treats the window as square; with width 200, points more than 84 from the centre count
        // as rim.
        return (p - new Point(rs, rs)).Length > rs - Okraj;
    }

    private void Dolu(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        // The press point is kept in screen coordinates and the mouse is captured, so moves keep
        // arriving while the cursor is outside the window.
        if (UOkraje(p))
        { zmenaVelikosti = true; start = PointToScreen(p); startVel = Width; CaptureMouse(); return; }
        // DragMove returns only after the button is released, so the position saved next is the
        // final one; its exceptions are ignored.
        try { DragMove(); } catch { }
        UlozPolohu();
    }

    private void Pohyb(object s, System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        Cursor = zmenaVelikosti || UOkraje(p) ? Cursors.SizeNWSE : Cursors.SizeAll;
        if (!zmenaVelikosti) return;
        var v = PointToScreen(p) - start;
        // Táhle se ve fyzických pixelech, velikost se drží v logických.
        double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
        // The larger of the two drag components drives the diameter, e.g. start 200 and 150 px
        // right at scale 1.5 give 300.
        double u = Math.Clamp(startVel + Math.Max(v.X, v.Y) / dpi, Min, Max);
        Width = Height = u;
    }

    /// <summary>
    /// Ends only a resize; a move was already saved in Dolu.
    /// </summary>
    private void Nahoru(object s, System.Windows.Input.MouseButtonEventArgs e)
    { if (!zmenaVelikosti) return; zmenaVelikosti = false; ReleaseMouseCapture(); UlozPolohu(); }

    private void UlozPolohu()
    {
        nast.KameraX = Left; nast.KameraY = Top; nast.KameraVelikost = Width;
        try { ulozit(); } catch { }
    }

    private async Task Spust()
    {
        try
        {
            var skupiny = await Windows.Media.Capture.Frames.MediaFrameSourceGroup.FindAllAsync();
            // Takes the first group that has a colour source, preferring its preview stream.
            var vybrana = skupiny
                .Select(gr => (gr, info: gr.SourceInfos.FirstOrDefault(i =>
                    i.SourceKind == MediaFrameSourceKind.Color && i.MediaStreamType == MediaStreamType.VideoPreview)
                    ?? gr.SourceInfos.FirstOrDefault(i => i.SourceKind == MediaFrameSourceKind.Color)))
                .FirstOrDefault(x => x.info != null);
            if (vybrana.gr == null || vybrana.info == null) { Chyba?.Invoke("Kameru jsem nenašel"); return; }

            var k = new Windows.Media.Capture.MediaCapture();
            await k.InitializeAsync(new Windows.Media.Capture.MediaCaptureInitializationSettings
            {
                SourceGroup = vybrana.gr,
                SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                StreamingCaptureMode = Windows.Media.Capture.StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            });
            // The window may have closed during initialisation; the new capture is then disposed
            // rather than kept.
            if (konec) { k.Dispose(); return; }
            kamera = k;

            var zdroj = k.FrameSources[vybrana.info.Id];
            // Picks the lowest height of at least 480, then the highest frame rate, e.g. 480 at 30
            // fps beats 720 at 60 fps; Max(1u, …) avoids dividing by zero.
            var format = zdroj.SupportedFormats
                .Where(x => x.VideoFormat.Height >= 480)
                .OrderBy(x => x.VideoFormat.Height).ThenByDescending(x => (double)x.FrameRate.Numerator / Math.Max(1u, x.FrameRate.Denominator))
                .FirstOrDefault();
            // If the format cannot be set, the reader keeps the source's current format.
            if (format != null) { try { await zdroj.SetFormatAsync(format); } catch { } }

            ctecka = await k.CreateFrameReaderAsync(zdroj, MediaEncodingSubtypes.Bgra8);
            // Realtime hands over the newest frame and drops older ones.
            ctecka.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            ctecka.FrameArrived += Snimek;
            var stav = await ctecka.StartAsync();
            if (stav != MediaFrameReaderStartStatus.Success)
                Chyba?.Invoke(stav == MediaFrameReaderStartStatus.ExclusiveControlNotAvailable
                    ? "Kameru teď používá jiná aplikace" : "Kamera nejde zapnout");
        }
        catch (UnauthorizedAccessException) { Chyba?.Invoke("Povol kameru: Nastavení Windows > Ochrana osobních údajů > Kamera > Povolit desktopovým aplikacím"); }
        catch (Exception ex) { Uloziste.Zapis("kamera: " + ex); Chyba?.Invoke("Kamera nejde zapnout"); }
    }

    private void Snimek(Windows.Media.Capture.Frames.MediaFrameReader r, Windows.Media.Capture.Frames.MediaFrameArrivedEventArgs a)
    {
        using var sn = r.TryAcquireLatestFrame();
        var sb = sn?.VideoMediaFrame?.SoftwareBitmap;
        if (sb == null || konec) return;
        // Dropping the frame here means buf is never overwritten while the dispatcher still reads
        // it.
        if (Interlocked.Exchange(ref kresli, 1) == 1) return; // předchozí se ještě překresluje
        // Brings every frame to four bytes per pixel, matching the buffer size and the Bgr32
        // bitmap, which ignores alpha.
        using var o = sb.BitmapPixelFormat == BitmapPixelFormat.Bgra8 ? SoftwareBitmap.Copy(sb) : SoftwareBitmap.Convert(sb, BitmapPixelFormat.Bgra8);
        int w = o.PixelWidth, h = o.PixelHeight, bajty = w * h * 4;
        if (buf.Length != bajty) buf = new byte[bajty];
        o.CopyToBuffer(buf.AsBuffer());
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared in finally, so a failed draw does not block every later frame.
            try
            {
                if (konec) return;
                // The bitmap is recreated and reassigned only when the frame size changes.
                if (bitmapa == null || bitmapa.PixelWidth != w || bitmapa.PixelHeight != h)
                { bitmapa = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null); obraz.Source = bitmapa; }
                bitmapa.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), buf, w * 4, 0);
            }
            finally { Interlocked.Exchange(ref kresli, 0); }
        }));
    }

    private void Zastav()
    {
        if (konec) return;
        konec = true;
        // Fields are cleared first so nothing else uses the objects while they shut down.
        var r = ctecka; var k = kamera;
        ctecka = null; kamera = null;
        if (r != null) r.FrameArrived -= Snimek;
        // Čtečka i kamera se uvolňují jinde než na dispečeru vrstvy.
        _ = Task.Run(async () =>
        {
            // The reader is stopped before it is disposed, then the capture is disposed.
            try { if (r != null) { await r.StopAsync(); r.Dispose(); } } catch { }
            try { k?.Dispose(); } catch { }
        });
    }
}

/// <summary>
/// Exception whose message is the given human-readable text.
/// </summary>
internal sealed class VideoNejde(string lidsky) : Exception(lidsky);
