/*
 * Builds the local recording library from two storage areas: meeting folders under
 * Uloziste.Schuzky, each described by its metadata, and .mkv files under Uloziste.Videa, each
 * described by sidecar files next to it. Vse rescans the disk on every call, and both Najdi and
 * Seznam build on it, so each lookup reflects the current files. Seznam turns the scan into two
 * groups for the browser: sent recordings keyed by their keys, and pending ones. Otisk gives a
 * cheap change fingerprint, Pojmenovany gives a shareable copy under a readable name, and DoKose
 * moves a recording to the recycle bin.
 */
using System.IO;
using MelraLin.Jadro;
using MelraLin.Zvuk;

namespace MelraLin.Okna;

/// <summary>Místní knihovna nahrávek pro webový prohlížeč: seznam, zvuk, smazání do koše.</summary>
internal static class MistniWeb
{
	/// <summary>
	/// Root that MistniLid uses to convert paths to identifiers and URLs, and back again.
	/// </summary>
	public static string Koren => Uloziste.Nahravky;

	/// <summary>
	/// A single recording. Druh is either "schuzka" for a meeting folder or "video" for an .mkv
	/// file, and Cesta points to that folder or file.
	/// </summary>
	public sealed class Nahravka
	{
		public string Id = "", Druh = "schuzka", Nazev = "", Cesta = "";
		/// <summary>
		/// Prehravany stays null when there is nothing to play, either because the referenced file
		/// is missing or because a video is still being written.
		/// </summary>
		public string? Prehravany, Zacatek, ZivyPrepis, SouborStop, CacheVlny;
		public string SouborNazvu = "";
		public string Stav = "";
		public double Delka;
		public bool Odeslano, Soukroma, Vycisteno, Rozpracovana;
		public string[] Klice = [];

		/// <summary>
		/// Returns the live transcript text with a leading "## Přepis" heading removed, so "##
		/// Přepis\n\nAhoj" becomes "Ahoj". It returns null when the file is missing, the text is
		/// empty or the read throws.
		/// </summary>
		public string? Prepis()
		{
			try
			{
				if (ZivyPrepis == null || !File.Exists(ZivyPrepis)) return null;
				string text = File.ReadAllText(ZivyPrepis).Trim();
				if (text.StartsWith("## Přepis")) text = text["## Přepis".Length..].Trim();
				return text.Length > 0 ? text : null;
			}
			catch { return null; }
		}

		/// <summary>
		/// Returns null without a playable file or a cache path. For videos it prefers the finished
		/// audio from ZvukVidea and falls back to the video file itself.
		/// </summary>
		public Jadro.VlnaMluvci.Vysledek? Vlna()
		{
			if (Prehravany == null || CacheVlny == null) return null;
			if (Druh != "video") VlnaStop.ZajistiSchuzku(Cesta);
			string? zdroj = Druh == "video" ? (ZvukVidea.Hotovy(Prehravany) ?? Prehravany) : Prehravany;
			return VlnaStop.Ziskej(zdroj, SouborStop, CacheVlny);
		}
	}

	/// <summary>
	/// Each entry has its own try block, so one broken folder or file is skipped rather than
	/// emptying the whole list. Directory-level errors are logged, and whatever was collected so
	/// far is returned.
	/// </summary>
	public static List<Nahravka> Vse()
	{
		var vysledky = new List<Nahravka>();
		try
		{
			if (Directory.Exists(Uloziste.Schuzky))
				foreach (string s in Directory.GetDirectories(Uloziste.Schuzky))
					try { Nahravka? n = Schuzka(s); if (n != null) vysledky.Add(n); } catch { }
			if (Directory.Exists(Uloziste.Videa))
				foreach (string f in Directory.GetFiles(Uloziste.Videa, "*.mkv"))
					try { Nahravka? n = Video(f); if (n != null) vysledky.Add(n); } catch { }
		}
		catch (Exception e) { Uloziste.Zapis("web knihovna: místní nahrávky " + e.Message); }
		return vysledky;
	}

