/*
 * Turns a SeparatorPayload into signed JSON text and checks scanned ones. Encode and Validate both
 * call Sign, which serializes the payload with Signature set to null. Because the shared options
 * drop null properties, the signed bytes are the JSON without the Signature field. Decode only
 * parses and filters by namespace, so its result still has to go through Validate.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.Barcode;

/// <summary>
/// Result of validating a scanned separator QR payload.
/// </summary>
public record struct SeparatorValidationResult(
    bool IsValid,
    string? Error,
    SeparatorPayload? Payload,
    SeparatorErrorCode ErrorCode);

/// <summary>
/// Reasons a separator payload can be rejected.
/// </summary>
public enum SeparatorErrorCode
{
    /// <summary>
    /// Callers see these numeric values. The alias members at the end reuse existing values, so
    /// ProjectCodeMismatch equals WrongProject and Validate's alias names produce the original
    /// codes.
    /// </summary>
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
    HmacKeyMissing = 10,
    MultipleValidSeparatorsButNoneValid = 11,
    ProjectCodeMismatch = WrongProject,
    InvalidVersion = UnsupportedVersion,
    InvalidHmacKeyFormat = InvalidKey,
    MultipleConflictingSeparators = MultipleConflicting,
}

/// <summary>
/// Encodes separator payloads as signed QR text and decodes / validates scanned ones.
/// The QR text is the payload as JSON; its Signature is the Base64 HMAC-SHA256 of the
/// same JSON without the signature, under the separation profile's Base64 key.
/// </summary>
public static class SeparatorCodec
{
    public const string Namespace = "RENRELIN";
    public const int CurrentVersion = 1;

    /// <summary>
    /// Shared by encoding, decoding and signing so they all see the same JSON shape.
    /// WhenWritingNull is what keeps the Signature property out of the signed bytes.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Encode(SeparatorPayload payload, string hmacKey)
    {
        // A key that is not Base64 makes this throw instead of returning a result.
        var signature = Sign(payload, Convert.FromBase64String(hmacKey));
        return JsonSerializer.Serialize(payload with { Signature = signature }, Options);
    }

    public static SeparatorPayload? Decode(string? text)
    {
        // Blank text, or text not starting with '{' (any other QR content), yields null without
        // parsing. Other namespaces also yield null.
        if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith('{'))
        {
            return null;
        }

        try
        {
            var payload = JsonSerializer.Deserialize<SeparatorPayload>(text, Options);
            return payload?.Namespace == Namespace ? payload : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static SeparatorValidationResult Validate(SeparatorPayload payload, string? projectCode, string? hmacKey)
    {
        // The first failure wins, in this order: namespace, version, key presence, key format,
        // signature presence, signature match, project.
        if (payload.Namespace != Namespace)
        {
            return Fail(payload, SeparatorErrorCode.InvalidNamespace, $"Unknown separator namespace '{payload.Namespace}'.");
        }

        if (payload.Version != CurrentVersion)
        {
            return Fail(payload, SeparatorErrorCode.InvalidVersion, $"Unsupported separator version {payload.Version}.");
        }

        if (string.IsNullOrWhiteSpace(hmacKey))
        {
            return Fail(payload, SeparatorErrorCode.HmacKeyMissing, "No HMAC key is configured to verify the separator.");
        }

        // Base64 never decodes to more bytes than it has characters, so this buffer always fits.
        // For example, "AAAA" decodes to 3 bytes, and keyLength trims the slice.
        var key = new byte[hmacKey.Length];
        if (!Convert.TryFromBase64String(hmacKey, key, out var keyLength))
        {
            return Fail(payload, SeparatorErrorCode.InvalidHmacKeyFormat, "The configured HMAC key is not Base64.");
        }

        if (string.IsNullOrEmpty(payload.Signature))
        {
            return Fail(payload, SeparatorErrorCode.MissingHmac, "The separator carries no signature.");
        }

        // Recomputes the HMAC over the payload as received. Sign nulls the Signature field, so the
        // field is not part of the content.
        var expected = Convert.FromBase64String(Sign(payload, key[..keyLength]));
        var actual = new byte[payload.Signature.Length];
        // FixedTimeEquals is false when the lengths differ. Undecodable signature text is reported
        // as InvalidHmac.
        if (!Convert.TryFromBase64String(payload.Signature, actual, out var actualLength)
            || !CryptographicOperations.FixedTimeEquals(expected, actual.AsSpan(0, actualLength)))
        {
            return Fail(payload, SeparatorErrorCode.InvalidHmac, "The separator signature does not match the HMAC key.");
        }

        // A null or blank projectCode skips this check and accepts a validly signed separator from
        // any project.
        if (!string.IsNullOrWhiteSpace(projectCode) && payload.ProjectCode != projectCode)
        {
            return Fail(payload, SeparatorErrorCode.ProjectCodeMismatch,
                $"The separator belongs to project '{payload.ProjectCode}', not '{projectCode}'.");
        }

        return new SeparatorValidationResult(true, null, payload, SeparatorErrorCode.None);
    }

    private static string Sign(SeparatorPayload payload, byte[] key)
    {
        var content = JsonSerializer.SerializeToUtf8Bytes(payload with { Signature = null }, Options);
        return Convert.ToBase64String(HMACSHA256.HashData(key, content));
    }

    private static SeparatorValidationResult Fail(SeparatorPayload payload, SeparatorErrorCode code, string error) =>
        new(false, error, payload, code);
}
