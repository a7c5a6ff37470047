namespace MelraLin.Jadro;

/// <summary>
/// Chyba při odesílání videa s HTTP kódem (0 = síť nebo server nedostupný).
/// </summary>
public sealed class VideoChyba : Exception
{
	public int Kod { get; }
	public string Text { get; }

	/// <summary>
	/// With code 0 the message is the text alone; Trim drops the trailing space when the text is
	/// empty, e.g. "HTTP 500".
	/// </summary>
	public VideoChyba(int kod, string text) : base(kod == 0 ? text : $"HTTP {kod} {text}".Trim())
	{
		Kod = kod;
		Text = text;
	}

	/// <summary>
	/// Má smysl to zkusit znovu? Síť, 5xx a některé 4xx ano; přihlášení (401, 403),
	/// velikost (413) ani předplatné (402) opakování nespraví.
	/// </summary>
	public bool Opakovat => Kod == 0 || Kod >= 500 || Kod is 400 or 408 or 409 or 429 or 499;

	/// <summary>Věta pro člověka.</summary>
	public string Lidsky => Kod switch
	{
		401 or 403 => "Server tě nezná. Přihlas se znovu kódem z CRM.",
		413 => "Video je moc velké (max. 3 GB).",
		402 => "Předplatné neaktivní",
		0 => "Nejde internet nebo server. Zkus to za chvíli.",
		_ => $"Server odmítl video ({Kod}{(Text.Length > 0 ? ": " + Text : "")}).",
	};
}
