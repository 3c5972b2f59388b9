/*
 * Picks the separation profile for a scan by checking three candidate profile ids in priority
 * order. It copies the first live profile found, or builds the built-in default. It then layers
 * the batch's JSON override onto that copy. Lookups that miss, and overrides that are invalid,
 * become warnings rather than exceptions. `TryApplyJsonOverride` and `CreateProjectDefaultProfile`
 * are static, so other code can use them without a repository.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.Application.Services;

/// <summary>The separation profile that applies to a scan, and where it came from.</summary>
public sealed class ResolvedSeparationProfile
{
    public SeparationProfile Profile { get; init; } = new();
    public bool BatchOverrideApplied { get; init; }
    public string SourceDisplay { get; init; } = string.Empty;
    public List<string> Warnings { get; init; } = new();
}

/// <summary>
/// Picks the separation profile for a batch: the batch's own profile, else the project's default,
/// else the scan profile's, else a built-in default; the batch's SeparationOverrideJson is then
/// applied on top of it.
/// </summary>
public class SeparationProfileResolver
{
    private readonly ISeparationProfileRepository _profiles;

    public SeparationProfileResolver(ISeparationProfileRepository profiles)
    {
        _profiles = profiles;
    }

    public async Task<ResolvedSeparationProfile> ResolveAsync(Project? project, Batch? batch, ScanProfile? scanProfile, CancellationToken ct = default)
    {
        var warnings = new List<string>();
        SeparationProfile? found = null;
        var source = string.Empty;

        // The candidates are checked in order: batch, project, scan profile. A null id is skipped
        // silently. A missing or deleted profile adds a warning and the loop moves to the next
        // candidate. So a batch pointing at a deleted profile plus a valid project profile gives
        // one warning and the source "Dự án X: name".
        foreach (var (id, label) in new (Guid? Id, string Label)[]
                 {
                     (batch?.SeparationProfileId, $"Lô {batch?.Code}"),
                     (project?.DefaultSeparationProfileId, $"Dự án {project?.Name}"),
                     (scanProfile?.SeparationProfileId, $"Hồ sơ quét {scanProfile?.Name}"),
                 })
        {
            if (id is not Guid profileId) continue;
            found = await _profiles.GetByIdAsync(profileId, ct);
            if (found is { IsDeleted: false })
            {
                source = $"{label}: {found.Name}";
                break;
            }
            warnings.Add($"{label}: không tìm thấy cấu hình điểm ngắt {profileId}.");
            found = null;
        }

        var profile = found is null
            ? CreateProjectDefaultProfile(project?.Name ?? "Mặc định")
            : JsonSerializer.Deserialize<SeparationProfile>(JsonSerializer.Serialize(found))!;
        if (found is null) source = "Cấu hình mặc định";

        var overrideApplied = false;
        // The source gets the override suffix only on success. An invalid override leaves the
        // profile as resolved and adds a warning.
        if (!string.IsNullOrWhiteSpace(batch?.SeparationOverrideJson))
        {
            if (TryApplyJsonOverride(profile, batch.SeparationOverrideJson, out var error))
            {
                overrideApplied = true;
                source += $" + ghi đè của lô {batch.Code}";
            }
            else
            {
                warnings.Add($"Ghi đè điểm ngắt của lô {batch.Code} không hợp lệ: {error}");
            }
        }

        return new ResolvedSeparationProfile
        {
            Profile = profile,
            BatchOverrideApplied = overrideApplied,
            SourceDisplay = source,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Applies a JSON object of SeparationProfile property names → values onto the profile.
    /// Nothing is changed when the JSON or one of its values is invalid.
    /// </summary>
    public static bool TryApplyJsonOverride(SeparationProfile profile, string? json, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        // All values are parsed first and assigned only once every one succeeds, so a bad value
        // midway leaves the profile untouched.
        var values = new List<(PropertyInfo Property, object? Value)>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                error = "JSON ghi đè phải là một đối tượng.";
                return false;
            }
            foreach (var item in doc.RootElement.EnumerateObject())
            {
                // Names match case-insensitively. Unknown, read-only and `BaseEntity`-declared
                // properties are skipped, as are `Project` and `ProjectId`, and none of these fail
                // the override.
                var property = typeof(SeparationProfile).GetProperty(item.Name,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property is null || !property.CanWrite || property.DeclaringType == typeof(BaseEntity)
                    || property.Name is nameof(SeparationProfile.Project) or nameof(SeparationProfile.ProjectId))
                    continue;
                // Values deserialize into each property's type, with enums accepted as names, for
                // example `{"methodType":"SeparatorSheet","fixedPageCount":3}`.
                values.Add((property, item.Value.Deserialize(property.PropertyType, OverrideJsonOptions)));
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            error = ex.Message;
            return false;
        }

        foreach (var (property, value) in values)
            property.SetValue(profile, value);
        return true;
    }

    private static readonly JsonSerializerOptions OverrideJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The built-in profile: QR separator sheets signed with the key, plus a "case code" text rule ready to enable.</summary>
    public static SeparationProfile CreateProjectDefaultProfile(string name, string? hmacKey = null)
    {
        // The rule matches a line such as "MA HO SO: AB12" and captures "AB12". A code needs at
        // least four characters, so "AB1" does not match. It applies within `TopBand(0.28)` and
        // only when OCR confidence is at least 55.
        var textRules = new List<TextBreakRule>
        {
            new()
            {
                Name = "Mã hồ sơ",
                Pattern = @"^\s*MA\s*HO\s*SO\s*[:#\-]?\s*(?<code>[A-Z0-9][A-Z0-9._/\-]{3,})",
                Priority = 100,
                Decision = SignalDecision.HardSplit,
                MinOcrConfidence = 55,
                CodeGroupName = "code",
                Roi = RegionOfInterest.TopBand(0.28),
            },
        };

        // The text rules are stored as JSON with camelCase names, null members omitted and enums
        // written as strings.
        return new SeparationProfile
        {
            Name = name,
            Description = "Cấu hình điểm ngắt mặc định",
            MethodType = SeparationMethodType.SeparatorSheet,
            EnableQrSeparator = true,
            SeparatorHmacKey = hmacKey,
            SeparatorDisposition = SeparatorDisposition.Discard,
            TextBreakRulesJson = JsonSerializer.Serialize(textRules, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                Converters = { new JsonStringEnumConverter() }
            }),
        };
    }

    /// <summary>A random 256-bit key, Base64 — the key SeparatorCodec signs and checks separator QR codes with.</summary>
    public static string GenerateSeparatorHmacKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
