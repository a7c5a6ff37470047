namespace MelraLin.Okna;

/// <summary>Stav nahrávací lišty.</summary>
public enum StavListy { Klid, Diktuje, Prepisuje, Nahrava, Pauza }
