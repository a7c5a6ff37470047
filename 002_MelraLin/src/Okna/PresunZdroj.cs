using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelraLin.Jadro;

namespace MelraLin.Okna;

/// <summary>
/// Zdroj dat pro editor přesunu nahrávek do organizace.
/// </summary>
/// <param name="Organizace">Seznam položek organizace.</param>
/// <param name="Moje">Moje nahrávky.</param>
/// <param name="Presun">Přesune nahrávku; vrací text chyby.</param>
/// <param name="Obnov">Obnoví zobrazení.</param>
public sealed record PresunZdroj(
    Func<List<OrgPolozka>> Organizace,
    Func<Dictionary<string, string>> Moje,
    Func<string, string, Task<string>> Presun,
    Action Obnov);
