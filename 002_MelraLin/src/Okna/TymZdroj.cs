using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelraLin.Jadro;

namespace MelraLin.Okna;

/// <summary>
/// Zdroj dat pro prohlížeč týmového archivu.
/// </summary>
/// <param name="Seznam">Načte seznam nahrávek.</param>
/// <param name="Detail">Načte detail nahrávky.</param>
/// <param name="Zvuk">Vrátí cestu ke zvuku nahrávky.</param>
public sealed record TymZdroj(Func<Task<List<NahravkaOrg>>> Seznam, Func<NahravkaOrg, Task<NahravkaOrg>> Detail, Func<NahravkaOrg, Task<string>> Zvuk);
