namespace MelraLin.Jadro;

/// Výsledek volání serveru; výchozí je Ok.
public enum VysledekVolani { Ok, NeplatnyKod, PredplatneNeaktivni, Chyba }

/// Co fronta odesílání potřebuje od serveru (ServerKlient).
public interface IServerOdesilani
{
    Task<VysledekVolani> NahrajZvuk(string id, string soubor, string typ, CancellationToken ct = default);
    Task<VysledekVolani> NahrajZaznam(string id, ZaznamNahravky zaznam, CancellationToken ct = default);
}
