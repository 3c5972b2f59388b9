using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenreLin.Domain.Licensing;

namespace RenreLin.License;

/// <summary>
/// General license codec: generates product keys, encodes and parses activation tokens, builds canonical data and signs licenses.
/// </summary>
public static class LicenseCodec
{
    /// <summary>
    /// Generates a product key. Format: <c>PREFIX-XXX-DUR-HHHH-HHHH</c>
    /// where XXX = edition code (TRL/BSC/PRO/ENT/SRV/OEM/PGQ), DUR = duration (PERP/01M/.../36M or NNM),
    /// and the two HHHH groups are random hex chars (used to ensure uniqueness within that SKU).
    /// Example: <c>VHD-PRO-12M-C3BA-1E8A</c>.
    /// </summary>
    public static string GenerateProductKey(string edition, int durationMonths = 12, string prefix = "VHD")
    {
        // Map edition to 3-letter code. Make sure each SKU maps to exactly the right answer —
        // a typo here would silently emit the wrong license tier and we'd never know it from the user side.
        string tier = (edition?.Trim().ToUpperInvariant()) switch
        {
            "TRIAL" or "TRL" => "TRL",
            "BASIC" or "BSC" or "STANDARD" => "BSC",
            "PRO" or "PROFESSIONAL" => "PRO",
            "ENT" or "ENTERPRISE" => "ENT",
            "SRV" or "SERVER" or "CENTRALSERVER" => "SRV",
            "OEM" or "SCANNERBUNDLED" or "SCANNER-BUNDLED" => "OEM",
            "PGQ" or "PAGEQUOTA" => "PGQ",
            _ => "ENT",
        };

        // Zero or negative months means perpetual. Other values use a two-digit minimum width, so
        // 18 gives "18M" and 120 gives "120M".
        string durTag = durationMonths <= 0 ? "PERP"
            : durationMonths == 1 ? "01M"
            : durationMonths == 3 ? "03M"
            : durationMonths == 6 ? "06M"
            : durationMonths == 12 ? "12M"
            : durationMonths == 24 ? "24M"
            : durationMonths == 36 ? "36M"
            : $"{durationMonths:D2}M";

        // Four random bytes fill two groups of 4 uppercase hex characters each, so one SKU and
        // duration has 65,536 × 65,536 possible keys.
        var guidBytes = new byte[4];
        RandomNumberGenerator.Fill(guidBytes);
        string r1 = Convert.ToHexString(guidBytes[..2]);
        string r2 = Convert.ToHexString(guidBytes[2..4]);

        // The prefix is used as given. A prefix that contains '-' adds extra dash-separated
        // groups.
        return $"{prefix}-{tier}-{durTag}-{r1}-{r2}";
    }

