namespace RenreLin.Signing.Abstractions.Exceptions;

/// <summary>
/// Wyjątek rzucany gdy nie można podpisać dokumentu.
/// </summary>
public class DocumentSigningException : Exception
{
    public string FilePath { get; }

    /// <summary>
    /// FilePath is stored as given and never checked; omitting inner leaves InnerException null.
    /// </summary>
    public DocumentSigningException(string filePath, string message, Exception? inner = null)
        : base(message, inner)
    {
        FilePath = filePath;
    }
}
