/*
 * Removes the echo of a reference track from a target track, working on 48 kHz mono audio.
 * Zpozdeni finds the lag between the two from 8 kHz copies made by Decimuj, and Posun turns that
 * lag into the shift Aec expects. Aec makes overlapping spectra of both streams through Proud
 * readers. For every bin it collects reference covariance and reference-target cross-spectra into
 * half-block Dil objects. For each block it solves a 12-tap kernel with Vyres, subtracts the
 * predicted echo, applies a suppression mask and overlap-adds the frames into a shifting
 * accumulator whose finished samples go to the output callback.
 */
namespace MelraLin.Jadro;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;

/// <summary>Potlačení ozvěny ve frekvenční doméně (Hannovo okno 2048 vzorků, 75% překryv). Po blocích se metodou nejmenších čtverců odhadne 12-tapové jádro na každém binu a odhadnutá ozvěna se odečte.</summary>
public static class Ozvena
{
  public const int Sr = 48000;
  public const int N = 2048;           // okno i radix-2 délka
  public const int H = 512;            // skok rámce
  public const int P = N / 2 + 1;      // 1025 frekvenčních binů
  public const int K = 12;             // délka jádra v rámcích
  public const float PrahKorelace = 0.06f;

  /// <summary>Decimuje 48kHz mono stopu na 8 kHz (každý 6. vzorek, bez filtru), nejvýš 4,8 milionu vzorků.</summary>
  public static float[] Decimuj(string wav48, CancellationToken ct = default)
  {
    using var r = new WaveFileReader(wav48);
    var mono = r.ToSampleProvider();
    if (mono.WaveFormat.SampleRate != Sr || mono.WaveFormat.Channels != 1)
      throw new InvalidOperationException($"stopa musí být 48 kHz mono, je {mono.WaveFormat}");
    // Capacity is the smaller of the 4.8 million cap and one sixth of the file's sample frames
    // plus one.
    var cil = new List<float>(Math.Min(100 * Sr, (int)Math.Min(int.MaxValue, r.SampleCount / 6 + 1)));
    var buf = new float[4800]; int n;
    // 4800 is a multiple of 6, so every full read keeps the one-in-six phase across reads.
    while (cil.Count < 100 * Sr && (n = CtiCele(mono, buf)) > 0)
    {
      for (int i = 0; i < n && cil.Count < 100 * Sr; i += 6) cil.Add(buf[i]);
      // A full read adds 800 values, so the count lands on a multiple of 160000 every 200 reads;
      // only then is cancellation checked.
      if (cil.Count % (5 * 32000) == 0) ct.ThrowIfCancellationRequested();
    }
    return cil.ToArray();
  }

  /// <summary>Odhad zpoždění reference vůči cíli (křížová korelace přes FFT nad 8kHz vzorky) a normovaná korelace jako konfidence. Zpoždění je ve 48kHz vzorcích.</summary>
  public static (int zpozdeni, float konfidence) Zpozdeni(float[] a0, float[] b0, int n)
  {
    // Both inputs are truncated or zero-padded to n, so a shorter array contributes zeros.
    if (n <= 0) return (0, 0f);
    var a = new double[n]; var b = new double[n];
    int len = Math.Min(n, a0.Length);
    for (int i = 0; i < len; i++) a[i] = a0[i];
    len = Math.Min(n, b0.Length);
    for (int i = 0; i < len; i++) b[i] = b0[i];
    var fft = new Fft(32768);
    var A = new double[32768]; var B = new double[32768];
    var rs = new double[32768]; var ri = new double[32768];
    // Each segment of b is 16384 long and the matching segment of a reaches 8000 further, so in
    // the 32768-point circular correlation lags 0..7999 never wrap.
    for (int i = 0; i < n; i += 16384)        // bloky 16384, z a navíc 8000 vzorků pro hledaná zpoždění
    {
      Array.Clear(A); Array.Clear(B);
      Array.Copy(a, i, A, 0, Math.Min(24384, n - i));
      Array.Copy(b, i, B, 0, Math.Min(16384, n - i));
      fft.Proved(A, B);                       // reálné a, b zabalené do jedné komplexní FFT
      for (int k = 0; k < 32768; k++)
      {
        // Unpacks the two real spectra from one complex FFT of a + i·b, using the conjugate
        // symmetry of real-input spectra.
        int km = (32768 - k) & 32767;         // zrcadlo bin k → −k
        double ar = (A[k] + A[km]) / 2, ai = (B[k] - B[km]) / 2;          // Â[k]
        double br = (B[k] + B[km]) / 2, bi = -(A[k] - A[km]) / 2;         // B̂[k]
        // Accumulates Â·conj(B̂) over all segments, so the inverse gives r[k] = Σ a[i+k]·b[i],
        // meaning a lags b by k.
        rs[k] += ar * br + ai * bi;
        ri[k] += ai * br - ar * bi;
      }
    }
    fft.Proved(rs, ri, inverze: true);
    int kMax = 0; double m = -1;
    // Only lags below 8000 (one second at 8 kHz) are searched, and the largest absolute value
    // wins, so an inverted echo is found too.
    for (int k = 0; k < Math.Min(8000, n); k++) if (Math.Abs(rs[k]) > m) { m = Math.Abs(rs[k]); kMax = k; }
    double num = 0, ea = 0, eb = 0;
    // num ≤ √(ea·eb) by Cauchy-Schwarz, so confidence stays between 0 and 1.
    for (int i = 0; i < n - kMax; i++) num += a[i + kMax] * b[i];
    for (int i = 0; i < n; i++) { ea += a[i] * a[i]; eb += b[i] * b[i]; }
    double den = Math.Sqrt(ea * eb) + 1e-12;
    // Sr / 8000 is the integer 6, so a peak at kMax = 100 reports 600.
    return (kMax * (Sr / 8000), (float)(Math.Abs(num) / den));     // 8k vzorky → 48k
  }

