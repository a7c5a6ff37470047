namespace MelraLin.Jadro;

/// <summary>Fronta čištění zvuku schůzek uložených ve složce se surovými stopami.</summary>
public static class CisteniFronta
{
    public static readonly string[] Stopy = { "mic.wav", "system.wav" };

    public static bool Zapnuto { get; set; } = true;
    /// <summary>Po tuhle dobu držíme surové stopy.</summary>
    public static readonly TimeSpan DrzetStopy = TimeSpan.FromDays(2);
    /// <summary>Jak dlouho po posledním zápisu M4A se čeká s odesláním.</summary>
    public static readonly TimeSpan CekatNaOdeslani = TimeSpan.FromMinutes(20);
    public const int MaxChyb = 3;

    /// <summary>Jsou stopy v adresáři ještě na disku?</summary>
    public static bool MaStopy(string slozka) =>
        Stopy.Any(s => new FileInfo(Path.Combine(slozka, s)) is { Exists: true, Length: > 44 });

    /// <summary>Může se tahle schůzka (znovu) čistit?</summary>
    public static bool MaBytCisteno(string slozka, MetadataSchuzky m) =>
        Zapnuto && m.Stav == "completed"               // běžící schůzky se nesahají
        && m.Cisteni == null && m.CisteniChyba < MaxChyb && MaStopy(slozka);

    /// <summary>Stav pro překryv v seznamech.</summary>
    public static StavCisteni Stav(string slozka, MetadataSchuzky m) =>
        m.Cisteni == 1 ? StavCisteni.Vycisteno
        : MaBytCisteno(slozka, m) ? StavCisteni.Cisti
        : StavCisteni.Puvodni;

    /// <summary>Schůzka čeká na čištění a její M4A byl zapsán nedávno.</summary>
    public static bool MaOdesilaniCekat(string slozka, MetadataSchuzky m, DateTime tedUtc)
    {
        if (!MaBytCisteno(slozka, m) || m.Soubor == null) return false;
        var m4a = new FileInfo(Path.Combine(slozka, m.Soubor));
        return m4a.Exists && tedUtc - m4a.LastWriteTimeUtc < CekatNaOdeslani;
    }

    /// <summary>Smí se smazat surové stopy dokončené schůzky?</summary>
    public static bool SmazatStopy(string slozka, MetadataSchuzky m, DateTime tedUtc)
    {
        if (m.Stav != "completed" || m.Soubor == null
            || !File.Exists(Path.Combine(slozka, m.Soubor))) return false;
        if (!MaStopy(slozka)) return false;                          // už smazáno
        // Vyčištěno, čištění vypnuté nebo vyčerpané pokusy: stopy už nejsou potřeba.
        if (m.Cisteni != null || !Zapnuto || m.CisteniChyba >= MaxChyb) return true;

        var mladsi = Stopy.Select(s => new FileInfo(Path.Combine(slozka, s)))
                          .Where(f => f.Exists).Select(f => f.LastWriteTimeUtc)
                          .DefaultIfEmpty(tedUtc).Max();
        return tedUtc - mladsi > DrzetStopy;
    }
}

/// <summary>Čištění zvuku nahraných videí a jeho odesílání na server.
/// Hotový zvuk leží vedle videa jako `.zvuk.m4a`, počet chyb v `.zvuk-chyba`.</summary>
public static class ZvukVidea
{
    public static string Soubor(string video) => video + ".zvuk.m4a";
    public static string SouborChyb(string video) => video + ".zvuk-chyba";

    /// <summary>Cesta k hotovému zvuku videa, pokud není starší než video.</summary>
    public static string? Hotovy(string video)
    {
        try
        {
            var m4a = new FileInfo(Soubor(video));
            var mkv = new FileInfo(video);
            return m4a.Exists && m4a.Length > 1000 && mkv.Exists
                && m4a.LastWriteTimeUtc >= mkv.LastWriteTimeUtc ? m4a.FullName : null;
        }
        catch { return null; }
    }

    /// <summary>Kolikrát už čištění tohohle videa spadlo.</summary>
    public static int Chyby(string video)
    {
        try
        {
            return File.Exists(SouborChyb(video))
                && int.TryParse(File.ReadAllText(SouborChyb(video)).Trim(), out var n) ? n : 0;
        }
        catch { return 0; }
    }

    public static bool Dokoncene(string video) =>
        File.Exists(video + ".delka");