	private static Nahravka? Schuzka(string s)
	{
		// A folder whose metadata cannot be loaded is not treated as a recording.
		MetadataSchuzky? m = MetadataSchuzky.Nacti(s);
		if (m == null) return null;
		string id = m.Id.Length > 0 ? m.Id : Path.GetFileName(s);
		string? soubor = m.Soubor is { Length: > 0 } so ? Path.Combine(s, so) : null;
		// A file that metadata names but that is no longer on disk counts as having no playable
		// audio.
		if (soubor != null && !File.Exists(soubor)) soubor = null;
		// The name comes first from the names file, then from the metadata name, and finally from
		// the default "Schůzka".
		string nazev = NazvyNahravek.Precti(NazvyNahravek.SouborSchuzky(s)) ?? (string.IsNullOrWhiteSpace(m.Nazev) ? "Schůzka" : m.Nazev.Trim());
		bool rozpracovana = m.Stav is "recording" or "processing";
		// Order matters, since the first matching case wins: recording beats private, and private
		// beats processing. In the last case, an unknown start time gives zero elapsed time, which
		// counts as recent. For example, a recording started 10 minutes ago with 2 attempts shows
		// "Odesílá se", while the same one with 3 attempts shows "Neodesláno".
		string stav = m.Stav == "recording" ? "Nahrává se"
			: m.Soukroma ? "Soukromá"
			: m.Stav == "processing" ? "Odesílá se"
			: m.Stav == "completed" && CisteniFronta.Stav(s, m) == StavCisteni.Cisti && m.Cisteni == null && CisteniFronta.Zapnuto ? "Čistí se"
			: Predplatne.Neaktivni ? "Neodesláno"
			: DateTime.Now - (Formaty.CasNahravky(id, m.Zacatek) ?? DateTime.Now) < TimeSpan.FromMinutes(30) && m.Pokusy < 3 ? "Odesílá se" : "Neodesláno";
		return new Nahravka
		{
			Id = id, Druh = "schuzka", Nazev = nazev, Cesta = s,
			SouborNazvu = NazvyNahravek.SouborSchuzky(s),
			Stav = stav, Prehravany = soubor,
			Zacatek = m.Zacatek is { Length: > 0 } zacatek ? zacatek : Formaty.CasNahravky(id, null)?.ToUniversalTime().ToString("o"),
			ZivyPrepis = ZivyPrepis.SouborSchuzky(s), SouborStop = Path.Combine(s, "vlna-stopy.json"),
			CacheVlny = Path.Combine(s, "vlna.json"), Delka = m.DelkaSekund, Odeslano = m.Odeslano,
			Soukroma = m.Soukroma, Vycisteno = m.Cisteni == 1, Rozpracovana = rozpracovana,
			Klice = ParsovaniOrg.KliceMistni(id, "schuzka")
		};
	}

	private static Nahravka? Video(string f)
	{
		string id = Path.GetFileNameWithoutExtension(f);
		// A non-empty .odkaz file marks the video as sent.
		string org = File.Exists(f + ".odkaz") ? File.ReadAllText(f + ".odkaz").Trim() : "";
		// Parsing uses the invariant culture, so "12.5" reads as 12.5. A missing or unparsable
		// .delka file leaves the length at 0.
		double.TryParse(File.Exists(f + ".delka") ? File.ReadAllText(f + ".delka") : "",
			System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double delka);
		// A video counts as still recording when it has neither a .delka nor an .odkaz file and
		// was written within the last 30 seconds.
		bool rozpracovane = !File.Exists(f + ".delka") && org.Length == 0 && DateTime.Now - File.GetLastWriteTime(f) < TimeSpan.FromSeconds(30);
		string stav = rozpracovane ? "Nahrává se"
			: File.Exists(f + ".chyba") ? "Neodesláno"
			: File.Exists(f + ".odeslat") && !(Predplatne.Neaktivni) ? "Odesílá se" : "Neodesláno";
		// Cleaned audio is not looked up while the file is still growing.
		string? cistenyZvuk = rozpracovane ? null : ZvukVidea.Hotovy(f);
		return new Nahravka
		{
			Id = id, Druh = "video", Nazev = NazvyNahravek.Precti(NazvyNahravek.SouborVidea(f)) ?? "Video",
			Cesta = f, SouborNazvu = NazvyNahravek.SouborVidea(f),
			Stav = stav, Prehravany = rozpracovane ? null : f,
			Zacatek = Formaty.CasNahravky(id, null)?.ToUniversalTime().ToString("o"),
			ZivyPrepis = ZivyPrepis.SouborVidea(f), SouborStop = VlnaStop.SouborVidea(f),
			CacheVlny = f + ".vlna.json", Delka = delka, Odeslano = org.Length > 0,
			Vycisteno = cistenyZvuk != null, Rozpracovana = rozpracovane,
			Klice = ParsovaniOrg.KliceMistni(id, "video")
		};
	}

