namespace MelraLin.Jadro;

/// Kde se diktát skutečně přepíše.
public enum KdePrepsat { Server, Pocitac }

/// Volba přepisu diktátu v nastavení (ukládá se jménem); výchozí automaticky.
public enum PrepisDiktatu { Automaticky, VPocitaci, NaServeru }
