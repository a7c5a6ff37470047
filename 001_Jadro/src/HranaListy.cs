namespace MelraLin.Jadro;

/// Okraj obrazovky u panelu lišty (ukládá se jménem).
public enum HranaListy { Vlevo, Vpravo, Nahore, Dole }
