/*
 * Exception that records which signature provider failed, alongside the message and optional inner
 * cause.
 */
namespace RenreLin.Signing.Abstractions.Exceptions;

/// <summary>
/// Wyjątek rzucany przez dostawcę podpisu.
/// </summary>
public class SignatureProviderException : Exception
{
    public string ProviderName { get; }

    public SignatureProviderException(string providerName, string message, Exception? inner = null)
        : base(message, inner)
    {
        // Stored as given, without a null or empty check.
        ProviderName = providerName;
    }
}
