namespace RenreLin.Signing.Abstractions.Models;

/// <summary>
/// Tryb widoczności graficznej podpisu w dokumencie PDF.
/// </summary>
public enum SignatureVisibilityMode
{
    /// <summary>Podpis niewidoczny graficznie — widoczny tylko w panelu Signatures.</summary>
    Invisible,

    /// <summary>Podpis widoczny w domyślnej pozycji.</summary>
    VisibleDefault,

    /// <summary>Podpis widoczny w pozycji wskazanej przez użytkownika.</summary>
    VisibleCustom
}

/// <summary>
/// Opcje osadzania podpisu w dokumencie PDF.
/// </summary>
public class SigningOptions
{
    /// <summary>Tryb widoczności graficznej podpisu (PDF).</summary>
    public SignatureVisibilityMode VisibilityMode { get; init; }

    /// <summary>Strona, na której widoczny jest podpis.</summary>
    public int? SignaturePage { get; init; }

    /// <summary>Pozycja X podpisu (punkty PDF od lewej krawędzi).</summary>
    public float? X { get; init; }

    /// <summary>Pozycja Y podpisu (punkty PDF od DOLNEJ krawędzi PDF).</summary>
    public float? Y { get; init; }

    /// <summary>Szerokość pola podpisu (w punktach PDF). Domyślnie 200.</summary>
    public float Width { get; init; } = 200f;

    /// <summary>Wysokość pola podpisu (w punktach PDF). Domyślnie 60.</summary>
    public float Height { get; init; } = 60f;

    /// <summary>Czy pokazać nazwę podpisującego w widocznym podpisie.</summary>
    public bool ShowSignerName { get; init; } = true;

    /// <summary>Czy pokazać datę podpisania w widocznym podpisie.</summary>
    public bool ShowSignedDate { get; init; } = true;

    /// <summary>Ścieżka do obrazka podpisu (JPG/PNG).</summary>
    public string? SignatureImagePath { get; init; }

    /// <summary>Powód podpisu (opcjonalny, PDF specific)</summary>
    public string? Reason { get; init; }

    /// <summary>Lokalizacja/miejsce (opcjonalny, PDF specific)</summary>
    public string? Location { get; init; }
}