    /// <summary>Smí se zvuk videa čistit?</summary>
    public static bool MaBytCisteno(string video) =>
        CisteniFronta.Zapnuto
        && File.Exists(video) && Dokoncene(video)
        && Hotovy(video) == null && Chyby(video) < CisteniFronta.MaxChyb;

    /// <summary>Stav pro překryv ve výpisu nahrávek.</summary>
    public static StavCisteni? Stav(string video) =>
        Hotovy(video) != null ? StavCisteni.Vycisteno
        : Dokoncene(video)
            ? (MaBytCisteno(video) ? StavCisteni.Cisti
               : CisteniFronta.Zapnuto ? StavCisteni.Puvodni : null)
        : null;

    /// <summary>Nejvyšší počet neúspěšných odeslání na server.</summary>
    public const int MaxPokusuServer = 5;

    public static readonly TimeSpan DohanetDni = TimeSpan.FromDays(3);
    /// <summary>Starší videa se na server neposílají.</summary>
    public static readonly TimeSpan NaServerDni = TimeSpan.FromDays(14);

    /// <summary>Co se s videem vůči serveru udělá.</summary>
    public enum NaServer { Preskocit, Vycistit, Poslat }

    /// <summary>Rozhodne, zda video přeskočit, nejdřív vyčistit, nebo poslat na server.</summary>
    public static NaServer CoSeServerem(string video, DateTime tedUtc)
    {
        try
        {
            if (!File.Exists(video) || !File.Exists(video + ".odkaz")
                || tedUtc - File.GetLastWriteTimeUtc(video) > NaServerDni)
                return NaServer.Preskocit;
            var zvuk = Hotovy(video);
            if (zvuk == null) return MaBytCisteno(video) ? NaServer.Vycistit : NaServer.Preskocit;
            var znacka = SouborServer(video);
            var o = File.Exists(znacka) ? File.ReadAllText(znacka).Trim() : "";
            if (o == "hotovo" && File.GetLastWriteTimeUtc(znacka) >= File.GetLastWriteTimeUtc(zvuk))
                return NaServer.Preskocit;
            // Novější zvuk než poslední odeslání se posílá znovu.
            return (o == "hotovo" ? 0 : int.TryParse(o, out var p) ? p : 0) >= MaxPokusuServer
                ? NaServer.Preskocit : NaServer.Poslat;
        }
        catch { return NaServer.Preskocit; }
    }

    public static string SouborServer(string video) => video + ".zvuk-na-server";
    public static void ZapisServerHotovo(string video)
    {
        try { File.WriteAllText(SouborServer(video), "hotovo"); } catch { }
    }
    public static void ZapisServerChybu(string video)
    {
        try
        {
            var s = SouborServer(video);
            var o = File.Exists(s) ? File.ReadAllText(s).Trim() : "";
            File.WriteAllText(s, ((int.TryParse(o, out var p) ? p : 0) + 1).ToString());
        }
        catch { }
    }

    /// <summary>Projde videa ve složce, nevyčištěná předá k čištění a vyčištěný zvuk
    /// pošle na server. Vrací počet úspěšně odeslaných. Odpověď 402 frontu ukončí.</summary>
    public static async Task<int> PosliNaServer(string slozkaVidei, ServerKlient klient,
        Action<string> vycistit, Action<string> log,
        Func<bool>? prerusit = null, CancellationToken ct = default)
    {
        if (!Directory.Exists(slozkaVidei)) return 0;
        int poslano = 0;
        // Nejnovější nejdřív.
        foreach (var video in Directory.GetFiles(slozkaVidei, "*.mkv")
                                       .OrderByDescending(x => x, StringComparer.Ordinal))
        {
            if (ct.IsCancellationRequested || prerusit?.Invoke() == true || Predplatne.Neaktivni) break;
            switch (CoSeServerem(video, DateTime.UtcNow))
            {
                case NaServer.Poslat:
                    var zvuk = Hotovy(video);
                    if (zvuk == null) break;
                    var id = KusyVidea.Id(video);
                    // Bez těla jen zjišťuje stav na serveru.
                    var stav = await klient.ZvukVidea(id, null, ct);
                    if (stav == 410) { ZapisServerHotovo(video); break; }
                    if (stav != 200) break;                       // dojede příště
                    var r = await klient.ZvukVidea(id, zvuk, ct);
                    log($"video {id}: vyčištěný zvuk -> server {r}");
                    // Jen 200 a 410 znamenají potvrzeně hotovo.
                    if (r == 200 || r == 410)
                    {
                        ZapisServerHotovo(video);
                        if (r == 200) poslano++;
                    }
                    else
                    {
                        if (r == 402) return poslano;             // konec fronty
                        ZapisServerChybu(video);
                    }
                    break;
                case NaServer.Vycistit:
                    vycistit(video);
                    break;
            }
        }
        return poslano;
    }

