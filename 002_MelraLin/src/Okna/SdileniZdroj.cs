using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelraLin.Jadro;

namespace MelraLin.Okna;

/// <summary>
/// Zdroj dat pro editor sdílení v organizaci.
/// </summary>
/// <param name="Nacti">Načte stav sdílení.</param>
/// <param name="Uloz">Uloží sdílení; vrací nový stav a případnou chybu.</param>
public sealed record SdileniZdroj(
    Func<string, string, string, Task<StavSdileni>> Nacti,
    Func<string, string, string, List<string>, Task<(StavSdileni Stav, string? Chyba)>> Uloz);