  /// <summary>c += conj(a)·b po prvcích.</summary>
  private static void KonjNasobPricti(double[] ar, double[] ai, int ao, double[] br, double[] bi, int bo, double[] cr, double[] ci, int co, int len)
  {
    int j = 0;
    // The vector path handles whole vectors, and the scalar loop finishes the len %
    // Vector<double>.Count leftover elements.
    if (Vector.IsHardwareAccelerated && len >= Vector<double>.Count)
    {
      var vAr = MemoryMarshal.Cast<double, Vector<double>>(ar.AsSpan(ao, len));
      var vAi = MemoryMarshal.Cast<double, Vector<double>>(ai.AsSpan(ao, len));
      var vBr = MemoryMarshal.Cast<double, Vector<double>>(br.AsSpan(bo, len));
      var vBi = MemoryMarshal.Cast<double, Vector<double>>(bi.AsSpan(bo, len));
      var vCr = MemoryMarshal.Cast<double, Vector<double>>(cr.AsSpan(co, len));
      var vCi = MemoryMarshal.Cast<double, Vector<double>>(ci.AsSpan(co, len));
      for (int v = 0; v < vAr.Length; v++)
      {
        vCr[v] += vAr[v] * vBr[v] + vAi[v] * vBi[v];
        vCi[v] += vAr[v] * vBi[v] - vAi[v] * vBr[v];
      }
      j = vAr.Length * Vector<double>.Count;
    }
    for (; j < len; j++)
    {
      double xr = ar[ao + j], xi = ai[ao + j];
      double yr = br[bo + j], yi = bi[bo + j];
      cr[co + j] += xr * yr + xi * yi;
      ci[co + j] += xr * yi - xi * yr;
    }
  }

  /// <summary>c += a·b po prvcích.</summary>
  private static void NasobPricti(double[] ar, double[] ai, int ao, double[] br, double[] bi, int bo, double[] cr, double[] ci, int co, int len)
  {
    int j = 0;
    if (Vector.IsHardwareAccelerated && len >= Vector<double>.Count)
    {
      var vAr = MemoryMarshal.Cast<double, Vector<double>>(ar.AsSpan(ao, len));
      var vAi = MemoryMarshal.Cast<double, Vector<double>>(ai.AsSpan(ao, len));
      var vBr = MemoryMarshal.Cast<double, Vector<double>>(br.AsSpan(bo, len));
      var vBi = MemoryMarshal.Cast<double, Vector<double>>(bi.AsSpan(bo, len));
      var vCr = MemoryMarshal.Cast<double, Vector<double>>(cr.AsSpan(co, len));
      var vCi = MemoryMarshal.Cast<double, Vector<double>>(ci.AsSpan(co, len));
      for (int v = 0; v < vAr.Length; v++)
      {
        vCr[v] += vAr[v] * vBr[v] - vAi[v] * vBi[v];
        vCi[v] += vAr[v] * vBi[v] + vAi[v] * vBr[v];
      }
      j = vAr.Length * Vector<double>.Count;
    }
    for (; j < len; j++)
    {
      double xr = ar[ao + j], xi = ai[ao + j];
      double yr = br[bo + j], yi = bi[bo + j];
      cr[co + j] += xr * yr - xi * yi;
      ci[co + j] += xr * yi + xi * yr;
    }
  }

