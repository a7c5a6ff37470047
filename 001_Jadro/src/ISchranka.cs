namespace MelraLin.Jadro;

/// Jak dopadlo vložení textu do okna v popředí.
public enum VysledekVlozeni { Nic, VeSchrance, Vlozeno }

/// Schránka systému (ve Windows WinSchranka).
public interface ISchranka
{
    object? Zalohuj();
    void Obnov(object? zaloha);
    void NastavText(string text);
    string? Text();
}

/// Okna systému (ve Windows WinOkna).
public interface IOkna
{
    bool CiziOknoVPopredi();
    bool JeKamPsat();
    void PosliCtrlV();
}
