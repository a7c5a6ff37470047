using System.ComponentModel;
using System.IO;
using MelraLin.Jadro;

namespace MelraLin.Okna;

/// <summary>
/// Jeden řádek knihovny: nahrávka ze serveru, z disku nebo z týmu. Seznam se váže na <see cref="Nazev"/>;
/// o změně dává vědět i <see cref="Prechodny"/> a <see cref="TextPrepisu"/>.
/// </summary>
public sealed class Polozka : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    void Zmena(string vlastnost) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(vlastnost));

    public string Id { get; set; } = "";

    string nazev = "";
    /// <summary>Název v seznamu; přejmenování na místě se hned projeví.</summary>
    public string Nazev
    {
        get => nazev;
        set { if (nazev == value) return; nazev = value; Zmena(nameof(Nazev)); }
    }

    /// <summary>"schuzka" nebo "video".</summary>
    public string Druh { get; set; } = "schuzka";

    string stav = "";
    /// <summary>Místní stav (nahrava-se, odesila-se, neodeslano, soukroma, "" = odkaz na serveru) nebo stav ze serveru.</summary>
    public string Stav
    {
        get => stav;
        set { if (stav == value) return; stav = value; Zmena(nameof(Stav)); Zmena(nameof(Prechodny)); }
    }

    string prepis = "";
    public string Prepis
    {
        get => prepis;
        set { if (prepis == value) return; prepis = value; Zmena(nameof(Prepis)); Zmena(nameof(TextPrepisu)); }
    }

    public DateTime? Cas { get; set; }
    public double Delka { get; set; }
    public Shrnuti? Shrnuti { get; set; }

    bool predbezne;
    /// <summary>Shrnutí je zatím z živého přepisu.</summary>
    public bool Predbezne
    {
        get => predbezne;
        set { if (predbezne == value) return; predbezne = value; Zmena(nameof(Predbezne)); Zmena(nameof(Prechodny)); }
    }

    bool predbeznyPrepis;
    /// <summary>Přepis je zatím jen živý.</summary>
    public bool PredbeznyPrepis
    {
        get => predbeznyPrepis;
        set { if (predbeznyPrepis == value) return; predbeznyPrepis = value; Zmena(nameof(PredbeznyPrepis)); Zmena(nameof(Prechodny)); }
    }

    /// <summary>Video na serveru už bylo smazáno.</summary>
    public bool Smazano { get; set; }
    public string? Odkaz { get; set; }
    /// <summary>Zvukový soubor na disku.</summary>
    public string? Soubor { get; set; }

    string? zivyPrepis;
    /// <summary>Cesta k souboru živého přepisu.</summary>
    public string? ZivyPrepis
    {
        get => zivyPrepis;
        set { if (zivyPrepis == value) return; zivyPrepis = value; Zmena(nameof(ZivyPrepis)); Zmena(nameof(TextPrepisu)); }
    }

    /// <summary>Vyčištěný zvuk videa.</summary>
    public string? CistyZvuk { get; set; }
    /// <summary>Proč se video neodeslalo.</summary>
    public string? Chyba { get; set; }
    /// <summary>Nahrávka z týmu (jinak null).</summary>
    public NahravkaOrg? Tym { get; set; }
    public StavCisteni? Cisteni { get; set; }
    /// <summary>Po kolika dnech se zvuk uklidil z počítače.</summary>
    public int? Uklizeno { get; set; }

    // Stavy, které se samy změní: nahrávání, odesílání a zpracování na serveru.
    static readonly HashSet<string> Prechodne = ["nahrava-se", "odesila-se", "ceka-prepis", "ceka-video", "prijato", "prepisuje"];

    /// <summary>Nahrávka se ještě nahrává nebo zpracovává (nebo má jen předběžné výsledky): seznam se má sám obnovovat.</summary>
    public bool Prechodny => Prechodne.Contains(Stav) || Predbezne || PredbeznyPrepis;

    /// <summary>Přepis ze serveru, jinak text živého přepisu bez nadpisu; "" když není žádný.</summary>
    public string TextPrepisu
    {
        get
        {
            if (Prepis.Length > 0) return Prepis;
            if (ZivyPrepis == null) return "";
            try
            {
                if (!File.Exists(ZivyPrepis)) return "";
                var text = File.ReadAllText(ZivyPrepis).Trim();
                if (text.StartsWith("## Přepis")) text = text["## Přepis".Length..].Trim();
                return text;
            }
            catch (IOException) { return ""; }              // soubor se právě přepisuje
            catch (UnauthorizedAccessException) { return ""; }
        }
    }
}
