/*
 * Holds the process-wide call-page URL whose presence means recording-only mode is on, and raises
 * Zmena when it changes. ZJa only parses the server answer, and Nastav stores a URL.
 */
using System.Text.Json;

namespace MelraLin.Jadro;

/// Režim jen nahrávání a adresa hovorů.
public static class JenNahravani
{
    private static readonly object zamek = new();
    private static string? hovory;

    public static string? Hovory { get { lock (zamek) return hovory; } }

    public static bool Aktivni => Hovory is not null;

    /// Rozebere odpověď serveru o režimu jen nahrávání.
    public static (bool Jen, string? Hovory) ZJa(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (false, null);
            var koren = doc.RootElement;
            if (koren.TryGetProperty("jen_nahravani", out var j) && j.ValueKind == JsonValueKind.True
                && koren.TryGetProperty("hovory_url", out var u) && u.ValueKind == JsonValueKind.String
                && u.GetString() is { } url && url.StartsWith("https://", StringComparison.Ordinal))
                return (true, url);
            return (true, null);
        }
        catch (JsonException) { return (false, null); }   // neplatná odpověď
    }

    public static event Action<string?>? Zmena;

    public static void Nastav(string? url)
    {
        if (url is not null && !url.StartsWith("https://", StringComparison.Ordinal)) url = null;
        lock (zamek)
        {
            if (hovory == url) return;
            hovory = url;
        }
        // Raised after the lock is released, and only on a real change.
        Zmena?.Invoke(url);
    }
}
