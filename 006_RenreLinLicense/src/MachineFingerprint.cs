using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace RenreLin.License;

/// <summary>
/// Deterministic machine fingerprinting from WMI-read hardware IDs, hashed
/// to a stable Device ID.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>
    /// Set once per process, so hardware changes show up only after a restart.
    /// </summary>
    private static string? _cachedFingerprint;

    /// <summary>
    /// Get a stable hardware fingerprint based on CPU, Motherboard, Disk, and BIOS IDs.
    /// </summary>
    public static string GetFingerprint()
    {
        if (_cachedFingerprint != null)
        {
            return _cachedFingerprint;
        }

        try
        {
            var raw = new StringBuilder();
            raw.Append(GetHardwareInfo("Win32_Processor", "ProcessorId"));
            raw.Append(GetHardwareInfo("Win32_BaseBoard", "SerialNumber"));
            raw.Append(GetHardwareInfo("Win32_DiskDrive", "Signature"));
            raw.Append(GetHardwareInfo("Win32_BIOS", "SerialNumber"));

            var rawHash = raw.ToString();
            // Reached only when all four WMI reads are empty; this fallback then changes with the
            // signed-in user.
            if (string.IsNullOrWhiteSpace(rawHash))
            {
                rawHash = Environment.MachineName + Environment.UserName + Environment.ProcessorCount;
            }

            _cachedFingerprint = HashString(rawHash);
        }
        catch
        {
            // Fallback if WMI fails (run as standard user, containers, etc.)
            _cachedFingerprint = HashString(Environment.MachineName + "-fallback-fingerprint");
        }

        return _cachedFingerprint;
    }

    private static string GetHardwareInfo(string win32Class, string property)
    {
        string result = string.Empty;
        try
        {
            using var mos = new ManagementObjectSearcher($"SELECT {property} FROM {win32Class}");
            using var moc = mos.Get();
            foreach (ManagementBaseObject mo in moc)
            {
                var val = mo[property]?.ToString();
                if (!string.IsNullOrEmpty(val))
                {
                    result = val.Trim();
                    // Only the first non-empty instance counts, so with several disks the
                    // enumeration order decides the value.
                    break; // Take first available
                }
            }
        }
        catch
        {
            // ignored, move to next fallback
        }
        return result;
    }

    private static string HashString(string input)
    {
        // SHA-256 yields 64 hex digits; only the first 16 are kept, so the result is always 19
        // characters, e.g. "A1B2-C3D4-E5F6-0718".
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));

        // Return as uppercase hex string, formatted as XXXX-XXXX-XXXX-XXXX
        var sb = new StringBuilder();
        foreach (var b in bytes)
        {
            sb.Append(b.ToString("X2"));
        }
        var full = sb.ToString();

        // Take the first 16 hex characters (8 bytes / 64 bits)
        return $"{full.Substring(0, 4)}-{full.Substring(4, 4)}-{full.Substring(8, 4)}-{full.Substring(12, 4)}";
    }

    /// <summary>
    /// Builds the device identifier as `DEV-<installation-hex8>-<fingerprint>`.
    /// Installation ID is generated once and persisted for the machine lifecycle.
    /// </summary>
    public static string GetDeviceId()
    {
        var instId = GetOrCreateInstallationId();
        var fp = GetFingerprint();

        // First 8 characters of the installation ID without dashes
        var instHash = instId.Replace("-", "").Substring(0, 8).ToUpperInvariant();
        return "DEV-" + instHash + "-" + fp;
    }

    private static string GetOrCreateInstallationId()
    {
        try
        {
            var installDir = RenreLin.Shared.AppPaths.IdentityRoot;
            System.IO.Directory.CreateDirectory(installDir);

            var idFile = System.IO.Path.Combine(installDir, "installation.id");
            if (System.IO.File.Exists(idFile))
            {
                var existing = System.IO.File.ReadAllText(idFile).Trim();
                // Unparseable content falls through and is overwritten with a fresh GUID, which
                // changes the Device ID.
                if (Guid.TryParse(existing, out _))
                {
                    return existing;
                }
            }

            var newId = Guid.NewGuid().ToString();
            System.IO.File.WriteAllText(idFile, newId);
            return newId;
        }
        catch
        {
            // Every machine that lands here shares the same "DEV-DEFAULTI" prefix.
            return "DEFAULT-INSTALLATION-ID";
        }
    }
}
