using System.Globalization;

namespace MelraLin.Jadro;

/// <summary>
/// Úklid disku. Maže zvuk odeslaných schůzek starších než týden a videa, která už jsou
/// na serveru. Maže jen soubory uvnitř kořenové složky.
/// </summary>
public sealed class Uklid
{
	public const int HraniceDni = 7;

	/// <summary>Soubory se zvukem schůzky, které úklid smí smazat.</summary>
	public static readonly string[] ZvukySchuzky =
	[
		"smichano.m4a", "smichano.wav", "smichano-ciste.m4a",
		"mic.wav", "system.wav", "mic.m4a", "system.m4a",
	];

	private readonly string koren;

	public Uklid(string koren) => this.koren = koren;

	/// <summary>Jen zjistí, co by se smazalo; nic nemaže.</summary>
	public bool Nanecisto { get; init; }

	/// <summary>Je video s tímto odkazem na serveru? Dodává volající.</summary>
	public Func<string, bool> VideoNaServeru { get; init; } = _ => false;

	/// <summary>Kdy je teď.</summary>
	public DateTime Ted { get; init; } = DateTime.Now;

	public Vysledek Proved()
	{
		var vysledek = new Vysledek();
		var pred = Ted.AddDays(-HraniceDni);
		var cas = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

var schuzky = Path.Combine(koren, "schuzky");
		if (Directory.Exists(schuzky))
		{
			foreach (var slozka in Directory.GetDirectories(schuzky))
			{
				var m = MetadataSchuzky.Nacti(slozka);
				if (m is null || m.Soukroma || !m.Odeslano) continue; // nedoposlané nesmaže nikdy
				var datum = Formaty.CasNahravky(m.Id.Length > 0 ? m.Id : Path.GetFileName(slozka), m.Zacatek);
				if (datum is not { } d || d >= pred) continue;
				if (Ceka(slozka, m)) continue;

				var smazano = false;
				foreach (var soubor in ZvukySchuzky)
				{
					if (Smaz(Path.Combine(slozka, soubor)) is { } s) { vysledek.Smazane.Add(s); smazano = true; }
				}
				if (smazano && !Nanecisto)
					MetadataSchuzky.Uprav(slozka, a => { a.ZvukUklizen = cas; a.ZvukUklizenPoDnech = vysledek.Hranice; });
			}
		}

		// Stáří videa se bere z data v jeho jménu.
var videa = Path.Combine(koren, "videa");
		if (Directory.Exists(videa))
		{
			foreach (var video in Directory.GetFiles(videa, "*.mkv"))
			{
				if (Path.GetFileName(video).StartsWith('.')) continue;
				var datum = Formaty.CasNahravky(Path.GetFileNameWithoutExtension(video), null);
				if (datum is not { } d || d >= pred) continue;

				// Smaže se jen video, které má odkaz na server.
var odkaz = Precti(video + ".odkaz");
				if (odkaz is null || !odkaz.StartsWith("https://")) continue;

				if (CekaVideo(video, Ted.ToUniversalTime())) continue;

				if (!VideoNaServeru(odkaz)) continue;
				if (Smaz(video) is { } v)
				{
					vysledek.Smazane.Add(v);
					if (Smaz(ZvukVidea.Soubor(video)) is { } z) vysledek.Smazane.Add(z);
				}
			}
		}
		return vysledek;
	}

	/// <summary>
	/// Má zvuk schůzky ještě počkat? Čeká, dokud má být čištěn, odeslán znovu
	/// nebo dokud surové stopy nejsou vyřízené.
	/// </summary>
	public static bool Ceka(string slozka, MetadataSchuzky m)
	{
		if (CisteniFronta.MaBytCisteno(slozka, m)) return true;
		if (FrontaOdesilani.MaJitZnovu(m, DateTime.UtcNow)) return true;

		if (SuroveStopy.Jmena.Any(s => File.Exists(SuroveStopy.Soubor(slozka, s)))
			&& !SuroveStopy.SmazatM4a(slozka, m, DateTime.UtcNow))
			return true;

		return false;
	}