  /// <summary>
  /// Adds b into a element by element, whole vectors first and then the tail. b must be at least as
  /// long as a, and every call site passes arrays of equal size.
  /// </summary>
  private static void Pricti(double[] a, double[] b)
  {
    var va = MemoryMarshal.Cast<double, Vector<double>>(a.AsSpan());
    var vb = MemoryMarshal.Cast<double, Vector<double>>(b.AsSpan());
    for (int i = 0; i < va.Length; i++) va[i] += vb[i];
    for (int i = va.Length * Vector<double>.Count; i < a.Length; i++) a[i] += b[i];
  }

  /// <summary>Odečte od <paramref name="cil"/> ozvěnu <paramref name="reference"/> (reference[i] ovlivňuje cil[i+posun]). Výsledek (<paramref name="n"/> vzorků) jde po dávkách do <paramref name="vystup"/>; vrací špičku výstupu.</summary>
  public static float Aec(Zdroj cil, float gCil, Zdroj reference, float gRef, long posun, long n,
                          Action<float[], int> vystup, CancellationToken ct = default)
  {
    // When block b is solved, the newest frame is 1135 frames past the oldest one it reads (its
    // start minus K−1 taps), so 1280 slots never overwrite a spectrum still in use.
    const int Sloty = 1280;                                // kruh spekter posledních rámců
    const int Blok = 750;                                  // rámců v bloku řešení jádra
    const int PulBlok = 375;                               // rámců v dílu akumulace kovariance
    const int Akum = 69632;                                // délka výstupního akumulátoru
    // Frame t is centred on sample t·H. One frame beyond ceil(n/H) makes the last frame reach past
    // sample n.
    long T = (n + H - 1) / H + 1;                          // rámce pokrývající cíl
    int Slot(long fs) => (int)(fs % Sloty) * P;
    var wincache = new double[N];
    // Periodic Hann window. With a hop of N/4, the w² of four overlapping frames sums to 1.5 in
    // steady state.
    for (int i = 0; i < N; i++) wincache[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N);
    var fft = new Fft(N);
    var cilProud = new Proud(cil, gCil, 0, n);
    var refProud = new Proud(reference, gRef, posun, n);
    var ramecCil = new double[N]; var ramecRef = new double[N];
    // The first frame starts with N/2 zeros, so frame 0 is centred on sample 0.
    cilProud.Dalsi(N / 2, ramecCil, N / 2);
    refProud.Dalsi(N / 2, ramecRef, N / 2);
    var yCilR = new double[Sloty * P]; var yCilI = new double[Sloty * P];
    var yRefR = new double[Sloty * P]; var yRefI = new double[Sloty * P];
    var fr = new double[N]; var fi = new double[N];

    // dvojice (x ≤ z) horního trojúhelníku kovariance reference
    var pary = new List<(int, int)>();
    // Holds K·(K+1)/2 = 78 pairs. Only the upper triangle is stored because the covariance is
    // Hermitian.
    for (int k = 0; k < K; k++)
      for (int m = k; m < K; m++) pary.Add((k, m));
    // Maps both (o, p) and (p, o) to the same stored pair. Readers of the lower triangle must
    // conjugate.
    var idx = new int[K, K];
    for (int o = 0; o < K; o++)
      for (int p = 0; p < K; p++) idx[o, p] = pary.IndexOf((Math.Min(o, p), Math.Max(o, p)));
    int pocetParu = pary.Count;

    // Half-block index → accumulated statistics. Half-blocks whose reference was near-silent for
    // every frame have no entry.
    var dily = new Dictionary<long, Dil>();
    var Hr = new double[K * P]; var Hi = new double[K * P];
    var sGr = new double[pocetParu * P]; var sGi = new double[pocetParu * P];
    var sCr = new double[K * P]; var sCi = new double[K * P];
    var er = new double[P]; var ei = new double[P];
    var pn = new double[P];
    var ore = new double[P]; var oim = new double[P];
    var bufer = new double[N];
    // The accumulator holds overlap-added samples and their Σw². Index i corresponds to output
    // sample zaklad + i − N/2.
    var suma = new double[Akum]; var nrm = new double[Akum];
    long zaklad = 0, vypsano = 0; float spicka = 0f;
    var ven = new float[Akum];

    // Scaling by 2/N and zeroing the imaginary parts of DC and Nyquist keep the half-spectrum
    // consistent with a real frame.
    void Spektrum(double[] x, double[] re, double[] im, int kam)
    {
      for (int i = 0; i < N; i++) { fr[i] = x[i] * wincache[i]; fi[i] = 0; }
      fft.Proved(fr, fi);
      for (int k = 0; k < P; k++) { re[kam + k] = fr[k] / (N / 2); im[kam + k] = fi[k] / (N / 2); }
      im[kam] = 0;
      im[kam + N / 2] = 0;
    }

    // Emits accumulator positions up to do_ − 1. Positions that map before sample 0 (the leading
    // N/2 zeros) or past n are dropped.
    void Vypust(long do_)
    {
      int prep = (int)(do_ - zaklad);
      if (prep <= 0) return;
      int m = 0;
      for (int i = 0; i < prep; i++)
      {
        long s = zaklad + i - N / 2;
        if (s >= 0 && s < n)
        {
          // Dividing by Σw² undoes the analysis × synthesis windowing. Near-zero weights at the
          // edges fall back to 1 to avoid blowing up.
          double w = nrm[i] > 1e-10 ? nrm[i] : 1;
          float v = (float)(suma[i] / w);
          ven[m++] = v;
          float a = Math.Abs(v); if (a > spicka) spicka = a;
        }
      }
      if (m > 0)
      {
        // The ven buffer is reused on the next call, so the callback must copy what it keeps.
        vystup(ven, m);
        vypsano += m;
      }
      // Shifts the unfinished tail to the front and clears the freed end, which keeps accumulator
      // indices relative to zaklad.
      int zbyva = Akum - prep;
      Array.Copy(suma, prep, suma, 0, zbyva);
      Array.Copy(nrm, prep, nrm, 0, zbyva);
      Array.Clear(suma, zbyva, prep);
      Array.Clear(nrm, zbyva, prep);
      zaklad = do_;
    }

    // Block id covers frames id·750 up to 749 later. Its kernel is fitted on half-blocks 2id−1
    // through 2id+2, which adds one half-block of context on each side.
    void ZpracujBlok(long id)
    {
      long r0 = id * Blok; long r1 = Math.Min(T, r0 + Blok);
      if (r0 >= T) return;
      Array.Clear(sGr); Array.Clear(sGi); Array.Clear(sCr); Array.Clear(sCi);
      int pocet = 0;
      for (long d = 2 * id - 1; d <= 2 * id + 2; d++)
      {
        if (dily.TryGetValue(d, out var dil))
        {
          pocet += dil.Pocet;
          Pricti(sGr, dil.Gr); Pricti(sGi, dil.Gi);
          Pricti(sCr, dil.Cr); Pricti(sCi, dil.Ci);
        }
      }
      // Fewer than 48 frames with audible reference leave no kernel, so the echo estimate is zero
      // and only the decaying pn feeds the mask.
      bool maJadro = pocet >= 48;
      if (maJadro) Vyres(sGr, sGi, sCr, sCi, Hr, Hi, idx);
      for (long t = r0; t < r1; t++)
      {
        int a = Slot(t);
        Array.Clear(er); Array.Clear(ei);
        // ŷ_t = Σ_o H_o · Y_ref[t−o], limited to the frames that exist for small t.
        if (maJadro)
          for (int o = 0; o < K && t - o >= 0; o++)
            NasobPricti(Hr, Hi, o * P, yRefR, yRefI, Slot(t - o), er, ei, 0, P);
        for (int k = 0; k < P; k++)
        {
          double y_cr = yCilR[a + k] - er[k];
          double y_ci = yCilI[a + k] - ei[k];
          // The echo power estimate falls by at most a factor of 0.7 per frame, so the mask keeps
          // suppressing while the echo tail decays.
          double ozv = Math.Max(er[k] * er[k] + ei[k] * ei[k], 0.7 * pn[k]);   // odhad výkonu ozvěny s pomalým doznivem
          pn[k] = ozv;
          double mag2 = y_cr * y_cr + y_ci * y_ci;
          // Wiener-like gain with a floor of 0.05. For example, a residual power equal to the echo
          // estimate gives 1/(1+2) = 1/3.
          double msk = Math.Max(0.05, mag2 / (mag2 + 2 * ozv + 1e-12));
          ore[k] = (float)(y_cr * msk); oim[k] = (float)(y_ci * msk);
        }
        for (int k = 0; k < P; k++) { fr[k] = ore[k]; fi[k] = oim[k]; }
        fi[0] = 0; fi[N / 2] = 0;
        // Mirroring the conjugates of bins 1..N/2−1 into the upper half makes the inverse FFT
        // real.
        for (int k = 1; k < N / 2; k++) { fr[N - k] = fr[k]; fi[N - k] = -fi[k]; }   // hermitovská symetrie → reálný rámec
        fft.Proved(fr, fi, inverze: true);
        // The forward pass scaled by 2/N and the inverse is unnormalised, so ×0.5 restores the
        // frame before the synthesis window.
        for (int k = 0; k < N; k++) { bufer[k] = (float)(fr[k] * 0.5) * wincache[k]; }
        // Frames are processed in increasing t and each starts at t·H, so every position before
        // t·H is final and can be emitted.
        if (t * H - zaklad + N > Akum) Vypust(t * H);
        var kam = (int)(t * H - zaklad);
        for (int i = 0; i < N; i++) { suma[kam + i] += bufer[i]; nrm[kam + i] += wincache[i] * wincache[i]; }
      }
      // Keeps half-blocks 2id+1 and 2id+2, which the next block also needs.
      var stareDily = dily.Keys.Where(idDil => idDil < 2 * id + 1).ToList();
      foreach (var idDil in stareDily) dily.Remove(idDil);
      ct.ThrowIfCancellationRequested();
    }

    long dalsiBlok = 0;
    // Each frame's spectrum is taken before the window slides by H, so the last N−H samples carry
    // over and H new ones are read.
    for (long r = 0; r < T; r++)
    {
      var slotR = Slot(r);
      Spektrum(ramecCil, yCilR, yCilI, slotR);
      Spektrum(ramecRef, yRefR, yRefI, slotR);
      Array.Copy(ramecCil, H, ramecCil, 0, N - H);
      // The tail is cleared first because Proud leaves the slots for shift zeros and the slots
      // past the end unwritten.
      Array.Clear(ramecCil, N - H, H);
      cilProud.Dalsi(H, ramecCil, N - H);
      Array.Copy(ramecRef, H, ramecRef, 0, N - H);
      Array.Clear(ramecRef, N - H, H);
      refProud.Dalsi(H, ramecRef, N - H);
      double nr = 0;
      for (int k = 0; k < P; k++) nr += yRefR[slotR + k] * yRefR[slotR + k] + yRefI[slotR + k] * yRefI[slotR + k];
      // Frames with almost no reference energy add no statistics and do not count towards the
      // 48-frame threshold.
      if (nr > 1e-6)
      {
        long id = r / PulBlok;
        if (!dily.TryGetValue(id, out var dil)) dily[id] = dil = new Dil(pocetParu);
        dil.Pocet++;
        // Adds conj(X_{r−x})·X_{r−z} to the covariance and conj(X_{r−x})·Y_r to the
        // cross-spectrum. These are the normal equations for predicting Y_r from the last K
        // reference frames.
        for (int x = 0; x < K && r - x >= 0; x++)
        {
          var bx = Slot(r - x);
          for (int z = x; z < K && r - z >= 0; z++)
            KonjNasobPricti(yRefR, yRefI, bx, yRefR, yRefI, Slot(r - z), dil.Gr, dil.Gi, idx[x, z] * P, P);
          KonjNasobPricti(yRefR, yRefI, bx, yCilR, yCilI, slotR, dil.Cr, dil.Ci, x * P, P);
        }
      }
      if ((r + 1) % PulBlok == 0)
      {
        long id = r / PulBlok;
        // At the end of half-block 2b+2, all four half-blocks for block b are complete. For
        // example, r = 1124 ends half-block 2 and solves block 0.
        if (id >= 2 && id % 2 == 0)
        {
          ZpracujBlok((id - 2) / 2);
          dalsiBlok = (id - 2) / 2 + 1;
        }
      }
      if ((r & 1023) == 0) ct.ThrowIfCancellationRequested();
    }
    // Solves the blocks the in-loop trigger never reached, including every block when T < 1125.
    for (; dalsiBlok * Blok < T; dalsiBlok++)
    {
      ZpracujBlok(dalsiBlok);
    }
    // Flushes the whole accumulator, because prep = Akum.
    Vypust(zaklad + Akum);
    // Pads with zeros if fewer than n samples came out.
    while (vypsano < n)                  // doplnění ticha do plné délky
    {
      int m = (int)Math.Min(ven.Length, n - vypsano);
      Array.Clear(ven, 0, m);
      vystup(ven, m);
      vypsano += m;
    }
    return spicka;
  }

