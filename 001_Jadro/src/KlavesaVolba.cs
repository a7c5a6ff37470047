namespace MelraLin.Jadro;

/// Co udělat s diktátem po stisku zkratky.
public enum AkceKlavesy { Spust, Ukonci, Zrus }

/// Zkratka diktování v nastavení (ukládá se jménem); výchozí pravý Alt.
public enum KlavesaVolba { PravyAlt, PravyCtrl, F8, F9, CtrlShift, CtrlWin, Vypnuto }
