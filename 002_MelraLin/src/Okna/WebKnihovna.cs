/*
 * Hosts the recording library web app in a WPF window through WebView2 and connects it to Ovladac
 * and the local recordings. Spust runs on Loaded and does the startup in order: it checks the
 * runtime, prepares the profile, maps the recordings folder to a virtual host, injects the bridge
 * script and then navigates. NavigaceHotova swaps the loading text for the page and starts the 5 s
 * polling timer. A 25 s deadline, load errors, process crashes and 5xx responses all end in
 * Selhani, which raises Selhalo at most once. The page sends actions with a numeric id through
 * postMessage; Zprava checks their origin, Zpracuj carries them out, and Odpovez posts the result
 * or error back under the same id, while Udalost pushes events the other way.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelraLin.Jadro;

namespace MelraLin.Okna
{
    // Knihovna nahrávek v okně přes WebView2 (Edge). Web je tenký klient
    // existujícího API; místní nahrávky vydává jako virtuální host, most
    // propojuje web s Ovladačem. Chyba runtimu nebo načítání → událost
    // Selhalo.
    public sealed class WebKnihovna : Window
    {
        /// <summary>
        /// Set once in the static constructor, from the environment variable when that is non-empty
        /// and otherwise from the built-in address. Every origin and navigation check below is
        /// derived from it.
        /// </summary>
        public static readonly Uri Adresa;
        /// <summary>
        /// Scheme plus authority only, so the path and query are dropped. Bridge messages and
        /// completed navigations are compared against this origin.
        /// </summary>
        public static string Puvod => Adresa.GetLeftPart(UriPartial.Authority);
        /// <summary>
        /// The browser profile and cache live in a WebView2 folder beside the log, so logins and
        /// cache survive restarts until they are cleared.
        /// </summary>
        public static string SlozkaDat => Path.Combine(Path.GetDirectoryName(Uloziste.Log), "WebView2");

        /// <summary>
        /// Nacita lasts until a navigation to the origin succeeds and Ok follows it. Offline is set
        /// only by Selhani, and nothing sets the state back afterwards.
        /// </summary>
        public enum Stav { Nacita, Ok, Offline }
        /// <summary>
        /// Carries the reason and whether the cause looks network-related: true for the timeout,
        /// load errors and HTTP 5xx, false for a missing runtime, a failed start or a browser
        /// process crash.
        /// </summary>
        public event Action<string, bool> Selhalo;

        private readonly Ovladac o;
        /// <summary>
        /// Null until EnsureCoreWebView2Async completes in Spust, so the public entry points check
        /// it before use.
        /// </summary>
        private CoreWebView2 core;
        /// <summary>
        /// Latch that stops Selhani from reporting twice, for example when the timeout fires after
        /// a failed navigation has already been reported.
        /// </summary>
        private bool selhalo;
        /// <summary>
        /// Optional path for the first navigation; null opens Adresa itself.
        /// </summary>
        private readonly string cesta;
        public Stav StavWebu { get; private set; }

        /// <summary>
        /// Hidden until the first ready load so the loading text in the same grid cell shows
        /// through. Because it is added after the text, it covers the text once visible.
        /// </summary>
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 web = new() { Visibility = Visibility.Hidden };
        private readonly TextBlock nacita = new()
        {
            Text = "Načítám Knihovnu…",
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
        };
        /// <summary>
        /// Polls the fingerprint of the local recordings; it is started only after the page reports
        /// ready.
        /// </summary>
        private readonly DispatcherTimer fronta = new() { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// One-shot deadline for the first successful load. NavigaceHotova stops it on success and
        /// Selhani stops it on failure.
        /// </summary>
        private readonly DispatcherTimer limit = new() { Interval = TimeSpan.FromSeconds(25) };

        static WebKnihovna()
        {
            // An unset or empty variable falls back to the default address. A value that is not a
            // valid absolute URI makes the Uri constructor throw during type initialization.
            var adresa = Environment.GetEnvironmentVariable("FNC_WEB_KNIHOVNA");
            Adresa = new Uri(!string.IsNullOrEmpty(adresa) ? adresa : "https://app.melralin.example/knihovna?app=win");
        }

        public WebKnihovna(Ovladac o, string cesta = null)
        {
            this.o = o;
            this.cesta = cesta;
            // Needs an Okno style in the application resources; FindResource throws if it is
            // absent.
            Style = (Style)Application.Current.FindResource("Okno");
            Title = "Knihovna nahrávek";
            Width = 1120;
            Height = 720;
            MinWidth = 760;
            MinHeight = 440;
            UseLayoutRounding = true;
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 11, 11));
            // Same dark colour as the window background, so the area stays dark before the page
            // paints.
            web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 11, 11, 11);
            nacita.Foreground = (System.Windows.Media.Brush)FindResource("Sedy");
            var mrizka = new Grid();
            mrizka.Children.Add(nacita);
            mrizka.Children.Add(web);
            Content = mrizka;
            SourceInitialized += (_, _) => Knihovna.TmavyTitulek(this);
            // Spust catches its own exceptions, so this async handler lets none escape.
            Loaded += async (_, _) => await Spust();
            fronta.Tick += (_, _) => HlidejFrontu();
            // web se nenačetl do limitu → selhání, ne navždy „Načítám“
            limit.Tick += (_, _) =>
            {
                // Stopped before the check so the deadline can fire only once.
                limit.Stop();
                if (StavWebu != Stav.Ok)
                {
                    Selhani("web se nenačetl do 25 s", true);
                }
            };
            Closed += (_, _) =>
            {
                // The timers are stopped before disposal so neither tick touches a disposed
                // control.
                fronta.Stop();
                limit.Stop();
                try
                {
                    web.Dispose();
                }
                catch
                {
                    // běžící procesy WebView2 doběhnou samy při konci aplikace
                }
            };
        }

        // verze nainstalovaného WebView2 runtimu, null = není → okno se nespustí
        public static string VerzeRuntime()
        {
            // A null folder asks for the installed runtime. A missing runtime is an expected case
            // and returns null without logging; any other error is logged and also returns null.
            try
            {
                return CoreWebView2Environment.GetAvailableBrowserVersionString(null);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                return null;
            }
            catch (Exception e)
            {
                Uloziste.Zapis("web knihovna: zjištění WebView2 " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Order matters here: the latch and the Offline state are set before the event is raised,
        /// so handlers and later timer ticks already see the window as failed.
        /// </summary>
        private void Selhani(string proc, bool siti)
        {
            if (selhalo)
            {
                return;
            }
            selhalo = true;
            StavWebu = Stav.Offline;
            Uloziste.Zapis("web knihovna: nejde, ukazuji původní (" + proc + ")");
            fronta.Stop();
            limit.Stop();
            Selhalo?.Invoke(proc, siti);
        }

        private async Task Spust()
        {
            try
            {
                // Checked before creating the environment, so a missing runtime is reported as a
                // non-network failure rather than as a startup exception.
                var verze = VerzeRuntime();
                Uloziste.Zapis($"web knihovna: WebView2 runtime {verze ?? "CHYBÍ"}, {Adresa}");
                if (verze == null)
                {
                    Selhani("chybí WebView2", false);
                    return;
                }
                Directory.CreateDirectory(SlozkaDat);
                // The data folder was created just above; passing null for the browser folder uses
                // the installed runtime found by VerzeRuntime.
                var env = await CoreWebView2Environment.CreateAsync(null, SlozkaDat);
                await web.EnsureCoreWebView2Async(env);
                core = web.CoreWebView2;
                Uloziste.Zapis("web knihovna: WebView2 připraven (" + core.Environment.BrowserVersionString + ")");
                var nast = core.Settings;
                nast.IsStatusBarEnabled = false;
                // With the default dialogs off, ScriptDialogOpening fires instead, and Dialog
                // shows the app's own windows.
                nast.AreDefaultScriptDialogsEnabled = false;
                nast.AreDevToolsEnabled = true;
                nast.IsGeneralAutofillEnabled = false;
                nast.IsPasswordAutosaveEnabled = false;
                try
                {
                    // Any failure here is ignored, which only leaves the page with its default
                    // colour scheme.
                    core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;
                }
                catch
                {
                }
                // po odhlášení se profil smaže i při dalším spuštění (záloha)
                if (o.Nastaveni.WebVycistit)
                {
                    // WebVycistit is a pending wipe. The flag is cleared and saved even when
                    // clearing fails, so a failing wipe is attempted only once.
                    try
                    {
                        await core.Profile.ClearBrowsingDataAsync();
                        Uloziste.Zapis("web knihovna: data webu po odhlášení smazána");
                    }
                    catch (Exception e)
                    {
                        Uloziste.Zapis("web knihovna: mazání dat " + e.Message);
                    }
                    o.Nastaveni.WebVycistit = false;
                    o.UlozNastaveni();
                }
                Directory.CreateDirectory(Uloziste.Nahravky);
                // The page can load local recordings by relative path under this host name instead
                // of through file paths. Allow grants access from any origin the page loads.
                core.SetVirtualHostNameToFolderMapping(
                    "soubory.melralin.example", Uloziste.Nahravky,
                    CoreWebView2HostResourceAccessKind.Allow);
                // Registered before the first Navigate, so the bridge is installed in every
                // document, the first one included.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(SkriptMostu());
                core.WebMessageReceived += Zprava;
                core.NavigationStarting += NavigaceZacina;
                core.NavigationCompleted += NavigaceHotova;
                // Pop-ups never open a second WebView2 window; allowed schemes are handed to the
                // default browser instead.
                core.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    OtevriVProhlizeci(e.Uri);
                };
                core.ContainsFullScreenElementChanged += (_, _) => CelaObrazovka(core.ContainsFullScreenElement);
                core.ProcessFailed += (_, e) =>
                {
                    Uloziste.Zapis($"web knihovna: proces WebView2 spadl ({e.ProcessFailedKind}, {e.Reason})");
                    // Only an exit of the browser process is fatal. Other process failures queue a
                    // Reload that runs after this handler returns, and Reload errors are ignored.
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    {
                        Selhani("WebView2 spadl", false);
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            try
                            {
                                core?.Reload();
                            }
                            catch
                            {
                            }
                        });
                    }
                };
                core.ScriptDialogOpening += Dialog;
                core.DocumentTitleChanged += (_, _) =>
                {
                    var t = core.DocumentTitle;
                    // Empty titles and titles starting with http are skipped, which keeps the
                    // previous window title.
                    if (!string.IsNullOrWhiteSpace(t) && !t.StartsWith("http"))
                    {
                        Title = t;
                    }
                };
                // The deadline starts right before navigating, so it covers the whole first load,
                // redirects included.
                limit.Start();
                // With a path, Adresa's query is reattached: for cesta "/x" this is the origin,
                // then "/x", then the query. cesta has to start with a slash to form a valid URL.
                core.Navigate(cesta != null ? Puvod + cesta + Adresa.Query : Adresa.ToString());
            }
            catch (Exception e)
            {
                // The full exception goes to the log, while the event carries only its message.
                Uloziste.Zapis("web knihovna: start WebView2 " + e);
                Selhani("WebView2 nejde spustit: " + e.Message, false);
            }
        }

        // most: window.melraLin.zavolej(akce, data) → Promise, události
        // přicházejí jako 'melralin' na window
        private string SkriptMostu()
        {
            // Serializing yields a quoted and escaped JavaScript string literal, which the script
            // compares with location.origin.
            var puvod = JsonSerializer.Serialize(Puvod);
            // The script installs only in the top frame of the app's own origin. Ids count up from
            // 1, so 0 on the C# side never matches a pending promise. Replies resolve or reject
            // the promise stored under their id and then remove it, and messages of type udalost
            // are re-dispatched as a window CustomEvent.
            return $@"(() => {{
  if (window.top !== window || location.origin !== {puvod} || !window.chrome || !window.chrome.webview) return;
  const wv = window.chrome.webview; let n = 0; const cekaji = new Map();
  wv.addEventListener('message', (e) => {{
    const d = e.data || {{}};
    if (d.typ === 'odpoved') {{ const c = cekaji.get(d.id); if (!c) return; cekaji.delete(d.id); if (d.chyba != null) c[1](new Error(d.chyba)); else c[0](d.vysledek); }}
    else if (d.typ === 'udalost') window.dispatchEvent(new CustomEvent('melralin', {{ detail: d.detail || {{}} }}));
  }});
  window.melraLin = Object.freeze({{ app: 'win', verze: '{Uloziste.Verze}',
    zavolej: (akce, data) => new Promise((ok, chyba) => {{ const id = ++n; cekaji.set(id, [ok, chyba]); wv.postMessage({{ id, akce: String(akce), data: data || {{}} }}); }}) }});
  const tridy = () => {{ document.documentElement.classList.add('app-mac', 'app-win');
    const s = document.createElement('style');
    // Windows má systémový titulek: menu webu bez místa pro semafory Macu
    s.textContent = 'html.app-win.app-mac .side{{padding-top:18px}}';
    (document.head || document.documentElement).appendChild(s); }};
  if (document.documentElement) tridy(); else document.addEventListener('DOMContentLoaded', tridy, {{ once: true }});
}})();";
        }

        // v okně zůstává jen https web z Adresa (a about:); ostatní odkazy
        // se zruší a případně otevřou v prohlížeči.
        private void NavigaceZacina(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // A URI that does not parse as absolute is cancelled without opening anything.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
            {
                e.Cancel = true;
                return;
            }
            // Only https on exactly Adresa's host and port stays in the window. For example, http
            // on the same host or a different subdomain is cancelled and passed to
            // OtevriVProhlizeci.
            if (uri.Scheme == "about" || (uri.Scheme == "https" && uri.Authority == Adresa.Authority))
            {
                return;
            }
            e.Cancel = true;
            OtevriVProhlizeci(e.Uri);
        }

        private static void OtevriVProhlizeci(string uri)
        {
            // Only https, http and mailto are opened; anything else, such as file: or javascript:,
            // is dropped silently.
            if (uri == null || (!uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            try
            {
                // UseShellExecute lets the system's default handler open the URI.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Uloziste.Zapis("web knihovna: prohlížeč " + e.Message);
            }
        }

        private void NavigaceHotova(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The source is read from the control rather than from the event arguments; an empty
            // string stands in before initialization, so the origin test below fails.
            var adr = core?.Source ?? "";
            var http = 0;
            try
            {
                // If reading the status throws, http stays 0 and counts as below 500.
                http = e.HttpStatusCode;
            }
            catch
            {
            }
            Uloziste.Zapis($"web knihovna: načteno {adr} ({(e.IsSuccess ? "ok" : e.WebErrorStatus.ToString())}, HTTP {http})");
            if (!e.IsSuccess)
            {
                // A cancelled navigation is superseded by a redirect or a newer navigation, so it
                // is not reported.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    return; // přesměrování, jede další navigace
                }
                // The wording tells a page that had already loaded apart from one that never
                // loaded; both count as network-related.
                Selhani(StavWebu == Stav.Ok ? $"web spadl ({e.WebErrorStatus})" : $"web nejde načíst ({e.WebErrorStatus})", true);
            }
            else if (http >= 500)
            {
                // A 5xx is a failure even though the navigation itself succeeded, while 4xx pages
                // are still shown.
                Selhani($"server odpověděl {http}", true);
            }
            else if (adr.StartsWith(Puvod, StringComparison.OrdinalIgnoreCase))
            {
                StavWebu = Stav.Ok;
                limit.Stop();
                nacita.Visibility = Visibility.Collapsed;
                if (web.Visibility != Visibility.Visible)
                {
                    web.Visibility = Visibility.Visible;
                    web.Focus(); // bez toho klávesy nejdou do webové stránky
                }
                // Started only on the first ready load; later loads leave the running timer alone.
                if (!fronta.IsEnabled)
                {
                    fronta.Start();
                }
            }
        }

        // z menu okna: přejít na místo ve webu
        public void Jdi(string kam)
        {
            // Calls before the page is ready are ignored, and the script calls jdi only if the
            // page defines it.
            if (core == null || StavWebu != Stav.Ok)
            {
                return;
            }
            // kam is serialized to a JSON string literal, so quotes inside it cannot break the
            // script.
            core.ExecuteScriptAsync("typeof jdi === 'function' && jdi(" + JsonSerializer.Serialize(kam) + ")");
        }

        // z menu okna: načíst web znovu
        public void Nacti()
        {
            try
            {
                // Does nothing before initialization because core is null; reload errors are
                // ignored.
                core?.Reload();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Window style, state and resize mode are saved when full screen starts and restored when
        /// it ends.
        /// </summary>
        private bool naCelou;
        private WindowStyle predStyl;
        private WindowState predStav;
        private ResizeMode predResize;

        // celá obrazovka videa: okno převezme celý monitor
        private void CelaObrazovka(bool ano)
        {
            // A repeated notification with the same value is ignored, so the saved values are
            // never overwritten by full-screen ones.
            if (ano == naCelou)
            {
                return;
            }
            naCelou = ano;
            if (ano)
            {
                predStyl = WindowStyle;
                predStav = WindowState;
                predResize = ResizeMode;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                // už maximalizované okno nejdřív do normálu, jinak se
                // nový styl bez rámečku neprojeví na celém monitoru
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                }
                WindowState = WindowState.Maximized;
            }
            else
            {
                // Back to Normal first, then the saved style and resize mode, and the saved state
                // last, which reverses the order used on entry.
                WindowState = WindowState.Normal;
                WindowStyle = predStyl;
                ResizeMode = predResize;
                WindowState = predStav;
            }
        }

        // dialogy webu vlastními okny aplikace, s odkladem odpovědi
        private void Dialog(object s, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            // The deferral keeps the page's dialog pending until Complete. BeginInvoke shows the
            // modal window after this handler has returned.
            var odklad = e.GetDeferral();
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Splits at the first blank line into a heading and a body. For example,
                    // "Delete?\n\nCannot be undone." gives "Delete?" and "Cannot be undone.";
                    // without a blank line the body is empty.
                    var casti = e.Message.Split("\n\n", 2, StringSplitOptions.None);
                    switch (e.Kind)
                    {
                        case CoreWebView2ScriptDialogKind.Confirm:
                        case CoreWebView2ScriptDialogKind.Beforeunload:
                            // Leaving the dialog unaccepted counts as Cancel for the page;
                            // Beforeunload gets the same OK/Cancel treatment.
                            if (Potvrzeni.Zeptej(this, casti[0], casti.Length > 1 ? casti[1] : "", "OK", "Zrušit"))
                            {
                                e.Accept();
                            }
                            break;
                        case CoreWebView2ScriptDialogKind.Prompt:
                            // A null answer is treated as Cancel and is not accepted.
                            var odpoved = Vstup.Zeptej(this, e.Message, e.DefaultText);
                            if (odpoved != null)
                            {
                                e.ResultText = odpoved;
                                e.Accept();
                            }
                            break;
                        // Alerts and any other kind are accepted once the message has been shown.
                        default:
                            Vstup.Oznam(this, casti[0], casti.Length > 1 ? casti[1] : "");
                            e.Accept();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Uloziste.Zapis("web knihovna: dialog " + ex.Message);
                }
                finally
                {
                    // Runs even after an exception, so the page's dialog never stays pending.
                    odklad.Complete();
                }
            });
        }

        // událost pro web (přijde jako 'melralin' na window)
        public void Udalost(object detail)
        {
            // Events that arrive before the page is ready are dropped, not queued.
            if (core == null || StavWebu != Stav.Ok)
            {
                return;
            }
            try
            {
                // The shape matches the udalost branch of the bridge script, which unwraps detail
                // into the custom event.
                core.PostWebMessageAsJson(JsonSerializer.Serialize(new { typ = "udalost", detail }));
            }
            catch (Exception e)
            {
                Uloziste.Zapis("web knihovna: událost " + e.Message);
            }
        }

        // hlídání místních nahrávek: při změně otisku dostane web událost
        // „fronta“ a sám si seznam načte znovu
        private string otisk = "";
        private void HlidejFrontu()
        {
            // Skipped while the window is hidden or the page is not ready. Changes made meanwhile
            // still differ from the stored fingerprint and are reported on the next active tick.
            if (StavWebu != Stav.Ok || !IsVisible)
            {
                return;
            }
            var aktualni = MistniWeb.Otisk();
            if (aktualni != otisk)
            {
                // For example, a stored "" and a current value X only store X; a later change from
                // X to Y sends the fronta event.
                bool prvni = otisk.Length == 0;
                otisk = aktualni;
                if (!prvni)
                {
                    Udalost(new { typ = "fronta" });
                }
            }
        }

        /// <summary>Odhlášení v okně: odhlásit na serveru a pak smazat
        /// data webu (jinak by web dál ukazoval přihlášení).</summary>
        public async Task Odhlas()
        {
            // Without an initialized web view there is nothing to log out of or clear.
            if (core == null)
            {
                return;
            }
            try
            {
                // The logout request runs inside the page with same-origin credentials, and its
                // errors are swallowed in JavaScript. ExecuteScriptAsync returns once the script
                // has started the fetch, not when the fetch finishes.
                await core.ExecuteScriptAsync(
                    "fetch('/api/web/odhlasit',{method:'POST',credentials:'same-origin',headers:{'X-Ave':'1'}}).catch(()=>{})");
                await Task.Delay(800); // odeslání dotazu proti smazání
                // The wipe happens immediately, so the pending flag that Spust would act on at the
                // next start is cleared.
                await core.Profile.ClearBrowsingDataAsync();
                o.Nastaveni.WebVycistit = false; // smazáno hned
                o.UlozNastaveni();
                Uloziste.Zapis("web knihovna: odhlášeno, data webu smazána");
            }
            catch (Exception e)
            {
                Uloziste.Zapis("web knihovna: odhlášení " + e.Message);
            }
        }

        // --- most ---

        private sealed class ChybaMostu(string t) : Exception(t);

        /// <summary>
        /// An async void event handler, so each path catches its own exceptions and none reach the
        /// dispatcher.
        /// </summary>
        private async void Zprava(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            long id = 0;
            try
            {
                // jen zprávy z vlastního původu webu
                if (!e.Source.StartsWith(Puvod + "/", StringComparison.OrdinalIgnoreCase)
                    && e.Source != Puvod)
                {
                    Uloziste.Zapis("web knihovna: zpráva z cizího původu " + e.Source);
                    return;
                }
                // A message that is not a JSON object gets no reply.
                if (!(JsonNode.Parse(e.WebMessageAsJson) is JsonObject zprava))
                {
                    return;
                }
                // A missing id becomes 0. The reply is still sent under 0, and the script ignores
                // it because no pending promise uses that id.
                id = zprava["id"]?.GetValue<long>() ?? 0;
                var akce = zprava["akce"]?.GetValue<string>() ?? "";
                // A missing data object, or one that is not an object, becomes an empty object, so
                // the actions can read keys without null checks.
                var d = zprava["data"] as JsonObject ?? new JsonObject();
                object vysledek;
                try
                {
                    // The await resumes on the UI thread, so the actions may touch the window, the
                    // clipboard and the controller.
                    vysledek = await Zpracuj(akce, d);
                }
                catch (ChybaMostu cm)
                {
                    // ChybaMostu messages are meant for the page and are not logged. Other
                    // exceptions are logged with their stack trace, and their message is sent as
                    // well.
                    Odpovez(id, null, cm.Message);
                    return;
                }
                catch (Exception ex)
                {
                    Uloziste.Zapis($"web knihovna: most {akce}: {ex}");
                    Odpovez(id, null, ex.Message);
                    return;
                }
                Odpovez(id, vysledek, null);
            }
            catch (Exception ex)
            {
                Uloziste.Zapis("web knihovna: zpráva " + ex);
                // A reply is sent only if the id had been read; a message that failed to parse has
                // no id to answer.
                if (id != 0)
                {
                    Odpovez(id, null, "chyba");
                }
            }
        }

        private void Odpovez(long id, object vysledek, string chyba)
        {
            try
            {
                // The unused one of vysledek and chyba is serialized as null; the script rejects
                // the promise whenever chyba is not null.
                core?.PostWebMessageAsJson(JsonSerializer.Serialize(
                    new { typ = "odpoved", id, vysledek, chyba }));
            }
            catch (Exception e)
            {
                Uloziste.Zapis("web knihovna: odpověď " + e.Message);
            }
        }

        /// <summary>
        /// S returns null when the key is missing or does not hold a string; a number 5 under "id",
        /// for example, gives null.
        /// </summary>
        private static string S(JsonObject d, string k) =>
            d[k] is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;
        /// <summary>
        /// B is true only for a JSON true. A missing key, a non-boolean value or the string "true"
        /// give false.
        /// </summary>
        private static bool B(JsonObject d, string k) =>
            d[k] is JsonValue v && v.TryGetValue<bool>(out var x) && x;

        /// <summary>
        /// Each action's return value becomes vysledek in the reply; throwing ChybaMostu rejects
        /// the page's promise with its message.
        /// </summary>
        private async Task<object> Zpracuj(string akce, JsonObject d)
        {
            switch (akce)
            {
                case "info":
                    return new Dictionary<string, object>
                    {
                        ["verze"] = Uloziste.Verze,
                        ["org"] = o.Nastaveni.AktivniOrg ?? "",
                        ["predplatne_neaktivni"] = Predplatne.Neaktivni,
                        ["nastaveni"] = true,
                        ["system"] = "windows",
                    };
                case "predani":
                {
                    // A null code is logged and turned into a rejection, so the page never
                    // receives an empty code.
                    var kod = await o.Server.WebPredani();
                    Uloziste.Zapis("web knihovna: předání přihlášení " + (kod != null ? "ok" : "nepřišlo"));
                    if (kod == null)
                    {
                        throw new ChybaMostu("kód nepřišel");
                    }
                    return new { kod };
                }
                case "org":
                    o.VyberOrgZWebu(S(d, "id") ?? "");
                    return true;
                case "mistni":
                    otisk = MistniWeb.Otisk(); // od teď se hlídají změny proti tomuto stavu
                    return MistniWeb.Seznam(o);
                case "detail":
                {
                    // Najdi throws ChybaMostu when lid is missing, is not a string or matches no
                    // local recording.
                    var n = Najdi(d);
                    return new
                    {
                        nazev = n.Nazev,
                        titulky = "",
                        prepis = n.Prepis() ?? "",
                        prepisPrilozitelny = n.Prepis() != null,
                    };
                }
                case "vlna":
                {
                    var n = Najdi(d);
                    // The waveform is computed on a pool thread, and the await brings the result
                    // back to the UI thread.
                    var v = await Task.Run(() => n.Vlna());
                    // Speaker values are cast to int for the JSON array. Missing speakers give an
                    // empty array, and a missing waveform returns null.
                    return v == null ? null : new { hodnoty = v.Hodnoty, mluvci = v.Mluvci?.Select(x => (int)x).ToArray() ?? [], delka = v.Delka };
                }
                case "finder":
                    // Without lid, Explorer opens the recordings folder. With lid, it selects the
                    // played file when that file exists and the recording path otherwise.
                    if (!d.ContainsKey("lid"))
                    {
                        // složka, kam appka sama zapisuje (místní nahrávky)
                        Directory.CreateDirectory(Uloziste.Nahravky);
                        Process.Start(new ProcessStartInfo("explorer.exe")
                        {
                            UseShellExecute = false,
                            Arguments = "\"" + Uloziste.Nahravky + "\"",
                        });
                    }
                    else
                    {
                        var n = Najdi(d);
                        var zvuk = n.Prehravany is { } p && File.Exists(p) ? p : n.Cesta;
                        Process.Start(new ProcessStartInfo("explorer.exe")
                        {
                            UseShellExecute = false,
                            Arguments = "/select,\"" + zvuk + "\"",
                        });
                    }
                    return true;
                case "kopirovatZvuk":
                {
                    var nazev = S(d, "nazev") ?? "Nahrávka";
                    string kopie;
                    // A local recording is copied under the requested name, while a server
                    // recording is downloaded into a temporary folder.
                    if (d.ContainsKey("lid"))
                    {
                        var n = Najdi(d);
                        if (n.Druh == "video" || n.Prehravany is not { } z || !File.Exists(z))
                        {
                            throw new ChybaMostu("zvuk v počítači není");
                        }
                        kopie = MistniWeb.Pojmenovany(z, nazev, n.Id);
                    }
                    else
                    {
                        kopie = await StahniZvuk(S(d, "kdo") ?? "", S(d, "id") ?? "", S(d, "org"), nazev);
                    }
                    // The clipboard holds a file drop list, so pasting in Explorer copies the file
                    // itself.
                    System.Windows.Clipboard.SetFileDropList(new StringCollection { kopie });
                    return true;
                }
                case "odeslat":
                {
                    var n = Najdi(d);
                    // For videos the path goes in the first argument; for other kinds it goes in
                    // the second.
                    o.OdesliZnovu(n.Druh == "video" ? n.Cesta : null, n.Druh == "video" ? null : n.Cesta);
                    return true;
                }
                case "prejmenovat":
                {
                    // After cleaning, an empty name means the custom name file is deleted rather
                    // than written.
                    var nazev = NazvyNahravek.Ocisti(S(d, "nazev"));
                    MistniWeb.Nahravka n;
                    // With klic, every recording is searched by its keys, and a missing match
                    // returns false instead of throwing.
                    if (S(d, "klic") is { } klic)
                    {
                        n = MistniWeb.Vse().FirstOrDefault(x => x.Klice.Contains(klic));
                        if (n == null)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        n = Najdi(d);
                    }
                    // prázdný = smazat vlastní název
                    if (nazev.Length == 0)
                    {
                        try
                        {
                            File.Delete(n.SouborNazvu);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        NazvyNahravek.Uloz(n.SouborNazvu, nazev);
                    }
                    // The server is renamed only for sent videos with a non-empty name, and only
                    // when the page did not ask for a local change.
                    if (!B(d, "jenMistni") && n.Druh == "video" && nazev.Length > 0 && n.Odeslano)
                    {
                        o.Server.Prejmenuj(n.Id, "video", nazev);
                    }
                    return true;
                }
                case "smazat":
                {
                    var n = Najdi(d);
                    // Refused while the recording is unfinished or Ovladac is currently recording
                    // to its path.
                    if (n.Rozpracovana || o.Nahrava(n.Cesta))
                    {
                        throw new ChybaMostu("nahrává se");
                    }
                    // The move runs on a pool thread so large files do not block the window.
                    await Task.Run(() => MistniWeb.DoKose(n));
                    Uloziste.Zapis("web knihovna: " + n.Id + " do Koše");
                    return true;
                }
                case "nastaveni":
                    // nový web nese vlastní panel; jinak staré okno
                    if (await NovyWeb())
                    {
                        return o.NastaveniData();
                    }
                    o.UkazNastaveni();
                    return true;
                case "nastavit":
                    // A null result from NastavZWebu becomes a rejection with a fixed message.
                    return o.NastavZWebu(d) ?? throw new ChybaMostu("neznámý klíč nebo hodnota");
                case "uvolnitMisto":
                    return new Dictionary<string, object> { ["hlaska"] = await o.UvolnitMisto() };
                case "slovnik":
                    o.UkazNastaveni();
                    return true;
                case "zavritNastaveni":
                    return true; // nastavení je vlastní sekce webu, nejde nikam zavřít
                case "pruvodce":
                    o.UkazPruvodce();
                    return true;
                case "odhlasit":
                    Uloziste.Zapis("web knihovna: odhlásit z webu");
                    // The controller logs out first, and the settings window is shown afterwards.
                    await o.Odhlasit();
                    o.UkazNastaveni();
                    return true;
                default:
                    // Any action without a case, the empty string included, is rejected.
                    throw new ChybaMostu("neznámá akce");
            }
        }

        // nový web má funkci webNastaveni; bez ní staré okno nastavení
        private async Task<bool> NovyWeb()
        {
            try
            {
                // ExecuteScriptAsync returns the result as JSON, so a boolean true arrives as the
                // string "true". A script error or a missing core gives false.
                return core != null
                    && await core.ExecuteScriptAsync("typeof webNastaveni === 'function'") == "true";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps the lookup so a missing recording becomes a page-visible rejection instead of a
        /// logged error.
        /// </summary>
        private static MistniWeb.Nahravka Najdi(JsonObject d) =>
            MistniWeb.Najdi(S(d, "lid")) ?? throw new ChybaMostu("nahrávka v počítači není");

        // zvuk nahrávky ze serveru do dočasné složky, v org zvolené webem
        private async Task<string> StahniZvuk(string kdo, string id, string org, string nazev)
        {
            // Both ids may contain only letters, digits, underscore and hyphen, with lengths of 2
            // to 32 and 6 to 80, before they are used in a path or a request.
            if (!Regex.IsMatch(kdo, "^[0-9A-Za-z_-]{2,32}$") || !Regex.IsMatch(id, "^[0-9A-Za-z_-]{6,80}$"))
            {
                throw new ChybaMostu("špatná nahrávka");
            }
            // The folder for each id is emptied first so an older download of the same id is
            // replaced; a missing folder throws and is ignored.
            var slozka = Path.Combine(Path.GetTempPath(), "melralin-sdileni", "server-" + id);
            try
            {
                Directory.Delete(slozka, true);
            }
            catch
            {
            }
            Directory.CreateDirectory(slozka);
            // The file name comes from MistniWeb.JmenoSouboru applied to the requested name, with
            // .m4a added.
            var cil = Path.Combine(slozka, MistniWeb.JmenoSouboru(nazev) + ".m4a");
            bool ok;
            // The OrgNahravky scope lasts only for the download. An empty org is passed as null.
            using (OrgNahravky.Pro(string.IsNullOrEmpty(org) ? null : org))
            {
                ok = await o.Server.StahniOrgZvuk(kdo, id, cil);
            }
            if (!ok)
            {
                // A failed download becomes a rejection, so the clipboard is never set to a
                // missing file.
                throw new ChybaMostu("zvuk nejde stáhnout");
            }
            return cil;
        }
    }
}