    /// <summary>
    /// Creates a legacy activation token: "VHSLIC:" followed by the Base64 of the license JSON.
    /// </summary>
    public static string CreateActivationToken(LicenseInfo license)
    {
        // The legacy form carries no signature. ParseActivationToken reads it back through its
        // Base64 branch.
        var json = JsonSerializer.Serialize(license);
        var bytes = Encoding.UTF8.GetBytes(json);
        return "VHSLIC:" + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Parses an activation token, either the legacy Base64 JSON form or a signed v1 token.
    /// </summary>
    public static LicenseInfo? ParseActivationToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;

        var rawToken = token.Trim();
        // The "VHSLIC:" prefix is optional and matched without regard to case. 7 is its length.
        if (rawToken.StartsWith("VHSLIC:", StringComparison.OrdinalIgnoreCase))
            rawToken = rawToken.Substring(7).Trim();

        // ✅ NEW v1 FORMAT SUPPORT: Handle signed tokens (v1.base64.signature)
        if (rawToken.StartsWith("v1.", StringComparison.OrdinalIgnoreCase))
        {
            // The signed payload has no licence id, so each parse assigns a new Guid. Two parses
            // of the same token never share an id.
            var info = new LicenseInfo { LicenseId = Guid.NewGuid(), Status = LicenseStatus.Valid };
            // This passes the untrimmed original token. TryHydrateFromSignedToken strips the
            // prefix again itself.
            if (TryHydrateFromSignedToken(token, info))
                return info;
            return null;
        }

        try
        {
            // Bad Base64 or bad JSON throws here. The catch below turns that into null.
            var decodedBytes = Convert.FromBase64String(rawToken);
            var json = Encoding.UTF8.GetString(decodedBytes);
            var info = JsonSerializer.Deserialize<LicenseInfo>(json);
            // The serial is normalized so it matches the form SignLicense puts in the canonical
            // data.
            if (info is not null && !string.IsNullOrWhiteSpace(info.ScannerSerial))
                info.ScannerSerial = ScannerSerialNormalizer.Normalize(info.ScannerSerial);
            return info;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fail-closed hydration for the server-signed token format:
    /// v1.&lt;base64 payload&gt;.&lt;signature&gt;
    /// The returned SKU, quota, expiry, scanner/device binding, and trial fields are
    /// all copied from the signed payload; caller-controlled serial/bind values are
    /// intentionally ignored.
    /// </summary>
    public static bool TryHydrateFromSignedToken(string? token, LicenseInfo target)
    {
        if (string.IsNullOrWhiteSpace(token) || target is null)
            return false;

        var rawToken = token.Trim();
        var publicToken = rawToken;
        if (publicToken.StartsWith("VHSLIC:", StringComparison.OrdinalIgnoreCase))
            publicToken = publicToken["VHSLIC:".Length..].Trim();

        if (!publicToken.StartsWith("v1.", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            // Standard Base64 never contains '.', so a well-formed token splits into exactly
            // version, payload and signature.
            var parts = publicToken.Split('.');
            if (parts.Length != 3)
                return false;

            var payloadJson = Convert.FromBase64String(parts[1]);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadJson));
            var root = doc.RootElement;

            // Each field tries the PascalCase name first, then camelCase. A missing text field
            // becomes empty, but a missing tier becomes "Enterprise".
            target.ProductKey = root.TryGetProperty("LicCode", out var licEl) || root.TryGetProperty("licCode", out licEl) ? licEl.GetString() ?? string.Empty : string.Empty;
            target.CustomerName = root.TryGetProperty("CustName", out var custNameEl) || root.TryGetProperty("custName", out custNameEl) ? custNameEl.GetString() ?? string.Empty : string.Empty;
            target.CustomerEmail = root.TryGetProperty("CustEmail", out var custEmailEl) || root.TryGetProperty("custEmail", out custEmailEl) ? custEmailEl.GetString() ?? string.Empty : string.Empty;
            target.MachineId = root.TryGetProperty("DevId", out var fpEl) || root.TryGetProperty("devId", out fpEl) ? fpEl.GetString() ?? string.Empty : string.Empty;
            target.Edition = root.TryGetProperty("Tier", out var tierEl) || root.TryGetProperty("tier", out tierEl) ? tierEl.GetString() ?? "Enterprise" : "Enterprise";

            // Store full raw token after ticket version v1.
            target.Signature = parts[2];
            // RawSignedToken always keeps the "VHSLIC:" prefix, whichever form came in.
            target.RawSignedToken = rawToken.StartsWith("VHSLIC:", StringComparison.OrdinalIgnoreCase) ? rawToken : "VHSLIC:" + rawToken;

            // Parse dates
            if (root.TryGetProperty("IssuedAtUnix", out var issuedEl) || root.TryGetProperty("issuedAtUnix", out issuedEl))
            {
                // A missing or non-numeric issue time leaves IssuedAt unchanged. Missing expiry
                // and offline times reset to null, and a null expiry appears as "Perpetual" in
                // canonical data.
                if (issuedEl.ValueKind == JsonValueKind.Number)
                    target.IssuedAt = DateTimeOffset.FromUnixTimeSeconds(issuedEl.GetInt64()).UtcDateTime;
            }

            if ((root.TryGetProperty("ValidUntilUnix", out var validUntilEl) || root.TryGetProperty("validUntilUnix", out validUntilEl)) &&
                validUntilEl.ValueKind == JsonValueKind.Number)
                target.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(validUntilEl.GetInt64()).UtcDateTime;
            else
                target.ExpiresAt = null;

            if ((root.TryGetProperty("OfflineUntilUnix", out var offlineEl) || root.TryGetProperty("offlineUntilUnix", out offlineEl)) &&
                offlineEl.ValueKind == JsonValueKind.Number)
                target.OfflineUntil = DateTimeOffset.FromUnixTimeSeconds(offlineEl.GetInt64()).UtcDateTime;
            else
                target.OfflineUntil = null;

            // Parse features
            target.EnabledFeatures = new List<string>();
            // A feature element that is not a string throws and makes the whole call return false.
            // Fields assigned before that point stay written on target.
            if (root.TryGetProperty("Features", out var featEl) || root.TryGetProperty("features", out featEl))
            {
                if (featEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var f in featEl.EnumerateArray())
                    {
                        var fStr = f.GetString();
                        if (!string.IsNullOrEmpty(fStr))
                            target.EnabledFeatures.Add(fStr);
                    }
                }
            }

            var scannerSerial = root.TryGetProperty("ScannerSerial", out var scannerEl) ||
                                root.TryGetProperty("scannerSerial", out scannerEl)
                ? scannerEl.GetString()
                : null;
            // Never inherit the calling machine's scanner as a fallback. A licence
            // without a serial stays device-bound without an OEM scanner claim.
            target.ScannerSerial = ScannerSerialNormalizer.Normalize(scannerSerial);
            target.ScannerModel = root.TryGetProperty("ScannerModel", out var modelEl) || root.TryGetProperty("scannerModel", out modelEl) ? modelEl.GetString() : null;
            target.ScannerVendor = root.TryGetProperty("ScannerVendor", out var vendorEl) || root.TryGetProperty("scannerVendor", out vendorEl) ? vendorEl.GetString() : null;
            target.SkuCode = root.TryGetProperty("SkuCode", out var skuEl) || root.TryGetProperty("skuCode", out skuEl) ? skuEl.GetString() : null;
            if (root.TryGetProperty("MaxPages", out var maxPagesEl) || root.TryGetProperty("maxPages", out maxPagesEl))
            {
                // Zero, negative or out-of-range values give null, meaning no page cap.
                if (maxPagesEl.ValueKind == JsonValueKind.Number && maxPagesEl.TryGetInt32(out var mp) && mp > 0)
                    target.MaxPages = mp;
                else
                    target.MaxPages = null;
            }
            else
            {
                target.MaxPages = null;
            }

            if (root.TryGetProperty("IsDailyPageLimit", out var dailyEl) || root.TryGetProperty("isDailyPageLimit", out dailyEl))
            {
                if (dailyEl.ValueKind == JsonValueKind.True || dailyEl.ValueKind == JsonValueKind.False)
                    target.IsDailyPageLimit = dailyEl.GetBoolean();
                else
                    target.IsDailyPageLimit = false;
            }
            else
            {
                target.IsDailyPageLimit = false;
            }

            // The signed ticket can carry the last server-returned page counter, but never a lower value
            // than the local ledger/server quota health-check. This preserves MaxPages as a Pages cap.
            if (root.TryGetProperty("UsedPages", out var usedEl) || root.TryGetProperty("usedPages", out usedEl))
            {
                // The counter only rises. A local 40 with a payload of 25 stays 40, and a negative
                // payload counts as 0.
                if (usedEl.ValueKind == JsonValueKind.Number && usedEl.TryGetInt32(out var up))
                    target.UsedPages = Math.Max(target.UsedPages, Math.Max(0, up));
            }

            // This only replaces None, so any other status the caller set survives.
            if (target.Status == LicenseStatus.None)
                target.Status = LicenseStatus.Valid;

            if (string.IsNullOrWhiteSpace(target.SkuCode))
                target.SkuCode = target.EffectiveSkuCode;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Canonical payload for signature cross-compatibility.
    /// </summary>
    public static string GetCanonicalDataString(LicenseInfo info)
    {
        // Features are de-duplicated and sorted, so list order never changes the signature. The
        // sort uses the current culture's default string comparer.
        var expires = info.ExpiresAt.HasValue ? info.ExpiresAt.Value.ToString("o") : "Perpetual";
        var featuresStr = string.Join(",", info.EnabledFeatures.Distinct().OrderBy(f => f));
        return $"{info.LicenseId}|{info.ProductKey}|{info.CustomerName}|{info.MachineId}|{info.Edition}|{info.ActivatedAt:o}|{expires}|{featuresStr}";
    }

    /// <summary>
    /// Canonical payload V2, adding scanner serial, scanner model, scanner vendor, SKU code, issue date and offline deadline.
    /// </summary>
    public static string GetCanonicalDataStringV2(LicenseInfo info)
    {
        // V2 appends to the V1 string, so the V1 field order must stay fixed for both formats to
        // verify.
        var baseData = GetCanonicalDataString(info);
        var scannerSerial = ScannerSerialNormalizer.Normalize(info.ScannerSerial) ?? string.Empty;
        var scannerModel = info.ScannerModel?.Trim() ?? string.Empty;
        var scannerVendor = info.ScannerVendor?.Trim() ?? string.Empty;
        var sku = info.SkuCode?.Trim() ?? string.Empty;
        var issued = info.IssuedAt.ToString("o");
        // IssuedAt is always included. A null OfflineUntil becomes "None".
        var offline = info.OfflineUntil.HasValue ? info.OfflineUntil.Value.ToString("o") : "None";
        return $"{baseData}|{scannerSerial}|{scannerModel}|{scannerVendor}|{sku}|{issued}|{offline}";
    }

    /// <summary>
    /// Signs a license info instance using an RSA XML-formatted private key.
    /// </summary>
    public static string SignLicense(LicenseInfo license, string privateKeyXml)
    {
        // This mutates the licence: it normalizes ScannerSerial and overwrites Signature.
        ArgumentNullException.ThrowIfNull(license);
        if (string.IsNullOrWhiteSpace(privateKeyXml)) throw new ArgumentException("Private key XML is required.", nameof(privateKeyXml));

        // Đảm bảo đồng nhất định dạng trước khi ký
        if (!string.IsNullOrWhiteSpace(license.ScannerSerial))
            license.ScannerSerial = ScannerSerialNormalizer.Normalize(license.ScannerSerial);

        string canonicalData = GetCanonicalDataStringV2(license);
        byte[] dataBytes = Encoding.UTF8.GetBytes(canonicalData);
        
        using var rsa = RSA.Create();
        // Malformed key XML throws here and is not caught.
        rsa.FromXmlString(privateKeyXml.Trim());
        
        // The signature is PKCS#1 v1.5 over SHA-256 of the UTF-8 V2 canonical string. A verifier
        // must rebuild the same V2 string and use the same scheme.
        byte[] signatureBytes = rsa.SignData(dataBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        string signatureBase64 = Convert.ToBase64String(signatureBytes);
        license.Signature = signatureBase64;
        
        return signatureBase64;
    }
}