    /// <summary>Počet audio stop v ffmpeg výpisu videa.</summary>
    public static int PocetStop(string stderr) =>
        System.Text.RegularExpressions.Regex.Matches(
            stderr, @"Stream #\d+:\d+(?:\[[^\]]*\])?(?:\([^)]*\))?: Audio:").Count;

    /// <summary>Argumenty ffmpeg, které vybalí stopy videa do mono WAV 48 kHz.</summary>
    public static List<string> Rozbal(string video, int stop, string system, string mic)
    {
        var argumenty = new List<string>
            { "-hide_banner", "-nostdin", "-loglevel", "error", "-y", "-i", video };
        argumenty.AddRange(new[] { "-map", "0:a:0", "-ac", "1", "-ar", "48000",
                                   "-c:a", "pcm_s16le", system });
        if (stop >= 2)
            argumenty.AddRange(new[] { "-map", "0:a:1", "-ac", "1", "-ar", "48000",
                                       "-c:a", "pcm_s16le", mic });
        return argumenty;
    }
}

/// <summary>Kus pro čištění: rozsah s náběhem a přesahem a jeho jádro.</summary>
public sealed record KusCisteni(int I, long Od, long Do, long JadroOd, long JadroDo)
{
    /// <summary>Rozdělí <paramref name="n"/> vzorků na kusy po <paramref name="kusS"/>
    /// sekundách, každý s náběhem před jádrem a přesahem za ním.</summary>
    public static List<KusCisteni> Rozdel(long n, int sr = 48000, int kusS = 120,
                                         double nabehS = 2, double presahS = 0.35)
    {
        var kusy = new List<KusCisteni>();
        long delka = (long)kusS * sr;
        long pocet = Math.Max(1, (n + delka - 1) / delka);
        for (int i = 0; i < pocet; i++)
        {
            long jadroOd = i * delka;
            long jadroDo = Math.Min(n, (i + 1) * delka);
            kusy.Add(new KusCisteni(i,
                Math.Max(0, jadroOd - (long)(nabehS * sr)),
                Math.Min(n, jadroDo + (long)(presahS * sr)),
                jadroOd, jadroDo));
        }
        return kusy;
    }
}

/// <summary>Parametry pro DeepFilterNet a ffmpeg filtry.</summary>
public static class PrikazyCisteni
{
    static string D(double x) => x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Předzesílení podle RMS nejhlasitějších 30 % rámců, nejvýš 40 dB.</summary>
    public static double Predzesileni(IReadOnlyList<double> rmsRamcu)
    {
        if (rmsRamcu.Count == 0) return 1;
        var serazeno = rmsRamcu.OrderBy(x => x).ToList();
        var vrchni = serazeno.Skip((int)(serazeno.Count * 0.7)).ToList();
        if (vrchni.Count == 0) return 1;
        double rms = Math.Sqrt(vrchni.Sum(x => x * x) / vrchni.Count);
        if (rms < 1e-7) return 1;
        return Math.Min(Math.Pow(10, 2.0), Math.Pow(10, -1.3) / rms);
    }

    /// <summary>Je stopa (téměř) digitální ticho?</summary>
    public static bool Mlci(IReadOnlyList<double> rmsRamcu) =>
        rmsRamcu.Count == 0 || rmsRamcu.Max() < 0.0001;

