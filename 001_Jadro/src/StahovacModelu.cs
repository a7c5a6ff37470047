/*
 * Downloads each model file to a .part file with up to four attempts, resuming through HTTP Range,
 * then checks its sha256 before renaming it into place. Stahni runs the files in order, and
 * StahniSoubor does one attempt over HTTP. Byte counts are turned into whole-model percentages.
 * The overeno.txt marker is deleted before any download and written only after all files pass, so
 * a check of size alone is allowed only while the marker exists.
 */
using System.Net.Http.Headers;

namespace MelraLin.Jadro;

/// <summary>
/// Stahuje model z jednoho odkazu po souborech a každý soubor ověřuje podle sha256.
/// Navazuje na přerušené stažení přes HTTP Range: bez navazování by se při výpadku
/// sítě začalo stahovat znovu.
/// </summary>
public sealed class StahovacModelu
{
    private readonly HttpClient http;
    private readonly string url;
    private readonly IReadOnlyList<SouborModelu> soubory;

    public StahovacModelu(HttpClient http, string url, IReadOnlyList<SouborModelu> soubory)
    {
        this.http = http;
        this.url = url.TrimEnd('/') + "/";
        this.soubory = soubory;
    }

    public StahovacModelu(HttpClient http, DefiniceModelu model)
        : this(http, model.Url, model.Soubory) { }

    /// <summary>
    /// procenta: 0–100 za celý model. Vrací, jestli je model celý a ověřený –
    /// false znamená chybu.
    /// Ověřené soubory zůstávají, další kolo stahuje jen, co chybí.
    ///
    /// Značka <c>overeno.txt</c> říká, že kolo skončilo a soubory jsou ověřené.
    /// </summary>
    public async Task<bool> Stahni(string slozka, Action<int>? procenta = null, Action<string>? log = null,
                                   CancellationToken ct = default)
    {
        Directory.CreateDirectory(slozka);
        var znacka = Path.Combine(slozka, "overeno.txt");
        var celkem = soubory.Sum(s => s.Velikost);
        long hotovo = 0;
        int posledni = -1;
        // Reports only when the percentage changes, and reports 100 if the sizes sum to zero; for
        // example, 50 of 200 bytes gives 25.
        void Krok(long n) { var p = celkem == 0 ? 100 : (int)(n * 100 / celkem); if (p != posledni) { posledni = p; procenta?.Invoke(p); } }

        foreach (var s in soubory)
        {
            var cil = Path.Combine(slozka, s.Nazev);
            // Se značkou stačí sedící velikost, bez ní se soubor ověří podle sha256.
            if (File.Exists(cil) && new FileInfo(cil).Length == s.Velikost
                && File.Exists(znacka))
            { hotovo += s.Velikost; Krok(hotovo); continue; }
            if (File.Exists(cil) && new FileInfo(cil).Length == s.Velikost
                && ModelPrepisu.Sha256(cil) == s.Sha256)
            { hotovo += s.Velikost; Krok(hotovo); continue; }

            // The marker is removed before the first download, so an interrupted round leaves no
            // marker and the next round re-hashes every present file.
            try { File.Delete(znacka); } catch { }
            // zaklad holds the bytes finished before this file, so per-file progress maps onto the
            // whole-model percentage.
            var part = cil + ".part"; long zaklad = hotovo;
            void KrokSouboru(long n) => Krok(zaklad + n);

            bool ok = false;
            for (int pokus = 0; pokus < 4 && !ok; pokus++)
            {
                ct.ThrowIfCancellationRequested();
                try { ok = await StahniSoubor(s, part, KrokSouboru, log, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) { log?.Invoke($"model {s.Nazev}: pokus {pokus + 1} selhal ({e.Message})"); }
                // Waits 2, 4 and then 8 seconds after failed attempts 1 to 3, with no wait after
                // the fourth; cancellation is rethrown, and other exceptions are logged and
                // retried.
                if (!ok && pokus < 3) await Task.Delay(TimeSpan.FromSeconds(2 << pokus), ct);
            }
            if (!ok) return false;

            // The hash is checked on the .part file, so cil only ever appears verified; on a
            // mismatch the partial file is deleted and the next round starts from zero.
            var d = ModelPrepisu.Sha256(part);
            if (d != s.Sha256)
            {
                log?.Invoke($"model {s.Nazev}: sha256 nesedí ({d}), zahozeno");
                try { File.Delete(part); } catch { }
                return false;
            }
            File.Move(part, cil, true);
            hotovo += s.Velikost;
            Krok(hotovo);
        }
        // Written only after every file passed, one "hash  name" line per file.
        File.WriteAllText(znacka, string.Join("\n", soubory.Select(s => s.Sha256 + "  " + s.Nazev)) + "\n");
        return true;
    }

    private async Task<bool> StahniSoubor(SouborModelu s, string part,
                                          Action<long> prubeh, Action<string>? log, CancellationToken ct)
    {
        long mam = File.Exists(part) ? new FileInfo(part).Length : 0;
        // The existing .part length is the resume offset; if it is longer than expected, the file
        // is discarded and the download restarts.
        if (mam > s.Velikost) { File.Delete(part); mam = 0; }
        if (mam == s.Velikost) return true;                   // soubor už je stažený celý

        using var r = new HttpRequestMessage(HttpMethod.Get, url + s.CestaNaServeru);
        if (mam > 0) r.Headers.Range = new RangeHeaderValue(mam, null);
        using var odp = await http.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 416 response discards the partial file and fails this attempt, so the next attempt
        // requests the whole file.
        if (odp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        { File.Delete(part); return false; }
        odp.EnsureSuccessStatusCode();

        // Only a 206 response counts as resuming; any other success rewrites the file from the
        // start with FileMode.Create.
        var navazuje = mam > 0 && odp.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (mam > 0 && !navazuje) { log?.Invoke($"model {s.Nazev}: server nenavázal, stahuji znovu"); mam = 0; }
        else if (navazuje) log?.Invoke($"model {s.Nazev}: navazuji od {mam} B");

        await using var vstup = await odp.Content.ReadAsStreamAsync(ct);
        await using var f = new FileStream(part, navazuje ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
        var buf = new byte[64 * 1024];
        int n;
        while ((n = await vstup.ReadAsync(buf, ct)) > 0)
        {
            await f.WriteAsync(buf.AsMemory(0, n), ct);
            mam += n;
            // Víc bajtů, než má soubor mít, je chyba.
            if (mam > s.Velikost) throw new IOException("soubor je větší, než má být");
            prubeh(mam);
        }
        // A short stream returns false but keeps the .part file, so the next attempt resumes from
        // its length.
        return mam == s.Velikost;
    }
}