  /// <summary>Na každém binu řeší G·h = c Choleského rozkladem s malou regularizací; při selhání rozkladu je jádro nulové.</summary>
  private static void Vyres(double[] Gr, double[] Gi, double[] Cr, double[] Ci, double[] Hr, double[] Hi, int[,] idx)
  {
    var Lr = new double[K * K]; var Li = new double[K * K];
    var zr = new double[K]; var zi = new double[K];
    var xr = new double[K]; var xi = new double[K];
    for (int f = 0; f < P; f++)
    {
      // The regularisation is 1e-6 of the mean diagonal power. The 1e-12 keeps it positive for an
      // all-zero bin.
      double stopa = 0;
      for (int m = 0; m < K; m++) stopa += Gr[idx[m, m] * P + f];
      double eps = 1e-6 * (stopa / K + 1e-12);
      bool ok = true;
      for (int j = 0; j < K && ok; j++)
      {
        // Only the real part of the diagonal is used, since a Hermitian diagonal is real.
        double d = Gr[idx[j, j] * P + f] + eps;
        for (int r = 0; r < j; r++) d -= Lr[j * K + r] * Lr[j * K + r] + Li[j * K + r] * Li[j * K + r];
        // Written as !(d > 0) so a NaN also counts as a failed decomposition.
        if (!(d > 0)) { ok = false; break; }
        double l = Math.Sqrt(d);
        Lr[j * K + j] = l; Li[j * K + j] = 0;
        for (int s = j + 1; s < K; s++)
        {
          int q = idx[s, j] * P + f;
          // The stored pair (j, s) holds G[j,s], so G[s,j] is its conjugate.
          double ur = Gr[q], ui = -Gi[q];
          for (int w = 0; w < j; w++)
          {
            double ar = Lr[s * K + w], ai = Li[s * K + w];
            double br = Lr[j * K + w], bi = -Li[j * K + w];
            ur -= ar * br - ai * bi;
            ui -= ar * bi + ai * br;
          }
          Lr[s * K + j] = ur / l; Li[s * K + j] = ui / l;
        }
      }
      if (!ok)
      {
        for (int o = 0; o < K; o++) { Hr[o * P + f] = 0; Hi[o * P + f] = 0; }
        continue;
      }
      // Forward substitution. L's diagonal is real, so dividing by Lr suffices.
      for (int i = 0; i < K; i++)            // L·z = c
      {
        double sr = Cr[i * P + f], si = Ci[i * P + f];
        for (int j = 0; j < i; j++)
        {
          double lr = Lr[i * K + j], li = Li[i * K + j];
          sr -= lr * zr[j] - li * zi[j];
          si -= lr * zi[j] + li * zr[j];
        }
        zr[i] = sr / Lr[i * K + i]; zi[i] = si / Lr[i * K + i];
      }
      // Back substitution with Lᴴ[i,j] = conj(L[j,i]).
      for (int i = K - 1; i >= 0; i--)       // Lᴴ·x = z
      {
        double sr = zr[i], si = zi[i];
        for (int j = i + 1; j < K; j++)
        {
          double lr = Lr[j * K + i], li = -Li[j * K + i];
          sr -= lr * xr[j] - li * xi[j];
          si -= lr * xi[j] + li * xr[j];
        }
        xr[i] = sr / Lr[i * K + i]; xi[i] = si / Lr[i * K + i];
      }
      for (int o = 0; o < K; o++) { Hr[o * P + f] = xr[o]; Hi[o * P + f] = xi[o]; }
    }
  }