    /// <summary>Argumenty DeepFilterNet; <paramref name="utlum"/> je útlum v dB.</summary>
    public static List<string> DeepFilter(string vstupWav, string vystupSlozka, int utlum = 35) =>
        new() { "-a", utlum.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-D", "-o", vystupSlozka, vstupWav };

    /// <summary>Řetěz filtrů jedné stopy; bez DeepFilterNet navíc `afftdn`.</summary>
    public static string FiltrStopy(bool bezDeepFilter) =>
        (bezDeepFilter ? "afftdn=nr=18:nf=-40:tn=1," : "") +
        "highpass=f=80,equalizer=f=3500:t=q:w=1:g=-2,treble=g=-4:f=7000,deesser," +
        "dynaudnorm=f=250:g=15:p=0.6:m=10";

    /// <summary>Směs stop převzorkovaných na 48 kHz; `amix` s `normalize=0`.</summary>
    public static string Smes(int stop, bool bezDeepFilter) =>
        Smes(stop, FiltrStopy(bezDeepFilter));

    static string Smes(int stop, string? filtr)
    {
        string f = filtr != null ? "," + filtr : "";
        if (stop <= 1)
            return $"[0:a]aresample=48000{f}[s]";
        return string.Join(";", Enumerable.Range(0, stop)
            .Select(i => $"[{i}:a]aresample=48000{f}[a{i}]"))
            + ";" + string.Concat(Enumerable.Range(0, stop).Select(i => $"[a{i}]"))
            + $"amix=inputs={stop}:normalize=0:duration=longest[s]";
    }

    /// <summary>Filtry jednoho kusu do mono f32 WAV 48 kHz.</summary>
    public static List<string> Filtry(string vstupWav, string vystupWav,
                                      bool bezDeepFilter) =>
        new() { "-hide_banner", "-nostdin", "-loglevel", "error", "-y",
                "-i", vstupWav, "-af", "aresample=48000," + FiltrStopy(bezDeepFilter),
                "-ac", "1", "-ar", "48000", "-c:a", "pcm_f32le", vystupWav };

    /// <summary>Argumenty pro první průchod loudnorm (měření hlasitosti).</summary>
    /// <param name="filtry">Zda stopy projdou řetězem filtrů.</param>
    public static List<string> Mereni(IReadOnlyList<string> stopy, bool bezDeepFilter,
                                      bool filtry = true)
    {
        var a = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-y" };
        foreach (var s in stopy) a.AddRange(new[] { "-i", s });
        a.AddRange(new[] { "-filter_complex",
            Smes(stopy.Count, filtry ? FiltrStopy(bezDeepFilter) : null) +
                ";[s]loudnorm=I=-18:TP=-1.5:LRA=11:print_format=json[o]",
            "-map", "[o]", "-f", "null", "-" });
        return a;
    }

    /// <summary>Argumenty pro druhý průchod loudnorm — kóduje do AAC 48 kHz (mono) M4A.</summary>
    /// <param name="filtry"><c>false</c> mísí stopy bez řetězu filtrů.</param>
    public static List<string> Vystup(IReadOnlyList<string> stopy, bool bezDeepFilter,
                                      Hlasitost? h, string vystupM4a, bool filtry = true)
    {
        var a = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-loglevel", "error", "-y" };
        foreach (var s in stopy)
            a.AddRange(new[] { "-i", s });
        // S platným měřením lineární loudnorm, jinak jednoprůchodový.
        string loud = h is { } x && double.IsFinite(x.I) && x.I > -70
            ? $"loudnorm=I=-18:TP=-1.5:LRA=11:measured_I={D(x.I)}:measured_TP={D(x.Tp)}" +
              $":measured_LRA={D(x.Lra)}:measured_thresh={D(x.Prah)}" +
              $":offset={D(x.Offset)}:linear=true"
            : "loudnorm=I=-18:TP=-1.5:LRA=11";
        a.AddRange(new[] { "-filter_complex",
            Smes(stopy.Count, filtry ? FiltrStopy(bezDeepFilter) : null) + ";[s]" + loud + ",aresample=48000,alimiter=limit=0.8:level=false[o]",
            "-map", "[o]", "-ac", "1", "-ar", "48000",
            "-c:a", "aac", "-b:a", "96k", "-movflags", "+faststart", "-f", "mp4", vystupM4a });
        return a;
    }

    /// <summary>Čteč výstupu prvního průchodu loudnorm: vytáhne naměřenou hlasitost.</summary>
    public static Hlasitost? PrectiHlasitost(string stderr)
    {
        int od = stderr.LastIndexOf('{'), doH = stderr.LastIndexOf('}');
        if (od < 0 || doH < od) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(stderr.Substring(od, doH - od + 1));
            double r(string k) => doc.RootElement.TryGetProperty(k, out var v)
                && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
            var h = new Hlasitost(r("input_i"), r("input_tp"), r("input_lra"),
                                  r("input_thresh"), r("target_offset"));
            return double.IsNaN(h.I) ? null : h;
        } catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Délka vstupu ze záhlaví ffmpeg výpisu (`Duration: hh:mm:ss.ss`).</summary>
    public static double? Delka(string stderr)
    {
        var m = System.Text.RegularExpressions.Regex.Match(
            stderr, @"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
        return m.Success
            ? int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60
              + double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }
}

/// <summary>Podklad loudnorm z prvního průchodu (měření hlasitosti).</summary>
public sealed record Hlasitost(double I, double Tp, double Lra, double Prah, double Offset);