	/// <summary>
	/// Má video ještě počkat? Dokud jeho zvuk není na serveru hotový, nebo dokud
	/// surová stopa není vyřízená a soubor je čerstvý.
	/// </summary>
	public static bool CekaVideo(string video, DateTime tedUtc)
	{
		if (ZvukVidea.CoSeServerem(video, tedUtc) != ZvukVidea.NaServer.Preskocit) return true;

		var znacka = SuroveStopy.ZnackaVidea(video);
		if (!SuroveStopy.Vyrizeno(znacka) && tedUtc - File.GetLastWriteTimeUtc(video) <= SuroveStopy.Dni)
			return true;

		return false;
	}

	private static string? Precti(string f)
	{
		try { return File.Exists(f) ? File.ReadAllText(f).Trim() : null; }
		catch { return null; }
	}

	private Smazany? Smaz(string f)
	{
		try
		{
			if (!UvnitrKorene(f)) return null;
			var i = new FileInfo(f);
			// Odkazy (reparse pointy) a složky nemaže.
			if (!i.Exists || i.Attributes.HasFlag(FileAttributes.ReparsePoint) || i.Attributes.HasFlag(FileAttributes.Directory))
				return null;

var velikost = i.Length;
			if (!Nanecisto)
			{
				i.Delete();
				Zaloguj(f, velikost);
			}
			return new Smazany(f, velikost);
		}
		catch { return null; }
	}

	/// <summary>Leží soubor opravdu pod kořenem? Jméno s „..“ se odmítne.</summary>
	private bool UvnitrKorene(string f)
	{
		try
		{
			var k = Path.GetFullPath(koren).TrimEnd('\\', '/');
			var v = Path.GetFullPath(f);
			// Složka na cestě, která je odkazem, by vedla mimo kořen.
			for (var d = Path.GetDirectoryName(v); d != null && d.Length > k.Length; d = Path.GetDirectoryName(d))
				if (File.GetAttributes(d).HasFlag(FileAttributes.ReparsePoint)) return false;
			return k.Length > 3 && v.StartsWith(k + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
				&& !Path.GetFileName(f).Contains("..");
		}
		catch { return false; }
	}

	private void Zaloguj(string f, long velikost)
	{
		try
		{
			File.AppendAllText(Path.Combine(koren, ".uklid.log"),
				$"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tsmazáno\t{f}\t{velikost} B ({Lidsky(velikost)})\n");
		}
		catch { }
	}

	public static string Lidsky(long b) => b switch
	{
		< 1_000_000_000L => (b / 1e6).ToString("0", CultureInfo.InvariantCulture) + " MB",
		_ => (b / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + " GB",
	};

	public sealed class Vysledek
	{
		public int Hranice { get; init; } = HraniceDni;
		public List<Smazany> Smazane { get; } = new();
		public long Uvolneno => Smazane.Sum(s => s.Velikost);
	}

	public sealed record Smazany(string Soubor, long Velikost);

	/// <summary>Text pro oznámení.</summary>
	public static string Hlaska(Vysledek v, long? volno)
	{
		var kolik = v.Smazane.Count == 0 ? "Není co uklízet" : "Uvolněno " + Lidsky(v.Uvolneno);
		return kolik + (volno is { } vo ? " · volných " + Lidsky(vo) : "");
	}

	/// <summary>Smí úklid běžet teď? Nejvýš jednou za 24 hodin a ne při nahrávání ani diktování.</summary>
	public static bool JeCas(bool zapnuto, DateTime? posledni, DateTime ted, bool nahrava, bool diktuje, bool bezi)
	{
		if (!zapnuto || bezi) return false;
		if (nahrava || diktuje) return false;
		if (posledni is { } p && ted - p <= TimeSpan.FromHours(24)) return false;
		return true;
	}
}