  /// <summary>
  /// Calls Read until pocet samples are in or the provider returns zero or less. It returns how
  /// many arrived.
  /// </summary>
  private static int CtiCele(ISampleProvider p, float[] buf, int od = 0, int pocet = -1)
  {
    if (pocet < 0) pocet = buf.Length - od;
    int hotovo = 0;
    while (hotovo < pocet)
    {
      int m = p.Read(buf, od + hotovo, pocet - hotovo);
      if (m <= 0) break;
      hotovo += m;
    }
    return hotovo;
  }

  /// <summary><see cref="Aec"/> nad 48kHz mono WAV soubory; výstup se zapíše jako float WAV.</summary>
  public static float AecSoubor(string cilWav, float gCil, string refWav, float gRef, long posun, long n, string vystupWav, CancellationToken ct = default)
  {
    using var rc = new WaveFileReader(cilWav);
    using var rr = new WaveFileReader(refWav);
    var sc = rc.ToSampleProvider();
    var sr = rr.ToSampleProvider();
    foreach (var s in new[] { sc, sr })
      if (s.WaveFormat.SampleRate != Sr || s.WaveFormat.Channels != 1)
        throw new InvalidOperationException($"stopa musí být 48 kHz mono, je {s.WaveFormat}");
    // The writer is disposed after Aec returns, so all emitted samples are written first.
    using var w = new WaveFileWriter(vystupWav, WaveFormat.CreateIeeeFloatWaveFormat(Sr, 1));
    return Aec((b, o, c) => CtiCele(sc, b, o, c), gCil, (b, o, c) => CtiCele(sr, b, o, c), gRef, posun, n,
               (b, c) => w.WriteSamples(b, 0, c), ct);
  }

