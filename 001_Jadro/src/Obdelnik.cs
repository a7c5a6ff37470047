namespace MelraLin.Jadro;

/// <summary>Obdélník v obrazových bodech.</summary>
public readonly record struct Obdelnik(int X, int Y, int Sirka, int Vyska)
{
	public int Vpravo => X + Sirka;
	public int Dole => Y + Vyska;

	public bool Obsahuje(int x, int y) => x >= X && x < Vpravo && y >= Y && y < Dole;

	/// <summary>
	/// Plocha průniku v bodech². Bez překryvu vrátí nulu.
	/// </summary>
	public long Prunik(Obdelnik o)
	{
		var l = Math.Min(Vpravo, o.Vpravo) - Math.Max(X, o.X);
		var h = Math.Min(Dole, o.Dole) - Math.Max(Y, o.Y);
		if (l <= 0 || h <= 0) return 0;
		// Multiply as long so the area of large rectangles cannot overflow int.
		return (long)l * h;
	}
}

/// <summary>
/// Kam umístit lištu na obrazovce. Rozměry lišty jsou v DIP, výsledek
/// v bodech obrazovky podle měřítka.
/// </summary>
public static class UmisteniListy
{
	/// <summary>
	/// Odstup lišty od okraje plochy v DIP.
	/// </summary>
	public const double Odstup = 6.0;

	/// <summary>Index plochy pod bodem, jinak plochy nejbližší.</summary>
	public static int Vyber(IReadOnlyList<Obdelnik> plochy, int x, int y)
	{
		// Stays -1 only when the list of surfaces is empty.
		var nejbliz = -1;
		var nejDist = double.MaxValue;
		for (int i = 0; i < plochy.Count; i++)
		{
			var p = plochy[i];
			if (p.Obsahuje(x, y)) return i;
			// Vpravo and Dole are exclusive, so a point at x = Vpravo is 1 pixel away, not 0.
			double dx = x < p.X ? p.X - x : x >= p.Vpravo ? x - p.Vpravo + 1 : 0;
			double dy = y < p.Y ? p.Y - y : y >= p.Dole ? y - p.Dole + 1 : 0;
			var d = dx * dx + dy * dy;
			// Strict less-than keeps the first of equally distant surfaces.
			if (d < nejDist) { nejDist = d; nejbliz = i; }
		}
		return nejbliz;
	}

	/// <summary>Překrývá okno některou plochu aspoň 8×8 bodů?</summary>
	public static bool JeViditelne(Obdelnik okno, IEnumerable<Obdelnik> plochy)
		=> plochy.Any(p => p.Prunik(okno) >= 8 * 8L);

	/// <summary>
	/// Poloha lišty u pravé hrany plochy, v bodech obrazovky.
	/// <paramref name="odsazeniYDip"/> posune lištu podél hrany; bez něj je uprostřed.
	/// </summary>
	public static (int X, int Y) Poloha(Obdelnik plocha, double meritko, double sirkaDip, double vyskaDip, double? odsazeniYDip)
	{
		return PolohaUHrany(plocha, meritko, sirkaDip, vyskaDip, HranaListy.Vpravo, odsazeniYDip);
	}

	/// <summary>
	/// Poloha lišty u zvolené hrany plochy, v bodech obrazovky, vždy celá uvnitř plochy.
	/// <paramref name="podelDip"/> posune lištu podél hrany; bez něj je uprostřed.
	/// </summary>
	public static (int X, int Y) PolohaUHrany(Obdelnik plocha, double meritko, double sirkaDip, double vyskaDip, HranaListy hrana, double? podelDip)
	{
		var sirka = (int)Math.Round(sirkaDip * meritko);
		var vyska = (int)Math.Round(vyskaDip * meritko);
		var odsazeni = (int)Math.Round(Odstup * meritko);
		// int.MinValue marks "no offset", meaning the bar is centred along the edge.
		var posun = podelDip is { } o ? (int)Math.Round(o * meritko) : int.MinValue;

		if (hrana is HranaListy.Vpravo or HranaListy.Vlevo)
		{
			// Math.Max keeps the bar's left side inside a surface narrower than the bar. E.g.
			// scale 1.5, width 40 DIP gives 60 px, margin 9 px; surface X 0, width 1920: x = 1920
			// - 60 - 9 = 1851.
			var x = hrana == HranaListy.Vpravo ? Math.Max(plocha.X, plocha.Vpravo - sirka - odsazeni) : plocha.X + odsazeni;
			var y = posun != int.MinValue ? plocha.Y + posun : plocha.Y + (plocha.Vyska - vyska) / 2;
			var yMin = plocha.Y + odsazeni;
			// yMax never drops below yMin, so Clamp does not throw when the bar plus margins is
			// taller than the surface; the bar then sits at the top margin.
			var yMax = Math.Max(yMin, plocha.Dole - vyska - odsazeni);
			return (x, Math.Clamp(y, yMin, yMax));
		}

		// Same rules as above with the axes swapped for the top and bottom edges.
		var ny = hrana == HranaListy.Dole ? Math.Max(plocha.Y, plocha.Dole - vyska - odsazeni) : plocha.Y + odsazeni;
		var nx = posun != int.MinValue ? plocha.X + posun : plocha.X + (plocha.Sirka - sirka) / 2;
		var xMin = plocha.X + odsazeni;
		var xMax = Math.Max(xMin, plocha.Vpravo - sirka - odsazeni);
		return (Math.Clamp(nx, xMin, xMax), ny);
	}
}
