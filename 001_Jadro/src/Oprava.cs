namespace MelraLin.Jadro;

/// <summary>
/// Učené nahrazení: slovo, ve kterém se občas "přeslechne", a čím se má nahradit.
/// </summary>
public sealed record Oprava(string Z, string Na)
{
    /// <summary>Klíč pro porovnávání (slovo nezávisle na velikosti písmen).</summary>
    public string Klic => Z.Trim().ToLowerInvariant();
}