	/// <summary>
	/// Returns null when the identifier does not map to a path. A match can be either the recording
	/// path or its playable file.
	/// </summary>
	public static Nahravka? Najdi(string lid)
	{
		string? cesta = MistniLid.Cesta(Koren, lid);
		if (cesta == null) return null;
		return Vse().FirstOrDefault(x => Stejne(x.Cesta, cesta) || (x.Prehravany != null && Stejne(x.Prehravany, cesta)));
	}

	/// <summary>Porovnání úplných cest bez koncového oddělovače a bez rozlišení velikosti písma,
	/// jak je na Windows obvyklé.</summary>
	private static bool Stejne(string a, string b)
	{
		try
		{
			// Paths like "C:\A\b\" and "c:\a\B" compare equal here, and paths that cannot be
			// resolved compare unequal.
			return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
				Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
		}
		catch { return false; }
	}

	/// <summary>
	/// Sent recordings that have a playable file appear under each of their keys, and a later
	/// recording overwrites an earlier one with the same key. Sent recordings without a playable
	/// file are left out entirely. Unsent recordings go into the pending list when their path
	/// yields an identifier.
	/// </summary>
	public static Dictionary<string, object?> Seznam(Ovladac o)
	{
		var cekajici = new List<Dictionary<string, object?>>();
		var soubory = new Dictionary<string, object?>();
		foreach (Nahravka n in Vse())
		{
			string? zvuk = n.Prehravany != null ? MistniLid.Url(Koren, n.Prehravany) : null;
			string? lid = n.Prehravany != null ? MistniLid.Lid(Koren, n.Prehravany) : null;
			if (n.Odeslano)
			{
				if (lid != null && zvuk != null)
					foreach (string k in n.Klice) soubory[k] = new Dictionary<string, object?> { ["lid"] = lid, ["zvuk"] = zvuk, ["video"] = n.Druh == "video", ["vycisteno"] = n.Vycisteno };
			}
			else if (MistniLid.Lid(Koren, n.Cesta) is { } iden)
			{
				cekajici.Add(new Dictionary<string, object?>
				{
					["lid"] = iden, ["druh"] = n.Druh == "video" ? "video" : "schuzka",
					["nazev"] = n.Nazev, ["zacatek"] = n.Zacatek ?? "",
					["delka"] = n.Delka, ["stav"] = n.Stav, ["soukroma"] = n.Soukroma,
					["text"] = n.Prepis() != null, ["klice"] = n.Klice, ["vycisteno"] = n.Vycisteno, ["zvuk"] = zvuk
				});
			}
		}
		return new Dictionary<string, object?> { ["cekajici"] = cekajici, ["soubory"] = soubory };
	}

