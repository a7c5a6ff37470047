namespace MelraLin.Jadro;

/// Jak ffmpeg snímá obraz: celý displej (ddagrab), výřez (gdigrab obdélníku), nebo okna (BMP snímky rourou).
public enum Snimani { Displej, Vyrez, Okna }

/// Jak přepnout zdroj videa (ZdrojVidea.Jak).
public enum PrepnutiZdroje { Nic, Hned, NovyDil, PoPauze }