  /// <summary><see cref="Aec"/> nad poli vzorků; délka výstupu je delší z obou vstupů.</summary>
  public static float[] AecPole(float[] cil, float gCil, float[] reference, float gRef, long posun, out float spicka)
  {
    // Each source keeps its own read position in the closure and returns 0 once the array is
    // exhausted.
    Zdroj Z(float[] x)
    {
      int poz = 0;
      return (b, o, c) =>
      {
        int m = Math.Max(0, Math.Min(c, x.Length - poz));
        Array.Copy(x, poz, b, o, m);
        poz += m;
        return m;
      };
    }
    long n = Math.Max(cil.Length, reference.Length);
    var v = new List<float>((int)n);
    // The span is copied, because Aec reuses its output buffer.
    spicka = Aec(Z(cil), gCil, Z(reference), gRef, posun, n, (b, c) => v.AddRange(b.AsSpan(0, c).ToArray()));
    return v.ToArray();
  }

  /// <summary>
  /// Keeps N samples of the measured lag for the kernel. For example, 6000 gives 3952, and a lag of
  /// 2048 or less gives 0.
  /// </summary>
  public static long Posun(int zpozdeni) => Math.Max(0, zpozdeni - N);

  /// <summary>Komplexní radix-2 FFT na místě (inverze bez normalizace).</summary>
  public sealed class Fft
  {
    public readonly int Delka;
    private readonly double[] cs;
    private readonly double[] sn;
    private readonly int[] obr;

