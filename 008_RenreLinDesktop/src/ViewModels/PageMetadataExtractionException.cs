namespace RenreLin.ViewModels;

/// <summary>Background metadata extraction of a page failed.</summary>
public class PageMetadataExtractionException : Exception
{
    /// <summary>
    /// innerException may be null; GetSpecificMessage then returns this exception's own message.
    /// </summary>
    public PageMetadataExtractionException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }

    /// <summary>The innermost cause, which names what actually went wrong.</summary>
    public string GetSpecificMessage() => GetBaseException().Message;
}
