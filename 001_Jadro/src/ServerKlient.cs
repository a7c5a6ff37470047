/*
 * Wraps a shared HttpClient for every call this client makes to its server: each method builds a
 * request, sends it and turns the raw status and body into a small result. Dotaz attaches the
 * common headers, and Posli sends the request under a per-call time limit, folding network errors,
 * timeouts and cancellation into a null status. Stahni is the separate path for downloads, which
 * streams the body to disk. The static Klient value and the token delegate are read on every
 * request, so changes to them take effect on the next call. The subscription state held by
 * Predplatne is updated as responses arrive.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MelraLin.Jadro;

/// <summary>
/// Volání serveru: pošle požadavek a vrátí (status, tělo); přeložení
/// výsledku je na volajícím. Každý další server fetch jde taky sem (`Posli`).
/// </summary>
public sealed class ServerKlient : IServerOdesilani
{
    /// <summary>
    /// Used only when the HttpClient passed in has no BaseAddress; every request path in this class
    /// is relative and resolves against whichever base address ends up set.
    /// </summary>
    public static readonly Uri Adresa = new("https://lista.example/");

    /// <summary>
    /// Označení klienta pro všechny požadavky na server (hlavička X-Ave-Klient).
    /// Bez něj se neposílá.
    /// </summary>
    public static string? Klient;

    /// <summary>
    /// The constructor changes this client's BaseAddress and Timeout, so any other code sharing the
    /// same HttpClient instance sees those settings too.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Called once per request in Dotaz rather than stored, so a token that changes after login or
    /// logout is used from the next call on.
    /// </summary>
    private readonly Func<string> token;

    public ServerKlient(HttpClient http, Func<string> token)
    {
        this.http = http;
        // HttpClient rejects changes to BaseAddress and Timeout once it has started sending, so
        // the instance handed in must not have been used yet.
        if (http.BaseAddress == null) http.BaseAddress = Adresa;
        // Limit si hlídá každé volání samo (CancelAfter).
        http.Timeout = Timeout.InfiniteTimeSpan;
        this.token = token;
    }

    /// <summary>
    /// Builds every authenticated request, so all of them carry the same client header, bearer
    /// token and AktivniOrg.Pridej step. PoslatKod and OverEmailovyKod build their requests without
    /// it and so send none of these.
    /// </summary>
    private HttpRequestMessage Dotaz(HttpMethod m, string cesta, string? tok = null)
    {
        var r = new HttpRequestMessage(m, cesta);
        if (Klient != null)
        { r.Headers.TryAddWithoutValidation("X-Ave-Klient", Klient); }
        // An explicit tok takes priority over the stored token. OverKod passes the code under test
        // here, and Odhlasit can pass another session's token. An empty result means no
        // Authorization header is added.
        var t = tok ?? token();
        if (!string.IsNullOrEmpty(t))
        { r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t); }
        AktivniOrg.Pridej(r);
        return r;
    }

    /// <summary>
    /// A null body is serialized as an empty anonymous object, so the server receives "{}" rather
    /// than "null". Without an explicit limit, the call gets 20 s.
    /// </summary>
    public async Task<(HttpStatusCode? Status, string Telo)> PostJson(
        string cesta, object? telo, TimeSpan? limit = null, CancellationToken ct = default)
    {
        var r = Dotaz(HttpMethod.Post, cesta);
        r.Content = new StringContent(
            JsonSerializer.Serialize(telo ?? new { }), Encoding.UTF8, "application/json");
        return await Posli(r, limit ?? TimeSpan.FromSeconds(20), ct);
    }

    public async Task<(HttpStatusCode? Status, StavOrg? Stav)> Org(
        CancellationToken ct = default)
    {
        // The status is returned even when parsing is skipped, so a caller can tell 401 or 403
        // (status set, Stav null) from no response at all (both null).
        var (s, t) = await Posli(Dotaz(HttpMethod.Get, "api/org"), TimeSpan.FromSeconds(20), ct);
        return (s, s == HttpStatusCode.OK ? ParsovaniOrg.Stav(t) : null);
    }

    public async Task<List<NahravkaOrg>?> OrgNahravky(CancellationToken ct = default)
    {
        var (s, t) = await Posli(Dotaz(HttpMethod.Get, "api/org/nahravky"),
                                    TimeSpan.FromSeconds(30), ct);
        return s == HttpStatusCode.OK ? ParsovaniOrg.Nahravky(t) : null;
    }

    public async Task<Dictionary<string, string>?> OrgMoje(CancellationToken ct = default)
    {
        var (s, t) = await Posli(Dotaz(HttpMethod.Get, "api/org/moje"), TimeSpan.FromSeconds(20), ct);
        return s == HttpStatusCode.OK ? ParsovaniOrg.Moje(t) : null;
    }

    public async Task<StavOrg?> OrgSdilet(bool sdilet, CancellationToken ct = default)
    {
        var (s, t) = await PostJson("api/org/sdilet-s-adminy", new { sdilet }, TimeSpan.FromSeconds(20), ct);
        return s == HttpStatusCode.OK ? ParsovaniOrg.Stav(t) : null;
    }

    public async Task<string?> OrgPresun(string klic, string org, CancellationToken ct = default)
    {
        // The key is split at the first slash only: "audio/ab/c" gives typ "audio" and id "ab/c".
        // A key with no slash returns an error text without sending a request.
        var p = klic.Split('/', 2);
        if (p.Length != 2) return "Špatná nahrávka";
        var (s, t) = await PostJson("api/org/presun",
                                      new { typ = p[0], id = p[1], org }, TimeSpan.FromSeconds(20), ct);
        if (s == HttpStatusCode.OK) return null;
        if (s == null) return "Server nejde zastihnout";
        try
        {
            using var d = JsonDocument.Parse(t);
            // The server's "chyba" text is returned with its first letter capitalized, e.g.
            // "nemáte právo" becomes "Nemáte právo". A body that is not JSON, or one with no such
            // text, falls through.
            if (d.RootElement.TryGetProperty("chyba", out var ch) && ch.GetString() is { Length: > 0 } cs)
                return char.ToUpper(cs[0]) + cs[1..];
        }
        catch (JsonException) { }
        // The status is known to be non-null and not OK here, e.g. 403 gives "Chyba 403".
        return $"Chyba {(int)s}";
    }

    public async Task<StavSdileni?> OrgSdileni(string typ, string id, string? kdo, CancellationToken ct = default)
    {
        // Each value is escaped so that characters such as & or = cannot break the query. The kdo
        // parameter is added only when it is non-null.
        var (s, t) = await Posli(Dotaz(HttpMethod.Get,
            $"api/org/sdileni?typ={Uri.EscapeDataString(typ)}&id={Uri.EscapeDataString(id)}" +
            (kdo != null ? $"&kdo={Uri.EscapeDataString(kdo)}" : "")), TimeSpan.FromSeconds(20), ct);
        return s == HttpStatusCode.OK ? ParsovaniOrg.Sdileni(t) : null;
    }

    /// <summary>Nastaví jedné nahrávce, komu je vidět. Při chybě je stav null
    /// a druhá složka drží <em>proč</em>.</summary>
    public async Task<(StavSdileni? Stav, string? Chyba)> OrgSdilej(
        string typ, string id, string? kdo, List<string> lide, CancellationToken ct = default)
    {
        // Two anonymous shapes are used so that a null kdo is left out of the JSON entirely
        // instead of being sent as "kdo": null.
        object poslat = kdo == null ? new { typ, id, pro = lide } : new { typ, id, kdo, pro = lide };
        var (s, t) = await PostJson("api/org/sdileni", poslat, TimeSpan.FromSeconds(20), ct);
        // A 200 whose body Sdileni cannot parse is not treated as success. It falls through to the
        // error parsing and can end as "Chyba 200".
        if (s == HttpStatusCode.OK) { var st = ParsovaniOrg.Sdileni(t); if (st is not null) return (st, null); }
        if (s == null) return (null, "Server nejde zastihnout");
        try
        {
            using var d = JsonDocument.Parse(t);
            if (d.RootElement.TryGetProperty("chyba", out var ch) && ch.GetString() is { Length: > 0 } cs)
                return (null, char.ToUpper(cs[0]) + cs[1..]);
        }
        catch (JsonException) { }
        return (null, $"Chyba {(int)s}");
    }

    public async Task<NahravkaOrg?> OrgNahravka(
        string typ, string kdo, string id, CancellationToken ct = default)
    {
        // Each path segment is escaped separately, so a slash inside typ, kdo or id stays inside
        // its own segment instead of adding another one.
        var (s, t) = await Posli(Dotaz(HttpMethod.Get,
            $"api/org/nahravka/{Uri.EscapeDataString(typ)}/{Uri.EscapeDataString(kdo)}/{Uri.EscapeDataString(id)}"), TimeSpan.FromSeconds(30), ct);
        return s == HttpStatusCode.OK ? ParsovaniOrg.Detail(t) : null;
    }

    /// <summary>
    /// <paramref name="limit"/> (<c>CancelAfter</c>) je strop celého dotazu;
    /// překročení se hlásí stejně jako nedostupná síť: (null, "").
    /// </summary>
    private async Task<(HttpStatusCode? Status, string Telo)> Posli(
        HttpRequestMessage r, TimeSpan limit, CancellationToken ct)
    {
        // The linked source fires on either the caller's token or the limit. Both end in the same
        // catch, so the caller cannot tell a timeout from its own cancellation.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(limit);
        try
        {
            // Without ResponseHeadersRead, SendAsync reads the whole body into memory, so the
            // limit covers both the upload and reading the full response.
            using var m = await http.SendAsync(r, cts.Token);
            var tt = await m.Content.ReadAsStringAsync(cts.Token);
            // Platnost z výsledku každého požadavku.
            if (Predplatne.Je402(m.StatusCode)) Predplatne.Nastav(true);
            return (m.StatusCode, tt);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or OperationCanceledException or IOException)
        { return (null, ""); }
    }

    /// <summary>
    /// Maps a status to a coarse result: 401 and 403 both become NeplatnyKod. A status that
    /// Predplatne.Je402 accepts becomes PredplatneNeaktivni. Every other status, and no response,
    /// becomes Chyba unless Je402 accepts it.
    /// </summary>
    private static VysledekVolani Vysledek(HttpStatusCode? k)
        => k switch
        {
            HttpStatusCode.OK => VysledekVolani.Ok,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                => VysledekVolani.NeplatnyKod,
            _ when Predplatne.Je402(k) => VysledekVolani.PredplatneNeaktivni,
            _ => VysledekVolani.Chyba
        };

    /// <summary>Jen u úspěšných odpovědí: předplatné platí.</summary>
    private static void PredplatneOk(HttpStatusCode? k)
    {
        // Failed or missing responses leave the flag untouched, so one network drop does not hide
        // an earlier subscription report.
        if (k == HttpStatusCode.OK) Predplatne.Nastav(false);
    }

    /// <summary>Stav předplatného z odpovědi na <c>api/ja</c>. Jen u úspěšné
    /// odpovědi, jinak drží co bylo.</summary>
    private static void PredplatneZJa(HttpStatusCode? k, string t)
    {
        // The subscription value is applied only when ZJa finds one. JenNahravani is set only when
        // its ZJa reports a value, so a response without that information never clears what was
        // stored earlier.
        if (k != HttpStatusCode.OK) return;
        if (Predplatne.ZJa(t) is { } a) Predplatne.Nastav(a);
        var (je, jeKdo) = JenNahravani.ZJa(t);
        if (je) JenNahravani.Nastav(jeKdo);
    }

    public async Task<(VysledekVolani, string? Kdo)> OverKod(string kod, CancellationToken ct = default)
    {
        // The code is sent as the bearer token in place of the stored one, so this checks a
        // candidate code before it is saved. The name is parsed only when the result is Ok.
        var (k, t) = await Posli(Dotaz(HttpMethod.Get, "api/ja", kod), TimeSpan.FromSeconds(15), ct);
        PredplatneZJa(k, t);
        var v = Vysledek(k);
        return (v, v == VysledekVolani.Ok ? Parsovani.Kdo(t) : null);
    }

    public async Task<(string? Jmeno, string? Projekt)?> Ja(CancellationToken ct = default)
    {
        // Uses the same endpoint as OverKod but with the stored token, and also refreshes the
        // subscription and JenNahravani state.
        var (k, t) = await Posli(Dotaz(HttpMethod.Get, "api/ja"), TimeSpan.FromSeconds(15), ct);
        PredplatneZJa(k, t);
        return k == HttpStatusCode.OK ? Parsovani.Ja(t) : null;
    }

    public async Task<VysledekVolani> Prejmenuj(
        string id, string druh, string nazev, CancellationToken ct = default)
    {
        // The name is cleaned first. If nothing is left, the method returns Chyba without sending
        // any request.
        nazev = NazvyNahravek.Ocisti(nazev);
        if (nazev.Length == 0) return VysledekVolani.Chyba;
        var ok = false;
        var idProjektu = id;

        // Video jméno žije ve dvou místech: v projektu (jako záznam) a
        // v názvu toho jednoho video-souboru.
        if (druh == "video")
        {
            var idVidea = NazvyNahravek.IdVidea(id);
            // The project entry for a video is keyed by "video-" plus the id from IdVidea, not by
            // the id that was passed in.
            idProjektu = "video-" + idVidea;
            var (kv, _) = await Posli(Dotaz(HttpMethod.Post,
                "api/video/" + Uri.EscapeDataString(idVidea) + "/nazev?nazev=" + Uri.EscapeDataString(nazev)), TimeSpan.FromSeconds(20), ct);
            // A 401 stops the rename before the project step. Any other failure goes on to try the
            // project entry.
            if (kv == HttpStatusCode.Unauthorized) return VysledekVolani.NeplatnyKod;
            ok |= kv == HttpStatusCode.OK;
        }

        // If Ja fails, the project step is skipped and the result depends only on the video
        // rename. A project named "fnc" is also skipped.
        var ja = await Ja(ct);
        if (ja is { } o && o.Projekt != "fnc")
        {
            var r = Dotaz(HttpMethod.Post, "api/projekt/nazev/" +
                                     Uri.EscapeDataString(o.Jmeno) + "/" +
                                     Uri.EscapeDataString(idProjektu));
            r.Content = new StringContent(JsonSerializer.Serialize(new { nazev }),
                                          Encoding.UTF8, "application/json");
            var (k, _) = await Posli(r, TimeSpan.FromSeconds(20), ct);
            ok |= k == HttpStatusCode.OK; // chybějící projekt je v pořádku
        }
        // Succeeds if either step did: a video renamed in its file but missing from the project
        // still returns Ok, while a non-video whose project step fails returns Chyba.
        return ok ? VysledekVolani.Ok : VysledekVolani.Chyba;
    }

    public async Task<VysledekVolani> PoslatKod(string email, string? pozvanka = null, CancellationToken ct = default)
    {
        // The invitation is sent only when it has non-whitespace content. The email and the
        // invitation are both trimmed.
        object body = !string.IsNullOrWhiteSpace(pozvanka)
            ? new { email = email.Trim(), pozvanka = pozvanka.Trim() }
            : new { email = email.Trim() };
        // Built directly rather than through Dotaz, so the request carries no client header, no
        // bearer token and no AktivniOrg.Pridej step.
        var r = new HttpRequestMessage(HttpMethod.Post, "api/prihlaseni/kod")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        var (s, t) = await Posli(r, TimeSpan.FromSeconds(20), ct);
        if (s != HttpStatusCode.OK) return VysledekVolani.Chyba;
        // A 200 can still report a rejected invitation, which is returned as NeplatnyKod rather
        // than Ok.
        return Parsovani.PozvankaNeplatna(t) ? VysledekVolani.NeplatnyKod : VysledekVolani.Ok;
    }

    public async Task<(VysledekVolani, Prihlaseni?)> OverEmailovyKod(string email, string kod, CancellationToken ct = default)
    {
        var r = new HttpRequestMessage(HttpMethod.Post, "api/prihlaseni/over")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { email = email.Trim(), kod = kod.Trim() }),
                                        Encoding.UTF8, "application/json")
        };
        var (s, t) = await Posli(r, TimeSpan.FromSeconds(20), ct);
        // A 401 or 403 gives NeplatnyKod with no data. A 200 whose body PrihlaseniEmailem cannot
        // parse is returned as Chyba.
        var v = Vysledek(s);
        if (v != VysledekVolani.Ok) return (v, null);
        var vysledek = Parsovani.PrihlaseniEmailem(t);
        return vysledek == null ? (VysledekVolani.Chyba, null) : (VysledekVolani.Ok, vysledek);
    }

    public async Task<VysledekVolani> Odhlasit(string? tok = null, CancellationToken ct = default)
    {
        // Passing tok logs out that token instead of the stored one. The result only maps the
        // status, so no response gives Chyba.
        var r = Dotaz(HttpMethod.Post, "api/odhlasit", tok);
        var (s, _) = await Posli(r, TimeSpan.FromSeconds(15), ct);
        return Vysledek(s);
    }

    /// <summary>Bez kódu si vyžádá potvrzovací kód (vrátí e-mail, kam šel),
    /// s kódem účet smaže.</summary>
    public async Task<VysledekSmazani> SmazatUcet(string? kod = null, CancellationToken ct = default)
    {
        // Two phases share one endpoint. With no code, the server is asked to send a confirmation
        // code. With a code, the server is asked to delete the account.
        var body = string.IsNullOrEmpty(kod) ? (object)new { } : new { kod = kod.Trim() };
        var (s, t) = await PostJson("api/ucet/smazat", body, TimeSpan.FromSeconds(30), ct);
        if (s == null) return new VysledekSmazani(false, null, "Server nedostupný", false);
        if (s == HttpStatusCode.OK)
        {
            // In the first phase, the target email is taken from the body when it is a JSON
            // string. A missing or malformed value still counts as success, with a null email.
            if (string.IsNullOrEmpty(kod))
            {
                string? email = null;
                try
                {
                    using var d = JsonDocument.Parse(t);
                    if (d.RootElement.TryGetProperty("email", out var e) && e.ValueKind == JsonValueKind.String)
                        email = e.GetString();
                }
                catch (JsonException) { }
                return new VysledekSmazani(true, email, null, false);
            }
            return new VysledekSmazani(true, null, null, false);
        }
        // The message is chosen in order: the server's "chyba" text, then "Kód neplatí" for 401,
        // then "Chyba N", e.g. "Chyba 500".
        var hlaseni = TextChyby(t) ?? (s == HttpStatusCode.Unauthorized ? "Kód neplatí" : $"Chyba {(int)s}");
        // The last flag is set only for a 401 in the second phase, meaning the confirmation code
        // was rejected. A 401 with no code leaves it false.
        return new VysledekSmazani(false, null, hlaseni, s == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(kod));
    }

    /// <summary>Hláška <c>chyba</c> z těla odpovědi, s velkým prvním písmenem.</summary>
    public static string? TextChyby(string t)
    {
        try
        {
            using var d = JsonDocument.Parse(t);
            // Returns null for non-JSON, a non-object root, a non-string "chyba", or text that is
            // only whitespace. Otherwise the text is trimmed and its first letter capitalized,
            // e.g. "  kód vypršel" gives "Kód vypršel".
            if (d.RootElement.ValueKind == JsonValueKind.Object
                && d.RootElement.TryGetProperty("chyba", out var ch) && ch.ValueKind == JsonValueKind.String
                && ch.GetString()?.Trim() is { Length: > 0 } s)
                return char.ToUpper(s[0]) + s[1..];
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Diktát: pošle WAV a vrátí přepsaný text.
    /// </summary>
    public async Task<string?> Diktat(byte[] wav, double delkaSekund, CancellationToken ct = default)
    {
        var r = Dotaz(HttpMethod.Post, "api/diktat");
        r.Content = new ByteArrayContent(wav);
        r.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        // The limit is 8 s plus half the recording length, capped at 60 s. For example, 20 s of
        // audio gives 18 s, and anything from 104 s upward gives 60 s.
        var limit = TimeSpan.FromSeconds(Math.Min(60, 8 + delkaSekund / 2));
        var (s, t) = await Posli(r, limit, ct);
        // Only a 200 clears the subscription flag. A 402 has already set it inside Posli.
        PredplatneOk(s);
        return s == HttpStatusCode.OK ? Parsovani.Diktat(t) : null;
    }

    /// <summary>Audio nahrávky na server (PUT).</summary>
    public async Task<VysledekVolani> NahrajZvuk(
        string id, string soubor, string typ, CancellationToken ct = default)
    {
        // File.OpenRead runs outside Posli's catch, so a missing or locked file throws to the
        // caller instead of returning a result. The stream stays open until Posli has returned.
        await using var f = File.OpenRead(soubor);
        var r = Dotaz(HttpMethod.Put, $"api/nahravka/{Uri.EscapeDataString(id)}/zvuk");
        r.Content = new StreamContent(f);
        r.Content.Headers.ContentType = new MediaTypeHeaderValue(typ);
        var (s, _) = await Posli(r, TimeSpan.FromMinutes(10), ct);
        PredplatneOk(s);
        return Vysledek(s);
    }

    /// <summary>
    /// Přepis nahrávky na server (PUT).
    /// </summary>
    public async Task<VysledekVolani> NahrajZaznam(
        string id, ZaznamNahravky zaznam, CancellationToken ct = default)
    {
        // The whole transcript is serialized into the body up front. The 2-minute limit covers
        // sending it.
        var r = Dotaz(HttpMethod.Put, $"api/nahravka/{Uri.EscapeDataString(id)}/prepis");
        r.Content = new StringContent(JsonSerializer.Serialize(zaznam),
            Encoding.UTF8, "application/json");
        var (s, _) = await Posli(r, TimeSpan.FromMinutes(2), ct);
        PredplatneOk(s);
        return Vysledek(s);
    }

    /// <summary>Stopy schůzky na serveru: status (0 = nedostupný), příznak
    /// ze serveru a seznam stop.</summary>
    public async Task<(int Status, bool Chce, List<string> Stopy)> StopySchuzky(
        string id, CancellationToken ct = default)
    {
        var (k, t) = await Posli(Dotaz(HttpMethod.Get,
            $"api/nahravka/{Uri.EscapeDataString(id)}/stopy"), TimeSpan.FromSeconds(30), ct);
        // Any status other than 200 gives no flag and an empty list. No response is reported as
        // status 0, not as an exception.
        var (chce, stopy) = k == HttpStatusCode.OK ? SuroveStopy.Precti(t) : (false, []);
        return ((int?)k ?? 0, chce, stopy);
    }

    /// <summary>Surová stopa schůzky na server; vrací status (0 = nedostupný).</summary>
    public async Task<int> NahrajStopuSchuzky(
        string id, string stopa, string soubor, CancellationToken ct = default)
    {
        await using var f = File.OpenRead(soubor);
        // The track name goes in the escaped query string, so one endpoint takes any number of
        // named tracks.
        var r = Dotaz(HttpMethod.Put,
            $"api/nahravka/{Uri.EscapeDataString(id)}/stopy?stopa={Uri.EscapeDataString(stopa)}");
        r.Content = new StreamContent(f);
        r.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
        var (s, _) = await Posli(r, TimeSpan.FromMinutes(10), ct);
        return (int?)s ?? 0;
    }

    /// <summary>Vyčištěný zvuk videa na server; bez souboru jen zjistí stav
    /// (410 = hotovo, 200 = poslat). Vrací status (0 = nedostupný).</summary>
    public async Task<int> ZvukVidea(string id, string? soubor, CancellationToken ct = default)
    {
        // The OrgNahravky.Pro scope spans building and sending the request and is disposed when
        // the method returns. The same pattern wraps every video call below.
        using (MelraLin.Jadro.OrgNahravky.Pro(MelraLin.Jadro.OrgNahravky.Video(id)))
        {
            // await using accepts a null stream. With no file, a zero-length body is sent instead
            // of a stream.
            await using var f = soubor != null ? File.OpenRead(soubor) : null;
            var r = Dotaz(HttpMethod.Put, $"api/video/{Uri.EscapeDataString(id)}/zvuk");
            r.Content = f != null ? new StreamContent(f) : new ByteArrayContent([]);
            r.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
            var (s, _) = await Posli(r, TimeSpan.FromMinutes(10), ct);
            return (int?)s ?? 0;
        }
    }

    /// <summary>Stopy videa na serveru: status (0 = nedostupný), zda je chce, a které má.</summary>
    public async Task<(int Status, bool Chce, List<string> Ma)> StopyVidea(
        string id, CancellationToken ct = default)
    {
        using (MelraLin.Jadro.OrgNahravky.Pro(MelraLin.Jadro.OrgNahravky.Video(id)))
        {
            var (k, t) = await Posli(Dotaz(HttpMethod.Get,
                $"api/video/{Uri.EscapeDataString(id)}/stopy"), TimeSpan.FromSeconds(30), ct);
            // As with meeting tracks, a non-200 response gives false and an empty list, and no
            // response gives status 0.
            var (chce, ma) = k == HttpStatusCode.OK ? SuroveStopy.Precti(t) : (false, []);
            return ((int?)k ?? 0, chce, ma);
        }
    }

    /// <summary>Surová stopa videa na server; vrací status (0 = nedostupný).</summary>
    public async Task<int> NahrajStopuVidea(
        string id, string stopa, string soubor, CancellationToken ct = default)
    {
        using (MelraLin.Jadro.OrgNahravky.Pro(MelraLin.Jadro.OrgNahravky.Video(id)))
        {
            await using var f = File.OpenRead(soubor);
            // The track name goes in the escaped query string, and the file is streamed as
            // audio/mp4 under a 10-minute limit.
            var r = Dotaz(HttpMethod.Put,
                $"api/video/{Uri.EscapeDataString(id)}/stopy?stopa={Uri.EscapeDataString(stopa)}");
            r.Content = new StreamContent(f);
            r.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
            var (s, _) = await Posli(r, TimeSpan.FromMinutes(10), ct);
            return (int?)s ?? 0;
        }
    }

    /// <summary>Kusy videa, které server už má: status (0 = nedostupný) a hash
    /// každého kusu v pořadí ("" = kus chybí).</summary>
    public async Task<(int Status, List<string> Kusy)> KusyNaServeru(
        string id, CancellationToken ct = default)
    {
        using (MelraLin.Jadro.OrgNahravky.Pro(MelraLin.Jadro.OrgNahravky.Video(id)))
        {
            var (k, t) = await Posli(Dotaz(HttpMethod.Get,
                $"api/video/{Uri.EscapeDataString(id)}/kusy"), TimeSpan.FromSeconds(30), ct);
            var kusy = new List<string>();
            if (k == HttpStatusCode.OK)
                try
                {
                    using var d = JsonDocument.Parse(t);
                    if (d.RootElement.ValueKind == JsonValueKind.Object
                        && d.RootElement.TryGetProperty("kusy", out var p) && p.ValueKind == JsonValueKind.Array)
                        kusy = p.EnumerateArray()
                                .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : "").ToList();
                }
                catch (JsonException) { }
            return ((int?)k ?? 0, kusy);
        }
    }

    /// <summary>Jeden kus videa (nejvýš 4 MiB) na server; vrací status (0 = nedostupný).</summary>
    public async Task<int> NahrajKusVidea(
        string id, int i, byte[] data, CancellationToken ct = default)
    {
        using (MelraLin.Jadro.OrgNahravky.Pro(MelraLin.Jadro.OrgNahravky.Video(id)))
        {
            var r = Dotaz(HttpMethod.Put,
                $"api/video/{Uri.EscapeDataString(id)}/kus/{i}?sha256={KusyVidea.Sha(data)}");
            r.Content = new ByteArrayContent(data);
            r.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var (s, _) = await Posli(r, TimeSpan.FromMinutes(2), ct);
            // Pieces are the only video call here that clears the subscription flag on success,
            // besides DokonciVideo.
            PredplatneOk(s);
            return (int?)s ?? 0;
        }
    }

    /// <summary>Video je celé na serveru: vrací status (0 = nedostupný), https odkaz
    /// ke sdílení a text chyby ze serveru.</summary>
    public async Task<(int Status, string? Odkaz, string Text)> DokonciVideo(
        string id, int pocet, long velikost, string kontrola, double delka, string zacatek,
        CancellationToken ct = default)
    {
        using (MelraLin.Jadro.OrgNahravky.Pro(MelraLin.Jadro.OrgNahravky.Video(id)))
        {
            // The piece count, total size, checksum, duration and start are sent as one JSON
            // object with a 60-second limit.
            var (s, t) = await PostJson($"api/video/{Uri.EscapeDataString(id)}/hotovo",
                new { pocet, velikost, kontrola, delka, zacatek }, TimeSpan.FromSeconds(60), ct);
            PredplatneOk(s);
            string? odkaz = null;
            if (s == HttpStatusCode.OK)
                try
                {
                    using var d = JsonDocument.Parse(t);
                    if (d.RootElement.ValueKind == JsonValueKind.Object
                        && d.RootElement.TryGetProperty("odkaz", out var o) && o.ValueKind == JsonValueKind.String
                        && o.GetString() is { } u && u.StartsWith("https://", StringComparison.Ordinal))
                        odkaz = u;
                }
                catch (JsonException) { }
            // The error text is read from the body whatever the status was, and is "" when the
            // body has none.
            return ((int?)s ?? 0, odkaz, TextChyby(t) ?? "");
        }
    }

    /// <summary>Seznam nahrávek na serveru.</summary>
    public async Task<List<NahravkaServer>?> Nahravky(CancellationToken ct = default)
    {
        var (s, t) = await Posli(Dotaz(HttpMethod.Get, "api/nahravky"),
                                    TimeSpan.FromSeconds(30), ct);
        return s == HttpStatusCode.OK ? Parsovani.Nahravky(t) : null;
    }

    /// <summary>Videa na serveru, označená druhem "video".</summary>
    public async Task<List<NahravkaServer>?> Videa(CancellationToken ct = default)
    {
        var (s, t) = await Posli(Dotaz(HttpMethod.Get, "api/videa"),
                                    TimeSpan.FromSeconds(30), ct);
        if (s != HttpStatusCode.OK) return null;
        var seznam = Parsovani.Nahravky(t);
        // Each parsed entry is marked as a video after parsing, whatever the server sent as its
        // type.
        foreach (var n in seznam) n.Druh = "video";
        return seznam;
    }

    /// <summary>Informace o aktualizaci pro Windows.</summary>
    public async Task<InfoAktualizace?> AktualizaceWindows(CancellationToken ct = default)
    {
        var (s, t) = await Posli(Dotaz(HttpMethod.Get, "api/aktualizace/windows"),
                                    TimeSpan.FromSeconds(20), ct);
        // The update information is parsed only on a 200. Any other status, or no response, gives
        // null.
        return s == HttpStatusCode.OK ? Parsovani.AktualizaceWindows(t) : null;
    }

    /// <summary>Soubor ze serveru na disk: do pomocného <c>.stahuje</c> a až
    /// pak na cíl — přerušené stahování nesmí zanechat polovičák s ostrým jménem.</summary>
    public async Task<bool> Stahni(string cesta, string cil, TimeSpan limit,
                                          CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(limit);
        // The temporary name appends a suffix to the full target name, e.g. "a.mp3" becomes
        // "a.mp3.stahuje", next to the target.
        var docasny = cil + ".stahuje";
        try
        {
            // ResponseHeadersRead lets the body be copied to disk as it arrives instead of being
            // buffered. The same token also bounds the copy, so the limit covers the whole
            // download.
            using var m = await http.SendAsync(
                Dotaz(HttpMethod.Get, cesta), HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // Unlike Posli, this path does not check for 402, so downloads never change the
            // subscription flag. A non-200 response returns false before anything touches the
            // disk.
            if (m.StatusCode != HttpStatusCode.OK) return false;
            // GetFullPath lets a relative target still yield a directory to create.
            // CreateDirectory does nothing if the directory already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cil))!);
            await using (var f = File.Create(docasny))
                await m.Content.CopyToAsync(f, cts.Token);
            // The move overwrites an existing target, so an older copy is replaced only once the
            // new one is complete.
            File.Move(docasny, cil, true);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or OperationCanceledException or IOException)
        {
            // best-effort: co se nestáhlo, dostáhne se příště; pomocný soubor nesmí zbýt
            try { File.Delete(docasny); } catch { }
            return false;
        }
    }

    /// <summary>
    /// The update download gets 20 minutes, longer than any other call here.
    /// </summary>
    public Task<bool> StahniAktualizaci(string cil, CancellationToken ct = default)
        => Stahni("api/aktualizace/windows/stahnout", cil, TimeSpan.FromMinutes(20), ct);

    /// <summary>Audio nahrávky organizace; limit 5 min jako u vlastního stažení.</summary>
    public Task<bool> StahniOrgZvuk(string kdo, string id, string cil,
                                    CancellationToken ct = default)
        => Stahni("api/org/zvuk/" + Uri.EscapeDataString(kdo) + "/" + Uri.EscapeDataString(id),
                  cil, TimeSpan.FromMinutes(5), ct);

    /// <summary>Převzetí z webu do nainstalované aplikace: vrátí kód předání,
    /// nebo null.</summary>
    public async Task<string?> WebPredani(CancellationToken ct = default)
    {
        // Without a stored token, the method returns null without sending a request.
        if (string.IsNullOrEmpty(token())) return null;
        var r = Dotaz(HttpMethod.Post, "api/web/predani");
        r.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        var (k, t) = await Posli(r, TimeSpan.FromSeconds(15), ct);
        if (k != HttpStatusCode.OK) return null;
        // Any parsing failure, or a body without a string "kod", gives null just like a failed
        // request.
        try
        {
            using var d = JsonDocument.Parse(t);
            return d.RootElement.TryGetProperty("kod", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Ohlásí serveru vyčištěné nahrávky, po 200 id na dotaz.</summary>
    public async Task<bool> DoplnVycisteno(
        IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        // The ids are sent in batches of up to 200. For example, 450 ids give three requests
        // (0–199, 200–399, 400–449). The first failed batch returns false, and earlier batches
        // stay sent. An empty list returns true with no requests.
        for (int i = 0; i < ids.Count; i += 200)
        {
            var (k, _) = await PostJson("api/nahravka/vycisteno",
                new { ids = ids.Skip(i).Take(200).ToArray() },
                TimeSpan.FromSeconds(60), ct);
            if (k != HttpStatusCode.OK) return false;
        }
        return true;
    }

    /// <summary>
    /// Downloads one recording's audio through Stahni with the same 5-minute limit as
    /// StahniOrgZvuk.
    /// </summary>
    public Task<bool> StahniZvuk(string id, string cil,
                                          CancellationToken ct = default)
        => Stahni("api/zvuk/" + Uri.EscapeDataString(id), cil,
                  TimeSpan.FromMinutes(5), ct);

}
