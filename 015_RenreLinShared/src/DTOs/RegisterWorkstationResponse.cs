/*
 * Immutable record returning a registered workstation's id and API key, with a success flag and
 * optional error message.
 */
namespace RenreLin.Shared.DTOs
{
    /// <summary>
    /// Response for workstation registration
    /// </summary>
    public record RegisterWorkstationResponse
    {
        public Guid WorkstationId { get; init; }
        public string ApiKey { get; init; }
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
    }
}
