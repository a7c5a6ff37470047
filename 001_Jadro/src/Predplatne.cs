namespace MelraLin.Jadro;

using System;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Stav předplatného: příznak neaktivního předplatného, oznámení o jeho změně a rozpoznání z odpovědí serveru.</summary>
public static class Predplatne
{
  public const string AdresaObnovy = "https://app.predplatne.example/ucet";
  private static readonly object zamek = new();
  private static bool neaktivni;

  public static bool Neaktivni { get { lock (zamek) return neaktivni; } }
  public static event Action<bool>? Zmena;

  public static void Nastav(bool jeNeaktivni)
  {
    // The event fires only on an actual change, and only after the lock is released, so handlers
    // never run while zamek is held.
    lock (zamek) { if (neaktivni == jeNeaktivni) return; neaktivni = jeNeaktivni; }
    Zmena?.Invoke(jeNeaktivni);
  }

  /// <summary>Je stavový kód 402 (Payment Required)?</summary>
  public static bool Je402(HttpStatusCode? k) => k == HttpStatusCode.PaymentRequired;

  /// <summary>Hodnota <c>predplatne</c> z JSON odpovědi: <c>true</c> = "neaktivni";
  /// <c>null</c> = neplatný JSON nebo kořen není objekt.</summary>
  public static bool? ZJa(string json)
  {
    try
    {
      using var dok = JsonDocument.Parse(json);
      if (dok.RootElement.ValueKind != JsonValueKind.Object) return null;
      // A missing property, a non-string value or any other string gives false, not null.
      return dok.RootElement.TryGetProperty("predplatne", out var p)
             && p.ValueKind == JsonValueKind.String && p.GetString() == "neaktivni";
    }
    catch (JsonException) { return null; }
  }
}