    /// <summary>
    /// Length must be a power of two, so 32768 and 2048 pass while 1000 throws.
    /// </summary>
    public Fft(int n)
    {
      if (n < 2 || (n & (n - 1)) != 0) throw new ArgumentException("délka FFT musí být mocnina 2");
      Delka = n;
      cs = new double[n / 2];
      sn = new double[n / 2];
      for (int i = 0; i < n / 2; i++)
      {
        cs[i] = Math.Cos(2 * Math.PI * i / n);
        // Twiddles are e^(−2πi·k/n) for the forward transform. The inverse flips the sign of the
        // sine.
        sn[i] = -Math.Sin(2 * Math.PI * i / n);
      }
      obr = new int[n];
      // obr[i] is i with its log₂(n) bits reversed.
      int bity = BitOperations.Log2((uint)n);
      for (int i = 0; i < n; i++)
      {
        int r = 0, x = i;
        for (int j = 0; j < bity; j++) { r = (r << 1) | (x & 1); x >>= 1; }
        obr[i] = r;
      }
    }

    /// <summary>
    /// Transforms in place, and re and im must hold at least Delka values. Callers scale the
    /// results themselves.
    /// </summary>
    public void Proved(double[] re, double[] im, bool inverze = false)
    {
      for (int i = 0; i < Delka; i++)
      {
        int j = obr[i];
        // Swapping only when j > i keeps each pair from being swapped back.
        if (j > i)
        {
          (re[i], re[j]) = (re[j], re[i]);
          (im[i], im[j]) = (im[j], im[i]);
        }
      }
      double znam = inverze ? -1 : 1;
      for (int delka = 2; delka <= Delka; delka <<= 1)
      {
        // At stage delka, twiddle index w advances by Delka/delka, so every stage reuses the
        // full-length table.
        int pul = delka >> 1, krok = Delka / delka;
        for (int zac = 0; zac < Delka; zac += delka)
        {
          for (int j = 0, w = 0; j < pul; j++, w += krok)
          {
            double c = cs[w], s = znam * sn[w];
            int i1 = zac + j, i2 = i1 + pul;
            double tr = re[i2] * c - im[i2] * s;
            double ti = re[i2] * s + im[i2] * c;
            re[i2] = re[i1] - tr; im[i2] = im[i1] - ti;
            re[i1] += tr; im[i1] += ti;
          }
        }
      }
    }
  }

