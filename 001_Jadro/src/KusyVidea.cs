using System.Security.Cryptography;

namespace MelraLin.Jadro;

/// <summary>
/// Dělení videa na kusy pro odesílání a jejich hashe SHA-256.
/// </summary>
public static class KusyVidea
{
	/// <summary>Velikost kusu, 4 MiB.</summary>
	public const int Blok = 4 * 1024 * 1024;
	/// <summary>Největší video, které server vezme (3 GiB).</summary>
	public const long MaxVelikost = 3L * 1024 * 1024 * 1024;

	/// <summary>Id videa je jméno souboru bez přípony.</summary>
	public static string Id(string video) => Path.GetFileNameWithoutExtension(video);

	/// <summary>
	/// Přečte i-tý kus. Soubor smí mezitím jiný proces zapisovat i smazat.
	/// Za koncem souboru vrátí null.
	/// </summary>
	public static byte[]? Precti(string video, int i)
	{
		// Sharing ReadWrite and Delete lets the recorder keep appending to, or remove, the file
		// while a chunk is read.
		using var f = new FileStream(video, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		// Multiplying as long avoids int overflow: chunk 512 times 4 MiB is 2 GiB, past
		// int.MaxValue.
		if (i * (long)Blok >= f.Length) return null;
		f.Seek(i * (long)Blok, SeekOrigin.Begin);
		var data = new byte[(int)Math.Min(Blok, f.Length - i * (long)Blok)];
		var pocet = 0;
		// Read may return fewer bytes than asked, so loop until the chunk is full or the stream
		// ends.
		while (pocet < data.Length)
		{
			var n = f.Read(data, pocet, data.Length - pocet);
			if (n <= 0) break;
			pocet += n;
		}
		// If the file shrank after Length was read, keep only the bytes actually read.
		if (pocet < data.Length) Array.Resize(ref data, pocet);
		return data.Length == 0 ? null : data;
	}

	public static string Sha(byte[] d) => Convert.ToHexString(SHA256.HashData(d)).ToLowerInvariant();

	/// <summary>
	/// Hashe všech kusů videa v pořadí.
	/// </summary>
	public static List<string> Hashe(string video)
	{
		var hashe = new List<string>();
		// Ends at the first null chunk, so an empty file gives an empty list.
		for (int i = 0; ; i++)
		{
			var d = Precti(video, i);
			if (d is null) break;
			hashe.Add(Sha(d));
		}
		return hashe;
	}

	/// <summary>Hash ze spojených hashů kusů.</summary>
	public static string Kontrola(IEnumerable<string> hashe)
		=> Sha(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", hashe)));

	/// <summary>Kolik kusů rostoucího souboru je už hotových; poslední 2 MiB se nepočítají.</summary>
	public static int HotoveKusy(long velikost)
		=> (int)Math.Max(0L, (velikost - 2_097_152L) / Blok);
}