	/// <summary>Otisk složek s nahrávkami — jeho změna značí změnu místní knihovny.</summary>
	public static string Otisk()
	{
		var casti = new List<string>();
		try
		{
			if (Directory.Exists(Uloziste.Schuzky))
				foreach (string s in Directory.GetDirectories(Uloziste.Schuzky))
				{
					string m = Path.Combine(s, "metadata.json");
					// A meeting contributes its folder name plus the metadata write time, or 0
					// when the metadata file is missing.
					casti.Add(Path.GetFileName(s) + ":" + (File.Exists(m) ? File.GetLastWriteTimeUtc(m).Ticks : 0));
				}
			if (Directory.Exists(Uloziste.Videa))
				foreach (string v in Directory.GetFiles(Uloziste.Videa))
				{
					string jmeno = Path.GetFileName(v);
					// Samotné video se bere bez času zápisu, aby jeho průběžný zápis otisk neměnil.
					casti.Add(jmeno.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ? jmeno : jmeno + ":" + File.GetLastWriteTimeUtc(v).Ticks);
				}
		}
		catch { }
		// Sorting keeps the fingerprint independent of the order in which directory entries are
		// enumerated.
		casti.Sort(StringComparer.Ordinal);
		// Stav předplatného je součástí otisku, aby se projevila i jeho změna.
		return string.Join("|", casti) + "#" + Predplatne.Neaktivni;
	}

	/// <summary>Upraví název nahrávky na neškodný název souboru.</summary>
	public static string JmenoSouboru(string nazev)
	{
		// Invalid characters become '-', and surrounding spaces and trailing dots are dropped, so
		// "a/b." becomes "a-b".
		string jmeno = string.Concat(nazev.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)).Trim().TrimEnd('.');
		if (jmeno.Length == 0) jmeno = "Nahrávka";
		// Windows omezuje úplnou cestu na 260 znaků, takže dlouhý název se zkracuje.
		return jmeno.Length <= 120 ? jmeno : jmeno[..120].Trim();
	}

	/// <summary>Kopie (nebo pevný odkaz) nahrávky pod jejím skutečným jménem v dočasné složce.</summary>
	public static string Pojmenovany(string zdroj, string nazev, string id)
	{
		// Each identifier gets its own folder, with invalid characters replaced by '_'.
		string slozka = Path.Combine(Path.GetTempPath(), "melralin-sdileni", string.Concat(id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
		string cil = Path.Combine(slozka, JmenoSouboru(nazev) + Path.GetExtension(zdroj));
		try
		{
			// An existing copy of the same size is reused without touching the disk.
			if (File.Exists(cil) && new FileInfo(cil).Length == new FileInfo(zdroj).Length) return cil;
			// Clearing the folder first removes copies left under earlier names.
			try { Directory.Delete(slozka, true); } catch { }
			Directory.CreateDirectory(slozka);
			// A hard link avoids duplicating the data, and a plain copy is made only when linking
			// fails. Any exception makes the method return the source path instead.
			if (!CreateHardLink(cil, zdroj, 0)) File.Copy(zdroj, cil, true);
			return File.Exists(cil) ? cil : zdroj;
		}
		catch { return zdroj; }
	}

	/// <summary>
	/// Win32 CreateHardLink; the security attributes argument is passed as 0.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern bool CreateHardLink(string novy, string existujici, nint bezpecnost);

	/// <summary>
	/// For a video, every file named id + "." goes to the recycle bin, which covers the video and
	/// its sidecar files. For a meeting, the whole folder goes. Dialogs appear only on errors.
	/// </summary>
	public static void DoKose(Nahravka n)
	{
		if (n.Druh == "video")
		{
			string slozka = Path.GetDirectoryName(n.Cesta)!, id = Path.GetFileNameWithoutExtension(n.Cesta);
			// The wildcard match is checked again with an ordinal prefix test, so only names that
			// literally begin with id + "." are deleted.
			foreach (string f in Directory.GetFiles(slozka, id + ".*").Where(f => Path.GetFileName(f).StartsWith(id + ".", StringComparison.Ordinal)))
				Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
					Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
		}
		else
			Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(n.Cesta, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
				Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
	}
}
