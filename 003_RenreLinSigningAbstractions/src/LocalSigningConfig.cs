namespace RenreLin.Signing.Abstractions;

/// <summary>
/// Konfiguracja połączenia z lokalnym serwisem podpisu (np. CertumSigningService).
/// Pobierana przez ILocalSigningConfigProvider.
/// </summary>
public class LocalSigningConfig
{
    /// <summary>Nazwa dostawcy, np. "Certum"</summary>
    public required string ProviderName { get; init; }

    /// <summary>Bazowy URL serwisu, np. "http://localhost:5300"</summary>
    public required string BaseUrl { get; init; }

    /// <summary>client_id dla uwierzytelnienia</summary>
    public required string ClientId { get; init; }

    /// <summary>client_secret dla uwierzytelnienia</summary>
    public required string ClientSecret { get; init; }

    /// <summary>Timeout w minutach oczekiwania na weryfikację przez użytkownika</summary>
    public int TimeoutMinutes { get; init; } = 15;
}
