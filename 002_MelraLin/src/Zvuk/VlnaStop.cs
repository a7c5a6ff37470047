/*
 * Measures microphone and system-audio loudness for a recording, saves them as a JSON tracks file,
 * and uses them to build a cached waveform result for the file being played. Zmer reads both WAVs,
 * takes the longer duration and computes RMS for each source at that length, then saves under a
 * lock. ZajistiSchuzku calls it once per meeting folder, and only while the tracks file is
 * missing. Ziskej loads the optional tracks and reuses a JSON cache if it still matches the played
 * file. Otherwise it computes the file's RMS, passes everything to VlnaMluvci.Spocitej and writes
 * the cache. Failures are logged through Uloziste.Zapis and turn into null or 0 rather than
 * exceptions.
 */
using MelraLin.Jadro;
using NAudio.Wave;
using System;
using System.IO;
using System.Text.Json;

namespace MelraLin.Zvuk
{
    /// <summary>
    /// Kdo je na kterém zvuku, to ví nahrávání (mic = já, system = oni) — a tohle si to zapíše.
    /// Kde "vlna-stopy.json" u schůzky není, stopy se změří nad hotovými soubory.
    /// </summary>
    internal static class VlnaStop
    {
        public const string SouborSchuzky = "vlna-stopy.json";

        /// <summary>
        /// Tracks for a single video sit next to it, e.g. "a.mp4" becomes "a.mp4.vlna-stopy.json".
        /// </summary>
        public static string SouborVidea(string video) => video + ".vlna-stopy.json";

        /// <summary>
        /// Any failure to open the file yields 0, which Zmer then treats as a recording with no
        /// sound.
        /// </summary>
        public static double Delka(string soubor)
        {
            try
            {
                using var r = new AudioFileReader(soubor);
                return r.TotalTime.TotalSeconds;
            }
            catch { return 0; }
        }

        public static float[] Rms(string soubor, double delka)
        {
            try
            {
                using var r = new AudioFileReader(soubor);
                int kanaly = Math.Max(1, r.WaveFormat.Channels), frekvence = r.WaveFormat.SampleRate;
                // Stopa může přesáhnout soubor (na konci dojede nahrávání dřív než zvuk)
                var sbirac = new VlnaMluvci.Rms((long)(Math.Max(delka, r.TotalTime.TotalSeconds) * frekvence));
                var blok = new float[frekvence * kanaly]; // sekunda zvuku
                var mono = new float[blok.Length / kanaly];
                int cteno;
                while ((cteno = r.Read(blok, 0, blok.Length)) > 0)
                {
                    // The last read can fill only part of the block, so whole frames are counted;
                    // 1000 floats read from 2 channels give 500 averaged mono samples.
                    int delkaBloku = cteno / kanaly;
                    for (int i = 0; i < delkaBloku; i++)
                    {
                        float soucet = 0;
                        for (int k = 0; k < kanaly; k++) soucet += blok[i * kanaly + k];
                        mono[i] = soucet / kanaly;
                    }
                    sbirac.Pridej(mono.AsSpan(0, delkaBloku));
                }
                return sbirac.Hodnoty();
            }
            catch (Exception ex)
            {
                Uloziste.Zapis("vlna: " + Path.GetFileName(soubor) + " nejde přečíst: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Shared by every Zmer call, so two measurements never save a tracks file at the same
        /// moment.
        /// </summary>
        private static readonly object zamek = new();

        public static void Zmer(string mic, string sys, string cil)
        {
            try
            {
                if (!File.Exists(mic) || !File.Exists(sys)) return;
                // Both sources are measured to the longer duration, so their RMS arrays cover the
                // same time span.
                double delka = Math.Max(Delka(mic), Delka(sys));
                if (delka <= 0.5) return; // schůzka bez zvuku nemá stopy
                var stopy = new VlnaMluvci.Stopy { Delka = delka, Mic = Rms(mic, delka), Sys = Rms(sys, delka) };
                // If either file can't be read, nothing is saved, so a later ZajistiSchuzku will
                // try again.
                if (stopy.Mic == null || stopy.Sys == null) return;
                lock (zamek) stopy.Uloz(cil);
            }
            catch (Exception ex) { Uloziste.Zapis("vlna: stopy " + ex.Message); }
        }

        public static void ZajistiSchuzku(string slozka)
        {
            string soubor = Path.Combine(slozka, SouborSchuzky);
            if (File.Exists(soubor)) return;
            Zmer(Path.Combine(slozka, "mic.wav"), Path.Combine(slozka, "system.wav"), soubor);
        }

        /// <summary>
        /// RMS se sčítá přes celou stopu — počítat ji znovu při každém zobrazení by bylo drahé,
        /// takže se nacacheuje.
        /// </summary>
        public static VlnaMluvci.Vysledek Ziskej(string prehravany, string souborStop, string cache)
        {
            try
            {
                var info = new FileInfo(prehravany);
                if (!info.Exists) return null;
                var stopy = souborStop == null ? null : VlnaMluvci.Stopy.Nacti(souborStop);
                try
                {
                    if (File.Exists(cache))
                    {
                        var udaje = JsonSerializer.Deserialize<Ulozena>(File.ReadAllText(cache));
                        // Cache patří jednomu souboru: jiná velikost nebo čas změny → znovu (i přepsané nahrávání)
                        if (udaje != null && udaje.Velikost == info.Length && udaje.Zmena == info.LastWriteTimeUtc.Ticks &&
                            udaje.Stopy == (stopy != null) && udaje.Hodnoty.Length > 0)
                            return new VlnaMluvci.Vysledek(udaje.Hodnoty, udaje.Mluvci, udaje.Delka);
                    }
                }
                catch { /* Rozbitá cache se prostě přepočítá */ }

                // The recorded duration from the tracks is preferred, so the played file's
                // envelope lines up with the mic and system arrays.
                double delka = stopy is { Delka: > 0 } ? stopy.Delka : Delka(prehravany);
                float[] v = Rms(prehravany, delka);
                var vysledek = VlnaMluvci.Spocitej(stopy?.Mic, stopy?.Sys, v, delka);
                if (vysledek == null) return null;
                try
                {
                    var zapis = new Ulozena
                    {
                        Velikost = info.Length, Zmena = info.LastWriteTimeUtc.Ticks, Stopy = stopy != null,
                        Delka = vysledek.Delka, Hodnoty = vysledek.Hodnoty, Mluvci = vysledek.Mluvci
                    };
                    // Writing to a temporary file and then moving it keeps a half-written cache
                    // from being read on the next call.
                    File.WriteAllText(cache + ".tmp", JsonSerializer.Serialize(zapis));
                    File.Move(cache + ".tmp", cache, true);
                }
                catch { /* Cache je jen cache */ }
                return vysledek;
            }
            catch (Exception ex) { Uloziste.Zapis("vlna: " + ex.Message); return null; }
        }

        /// <summary>
        /// The first three properties say which file state and mode the entry was computed for, and
        /// the rest is the stored result.
        /// </summary>
        private sealed class Ulozena
        {
            public long Velikost { get; set; }
            public long Zmena { get; set; }
            public bool Stopy { get; set; }
            public double Delka { get; set; }
            public float[] Hodnoty { get; set; } = Array.Empty<float>();
            public byte[] Mluvci { get; set; }
        }
    }
}
