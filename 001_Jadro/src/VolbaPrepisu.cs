using System;

namespace MelraLin.Jadro;

/// <summary>Jak vypadá paměť a procesor tohoto počítače.</summary>
public sealed record StavPocitace(
    long RamBajtu,
    int LogickychJader,
    bool ModelPripraven,
    bool PomalyVTetoRelaci = false);

/// <summary>
/// Čisté rozhodnutí o volbě přepisu.
///
/// Model potřebuje dost paměti a aspoň čtyři jádra. Slabší počítače při
/// automatické volbě přepisuje server.
/// </summary>
public static class VolbaPrepisu
{
    /// <summary>Pod tolik paměti se při automatické volbě přepisuje na serveru.</summary>
    public const long MinRam = 6L * 1024 * 1024 * 1024;

    /// <summary>Nejméně logických jader pro přepis v počítači.</summary>
    public const int MinJader = 4;

    /// <summary>Kolikrát déle, než trvá nahrávka, smí přepis trvat, aby nebyl pomalý.</summary>
    public const double MaxPomer = 3.0;

    /// <summary>Stačí počítač pro samotný model, bez ohledu na volbu.</summary>
    public static bool PocitacStaci(StavPocitace s) =>
        s.RamBajtu >= MinRam && s.LogickychJader >= MinJader;

    /// <summary>Kde a <b>proč</b> se diktát právě teď přepíše.</summary>
    public static (KdePrepsat Kde, string Duvod) Rozhodni(
        PrepisDiktatu volba, StavPocitace s)
    {
        return (volba, s) switch
        {
            (PrepisDiktatu.VPocitaci, _) when s.ModelPripraven
                => (KdePrepsat.Pocitac, "nastaveno v počítači"),
            (PrepisDiktatu.VPocitaci, _) => (KdePrepsat.Server, "model není připravený"),
            (PrepisDiktatu.NaServeru, _) => (KdePrepsat.Server, "nastaveno na serveru"),

            (_, { ModelPripraven: false }) => (KdePrepsat.Server, "model není připravený"),
            (_, { RamBajtu: var r }) when r < MinRam => (KdePrepsat.Server, $"málo paměti ({r / 1073741824.0:0.#} GB)"),
            (_, { LogickychJader: < MinJader }) => (KdePrepsat.Server, $"málo jader ({s.LogickychJader})"),
            (_, { PomalyVTetoRelaci: true }) => (KdePrepsat.Server, "přepis v počítači byl pomalý"),

            _ => (KdePrepsat.Pocitac, "automaticky"),
        };
    }

    /// <summary>Má se model stáhnout do počítače?</summary>
    public static bool StahovatModel(PrepisDiktatu volba, StavPocitace s) =>
        volba == PrepisDiktatu.VPocitaci ||
        (volba == PrepisDiktatu.Automaticky && PocitacStaci(s));

    /// <summary>Načíst model předem, je-li připravený a má se stahovat.</summary>
    public static bool NacistPredem(PrepisDiktatu volba, StavPocitace s) =>
        s.ModelPripraven && StahovatModel(volba, s);

    /// <summary>Trval přepis víc než <see cref="MaxPomer"/>krát déle než nahrávka?</summary>
    public static bool JePomaly(double trvaloSekund, double delkaSekund) =>
        trvaloSekund > MaxPomer * Math.Max(1, delkaSekund);

    /// <summary>Kolik vláken použít k rozpoznání: všechna jádra, ale nejvýš čtyři.</summary>
    public static int Vlaken(int fyzickychJader) =>
        Math.Clamp(fyzickychJader, 1, 4);
}
