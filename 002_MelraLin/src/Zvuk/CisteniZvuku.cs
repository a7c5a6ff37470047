/*
 * Cleans the audio of a saved meeting or of a video's sound tracks and writes one m4a mix. Each
 * track is converted to 48 kHz mono 16-bit WAV, and silent tracks are dropped. Echo can be
 * cancelled between the microphone and computer-sound tracks. Each track is denoised with
 * DeepFilterNet, or with ffmpeg filters alone when it is unavailable, and a speech-loss check may
 * replace the result with another attenuation. VycistiSchuzku and VycistiVideo prepare the tracks
 * in a per-run temp directory, call Vycisti, check the mix length against the recording, and then
 * move the temp output into place. Every external program runs through Spust, which handles
 * cancellation and the time limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraLin.Jadro;
using MelraLin.Video;
using NAudio.Wave;

namespace MelraLin.Zvuk;

/// <summary>Vyčištění zvuku schůzky: spojí se stopy mikrofonu a zvuku počítače do jedné,
/// odstraní šum na pozadí a ponechá řeč. Výsledek se uloží do smichano-ciste.m4a.</summary>
internal static class CisteniZvuku {
    // DeepFilterNet pracuje s 48 kHz PCM, proto stopy v 16 bitech a 48 kHz.
    public const int Sr = 48000;
    public const string Vystup = "smichano-ciste.m4a";

    /// <summary>
    /// Passes each argument as its own ArgumentList entry, so no quoting is needed, and returns the
    /// exit code with the captured stderr. The wait polls every 200 ms. On cancellation or when the
    /// limit passes, it kills the whole process tree, waits up to 5 s more and then throws.
    /// </summary>
    public static (int exitCode, string stderr) Spust(string exe, List<string> args,
            CancellationToken ct, TimeSpan limit) {
        var psi = new ProcessStartInfo(exe) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
            RedirectStandardOutput = true, RedirectStandardInput = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Process.Start can return null instead of throwing, so that case is turned into
        // CisteniNejde.
        var p = Process.Start(psi) ?? throw new CisteniNejde("program se nespustil: " + Path.GetFileName(exe));
        try {
            JobObject? strom = null;
            // If creating or attaching the job object fails, the process still runs without it.
            try { strom = new JobObject(); strom.Pridej(p); } catch { }
            // Čištění běží v pozadí a nemá brzdit nahrávání.
            try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            // Both pipes are read asynchronously before the wait loop starts, so a full pipe
            // buffer cannot stall the child. Stdout is drained and discarded.
            var er = p.StandardError.ReadToEndAsync();
            _ = p.StandardOutput.ReadToEndAsync();
            // Hlídáno intervalem, aby šlo reagovat na zrušení i na vypršení času.
            var konec = DateTime.UtcNow + limit;
            while (!p.WaitForExit(200)) {
                if (ct.IsCancellationRequested || DateTime.UtcNow > konec) {
                    try { p.Kill(entireProcessTree: true); } catch { }
                    p.WaitForExit(5_000);
                    strom?.Dispose();
                    // Cancellation takes precedence over timeout: a cancelled token surfaces as
                    // OperationCanceledException, otherwise the timeout becomes CisteniNejde.
                    ct.ThrowIfCancellationRequested();
                    throw new CisteniNejde(Path.GetFileName(exe) + ": vypršel čas");
                }
            }
            strom?.Dispose();
            // Stderr gets at most 5 more seconds to finish after exit; if it does not, an empty
            // string is returned.
            return (p.ExitCode, er.Wait(5_000) ? er.Result : "");
        } finally {
            p.Dispose();
        }
    }

    /// <summary>
    /// Popis is the semicolon-joined log of the steps taken, DeepFilter tells whether DeepFilterNet
    /// was available, and Sekund is the output length read back from the m4a (0 if unreadable).
    /// </summary>
    public sealed record Vysledek(string Popis, bool DeepFilter, double Sekund);

    /// <summary>
    /// Per-track state carried between stages. Jmeno (s0, s1, …) prefixes the work files, Surova is
    /// the 48 kHz mono conversion and Filtr is the current denoised file. N is the sample count,
    /// and SurovaDb holds the raw levels per 4800-sample window (0.1 s). A track is treated as
    /// microphone or computer sound only by its file name, mic.wav or system.wav, compared
    /// case-insensitively.
    /// </summary>
    private sealed class StopaCisteni {
        public string Zdroj = "", Jmeno = "", Surova = "", Filtr = "";
        public string Strana =>
            Mic ? "mikrofon" : Sys ? "zvuk počítače" : Path.GetFileName(Zdroj);
        public bool Mic => string.Equals(Path.GetFileName(Zdroj), "mic.wav", StringComparison.OrdinalIgnoreCase);
        public bool Sys => string.Equals(Path.GetFileName(Zdroj), "system.wav", StringComparison.OrdinalIgnoreCase);
        public long N;
        public double Zisk = 1.0;
        public double[] SurovaDb = [];
        // Stopa po potlačení ozvěny, pokud proběhlo
        public string? Aec;
    }

    /// <summary>Vyčistí zvuk uložené schůzky a výsledek zapíše do jejích metadat jako nahrávku.</summary>
    public static Vysledek VycistiSchuzku(string slozka, CancellationToken ct) {
        // Fails early when metadata is missing or the queue reports nothing to clean.
        var m = MetadataSchuzky.Nacti(slozka) ?? throw new CisteniNejde("chybí metadata");
        if (!CisteniFronta.MaBytCisteno(slozka, m)) throw new CisteniNejde("není co čistit");
        var sw = Stopwatch.StartNew();
        // A GUID-named temp directory keeps concurrent runs from sharing work files.
        var prac = Path.Combine(Path.GetTempPath(), "melralin-cisteni-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(prac);
        // The temp output sits in the meeting folder itself, so the final File.Move stays within
        // one folder.
        var docasny = Path.Combine(slozka, "." + Vystup + ".tmp");
        try {
            // Tracks of 44 bytes or less are skipped, since that is only the size of a canonical
            // WAV header with no samples.
            var stopy = CisteniFronta.Stopy.Select(s => Path.Combine(slozka, s))
                .Where(f => { var fi = new FileInfo(f); return fi is { Exists: true, Length: > 44 }; }).ToList();
            VlnaStop.ZajistiSchuzku(slozka);
            var v = Vycisti(stopy, docasny, prac, ct);
            // Délka vyčištěného zvuku musí odpovídat nahrávce
            if (m.DelkaSekund > 0 && Math.Abs(v.Sekund - m.DelkaSekund) > 3.0)
                throw new CisteniNejde($"vyčištěný zvuk má {v.Sekund:0.0} s, nahrávka {m.DelkaSekund} s");
            // The move happens before metadata is updated, so the metadata never names a file that
            // is not there yet. An existing cleaned file is overwritten.
            File.Move(docasny, Path.Combine(slozka, Vystup), overwrite: true);
            string? stary = null;
            // The previous file name is remembered only for the log line, and only when it
            // differed from Vystup.
            MetadataSchuzky.Uprav(slozka, x => {
                stary = x.Soubor != Vystup ? x.Soubor : null;
                x.Soubor = Vystup;
                x.Cisteni = 1;
                x.CisteniCas = DateTime.UtcNow.ToString("o");
                x.CisteniPopis = v.Popis;
            });
            // Cleanup runs after the metadata switch, because UklidSchuzku removes the old mix
            // only once metadata points at Vystup.
            UklidSchuzku(slozka);
            Uloziste.Zapis($"schůzka {Path.GetFileName(slozka)}: zvuk vyčištěn za {sw.Elapsed.TotalSeconds:0} s " +
                $"({v.Popis}){(stary != null ? ", předtím " + stary : "")}");
            return v;
        } finally {
            // Po přesunu už dočasný soubor neexistuje; po chybě z něj nezůstane polovičatý výsledek.
            try { File.Delete(docasny); } catch { }
            try { Directory.Delete(prac, recursive: true); } catch { }
        }
    }

    /// <summary>Vyčistí zvuk videa pro Knihovnu; výsledek se uloží vedle videa.</summary>
    public static Vysledek VycistiVideo(string video, CancellationToken ct) {
        if (!ZvukVidea.MaBytCisteno(video)) throw new CisteniNejde("není co čistit");
        var sw = Stopwatch.StartNew();
        // The modification time is recorded so that a change to the video during cleaning can be
        // detected before the result is kept.
        var kdy = File.GetLastWriteTimeUtc(video);
        var prac = Path.Combine(Path.GetTempPath(), "melralin-cisteni-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(prac);
        try {
            var ffmpeg = Ffmpeg.Cesta();
            // Running ffmpeg with only an input and no output fails, but it still prints the
            // stream info to stderr. The exit code is therefore ignored, and the track count and
            // duration are parsed from that text.
            var info = Spust(ffmpeg, ["-hide_banner", "-nostdin", "-i", video], ct, TimeSpan.FromMinutes(1)).stderr;
            var stop = ZvukVidea.PocetStop(info);
            var delka = PrikazyCisteni.Delka(info) ?? 0;
            if (stop == 0) throw new CisteniNejde("video nemá zvuk");
            var sys = Path.Combine(prac, "system.wav");
            var mic = Path.Combine(prac, "mic.wav");
            // The fixed names system.wav and mic.wav matter: StopaCisteni recognises sides by file
            // name, and only then are echo cancellation and leak handling possible.
            var (ex, err) = Spust(ffmpeg, ZvukVidea.Rozbal(video, stop, sys, mic), ct, TimeSpan.FromMinutes(30));
            if (ex != 0) throw new CisteniNejde("vytažení zvuku: " + Ffmpeg.Zkrat(err));
            // The mic track is listed first, so when present it gets the s0 prefix.
            var stopy = new[] { mic, sys }.Where(f => { var fi = new FileInfo(f); return fi is { Exists: true, Length: > 44 }; }).ToList();
            if (stopy.Count == 0) throw new CisteniNejde("video nemá zvuk");
            if (stopy.Count == 2) VlnaStop.Zmer(mic, sys, VlnaStop.SouborVidea(video));
            // Dočasný soubor leží vedle cílového, takže přesun je jen přejmenování
            var docasny = ZvukVidea.Soubor(video) + ".tmp";
            var v = Vycisti(stopy, docasny, prac, ct);
            // Here the temp file is not covered by the finally block, so it is deleted explicitly
            // before each failure.
            if (delka > 0 && Math.Abs(v.Sekund - delka) > 3.0) {
                try { File.Delete(docasny); } catch { }
                throw new CisteniNejde($"vyčištěný zvuk má {v.Sekund:0.0} s, video {delka:0.0} s");
            }
            // Změnilo-li se video během čištění, výsledek by k němu nepatřil
            if (!File.Exists(video) || File.GetLastWriteTimeUtc(video) != kdy) {
                try { File.Delete(docasny); } catch { }
                throw new CisteniNejde("video se během čištění změnilo");
            }
            // Because the temp file lies beside the target, this replaces any earlier cleaned
            // audio by a rename.
            File.Move(docasny, ZvukVidea.Soubor(video), overwrite: true);
            // Záznam starší chyby by hlásil selhání u videa, jehož zvuk je teď čistý
            try { File.Delete(ZvukVidea.SouborChyb(video)); } catch { }
            Uloziste.Zapis($"video {Path.GetFileName(video)}: zvuk pro Knihovnu vyčištěn za {sw.Elapsed.TotalSeconds:0} s " +
                $"({stop} stopy; {v.Popis})");
            return v;
        } finally {
            try { Directory.Delete(prac, recursive: true); } catch { }
        }
    }

    /// <summary>Uklidí soubory, které po vyčištění schůzky přebývají: zdrojové stopy, až je smí
    /// smazat, surové m4a a starou směs.</summary>
    public static void UklidSchuzku(string slozka) {
        // With no metadata, nothing is removed.
        var m = MetadataSchuzky.Nacti(slozka);
        if (m is null) return;
        // Source tracks go only when SmazatStopy allows. A failure in Priprav is only logged, and
        // the tracks are still deleted inside the same lock.
        if (CisteniFronta.SmazatStopy(slozka, m, DateTime.UtcNow)) {
            VlnaStop.ZajistiSchuzku(slozka);
            // Zámek brání mazání stop během jejich přípravy pro server
            lock (StopyNaServer.Zamek) {
                try { StopyNaServer.Priprav(slozka); }
                catch (Exception ex) { Uloziste.Zapis("schůzka " + Path.GetFileName(slozka) + ": stopy pro server: " + ex.Message); }
                foreach (var s in CisteniFronta.Stopy) {
                    try { File.Delete(Path.Combine(slozka, s)); } catch { }
                }
            }
        }
        // Raw m4a files follow their own deletion rule, independent of the source tracks.
        if (SuroveStopy.SmazatM4a(slozka, m, DateTime.UtcNow)) SuroveStopy.UklidM4a(slozka);
        // The old mix is deleted only when the metadata says the cleaned output is current and
        // that file exists, so the meeting is never left without a mix.
        if (m.Cisteni == 1 && m.Soubor == Vystup && File.Exists(Path.Combine(slozka, Vystup))) {
            // Stará směs už není potřeba
            foreach (var s in new[] { "smichano.m4a", "smichano.wav", "." + Vystup + ".tmp" }) {
                try { File.Delete(Path.Combine(slozka, s)); } catch { }
            }
        }
    }

    /// <summary>Úplný běh čištění nad danými stopami: převod na 48 kHz mono, potlačení ozvěny
    /// mezi mikrofonem a zvukem počítače, odšumění, srovnání hlasitosti a směs do m4a.</summary>
    public static Vysledek Vycisti(IReadOnlyList<string> stopy, string vystupM4a, string prac, CancellationToken ct) {
        // If DeepFilter.Cesta throws, df stays null and every later step uses the ffmpeg-only path
        // (bezDf).
        var ffmpeg = Ffmpeg.Cesta();
        string? df = null;
        try { df = DeepFilter.Cesta(); }
        catch (Exception ex) { Uloziste.Zapis("čištění: deep-filter nejde rozbalit: " + ex.Message); }
        var info = new List<string>();
        var znejici = new List<StopaCisteni>();
        int c = 0;
        foreach (var z in stopy) {
            ct.ThrowIfCancellationRequested();
            // Prefixes count every input, including tracks later dropped as silent, so the
            // numbering can have gaps.
            var t = $"s{c++}";
            var raw = Path.Combine(prac, t + "-48k.wav");
            // Each input is downmixed to one channel, resampled to Sr and written as 16-bit PCM;
            // -y overwrites any leftover file.
            var (ex, err) = Spust(ffmpeg, ["-hide_banner", "-nostdin", "-loglevel", "error", "-y",
                "-i", z, "-ac", "1", "-ar", Sr.ToString(), "-c:a", "pcm_s16le", raw],
                ct, TimeSpan.FromMinutes(30));
            if (ex != 0 || !File.Exists(raw))
                throw new CisteniNejde("převod stopy " + Path.GetFileName(z) + ": " + Ffmpeg.Zkrat(err));
            // Levels are measured in 4800-sample windows, which is 0.1 s at 48 kHz.
            var r = CisteniStran.Zmer(raw, 4800, -1L, ct);
            // Stopa bez signálu (samo ticho) se do směsi nepřidá vůbec
            if (PrikazyCisteni.Mlci(r.Rms)) {
                info.Add(Path.GetFileName(z) + " mlčí");
                try { File.Delete(raw); } catch { }
                continue;
            }
            // The log shows the gain in dB as 20·log10(zisk); for example, a gain of 2.0 prints
            // +6.0 dB and 0.5 prints -6.0 dB.
            var zisk = PrikazyCisteni.Predzesileni(r.Rms);
            info.Add($"{Path.GetFileName(z)}: předzesílení {20 * Math.Log10(zisk):+0.0;-0.0} dB");
            znejici.Add(new StopaCisteni {
                Zdroj = z, Jmeno = t, Surova = raw, Zisk = zisk,
                N = r.N, SurovaDb = CisteniStran.Db(r.Rms, 1.0),
            });
        }
        // With nothing audible there is nothing to mix, so the run fails.
        if (znejici.Count == 0) throw new CisteniNejde("všechny stopy mlčí");
        var m = znejici.FirstOrDefault(x => x.Mic);
        var sys = znejici.FirstOrDefault(x => x.Sys);
        (int o, float zp)? zpozdeniRepro = null;
        long ozvenaN = 0;
        // Echo handling needs both sides audible. ozvenaN is the longer track, and n is a sixth of
        // it rounded up, capped at 4,800,000. For example, ozvenaN of 600,000 gives (600,005)/6 =
        // 100,000.
        if (m is not null && sys is not null) {
            ozvenaN = Math.Max(m.N, sys.N);
            var n = (int)Math.Min((ozvenaN + 5) / 6, 4800L * 1000);
            var refSys = sys.Surova;
            // The delay is measured per segment over the two raw tracks and fitted to a line. Only
            // when Srovnat judges the drift worth it is a straightened copy of the computer track
            // used as the AEC reference.
            var usek = CisteniStran.Primka(CisteniStran.ZpozdeniPoUsecichSouboru(m.Surova, sys.Surova, ct, 60));
            // Ujíždí-li zpoždění zvuku počítače proti mikrofonu, reference pro AEC se srovná
            if (CisteniStran.Srovnat(usek, ozvenaN)) {
                refSys = Path.Combine(prac, sys.Jmeno + "-srovnany.wav");
                CisteniStran.Narovnej(sys.Surova, refSys, usek, ozvenaN, ct);
                // Sample delays become milliseconds as delay·1000/Sr; for example, 2400 samples
                // gives 50.0 ms.
                info.Add($"ozvěna ujíždí {usek.Zpozdeni(0) * 1000 / Sr:0.0} -> " +
                    $"{usek.Zpozdeni(ozvenaN) * 1000 / Sr:0.0} ms ({usek.NaPrimce}/{usek.Useku} úseků), zvuk počítače pro AEC srovnán");
            }
            var dm8 = Ozvena.Decimuj(m.Surova, ct);
            var ds8 = Ozvena.Decimuj(sys.Surova, ct);
            // Each track is decimated once; the system decimation is reused as the reference
            // unless a straightened copy exists.
            var dr8 = refSys == sys.Surova ? ds8 : Ozvena.Decimuj(refSys, ct);
            (int o, float zp) dm = Ozvena.Zpozdeni(dm8, dr8, n);
            (int o, float zp) ds = Ozvena.Zpozdeni(ds8, dm8, n);
            zpozdeniRepro = dm;
            info.Add($"repro→mikrofon {dm.o * 1000 / Sr} ms / {dm.zp:0.000}, mikrofon→zvuk počítače {ds.o * 1000 / Sr} ms / {ds.zp:0.000}");
            var pm = Path.Combine(prac, m.Jmeno + "-aec.wav");
            var ps = Path.Combine(prac, sys.Jmeno + "-aec.wav");
            // Mic AEC requires a score of at least 0.06; AEC on the computer side is decided by
            // VlastniHlasZpet from ds.
            bool aecM = dm.zp >= 0.06f;
            bool aecS = CisteniStran.VlastniHlasZpet(ds);
            // Both AEC passes run in parallel, and a pass whose flag is off does nothing. Each
            // uses the other track, with that track's pre-gain, as its reference over ozvenaN
            // samples.
            var ukol1 = Task.Run(() => { if (aecM) Ozvena.AecSoubor(m.Surova, (float)m.Zisk, refSys, (float)sys.Zisk, Ozvena.Posun(dm.o), ozvenaN, pm, ct); }, ct);
            var ukol2 = Task.Run(() => { if (aecS) Ozvena.AecSoubor(sys.Surova, (float)sys.Zisk, m.Surova, (float)m.Zisk, Ozvena.Posun(ds.o), ozvenaN, ps, ct); }, ct);
            try { Task.WaitAll(ukol1, ukol2); }
            catch (AggregateException ae) {
                // Only the first inner exception is rethrown; cancellation stays a cancellation,
                // and anything else is wrapped.
                var e = ae.Flatten().InnerExceptions.First();
                throw e is OperationCanceledException oce ? oce : new CisteniNejde("AEC: " + e.Message);
            }
            ct.ThrowIfCancellationRequested();
            // The straightened reference is deleted only after both AEC tasks have finished with
            // it.
            if (refSys != sys.Surova) { try { File.Delete(refSys); } catch { } }
            if (aecM) m.Aec = pm;
            if (aecS) sys.Aec = ps;
            var zapnute = new[] { aecM ? "mikrofon" : null, aecS ? "zvuk počítače" : null }
                .Where(x => x is not null).ToList();
            info.Add("AEC " + (zapnute.Count > 0 ? string.Join(" + ", zapnute) : "nic"));
        }
        var bezDf = df is null;
        foreach (var s in znejici) {
            ct.ThrowIfCancellationRequested();
            // A track that went through AEC is denoised from the AEC file over ozvenaN samples;
            // others are denoised from raw over their own N. The first pass uses attenuation 35,
            // and the AEC file is removed once Filtr replaces it.
            s.Filtr = Odsum(s, s.Aec is not null ? ozvenaN : s.N, s.Aec is not null, 35,
                "hlavni", df, ffmpeg, prac, ct);
            if (s.Aec is not null) { try { File.Delete(s.Aec); } catch { } }
            info.Add(Path.GetFileName(s.Zdroj) + ": " + (df is not null ? "DeepFilterNet" : "afftdn"));
        }
        // Prah řeči ze zvuku počítače; u mikrofonu se ztráta řeči měří jen v oknech, kde zvuk počítače mlčí
        var prah = sys is not null ? CisteniStran.PrahReci(sys.SurovaDb) : null;
        foreach (var s in znejici) {
            // For the mic only, speech loss counts windows where the computer sound is more than
            // 10 dB below its speech threshold. For example, a threshold of -40 keeps windows
            // under -50 dB, and windows past the end of the system track are excluded.
            Func<int, bool>? maska = s.Mic && sys is not null && prah is { } prahSys
                ? r => r < sys.SurovaDb.Length && sys.SurovaDb[r] < prahSys - 10
                : null;
            // Speech loss compares a filtered file's 4800-sample window levels with the raw levels
            // of the same track.
            Func<string, double> ztrata = f =>
                CisteniStran.ZtracenaRec(CisteniStran.DbSouboru(f, 4800, 1.0, ct), s.SurovaDb, maska).cast;
            var verze = new Dictionary<int, string>();
            // Pojistka receives the current loss and three callbacks. The first builds an
            // alternative at a given attenuation, always from the raw track without AEC, and
            // stores it in verze. The second adopts one, deleting the current Filtr. The third
            // discards one. The result is a log message or null.
            var hlaskaPojistky = CisteniStran.Pojistka(s.Strana, ztrata(s.Filtr), s.Aec is not null, df is not null,
                utlum => {
                    var vysledna = Odsum(s, s.N, false, utlum, "p" + utlum, df, ffmpeg, prac, ct);
                    verze[utlum] = vysledna;
                    return ztrata(vysledna);
                },
                utlum => {
                    try { File.Delete(s.Filtr); } catch { }
                    s.Filtr = verze[utlum];
                },
                // Nepoužitá verze se smaže
                utlum => { try { File.Delete(verze[utlum]); } catch { } });
            if (hlaskaPojistky is not null) info.Add(hlaskaPojistky);
        }
        // Raw tracks are deleted only here, because the alternatives built inside Pojistka still
        // read them.
        foreach (var s in znejici) { try { File.Delete(s.Surova); } catch { } }
        // Returns one level factor per track, in znejici order, from 12000-sample windows; a
        // factor of 1 means unchanged.
        var srovnano = CisteniStran.SrovnejStrany(znejici.Select(s => CisteniStran.DbSouboru(s.Filtr, 12000, 1.0, ct)).ToList());
        float[]? presak = null;
        if (m is not null && sys is not null) {
            // Leak subtraction is computed only when the speaker-to-mic delay indicates a
            // loudspeaker; otherwise "sluchátka" is logged.
            if (CisteniStran.JeReproduktor(zpozdeniRepro)) {
                // Both filtered sides are measured in 480-sample windows (10 ms), each scaled by
                // its level factor. The result is a per-window subtraction applied to the mic.
                var (odecet, popis) = CisteniStran.PresakDoMikrofonu(
                    CisteniStran.DbSouboru(m.Filtr, 480, srovnano[znejici.IndexOf(m)], ct),
                    CisteniStran.DbSouboru(sys.Filtr, 480, srovnano[znejici.IndexOf(sys)], ct));
                presak = odecet;
                info.Add(popis);
            } else {
                info.Add("sluchátka");
            }
        }
        var mereni = new List<string>();
        for (int k = 0; k < znejici.Count; k++) {
            var s = znejici[k];
            var odecist = s == m ? presak : null;
            // A track with a factor of exactly 1 and no subtraction is mixed as it is. Otherwise
            // it is rewritten to -smes.wav over its full sample count, and the filtered file is
            // removed.
            if (srovnano[k] == 1f && odecist is null) {
                mereni.Add(s.Filtr);
            } else {
                var smes = Path.Combine(prac, s.Jmeno + "-smes.wav");
                long vzorku;
                using (var r = new WaveFileReader(s.Filtr)) vzorku = r.SampleCount;
                CisteniStran.Zapis(s.Filtr, smes, srovnano[k], odecist, vzorku, ct);
                try { File.Delete(s.Filtr); } catch { }
                mereni.Add(smes);
            }
        }
        // The first ffmpeg pass only measures loudness. If it fails or cannot be parsed, hl is
        // null and the mix pass gets no measured loudness.
        var vysledekMereni = Spust(ffmpeg, PrikazyCisteni.Mereni(mereni, bezDf, false), ct, TimeSpan.FromMinutes(60));
        var hl = vysledekMereni.exitCode == 0 ? PrikazyCisteni.PrectiHlasitost(vysledekMereni.stderr) : null;
        if (hl is null) Uloziste.Zapis("čištění: měření hlasitosti se nepovedlo, srovnává se dynamicky");
        var vysledekSmesi = Spust(ffmpeg, PrikazyCisteni.Vystup(mereni, bezDf, hl, vystupM4a, false), ct, TimeSpan.FromMinutes(60));
        // An output under 1000 bytes counts as a failed mix, even with exit code 0.
        if (vysledekSmesi.exitCode != 0 || !File.Exists(vystupM4a) || new FileInfo(vystupM4a).Length < 1000)
            throw new CisteniNejde("směs: " + Ffmpeg.Zkrat(vysledekSmesi.stderr));
        // The length is read back from the mix itself. A 0 here makes the callers' length check
        // fail unless the expected length is unknown or within 3 s.
        var sekund = PrikazyCisteni.Delka(Spust(ffmpeg,
            ["-hide_banner", "-nostdin", "-i", vystupM4a], ct, TimeSpan.FromMinutes(1)).stderr) ?? 0;
        if (hl is not null) info.Add($"hlasitost před srovnáním {hl.I:0.0} LUFS");
        return new Vysledek(string.Join("; ", info), !bezDf, sekund);
    }

    /// <summary>Odšumění jedné stopy: s DeepFilterNet po kusech, jinak jen převod do 16 bitů;
    /// potom filtry ffmpeg. Vrací cestu k vyfiltrované stopě.</summary>
    private static string Odsum(StopaCisteni a, long n, bool zAec, int utlum, string verze,
            string? df, string ffmpeg, string prac, CancellationToken ct) {
        // AEC output is taken at scale 1.0 because AecSoubor already received both gains; the raw
        // track uses its pre-gain Zisk.
        var zdroj = zAec ? a.Aec! : a.Surova;
        var meritko = zAec ? 1.0 : a.Zisk;
        // MeritkoDF derives the final scale from the levels of the first n samples of the chosen
        // source.
        var meritkoDf = CisteniStran.MeritkoDF(CisteniStran.Zmer(zdroj, 4800, n, ct), meritko);
        var vDf = Path.Combine(prac, a.Jmeno + "-" + verze + "-df.wav");
        // DeepFilterNet runs only when available and utlum > 0. Otherwise the source is just
        // rescaled into a 16-bit copy over samples 0 to n, and Filtry gets true only in the
        // no-DeepFilterNet case with utlum > 0.
        if (df is not null && utlum > 0) DeepFilterKusy(df, zdroj, n, meritkoDf, vDf, prac, a.Jmeno + "-" + verze, utlum, ct);
        else Prepis16(zdroj, vDf, meritkoDf, 0, n, ct);
        var vystup = Path.Combine(prac, a.Jmeno + "-" + verze + "-filtr.wav");
        var (ex, err) = Spust(ffmpeg, PrikazyCisteni.Filtry(vDf, vystup, df is null && utlum > 0), ct, TimeSpan.FromMinutes(60));
        try { File.Delete(vDf); } catch { }
        if (ex != 0 || !File.Exists(vystup)) throw new CisteniNejde("filtry " + a.Strana + ": " + Ffmpeg.Zkrat(err));
        return vystup;
    }

    /// <summary>
    /// Sample providers may return fewer samples than asked, so this loops until the buffer is
    /// full. A shorter count means the end of the stream.
    /// </summary>
    private static int Cti(ISampleProvider p, float[] buf) {
        int o = 0;
        while (o < buf.Length) {
            var r = p.Read(buf, o, buf.Length - o);
            if (r <= 0) break;
            o += r;
        }
        return o;
    }

    /// <summary>Přepíše úsek stopy (od, do) do 16bitového PCM 48 kHz mono s daným měřítkem.</summary>
    private static void Prepis16(string vstup, string vystup, float meritko, long od, long @do, CancellationToken ct) {
        using var r = new WaveFileReader(vstup);
        // The position is in bytes, sample index × BlockAlign; for 16-bit mono input, od = 48000
        // gives byte 96000.
        r.Position = od * r.WaveFormat.BlockAlign;
        var p = r.ToSampleProvider();
        using var w = new WaveFileWriter(vystup, new WaveFormat(Sr, 16, 1));
        var zbyva = @do - od;
        var buf = new float[Sr];
        while (zbyva > 0) {
            ct.ThrowIfCancellationRequested();
            // The last partial block uses an exactly sized array so that reading stops at @do.
            var k = zbyva >= buf.Length ? buf : new float[zbyva];
            var cteno = Cti(p, k);
            if (cteno <= 0) break;
            // Clamping after scaling keeps a gain above 1 within the valid float range before
            // 16-bit conversion.
            for (int i = 0; i < cteno; i++) k[i] = Math.Clamp(k[i] * meritko, -1f, 1f);
            w.WriteSamples(k, 0, cteno);
            zbyva -= cteno;
        }
    }

    /// <summary>DeepFilterNet po kusech s přesahem, několik kusů souběžně; výsledná stopa
    /// se složí z jader kusů.</summary>
    private static void DeepFilterKusy(string df, string s48, long n, float meritko, string vystup,
            string prac, string jmeno, int utlum, CancellationToken ct) {
        // Splits n samples into chunks, each with a core and surrounding overlap, so the model
        // sees context at chunk edges.
        var kusy = KusCisteni.Rozdel(n, Sr, 120, 2.0, 0.35);
        var ven = Path.Combine(prac, "df-" + jmeno);
        Directory.CreateDirectory(ven);
        // Concurrency is a quarter of the cores, clamped to 1–3; for example, 2 cores give 1, 8
        // give 2 and 16 give 3.
        var soubeh = Math.Clamp(Environment.ProcessorCount / 4, 1, 3);
        // The shared counter starts at -1, so Interlocked.Increment hands out 0, 1, 2 … and each
        // chunk goes to exactly one worker.
        int dalsi = -1;
        Exception? chyba = null;
        Task.WaitAll(Enumerable.Range(0, soubeh).Select(_ => Task.Run(() => {
            while (true) {
                int k = Interlocked.Increment(ref dalsi);
                // Workers stop taking chunks after the first recorded error or on cancellation.
                if (k >= kusy.Count || Volatile.Read(ref chyba) != null || ct.IsCancellationRequested) return;
                var kus = kusy[k];
                var vstup = Path.Combine(prac, $"{jmeno}-{k:0000}.wav");
                try {
                    Prepis16(s48, vstup, meritko, kus.Od, kus.Do, ct);
                    // deep-filter writes its result under the same file name into ven, and the
                    // existence of that file is checked.
                    var (ex, err) = Spust(df, PrikazyCisteni.DeepFilter(vstup, ven, utlum), ct, TimeSpan.FromMinutes(20));
                    if (ex != 0 || !File.Exists(Path.Combine(ven, Path.GetFileName(vstup))))
                        throw new CisteniNejde($"deep-filter kus {k}: kód {ex} {Ffmpeg.Zkrat(err)}");
                } catch (Exception e) {
                    // Only the first error is kept; later ones are dropped.
                    Interlocked.CompareExchange(ref chyba, e, null);
                    return;
                } finally {
                    try { File.Delete(vstup); } catch { }
                }
            }
        })).ToArray());
        // Cancellation is reported before any stored chunk error.
        ct.ThrowIfCancellationRequested();
        if (chyba is not null)
            throw chyba is OperationCanceledException ? chyba : new CisteniNejde(chyba.Message);
        // Z každého kusu se zapíše jen jeho jádro; přesahy se přeskočí.
        using var w = new WaveFileWriter(vystup, new WaveFormat(Sr, 16, 1));
        // Chunks are written in list order. For each one, posunJadra samples are skipped, then
        // jadroDelka samples are written. For example, Od 100, JadroOd 196 and JadroDo 1000 with a
        // 4800-sample read give a start of 96 and an end of 900, so 804 samples are written.
        foreach (var k in kusy) {
            var outPath = Path.Combine(ven, $"{jmeno}-{k.I:0000}.wav");
            long zapsat = 0, posunJadra = k.JadroOd - k.Od, jadroDelka = k.JadroDo - k.JadroOd;
            using (var r = new WaveFileReader(outPath)) {
                var p = r.ToSampleProvider();
                // Mixing a chunk in a different format would corrupt the timing, so anything other
                // than 48 kHz mono fails.
                if (p.WaveFormat.SampleRate != Sr || p.WaveFormat.Channels != 1)
                    throw new CisteniNejde($"deep-filter vrátil {p.WaveFormat}");
                var buf = new float[Sr / 10];
                long precteno = 0;
                int cteno;
                while (zapsat < jadroDelka && (cteno = Cti(p, buf)) > 0) {
                    int zacatek = (int)Math.Clamp(posunJadra - precteno, 0, cteno);
                    int konec = (int)Math.Min(cteno, zacatek + (jadroDelka - zapsat));
                    if (konec > zacatek) { w.WriteSamples(buf, zacatek, konec - zacatek); zapsat += konec - zacatek; }
                    precteno += cteno;
                }
            }
            if (zapsat < jadroDelka) {
                // Model může vrátit o pár vzorků méně; chybějící konec se doplní tichem.
                var ticho = new float[jadroDelka - zapsat];
                w.WriteSamples(ticho, 0, ticho.Length);
            }
            // Each chunk output is deleted as soon as its core is copied.
            try { File.Delete(outPath); } catch { }
        }
    }
}
