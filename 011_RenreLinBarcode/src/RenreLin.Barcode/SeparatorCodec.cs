using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.Barcode;

/// <summary>
/// Result of validating a scanned separator QR payload.
/// </summary>
public readonly record struct SeparatorValidationResult(
    bool Accepted,
    string Reason,
    SeparatorActivation? Activation,
    SeparatorErrorCode Code);

/// <summary>
/// Reasons a separator payload can be rejected.
/// </summary>
public enum SeparatorErrorCode
{
    None = 0,
    InvalidNamespace = 1,
    UnsupportedVersion = 2,
    WrongProject = 3,
    MissingHmac = 4,
    InvalidHmac = 5,
    Expired = 6,
    InvalidFormat = 7,
    MultipleConflicting = 8,
    InvalidKey = 9,
}
