namespace RenreLin.Signing.Abstractions;

/// <summary>
/// Pobiera konfigurację połączenia z lokalnym serwisem podpisu (np. Certum CLI).
/// </summary>
public interface ILocalSigningConfigProvider
{
    /// <summary>
    /// Zwraca konfigurację dla wskazanego dostawcy.
    /// </summary>
    /// <param name="providerName">Nazwa dostawcy, np. "Certum"</param>
    Task<LocalSigningConfig?> GetConfigAsync(string providerName, CancellationToken ct = default);
}
