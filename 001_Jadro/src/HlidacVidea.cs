namespace MelraLin.Jadro;

/// <summary>
/// Hlídá nahrávání videa: volné místo na disku, velikost souboru a rychlost jeho růstu.
/// </summary>
public static class HlidacVidea
{
	/// <summary>Nejméně volného místa na disku (3 GiB).</summary>
	public const long MinVolno = 3L * 1024 * 1024 * 1024;

	/// <summary>Nejvyšší rychlost růstu souboru, 8 MiB/s.</summary>
	public const double MaxRust = 8.0 * 1024 * 1024;

	/// <returns>
	/// null, když je vše v pořádku, jinak důvod, proč nahrávání zastavit.
	/// Záporné volno se nekontroluje.
	/// </returns>
	public static string? Zkontroluj(long volno, long velikost, long minulaVelikost, double sekund)
	{
		if (volno >= 0 && volno < MinVolno) return "Na disku zbývají méně než 3 GB, video jsem zastavil.";
		// Stops 32 MiB short of KusyVidea.MaxVelikost, so the check fires before the file reaches
		// the server limit.
		if (velikost >= KusyVidea.MaxVelikost - 32L * 1024 * 1024) return "Video má skoro 3 GB, víc server nevezme. Zastavil jsem ho.";
		// Growth is judged only over at least 2 seconds; e.g. 20 MiB in 2 s is 10 MiB/s, above 8
		// MiB/s, so recording stops.
		if (sekund >= 2 && (velikost - minulaVelikost) / sekund > MaxRust) return "Video rostlo nečekaně rychle, pro jistotu jsem ho zastavil.";
		return null;
	}
}
