namespace MelraLin.Jadro;

/// Stav čištění zvuku nahrávky (odznak v knihovně).
public enum StavCisteni { Puvodni, Cisti, Vycisteno }