  /// <summary>Čtení zdroje se ziskem, předsazeným tichem (posun) a omezením na n vzorků.</summary>
  private sealed class Proud
  {
    private readonly Zdroj z;
    private readonly float g;
    /// <summary>
    /// Counts the silent samples still to emit before the source is read.
    /// </summary>
    private long predstih;
    /// <summary>
    /// Samples left before the n limit. Silence and samples past the source's end both count.
    /// </summary>
    private long zbyva;
    /// <summary>
    /// Set once the source returns nothing, after which it is not called again.
    /// </summary>
    private bool konec;

    public Proud(Zdroj z, float g, long posun, long n)
    {
      this.z = z;
      this.g = g;
      predstih = posun;
      zbyva = n;
    }

    /// <summary>
    /// Fills cil[od..od+k) as far as n allows. Shift silence and slots past the end are skipped, so
    /// the caller must pre-clear them.
    /// </summary>
    public void Dalsi(int k, double[] cil, int od)
    {
      var buf = new float[k];
      int hotovo = 0;
      while (hotovo < k && zbyva > 0)
      {
        if (predstih > 0)
        {
          int s = (int)Math.Min(Math.Min(predstih, k - hotovo), zbyva);
          hotovo += s; predstih -= s; zbyva -= s;
        }
        else
        {
          int chci = (int)Math.Min(k - hotovo, zbyva);
          // Reads into buf at offset hotovo, so buf[i] lines up with cil[od+i].
          int prect = konec ? 0 : z(buf, hotovo, chci);
          // The rest of the request counts as consumed silence, and the loop keeps running until k
          // or n is reached.
          if (prect <= 0)
          {
            konec = true;
            zbyva -= chci;
            hotovo += chci;
          }
          else
          {
            for (int i = hotovo; i < hotovo + prect; i++) cil[od + i] = buf[i] * g;
            hotovo += prect;
            zbyva -= prect;
          }
        }
      }
    }
  }

  /// <summary>Akumulovaná kovariance reference (Gr, Gi) a vzájemné spektrum s cílem (Cr, Ci) za jeden díl rámců.</summary>
  private sealed class Dil
  {
    public readonly double[] Gr;
    public readonly double[] Gi;
    public readonly double[] Cr;
    public readonly double[] Ci;
    /// <summary>
    /// Number of frames accumulated into this half-block. Only frames with audible reference count.
    /// </summary>
    public int Pocet;

    public Dil(int np)
    {
      Gr = new double[np * P];
      Gi = new double[np * P];
      Cr = new double[K * P];
      Ci = new double[K * P];
    }
  }

  /// <summary>
  /// Fills buf from od and returns the number of samples delivered. Zero or less means end of
  /// source.
  /// </summary>
  public delegate int Zdroj(float[] buf, int od, int pocet);
}
