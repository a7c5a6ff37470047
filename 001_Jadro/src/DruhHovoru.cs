namespace MelraLin.Jadro;

/// Rozpoznaný hovor; 0 = žádný.
public enum DruhHovoru { Zadny, Teams, Zoom, Meet }

/// Co udělat s nahráváním podle detekce hovoru.
public enum AkceHovoru { Nic, Zacni, Ukonci }

/// Co udělat po konci hovoru.
public enum AkceKonce { Nic, Nabidni, Pokracuj }
