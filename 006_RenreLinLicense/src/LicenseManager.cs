/*
 * Keeps one JSON license file on disk. It reads and verifies it, activates it from an offline
 * token or through a license server, counts scanned pages against a quota, and removes it. Every
 * check goes through ValidateCurrentLicense, which reads the file (or its .bak copy), verifies an
 * RSA signature or the local trial record, matches the machine ID, applies expiry and caches a
 * clone for a few seconds. Server activation and refresh hand the returned token to
 * ActivateFromStringAsync, which verifies it and replaces the file through a temp-file-then-move
 * swap. Page counts live both in the license file and in TrialTracker under keys from
 * GetQuotaTrackingKey, and most sync steps keep the larger of the two. Writes clear the cache and
 * raise LicenseChanged so listeners re-read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenreLin.Domain.Licensing;
using RenreLin.Shared;

namespace RenreLin.License;

/// <summary>
/// Trình quản lý vòng đời bản quyền (nạp, xác thực, kích hoạt, hủy) dành cho desktop (Windows).
/// </summary>
public class LicenseManager
{
    /// <summary>
    /// Khóa công khai RSAKeyValue dùng để xác thực chữ ký bản quyền.
    /// </summary>
    public const string CurrentPublicRsaKeyXml = """
    <RSAKeyValue><Modulus>1L6XWXgWdJB/8/Yk5jcehxErFtvzKnKdZsajKsHMpj8qrU42+bSSg+l49ZR4AOooYQH8F+PvSrC5QhwupRpoiWp1xt5NyNF6egU1rWwi54diLh4fHTWaskPCukTbqmFe4KuIcfwwn3s71iXSpsqBEXEY9NSqKvZt0wJKUAy2+QkpVjpCwUjPK7PpsRiuDQF2Q/WHDpUQhWii8DIP6uecO58WHR6VZjxMWE5GoVG1FhtIcl1lrEG/WGLBiYjhxuJpzlOggyaBSVf55hXX3zTNE2an0FfY7aI2u1m33DPVt8Ev9r8icr4F8NZD0WiXN6QQpYj6VCkn3G2lw/6hIPz8+Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>
    """;

    public const string PublicRsaKeyXml = """
    <RSAKeyValue><Modulus>1L6XWXgWdJB/8/Yk5jcehxErFtvzKnKdZsajKsHMpj8qrU42+bSSg+l49ZR4AOooYQH8F+PvSrC5QhwupRpoiWp1xt5NyNF6egU1rWwi54diLh4fHTWaskPCukTbqmFe4KuIcfwwn3s71iXSpsqBEXEY9NSqKvZt0wJKUAy2+QkpVjpCwUjPK7PpsRiuDQF2Q/WHDpUQhWii8DIP6uecO58WHR6VZjxMWE5GoVG1FhtIcl1lrEG/WGLBiYjhxuJpzlOggyaBSVf55hXX3zTNE2an0FfY7aI2u1m33DPVt8Ev9r8icr4F8NZD0WiXN6QQpYj6VCkn3G2lw/6hIPz8+Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>
    """;

    /// <summary>
    /// Fixed at construction. The .tmp, .bak and .server sibling files used below are all formed by
    /// appending a suffix to this path, so they always sit next to the license.
    /// </summary>
    private readonly string _licenseFilePath;
    /// <summary>
    /// When set, this client is shared by every server call and is never disposed by this class.
    /// When null, each call builds its own short-lived client and disposes it.
    /// </summary>
    private readonly HttpClient? _customHttpClient;
    private readonly ILogger<LicenseManager>? _logger;
    /// <summary>
    /// Last license that passed full validation, stored as a clone. It is read and written only
    /// under _cacheLock, together with the timestamp, write-time and length fields below, which
    /// decide whether it may be reused.
    /// </summary>
    private LicenseInfo? _cachedLicense;
    private readonly object _cacheLock = new object();
    /// <summary>
    /// A cached result is reused for at most five seconds, and only while the file's last write
    /// time and length still equal the values captured when it was cached.
    /// </summary>
    private static readonly TimeSpan ValidationCacheTtl = TimeSpan.FromSeconds(5);
    private DateTime _cacheTimestampUtc = DateTime.MinValue;
    private DateTime _cachedFileLastWriteUtc = DateTime.MinValue;
    /// <summary>
    /// -1 can never equal a real file length, so after InvalidateCache the length test in the cache
    /// check always fails and forces a reread.
    /// </summary>
    private long _cachedFileLength = -1;

    /// <summary>
    /// Raised with EventArgs.Empty after saves, page recording, server quota syncs and
    /// deactivation. ValidateCurrentLicense itself never raises it, so handlers may call it without
    /// recursion through this event.
    /// </summary>
    public event EventHandler? LicenseChanged;

    public LicenseManager() : this(null, null, null)
    {
    }

    /// <summary>
    /// A null or whitespace custom path falls back to app.lic inside AppPaths.LicenseRoot. In both
    /// cases the directory is created here, so later writes do not fail for lack of a folder.
    /// </summary>
    public LicenseManager(string? customLicenseFilePath, HttpClient? httpClient = null, ILogger<LicenseManager>? logger = null)
    {
        if (!string.IsNullOrWhiteSpace(customLicenseFilePath))
        {
            _licenseFilePath = customLicenseFilePath;
            // A bare file name has no directory part, so GetDirectoryName yields an empty string
            // and creation is skipped. The file then resolves against the current directory.
            var dir = Path.GetDirectoryName(_licenseFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        else
        {
            var folder = AppPaths.LicenseRoot;
            Directory.CreateDirectory(folder);
            _licenseFilePath = Path.Combine(folder, "app.lic");
        }

        _customHttpClient = httpClient;
        _logger = logger;
    }

    public string LicenseFilePath => _licenseFilePath;

    /// <summary>
    /// Only tests existence. Whether the content is usable is decided by ValidateCurrentLicense.
    /// </summary>
    public bool HasLicenseFile => File.Exists(_licenseFilePath);

    /// <summary>
    /// Tạo chuỗi yêu cầu kích hoạt ngoại tuyến (chứa Machine Fingerprint).
    /// </summary>
    public string GenerateOfflineRequest(string productKey, string customerName = "")
    {
        // The request carries this machine's fingerprint, which a token issued for it must match
        // in the MachineId check. A null product key or customer name is sent as an empty string.
        var fingerprint = MachineFingerprint.GetFingerprint();
        var request = new
        {
            ProductKey = productKey?.Trim() ?? string.Empty,
            CustomerName = customerName?.Trim() ?? string.Empty,
            MachineId = fingerprint,
            RequestTimeUtc = DateTime.UtcNow,
            AppVersion = GetCurrentVersion()
        };

        // Indented so the request can be copied or read by a person before it is sent for offline
        // issuance.
        return JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true });
    }

    private static string GetCurrentVersion()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
    }

    /// <summary>
    /// Xóa cache bản quyền (dùng khi cần ép xác thực lại từ file)
    /// </summary>
    public void InvalidateCache()
    {
        // All four cache fields are reset together under the lock, so no thread can see a
        // half-cleared cache. The next ValidateCurrentLicense call rereads and re-verifies the
        // file.
        lock (_cacheLock)
        {
            _cachedLicense = null;
            _cacheTimestampUtc = DateTime.MinValue;
            _cachedFileLastWriteUtc = DateTime.MinValue;
            _cachedFileLength = -1;
        }
    }

    /// <summary>
    /// Copies the listed fields into a new object, and EnabledFeatures into a new list, so the
    /// cached instance and the one returned to a caller share no mutable list. Callers such as
    /// RecordPhysicalPagesScanned change the returned copy. A property added to LicenseInfo must
    /// also be added here, or it drops out of cache hits.
    /// </summary>
    private static LicenseInfo CloneLicense(LicenseInfo src) => new LicenseInfo
    {
        LicenseId = src.LicenseId,
        ProductKey = src.ProductKey,
        CustomerName = src.CustomerName,
        CustomerEmail = src.CustomerEmail,
        MachineId = src.MachineId,
        Edition = src.Edition,
        IssuedAt = src.IssuedAt,
        ActivatedAt = src.ActivatedAt,
        ExpiresAt = src.ExpiresAt,
        OfflineUntil = src.OfflineUntil,
        EnabledFeatures = src.EnabledFeatures.ToList(),
        Status = src.Status,
        RawSignedToken = src.RawSignedToken,
        Signature = src.Signature,
        ScannerSerial = src.ScannerSerial,
        ScannerModel = src.ScannerModel,
        ScannerVendor = src.ScannerVendor,
        SkuCode = src.SkuCode,
        MaxPages = src.MaxPages,
        UsedPages = src.UsedPages,
        DeviceUsedPages = src.DeviceUsedPages,
        IsDailyPageLimit = src.IsDailyPageLimit,
        LastQuotaDateUtc = src.LastQuotaDateUtc
    };

    /// <summary>
    /// Chooses the tracker key a license counts pages under, in priority order: the literal
    /// TRIAL-LOCAL for local trials (marked by signature or product key, or a trial with no signed
    /// token), then the product key, then the LicenseId, and finally DEFAULT-LICENSE.
    /// </summary>
    private static string GetBaseQuotaTrackingKey(LicenseInfo info)
    {
        if (string.Equals(info.Signature, "TRIAL-LOCAL", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(info.ProductKey, "TRIAL-LOCAL", StringComparison.OrdinalIgnoreCase) ||
            (info.IsTrial && string.IsNullOrEmpty(info.RawSignedToken)))
        {
            return "TRIAL-LOCAL";
        }

        if (!string.IsNullOrWhiteSpace(info.ProductKey))
        {
            // Trimmed and upper-cased, so " ab-12 " and "AB-12" share one counter. Example: "
            // ab-12 " gives "AB-12".
            return info.ProductKey.Trim().ToUpperInvariant();
        }

        if (info.LicenseId != Guid.Empty)
        {
            // The "N" format prints the GUID as 32 hex digits without hyphens, then upper-cased.
            return info.LicenseId.ToString("N").ToUpperInvariant();
        }

        return "DEFAULT-LICENSE";
    }

    /// <summary>
    /// For daily limits the base key is suffixed with ":DAY:" and today's UTC date in yyyyMMdd
    /// form. On a new UTC day the key changes, and the day starts from whatever the tracker holds
    /// for the new key.
    /// </summary>
    private static string GetQuotaTrackingKey(LicenseInfo info)
    {
        var baseKey = GetBaseQuotaTrackingKey(info);
        if (info.IsDailyPageLimit)
        {
            return $"{baseKey}:DAY:{DateTime.UtcNow:yyyyMMdd}";
        }

        return baseKey;
    }

    /// <summary>
    /// Reconciles the license's UsedPages and DeviceUsedPages with the tracker count under the
    /// current quota key. The general rule takes the larger value so neither store can lower the
    /// count. The daily branches instead adopt the tracker's value outright when the stored counts
    /// belong to an earlier day.
    /// </summary>
    private static void SyncQuotaStateWithTracker(LicenseInfo info)
    {
        var today = DateTime.UtcNow.ToString("yyyyMMdd");
        // The tracker is read under today's key, so for a daily license this is today's count
        // only.
        var trackedPages = TrialTracker.GetRecordedPages(GetQuotaTrackingKey(info));

        if (info.IsDailyPageLimit)
        {
            // The stored counts carry an earlier quota date and belong to that day, so they are
            // replaced rather than maxed. Example: stored 40 from the previous day, tracker 0 for
            // today, gives both counters 0 and today's date.
            if (!string.IsNullOrEmpty(info.LastQuotaDateUtc) && !string.Equals(info.LastQuotaDateUtc, today, StringComparison.Ordinal))
            {
                info.DeviceUsedPages = trackedPages;
                info.UsedPages = trackedPages;
                info.LastQuotaDateUtc = today;
            }
            else if (string.IsNullOrEmpty(info.LastQuotaDateUtc))
            {
                // No quota date recorded yet. A signed license issued on an earlier UTC day is
                // treated like a stale day and takes the tracker's value. One issued today, or
                // without a signed token, keeps the larger value. The date is then stamped so
                // later calls take the other branches.
                if (!string.Equals(info.IssuedAt.ToString("yyyyMMdd"), today, StringComparison.Ordinal) && !string.IsNullOrEmpty(info.RawSignedToken))
                {
                    info.DeviceUsedPages = trackedPages;
                    info.UsedPages = trackedPages;
                }
                else
                {
                    info.DeviceUsedPages = Math.Max(info.DeviceUsedPages, trackedPages);
                    info.UsedPages = Math.Max(info.UsedPages, info.DeviceUsedPages);
                }
                info.LastQuotaDateUtc = today;
            }
            else
            {
                // Same day as the stored date: counts only rise. UsedPages is kept at least as
                // high as DeviceUsedPages.
                info.DeviceUsedPages = Math.Max(info.DeviceUsedPages, trackedPages);
                info.UsedPages = Math.Max(info.UsedPages, info.DeviceUsedPages);
            }
        }
        else
        {
            // Total (non-daily) quota: counts never fall here. Example: DeviceUsedPages 10,
            // tracker 25 and UsedPages 20 become DeviceUsedPages 25 and UsedPages 25.
            info.DeviceUsedPages = Math.Max(info.DeviceUsedPages, trackedPages);
            info.UsedPages = Math.Max(info.UsedPages, info.DeviceUsedPages);
        }
    }

    /// <summary>
    /// Lưu trữ file cấp phép JSON an toàn xuống ổ đĩa cục bộ.
    /// </summary>
    public void SaveLicense(LicenseInfo license)
    {
        // The whole object is serialized as indented JSON and swapped into place. The cache is
        // then cleared so the next read re-verifies, and listeners are notified. An exception from
        // the write propagates, and then the event is not raised.
        ArgumentNullException.ThrowIfNull(license);

        var json = JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true });
        WriteLicenseAtomically(json);

        InvalidateCache();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stores the given JSON text as it is, with no parsing or signature check. Callers such as
    /// ActivateFromStringAsync and ActivateTrialAsync build or verify the content first. The
    /// tmp/bak/move sequence matches WriteLicenseAtomically, but the temp file is written
    /// asynchronously.
    /// </summary>
    public async Task SaveLicenseAsync(string licenseJson)
    {
        var dir = Path.GetDirectoryName(_licenseFilePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var tmpPath = _licenseFilePath + ".tmp";
        var bakPath = _licenseFilePath + ".bak";

        // The full content goes to .tmp first. An interrupted write then leaves the current
        // license untouched.
        await File.WriteAllTextAsync(tmpPath, licenseJson, Encoding.UTF8);
        if (File.Exists(_licenseFilePath))
        {
            // .bak keeps the previous content, and ValidateCurrentLicense falls back to it when
            // the main file fails to parse. A failed copy is swallowed so it cannot block the
            // save.
            try { File.Copy(_licenseFilePath, bakPath, true); } catch { }
        }
        // Moving with overwrite replaces the license in one step, so a reader sees either the old
        // or the new file, not a partial one.
        File.Move(tmpPath, _licenseFilePath, true);

        InvalidateCache();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Synchronous form of the same swap, used by SaveLicense, page recording and server quota
    /// syncs. It does not touch the cache or raise the event; its callers do that themselves.
    /// </summary>
    private void WriteLicenseAtomically(string licenseJson)
    {
        var dir = Path.GetDirectoryName(_licenseFilePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var tmpPath = _licenseFilePath + ".tmp";
        var bakPath = _licenseFilePath + ".bak";

        File.WriteAllText(tmpPath, licenseJson, Encoding.UTF8);
        if (File.Exists(_licenseFilePath))
        {
            try
            {
                File.Copy(_licenseFilePath, bakPath, true);
            }
            catch { }
        }
        File.Move(tmpPath, _licenseFilePath, true);
    }

    /// <summary>
    /// Xác thực nội dung file bản quyền hiện tại trên ổ đĩa.
    /// </summary>
    public LicenseInfo ValidateCurrentLicense()
    {
        // With no file, the result is built from the tracker alone. A used trial whose window has
        // passed reports TrialExpired; anything else reports Unlicensed. The cache is cleared so a
        // license file created later is not shadowed by stale state.
        if (!File.Exists(_licenseFilePath))
        {
            InvalidateCache();

            if (TrialTracker.HasTrialBeenUsed())
            {
                // A missing activation date is treated as eight days ago. With a trial length of 7
                // days the computed expiry then lies one day in the past, so the TrialExpired
                // result is returned.
                var activatedAt = TrialTracker.GetTrialActivationDate() ?? DateTime.UtcNow.AddDays(-8);
                var expiresAt = activatedAt.AddDays(TrialTracker.GetTrialDays());
                if (expiresAt < DateTime.UtcNow)
                {
                    return new LicenseInfo
                    {
                        Status = LicenseStatus.TrialExpired,
                        Edition = "Trial",
                        CustomerName = "Người dùng Thử nghiệm",
                        ActivatedAt = activatedAt,
                        ExpiresAt = expiresAt
                    };
                }
            }

            return new LicenseInfo
            {
                Status = LicenseStatus.Unlicensed
            };
        }

        // Any exception from reading, parsing or checking below reaches the final catch and is
        // reported as InvalidSignature.
        try
        {
            var fi = new FileInfo(_licenseFilePath);
            var now = DateTime.UtcNow;

            lock (_cacheLock)
            {
                // A cached clone is reused only if all of these hold: it is younger than the TTL;
                // the file's write time and length are unchanged; an active cached license has not
                // passed its expiry since it was cached; and, for daily limits, its quota date is
                // still today. Any failure falls through to a full reread.
                if (_cachedLicense != null &&
                    (now - _cacheTimestampUtc) < ValidationCacheTtl &&
                    fi.LastWriteTimeUtc == _cachedFileLastWriteUtc &&
                    fi.Length == _cachedFileLength &&
                    !(_cachedLicense.ExpiresAt.HasValue && _cachedLicense.ExpiresAt.Value < now && _cachedLicense.IsActive) &&
                    !(_cachedLicense.IsDailyPageLimit && _cachedLicense.LastQuotaDateUtc != now.ToString("yyyyMMdd")))
                {
                    // A clone is returned so callers that modify the result cannot change the
                    // cached copy.
                    return CloneLicense(_cachedLicense);
                }
            }

            var json = File.ReadAllText(_licenseFilePath, Encoding.UTF8);
            LicenseInfo? info = null;

            try
            {
                // A corrupt main file is retried from .bak. If no backup exists, the parse
                // exception is rethrown and ends as InvalidSignature. A backup that also fails to
                // parse reaches the same outer catch.
                info = JsonSerializer.Deserialize<LicenseInfo>(json);
            }
            catch
            {
                // Khôi phục từ file backup app.lic.bak nếu file chính bị hỏng
                var bakPath = _licenseFilePath + ".bak";
                if (File.Exists(bakPath))
                {
                    var bakJson = File.ReadAllText(bakPath, Encoding.UTF8);
                    info = JsonSerializer.Deserialize<LicenseInfo>(bakJson);
                }
                else
                {
                    throw;
                }
            }

            // A file holding the JSON literal null deserializes to no object. It is reported as
            // unlicensed rather than as a signature failure.
            if (info == null)
            {
                return new LicenseInfo { Status = LicenseStatus.Unlicensed };
            }

            // 1. Kiểm tra chữ ký RSA số bất đối xứng (để chống hack sửa tính năng/thời hạn)
            if (!VerifyLicenseSignature(info))
            {
                // A failed signature returns the parsed object with its fields kept but its status
                // set to InvalidSignature, so callers can still show what the file claimed. On
                // success, VerifyLicenseSignature has already filled and adjusted fields (token
                // metadata, trial dates, page counters) that the checks below read.
                info.Status = LicenseStatus.InvalidSignature;
                return info;
            }

            // 2. Kiểm tra ràng buộc máy tính (MachineId)
            var currentFingerprint = MachineFingerprint.GetFingerprint();
            var currentDeviceId = MachineFingerprint.GetDeviceId();

            // The license is bound to this machine if MachineId equals the fingerprint or the
            // device ID, ignoring case, or ends with the fingerprint. The "*" wildcard matches any
            // machine, but only for scanner-bundled licenses. ActivateFromStringAsync applies the
            // same rule, and the two must stay in step.
            bool isMachineMatch = (info.MachineId == "*" && info.IsScannerBundled) ||
                                  info.MachineId.Equals(currentFingerprint, StringComparison.OrdinalIgnoreCase) ||
                                  info.MachineId.Equals(currentDeviceId, StringComparison.OrdinalIgnoreCase) ||
                                  info.MachineId.EndsWith(currentFingerprint, StringComparison.OrdinalIgnoreCase);

            if (!isMachineMatch)
            {
                info.Status = LicenseStatus.MachineMismatch;
                return info;
            }

            // 3. Kiểm tra thời hạn và trạng thái ngoại tuyến (Grace Period)
            if (info.Status == LicenseStatus.Expired || (info.ExpiresAt.HasValue && info.ExpiresAt.Value < DateTime.UtcNow))
            {
                // A stored Expired status or a past ExpiresAt both end here. Trials get
                // TrialExpired so that GetFeatureLockReason can word the message for a trial.
                info.Status = info.IsTrial ? LicenseStatus.TrialExpired : LicenseStatus.Expired;
                return info;
            }

            // Past the offline window, the license fails only if it also has a past expiry, or if
            // it has no expiry and is a trial. A past expiry has already returned above, so in
            // practice this branch rejects trials without an expiry. A lapsed offline window alone
            // does not invalidate other licenses.
            if (info.OfflineUntil.HasValue && info.OfflineUntil.Value < DateTime.UtcNow)
            {
                // Hết hạn sử dụng ngoại tuyến, yêu cầu đồng bộ lại trực tuyến
                if (info.ExpiresAt.HasValue ? info.ExpiresAt.Value < DateTime.UtcNow : info.IsTrial)
                {
                    info.Status = LicenseStatus.Expired;
                    return info;
                }
            }

            // The status stored in the file is ignored from here on; it is recomputed from the
            // checks above on every full validation.
            info.Status = info.IsTrial ? LicenseStatus.TrialValid : LicenseStatus.Valid;

            // Only licenses that pass every check are cached. Invalid, mismatched or expired
            // results are recomputed on each call.
            lock (_cacheLock)
            {
                _cachedLicense = CloneLicense(info);
                _cacheTimestampUtc = DateTime.UtcNow;
                _cachedFileLastWriteUtc = fi.LastWriteTimeUtc;
                _cachedFileLength = fi.Length;
            }

            return info;
        }
        catch
        {
            // Unexpected failures, such as I/O errors or unreadable JSON with no backup, all map
            // to InvalidSignature and never throw to the caller.
            return new LicenseInfo { Status = LicenseStatus.InvalidSignature };
        }
    }

    /// <summary>
    /// Kích hoạt bản quyền trực tiếp bằng chuỗi ngoại tuyến (VHSLIC:... / v1....) do Quản trị cấp.
    /// </summary>
    public async Task<(bool Success, string Message)> ActivateFromStringAsync(string keyOrToken)
    {
        // Empty or whitespace input is rejected before any parsing, with a user-facing message.
        if (string.IsNullOrWhiteSpace(keyOrToken))
        {
            return (false, "Vui lòng nhập chuỗi kích hoạt hoặc mã bản quyền.");
        }

        try
        {
            LicenseInfo? license = null;
            // Trims, then strips a leading byte-order mark, then trims again. Text pasted from a
            // UTF-8 file that starts with a BOM then still matches the prefixes below.
            var trimmed = keyOrToken.Trim().TrimStart('\uFEFF').Trim();

            // Two forms are accepted: a signed token (with a VHSLIC: prefix or starting directly
            // with v1.), parsed by LicenseCodec, or a raw LicenseInfo JSON object. Anything else
            // leaves license null and yields the format error.
            if (trimmed.StartsWith("VHSLIC:", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("v1.", StringComparison.OrdinalIgnoreCase))
            {
                license = LicenseCodec.ParseActivationToken(trimmed);
                if (license != null)
                {
                    // This status is provisional. It is replaced after the signature, machine and
                    // expiry checks below.
                    license.Status = LicenseStatus.Valid;
                }
            }
            else if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
            {
                // Định dạng chuỗi JSON thô
                license = JsonSerializer.Deserialize<LicenseInfo>(trimmed);
            }

            // Covers unrecognised text, a token LicenseCodec could not parse, and a JSON null
            // literal.
            if (license == null)
            {
                return (false, "Định dạng mã kích hoạt không hợp lệ. Vui lòng kiểm tra lại.");
            }

            // Nếu kích hoạt lại cùng một bản quyền (hoặc nâng cấp gói cùng sản phẩm)
            // với license.UsedPages=0 thì reset bộ đếm Tracker.
            if (!string.IsNullOrWhiteSpace(license.RawSignedToken) &&
                license.UsedPages == 0 &&
                File.Exists(_licenseFilePath))
            {
                // Re-activating the same product key with a zero page count and a later IssuedAt
                // clears the tracker counters for that key, so a renewed or upgraded license
                // starts counting from zero. Any failure in this block is swallowed so it never
                // blocks the activation itself.
                try
                {
                    // This reads the license still on disk, which is the one about to be replaced,
                    // not the new one.
                    var oldLicense = ValidateCurrentLicense();
                    if (oldLicense.IsActive &&
                        !string.IsNullOrWhiteSpace(oldLicense.ProductKey) &&
                        string.Equals(oldLicense.ProductKey, license.ProductKey, StringComparison.OrdinalIgnoreCase))
                    {
                        // Chỉ reset nếu ngày cấp license mới (IssuedAt) lớn hơn ngày cấp license cũ
                        if (oldLicense.IssuedAt != default && license.IssuedAt > oldLicense.IssuedAt)
                        {
                            // All three keys are cleared because earlier counts may sit under the
                            // base key or under today's day key. Example: for product key AB-12,
                            // the counters for AB-12 and for AB-12:DAY: plus today's date are
                            // reset, and the quota key equals one of these.
                            var baseKey = GetBaseQuotaTrackingKey(license);
                            var quotaKey = GetQuotaTrackingKey(license);
                            var today = DateTime.UtcNow.ToString("yyyyMMdd");

                            TrialTracker.SetRecordedPages(quotaKey, 0);
                            TrialTracker.SetRecordedPages(baseKey, 0);
                            TrialTracker.SetRecordedPages(baseKey + ":DAY:" + today, 0);
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Besides checking the signature, this fills token metadata and syncs page counters
            // into license, so those values are what gets saved below.
            if (!VerifyLicenseSignature(license))
            {
                return (false, "Chữ ký mã kích hoạt không hợp lệ hoặc dữ liệu đã bị chỉnh sửa.");
            }

            // Kiểm tra ràng buộc máy tính (Device ID / Legacy Hardware ID)
            var currentFingerprint = MachineFingerprint.GetFingerprint();
            // A token may name either the device ID or the fingerprint, so both are read.
            var currentDeviceId = MachineFingerprint.GetDeviceId();

            // Same machine rule as ValidateCurrentLicense. A license accepted here but refused
            // there would save and then read back as MachineMismatch.
            bool isMachineMatch = (license.MachineId == "*" && license.IsScannerBundled) ||
                                  license.MachineId.Equals(currentFingerprint, StringComparison.OrdinalIgnoreCase) ||
                                  license.MachineId.Equals(currentDeviceId, StringComparison.OrdinalIgnoreCase) ||
                                  license.MachineId.EndsWith(currentFingerprint, StringComparison.OrdinalIgnoreCase);

            if (!isMachineMatch)
            {
                // The message shows both IDs, so a mismatch can be diagnosed without opening the
                // file.
                return (false, $"Mã kích hoạt này dành cho máy khác (Mã máy trong key: {license.MachineId}, máy hiện tại: {currentFingerprint}).");
            }

            // Only the expiry date is checked here. The offline window is left to
            // ValidateCurrentLicense.
            if (license.ExpiresAt.HasValue && license.ExpiresAt.Value < DateTime.UtcNow)
            {
                return (false, "Bản quyền trong mã kích hoạt này đã hết hạn sử dụng.");
            }

            // Final status by license kind. The serialized object includes any fields filled
            // during verification, and SaveLicenseAsync raises LicenseChanged.
            license.Status = license.IsTrial ? LicenseStatus.TrialValid : LicenseStatus.Valid;
            var json = JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true });
            await SaveLicenseAsync(json);

            return (true, $"Kích hoạt thành công gói {license.Edition} cho {license.CustomerName}!");
        }
        catch (Exception ex)
        {
            // Every exception, including JSON syntax errors in the raw-object form, becomes a
            // failure message instead of propagating.
            return (false, "Lỗi kích hoạt: " + ex.Message);
        }
    }

    /// <summary>
    /// A trial is offered only if the tracker has no trial on record and no active non-trial
    /// license is present.
    /// </summary>
    public bool CanActivateTrial()
    {
        if (TrialTracker.HasTrialBeenUsed())
        {
            return false;
        }

        var current = ValidateCurrentLicense();
        if (current.IsActive && !current.IsTrial)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tries the server first when a URL or an injected client is available, and returns its result
    /// as soon as it succeeds. If the server path fails or is unavailable, an unsigned local trial
    /// is created instead.
    /// </summary>
    public async Task<(bool Success, string Message)> ActivateTrialAsync(int days = 7, string? serverUrl = null)
    {
        if (!CanActivateTrial())
        {
            return (false, "Thiết bị này đã từng sử dụng quyền dùng thử trước đó. Vui lòng nhập Product Key để kích hoạt bản quyền chính thức.");
        }

        try
        {
            var mid = MachineFingerprint.GetFingerprint();
            var now = DateTime.UtcNow;
            var trackedTrialPages = TrialTracker.GetRecordedPages("TRIAL-LOCAL");

            if (!string.IsNullOrWhiteSpace(serverUrl) || _customHttpClient != null)
            {
                // With no URL but an injected client, the request goes to the built-in local
                // default server address.
                var onlineResult = await TryActivateOrSyncOnlineTrialAsync(
                    string.IsNullOrWhiteSpace(serverUrl) ? "http://localhost:5100" : serverUrl,
                    now,
                    trackedTrialPages,
                    days);
                if (onlineResult.Success)
                {
                    return onlineResult;
                }
            }

            // Local trial: expiry is days from now, with a total (not daily) limit of 150 pages.
            var targetExpiryUtc = now.AddDays(days);
            const int trialMaxPhysicalPages = 150;

            // A generated product key is stored, but because Signature is TRIAL-LOCAL,
            // GetBaseQuotaTrackingKey still counts pages under the TRIAL-LOCAL key.
            var tempKey = LicenseCodec.GenerateProductKey("Trial", 1, "VHD");

            // Page counters start from the TRIAL-LOCAL tracker count, so pages scanned under an
            // earlier trial record are carried over.
            var license = new LicenseInfo
            {
                LicenseId = Guid.NewGuid(),
                ProductKey = tempKey,
                CustomerName = "Người dùng Thử nghiệm",
                CustomerEmail = string.Empty,
                MachineId = mid,
                Edition = "Trial",
                IssuedAt = now,
                ActivatedAt = now,
                ExpiresAt = targetExpiryUtc,
                EnabledFeatures = LicenseFeature.GetDefaultFeaturesForEdition("Trial"),
                Status = LicenseStatus.Valid,
                Signature = "TRIAL-LOCAL",
                MaxPages = trialMaxPhysicalPages,
                IsDailyPageLimit = false,
                UsedPages = trackedTrialPages,
                DeviceUsedPages = trackedTrialPages
            };

            var json = JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true });

            // The trial must be recorded before the file is saved. For a TRIAL-LOCAL file,
            // VerifyLicenseSignature requires a recorded trial with an activation date. A listener
            // validating on LicenseChanged before this call would see the unrecorded state that
            // CanActivateTrial just confirmed, and fail.
            TrialTracker.RecordTrialActivation(now, days, trialMaxPhysicalPages);
            await SaveLicenseAsync(json);

            _logger?.LogInformation("Đã kích hoạt thành công bản quyền dùng thử {Days} ngày cho máy {MachineId}", days, mid);

            return (true, $"Đã kích hoạt thành công bản quyền dùng thử {days} ngày!");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Lỗi khi kích hoạt dùng thử: {Message}", ex.Message);
            return (false, "Lỗi khi kích hoạt dùng thử: " + ex.Message);
        }
    }

    /// <summary>
    /// Xin cấp (hoặc đồng bộ) bản quyền dùng thử từ máy chủ cấp phép.
    /// </summary>
    private async Task<(bool Success, string Message)> TryActivateOrSyncOnlineTrialAsync(string serverUrl, DateTime startedAtUtc, int usedPages, int days)
    {
        // An injected client is reused. Otherwise a client with a 5-second timeout is built here
        // and disposed in the finally block.
        var client = _customHttpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        try
        {
            // The used-page count is clamped at zero before it is sent.
            var payload = new
            {
                MachineId = MachineFingerprint.GetFingerprint(),
                ComputerName = Environment.MachineName,
                OsVersion = Environment.OSVersion.ToString(),
                AppVersion = GetCurrentVersion(),
                StartedAtUtc = startedAtUtc,
                UsedPages = Math.Max(0, usedPages)
            };

            var jsonPayload = JsonSerializer.Serialize(payload);

            var result = await PostLicenseApiWithFallbackAsync(client, serverUrl, "/api/v1/license/trial", jsonPayload);
            // With no JSON body, the call reports failure and ActivateTrialAsync falls back to the
            // local trial.
            if (!result.RequestSucceeded || string.IsNullOrWhiteSpace(result.JsonBody))
            {
                return (false, "Không thể kết nối máy chủ cấp phép dùng thử.");
            }

            using var doc = JsonDocument.Parse(result.JsonBody);
            var root = doc.RootElement;

            // Success is read from either Success or success and must be a JSON boolean. A missing
            // or non-boolean value counts as a refusal.
            bool isSuccess = (root.TryGetProperty("Success", out var successJson) &&
                              (successJson.ValueKind == JsonValueKind.True || successJson.ValueKind == JsonValueKind.False) &&
                              successJson.GetBoolean()) ||
                             (root.TryGetProperty("success", out var successLower) &&
                              (successLower.ValueKind == JsonValueKind.True || successLower.ValueKind == JsonValueKind.False) &&
                              successLower.GetBoolean());

            string? message = root.TryGetProperty("Message", out var msgJson) ? msgJson.GetString() :
                              root.TryGetProperty("message", out var msgLower) ? msgLower.GetString() : null;

            if (!isSuccess)
            {
                return (false, string.IsNullOrWhiteSpace(message) ? "Máy chủ từ chối cấp bản quyền dùng thử." : message);
            }

            string? signedToken = null;
            // A token is required and must be a JSON string; an approval without one is treated as
            // a failure.
            if (root.TryGetProperty("LicenseToken", out var tokenJson) || root.TryGetProperty("licenseToken", out tokenJson))
            {
                if (tokenJson.ValueKind == JsonValueKind.String)
                {
                    signedToken = tokenJson.GetString();
                }
            }

            if (string.IsNullOrWhiteSpace(signedToken))
            {
                return (false, "Máy chủ không trả về token dùng thử hợp lệ.");
            }

            // The license code is only used later as a product key when the saved license has
            // none.
            string? licenseCode = null;
            if (root.TryGetProperty("LicenseCode", out var codeJson) || root.TryGetProperty("licenseCode", out codeJson))
            {
                if (codeJson.ValueKind == JsonValueKind.String)
                {
                    licenseCode = codeJson.GetString();
                }
            }

            // Falls back to 150 pages unless the server sends a positive integer.
            int maxPages = 150;
            if (root.TryGetProperty("MaxPages", out var mpJson) || root.TryGetProperty("maxPages", out mpJson))
            {
                if (mpJson.ValueKind == JsonValueKind.Number && mpJson.TryGetInt32(out int mp) && mp > 0)
                {
                    maxPages = mp;
                }
            }

            // Recorded only if no trial is on record yet, so an earlier recorded start date and
            // limits are kept.
            if (!TrialTracker.HasTrialBeenUsed())
            {
                TrialTracker.RecordTrialActivation(startedAtUtc, days, maxPages);
            }

            // A zero page count from the server clears tracker counters before activation.
            // Otherwise the tracker sync inside VerifyLicenseSignature would take the larger,
            // stale value and keep it.
            ApplyServerQuotaFromResponse(root, signedToken, "TRIAL-LOCAL");
            var saveResult = await ActivateFromStringAsync(signedToken);
            if (!saveResult.Success)
            {
                return saveResult;
            }

            // After the file is saved, server-supplied used pages, limits and the license code are
            // written into it.
            SyncSavedLicenseQuotaFromServerResponse(root, licenseCode);
            return (true, !string.IsNullOrWhiteSpace(message) ? message : $"Đã kích hoạt thành công bản quyền dùng thử {days} ngày!");
        }
        catch (Exception ex)
        {
            // Logged only at debug level. The false result makes the caller fall back to a local
            // trial.
            _logger?.LogDebug(ex, "Không thể kích hoạt/đồng bộ Trial trực tuyến, chuyển sang chế độ cục bộ: {Message}", ex.Message);
            return (false, ex.Message);
        }
        finally
        {
            if (_customHttpClient == null)
            {
                client.Dispose();
            }
        }
    }

    /// <summary>
    /// Removes only the local files and makes no server call. The work is synchronous and the
    /// returned task is already complete.
    /// </summary>
    public Task DeactivateLicenseAsync()
    {
        Deactivate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each call runs a validation, which is usually a cache hit within the TTL. IsOcrAllowed can
    /// trigger two validations.
    /// </summary>
    public bool IsFeatureAllowed(string featureCode)
    {
        var license = ValidateCurrentLicense();
        return license.HasFeature(featureCode);
    }

    public bool IsOcrAllowed()
    {
        return IsFeatureAllowed("OcrBasic") || IsFeatureAllowed("OcrPaddle");
    }

    /// <summary>
    /// Fails when scanning is not a licensed feature or the page quota is used up. An empty
    /// errorMessage accompanies a true result.
    /// </summary>
    public bool ValidatePhysicalPageQuota(out string errorMessage)
    {
        var license = ValidateCurrentLicense();

        if (!IsFeatureAllowed("Scan"))
        {
            errorMessage = GetFeatureLockReason("Scan");
            return false;
        }

        if (license.IsPageQuotaExceeded)
        {
            // The message shows the larger of the file-wide and device counters, the same figures
            // the quota check is based on.
            var usedPages = Math.Max(license.UsedPages, license.DeviceUsedPages);
            if (license.IsDailyPageLimit)
            {
                errorMessage = $"Bản quyền đã sử dụng hết hạn mức số trang quét trong ngày hôm nay ({usedPages:N0}/{license.MaxPages:N0} trang/ngày). Hạn mức sẽ tự động làm mới vào ngày tiếp theo hoặc vui lòng liên hệ Quản trị viên để nâng cấp. Bạn vẫn có thể xem, OCR và xuất file các tài liệu đã quét.";
            }
            else
            {
                errorMessage = $"Bản quyền đã sử dụng hết hạn mức số trang quét ({usedPages:N0}/{license.MaxPages:N0} trang). Vui lòng liên hệ Nhà cung cấp để gia hạn thêm số trang scan. Bạn vẫn có thể xem, OCR và xuất file các tài liệu đã quét.";
            }
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    public int GetRemainingPhysicalPages()
    {
        return ValidateCurrentLicense().RemainingPages;
    }

    /// <summary>
    /// Adds pageCount to both the tracker and the license file. The new total starts from the
    /// larger of the file's DeviceUsedPages and the tracker value, so neither store lags. Example:
    /// DeviceUsedPages 30, tracker 28 and pageCount 2 give tracker and DeviceUsedPages 32, and
    /// UsedPages becomes the larger of UsedPages + 2 and 32.
    /// </summary>
    public void RecordPhysicalPagesScanned(int pageCount = 1)
    {
        // Zero or negative counts are ignored, and nothing is recorded while the license is
        // inactive.
        if (pageCount <= 0) return;

        var license = ValidateCurrentLicense();
        if (!license.IsActive) return;

        // Đồng bộ ngày hiện tại để reset quota ngày
        if (license.IsDailyPageLimit)
        {
            // Stamps today's date so that on the next validation the daily sync treats the stored
            // counts as belonging to today.
            license.LastQuotaDateUtc = DateTime.UtcNow.ToString("yyyyMMdd");
        }

        var quotaKey = GetQuotaTrackingKey(license);
        var currentTrackedPages = TrialTracker.GetRecordedPages(quotaKey);
        var newTrackedPages = Math.Max(license.DeviceUsedPages, currentTrackedPages) + pageCount;

        // The tracker is updated before the file. If the file write below fails, the count still
        // survives in the tracker and is merged back on the next validation.
        TrialTracker.SetRecordedPages(quotaKey, newTrackedPages);

        license.DeviceUsedPages = newTrackedPages;
        license.UsedPages = Math.Max(license.UsedPages + pageCount, license.DeviceUsedPages);

        try
        {
            var json = JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true });
            // Rewrites the entire validated license, including the fields filled during
            // verification.
            WriteLicenseAtomically(json);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Không thể ghi cập nhật số trang đã quét vào file license: {Message}", ex.Message);
        }

        // Runs even when the write failed, so listeners still re-read and pick up the
        // tracker-backed count.
        InvalidateCache();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    public string GetFeatureLockReason(string featureCode)
    {
        var license = ValidateCurrentLicense();
        var displayName = LicenseFeature.GetDisplayName(featureCode);

        // An empty string means the feature is not locked. For a trial, the number of days is the
        // whole-day gap between ExpiresAt and ActivatedAt, or 7 when there is no expiry or the gap
        // is under a day. Example: a 14-day gap gives "14".
        return license.Status switch
        {
            LicenseStatus.Unlicensed => $"Tính năng '{displayName}' yêu cầu kích hoạt bản quyền.",
            LicenseStatus.Expired => $"Bản quyền của bạn đã hết hạn vào {license.ExpirationDisplayString}. Vui lòng gia hạn để sử dụng '{displayName}'.",
            LicenseStatus.TrialExpired => $"Thời hạn dùng thử {(license.ExpiresAt.HasValue && (license.ExpiresAt.Value - license.ActivatedAt).Days > 0 ? (license.ExpiresAt.Value - license.ActivatedAt).Days : 7)} ngày đã kết thúc. Vui lòng kích hoạt bản quyền chính thức để sử dụng '{displayName}'.",
            LicenseStatus.MachineMismatch => $"Mã thiết bị không khớp với file bản quyền. Không thể sử dụng '{displayName}'.",
            LicenseStatus.InvalidSignature => $"Chữ ký bản quyền không hợp lệ. Không thể sử dụng '{displayName}'.",
            LicenseStatus.Valid or LicenseStatus.TrialValid => license.HasFeature(featureCode) ? string.Empty : $"Gói bản quyền hiện tại ({license.Edition}) không bao gồm tính năng '{displayName}'. Vui lòng nâng cấp lên gói cao hơn.",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Checks that the scanner in use is the one a scanner-bundled license names. It first tries to
    /// settle on one serial for the selected device, either from the argument or by matching
    /// scannerName against detected scanners, and compares it with the licensed serial. Failing
    /// that, it checks the licensed model or vendor and requires the licensed serial to be
    /// physically present with no other same-family scanner attached.
    /// </summary>
    public (bool Success, string Message) ValidateScannerHardware(string? connectedScannerSerial = null, string? scannerName = null)
    {
        var lic = ValidateCurrentLicense();
        if (!lic.IsActive)
        {
            return (false, "Bản quyền không hợp lệ hoặc đã hết hạn sử dụng.");
        }

        // Licenses not bound to a scanner pass without any hardware check.
        if (!lic.IsScannerBundled)
        {
            return (true, "License không yêu cầu gắn máy scan cụ thể.");
        }

        // A licensed serial that fails IsValidHardwareSerial after normalizing fails the check
        // outright.
        var expectedSerial = ScannerSerialNormalizer.Normalize(lic.ScannerSerial);
        if (!ScannerHardwareDetector.IsValidHardwareSerial(expectedSerial))
        {
            return (false, "Số Serial máy scan trong giấy phép không hợp lệ.");
        }

        // 1. Thu thập & Chuẩn hóa S/N máy scan vật lý đang thực sự cắm vào máy tính
        var normalizedSelected = ScannerSerialNormalizer.Normalize(connectedScannerSerial);
        // The caller's serial is used only if it passes IsValidHardwareSerial. Otherwise the
        // selection is looked up by name below.
        string? effectiveSelectedSerial = ScannerHardwareDetector.IsValidHardwareSerial(normalizedSelected)
            ? normalizedSelected
            : null;

        var presentScanners = ScannerHardwareDetector.GetPresentScanners();

        // Nếu không có Serial từ tham số hoặc Serial không hợp lệ,
        // tìm Serial của máy đang chọn từ danh sách thực tế khớp với tên máy đang chọn
        if (string.IsNullOrEmpty(effectiveSelectedSerial) && !string.IsNullOrWhiteSpace(scannerName))
        {
            // Bước 1: Tìm kiếm chính xác tên/model khớp
            var matchingModelScanners = presentScanners
                .Where(s =>
                {
                    // First pass: exact name or model match against each detected scanner's name
                    // and manufacturer.
                    var nameMatch = ScannerHardwareDetector.ScannerNameMatchesModel(scannerName, s.Name, s.Manufacturer);
                    return nameMatch;
                })
                .ToList();

            // Bước 2: Nếu không tìm thấy khớp chính xác tên (do driver hiển thị tên khác), fallback sang khớp dòng sản phẩm/hãng
            if (matchingModelScanners.Count == 0)
            {
                // Second pass, used only when no exact match was found: any detected scanner
                // sharing a vendor with the selected name.
                matchingModelScanners = presentScanners
                    .Where(s => ScannerHardwareDetector.ScannerNameSharesVendor(scannerName, s.Name, s.Manufacturer))
                    .ToList();
            }

            // Distinct, valid, normalized serials among the candidates, compared without regard to
            // case.
            var matchingSerials = matchingModelScanners
                .Select(s => ScannerSerialNormalizer.Normalize(s.SerialNumber))
                .Where(s => !string.IsNullOrEmpty(s) && ScannerHardwareDetector.IsValidHardwareSerial(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // One candidate serial is taken as the selection. Several are accepted only when every
            // one matches the licensed serial, and then the first is used. With zero candidates
            // the selection stays empty for the fallback below.
            if (matchingSerials.Count == 1 || (matchingSerials.Count > 1 && matchingSerials.All(s => ScannerSerialNormalizer.IsMatch(s, expectedSerial))))
            {
                effectiveSelectedSerial = matchingSerials[0];
            }
            else if (matchingSerials.Count > 1)
            {
                // Several candidates that include a non-licensed serial cannot be told apart, so
                // the check is refused rather than guessing which one is selected.
                var hasMismatch = matchingSerials.Any(s => !ScannerSerialNormalizer.IsMatch(s, expectedSerial));
                if (hasMismatch)
                {
                    return (false, $"Phát hiện nhiều máy scan cùng model/hãng đang kết nối nhưng driver không cung cấp số Serial để phân biệt. Vui lòng rút máy scan không thuộc giấy phép.");
                }
            }
        }

        var expectedSerialDisplay = FormatSerialForDisplay(lic.ScannerSerial);
        var expectedModelDisplay = FormatModelForDisplay(lic.ScannerVendor, lic.ScannerModel);

        // 2. Kiểm tra S/N máy vật lý gửi lên (dựa trên kết quả chọn của người dùng hoặc máy đầu tiên cắm trên máy)
        if (!string.IsNullOrEmpty(effectiveSelectedSerial))
        {
            if (ScannerSerialNormalizer.IsMatch(effectiveSelectedSerial, expectedSerial))
            {
                return (true, $"Máy scan hợp lệ (Serial: {effectiveSelectedSerial}).");
            }

            // The message shows the caller's raw serial when one was given, otherwise the serial
            // chosen by name.
            return (false, $"Máy scan đang chọn có Serial '{connectedScannerSerial ?? effectiveSelectedSerial}' không khớp với giấy phép (yêu cầu Serial: '{expectedSerialDisplay}').");
        }

        // 3. Fallback: Nếu Serial quét không được (hoặc máy scan cũ không hỗ trợ đọc serial hợp lệ)
        if (!string.IsNullOrWhiteSpace(lic.ScannerModel) || !string.IsNullOrWhiteSpace(lic.ScannerVendor))
        {
            // Xác minh hãng và model của máy scan đang được chọn sử dụng
            if (!string.IsNullOrWhiteSpace(scannerName))
            {
                // A selected name must match the licensed model or share its vendor. When no name
                // was given, this test is skipped.
                bool selectedMatchesModel = ScannerHardwareDetector.ScannerNameMatchesModel(scannerName, lic.ScannerModel, lic.ScannerVendor);
                bool selectedSharesVendor = !selectedMatchesModel &&
                                            ScannerHardwareDetector.ScannerNameSharesVendor(scannerName, lic.ScannerModel, lic.ScannerVendor);

                if (!selectedMatchesModel && !selectedSharesVendor)
                {
                    return (false, $"Máy scan đang chọn ('{scannerName}') không khớp với dòng máy được cấp phép ('{expectedModelDisplay}', Serial: {expectedSerialDisplay}).");
                }
            }

            // Tìm xem có máy nào khớp Serial được cấp phép trong số các máy đang phát hiện được không
            var matchingPresent = presentScanners.FirstOrDefault(s => ScannerSerialNormalizer.IsMatch(s.SerialNumber, expectedSerial));

            // Whatever is selected, the licensed serial must be among the detected scanners.
            if (matchingPresent == null)
            {
                return (false, $"Không tìm thấy máy scan được cấp phép ({expectedModelDisplay} - Serial: {expectedSerialDisplay}). Vui lòng kiểm tra cáp USB và nguồn điện máy scan.");
            }

            // Chống cắm nhiều máy scan cùng dòng/hãng cùng lúc để bypass
            var matchingAppScanners = presentScanners
                .Where(s => !string.IsNullOrEmpty(s.SerialNumber) &&
                            !ScannerSerialNormalizer.IsMatch(s.SerialNumber, expectedSerial) &&
                            (ScannerHardwareDetector.ScannerNameMatchesModel(scannerName ?? lic.ScannerModel, s.Name, lic.ScannerVendor) ||
                             ScannerHardwareDetector.ScannerNameSharesVendor(scannerName, s.Name, s.Manufacturer ?? lic.ScannerVendor)))
                .ToList();

            // Any other detected scanner that reports a serial other than the licensed one and
            // looks like the same model or vendor blocks use. Scanners that report no serial are
            // not counted here.
            if (matchingAppScanners.Count > 0)
            {
                return (false, $"Phát hiện máy scan khác cùng dòng/hãng đang kết nối. Vui lòng chỉ kết nối máy scan được cấp phép.");
            }

            return (true, $"Máy scan hợp lệ ({expectedModelDisplay} - Serial: {expectedSerialDisplay}).");
        }
        else
        {
            // License phiên bản cũ chỉ lưu mỗi trường ScannerSerial.
            // Kiểm tra xem có đúng Serial đó đang cắm không
            var matchingPresent = presentScanners.FirstOrDefault(s => ScannerSerialNormalizer.IsMatch(s.SerialNumber, expectedSerial));

            // Licenses with no model or vendor are checked by serial alone, and that serial must
            // be present.
            if (matchingPresent == null)
            {
                var selectedNameStr = !string.IsNullOrWhiteSpace(scannerName) ? scannerName : "Thiết bị quét";
                return (false, $"Bản quyền phần mềm được cấp kèm theo máy scan có số Serial: {expectedSerialDisplay}. Hệ thống không phát hiện máy scan này đang kết nối vào máy tính (Thiết bị đang chọn: {selectedNameStr}). Vui lòng cắm đúng máy scan đã mua kèm bản quyền để thực hiện quét.");
            }

            var presentValidSerials = presentScanners
                .Select(s => ScannerSerialNormalizer.Normalize(s.SerialNumber))
                .Where(s => !string.IsNullOrEmpty(s) && ScannerHardwareDetector.IsValidHardwareSerial(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Kiểm tra xem có máy scan khác đang cắm không (tránh bypass bằng cách cắm máy khác)
            var otherScanners = presentScanners
                .Where(s => !ScannerSerialNormalizer.IsMatch(s.SerialNumber, expectedSerial))
                .ToList();

            // Stricter than the model branch: any other detected scanner, with or without a
            // serial, or more than one distinct valid serial, fails the check.
            if (presentValidSerials.Count > 1 || otherScanners.Count > 0)
            {
                return (false, $"Giấy phép phiên bản cũ yêu cầu máy scan Serial '{expectedSerialDisplay}', nhưng phát hiện nhiều máy scan đang cắm cùng lúc mà driver không trả về Serial. Vui lòng rút máy scan phụ hoặc làm mới giấy phép.");
            }

            return (true, $"Máy scan hợp lệ (Serial: {expectedSerialDisplay}).");
        }
    }

    /// <summary>
    /// Shows up to maxItems normalized serials joined by commas, then a count of the rest. Example:
    /// five serials with maxItems 3 show the first three followed by a count of 2. When nothing
    /// normalizes, the raw text (or an empty string) is shown.
    /// </summary>
    private static string FormatSerialForDisplay(string? rawSerial, int maxItems = 3)
    {
        var normalized = ScannerSerialNormalizer.SplitNormalized(rawSerial);
        if (normalized.Count == 0)
        {
            return rawSerial ?? string.Empty;
        }

        if (normalized.Count <= maxItems)
        {
            return string.Join(", ", normalized);
        }

        return $"{string.Join(", ", normalized.Take(maxItems))} (+{normalized.Count - maxItems:N0} S/N khác)";
    }

    /// <summary>
    /// Splits vendor and model text on commas, semicolons and line breaks, trims parts and drops
    /// empty ones and case-insensitive duplicates. Up to two vendors are joined with "/"; more show
    /// the first plus a count, so "A;B;C" becomes "A (+2)". Up to two models are joined with ", ";
    /// more show the first two plus a count.
    /// </summary>
    private static string FormatModelForDisplay(string? rawVendor, string? rawModel)
    {
        var vendors = string.IsNullOrWhiteSpace(rawVendor)
            ? new List<string>()
            : rawVendor.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var models = string.IsNullOrWhiteSpace(rawModel)
            ? new List<string>()
            : rawModel.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        string vendorStr = vendors.Count <= 2
            ? string.Join("/", vendors)
            : $"{vendors[0]} (+{vendors.Count - 1})";

        string modelStr = models.Count <= 2
            ? string.Join(", ", models)
            : $"{models[0]}, {models[1]} (+{models.Count - 2} dòng máy)";

        // The trim removes the separating space when either part is empty.
        return (vendorStr + " " + modelStr).Trim();
    }

    /// <summary>
    /// Three license kinds are accepted, and besides returning the verdict the method changes
    /// fields on info. Signed v1 tokens are filled from the token payload. Local trials take their
    /// dates, features and page limit from the tracker. Detached signatures are checked against two
    /// canonical layouts. Every accepted path ends by syncing page counters with the tracker.
    /// </summary>
    private bool VerifyLicenseSignature(LicenseInfo info)
    {
        var rawToken = info.RawSignedToken?.Trim();

        // 1. Hỗ trợ Signed Token v1 đi kèm file .lic hoặc CLI payload
        if (!string.IsNullOrEmpty(rawToken))
        {
            // After an optional VHSLIC: prefix is removed, the token must start with v1. and
            // contain exactly two dot-separated base64 parts, the payload and the signature.
            // Example: "v1.AAAA.BBBB" splits into "AAAA" and "BBBB".
            var normalizedToken = rawToken.StartsWith("VHSLIC:", StringComparison.OrdinalIgnoreCase)
                ? rawToken.Substring("VHSLIC:".Length).Trim()
                : rawToken;

            if (!normalizedToken.StartsWith("v1.", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                var parts = normalizedToken.Substring("v1.".Length).Split('.');
                if (parts.Length != 2)
                {
                    return false;
                }

                // Invalid base64 throws and is caught below as a verification failure.
                var dataBytes = Convert.FromBase64String(parts[0]);
                var signatureBytes = Convert.FromBase64String(parts[1]);

                // Xác thực chữ ký số RSA bất đối xứng của phần payload gốc (base64 bytes)
                if (!VerifyRsaSignatureBytes(dataBytes, signatureBytes))
                {
                    // The signature covers the decoded payload bytes, not the base64 text.
                    return false;
                }

                // Giải mã payload v1 để thu thập metadata bổ sung (MaxPages, IsDailyPageLimit) vào License tĩnh
                if (!LicenseCodec.TryHydrateFromSignedToken(rawToken, info))
                {
                    // LicenseCodec fills info from the token only after the signature holds. A
                    // token that verifies but cannot be applied is still rejected.
                    return false;
                }

                SyncQuotaStateWithTracker(info);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Lỗi khi xác thực chữ ký Signed Token v1: {Message}", ex.Message);
                return false;
            }
        }

        // Without a token, a detached signature is required unless the product key marks a local
        // trial.
        if (string.IsNullOrWhiteSpace(info.Signature) && !string.Equals(info.ProductKey, "TRIAL-LOCAL", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 2. Hỗ trợ bản quyền Trial nội bộ (tự động xong trên máy client)
        if (string.Equals(info.Signature, "TRIAL-LOCAL", StringComparison.Ordinal) ||
            string.Equals(info.ProductKey, "TRIAL-LOCAL", StringComparison.OrdinalIgnoreCase))
        {
            // A local trial is accepted only if the tracker has a trial on record with a readable
            // activation date.
            if (!TrialTracker.HasTrialBeenUsed())
            {
                _logger?.LogWarning("Xác thực Trial thất bại: Thiết bị chưa từng kích hoạt Trial hợp lệ trong TrialTracker.");
                return false;
            }

            var trialActivationDate = TrialTracker.GetTrialActivationDate();
            if (trialActivationDate == null)
            {
                _logger?.LogWarning("Xác thực Trial thất bại: Không đọc được ngày kích hoạt Trial từ TrialTracker.");
                return false;
            }

            var currentMid = MachineFingerprint.GetFingerprint();
            var currentDeviceId = MachineFingerprint.GetDeviceId();
            // Stricter than the main machine check: only exact equality with the fingerprint or
            // the device ID, with no suffix match and no wildcard.
            if (!string.Equals(info.MachineId, currentMid, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(info.MachineId, currentDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogWarning("Xác thực Trial thất bại: Mã máy trong Trial license ({LicenseMid}) không khớp thiết bị ({CurrentMid}).", info.MachineId, currentMid);
                return false;
            }

            // Dates, edition, features and page limit come from the tracker and the feature
            // catalog, not from the file, so changing those fields in the file has no effect.
            // Scanner binding is cleared, and the limit is always a total, not daily.
            var serverTrialDays = TrialTracker.GetTrialDays();
            info.ActivatedAt = trialActivationDate.Value;
            info.ExpiresAt = trialActivationDate.Value.AddDays(serverTrialDays);
            info.Edition = "Trial";
            info.ScannerSerial = null;
            info.ScannerModel = null;
            info.ScannerVendor = null;
            info.EnabledFeatures = FeatureCatalog.GetDefaultFeaturesForTier("Trial").ToList();
            info.MaxPages = TrialTracker.GetTrialMaxPages();
            info.IsDailyPageLimit = false;
            SyncQuotaStateWithTracker(info);

            // Uses <=, so a trial expiring at this exact moment already fails.
            if (!info.ExpiresAt.HasValue || info.ExpiresAt.Value <= DateTime.UtcNow)
            {
                _logger?.LogWarning("Xác thực Trial thất bại: Bản quyền Trial đã hết hạn ({ExpiresAt}).", info.ExpiresAt);
                return false;
            }

            return true;
        }

        // 3. Xác thực chữ ký số RSA bất đối xứng SHA256 có ký lên dữ liệu chứa phần cứng Hybrid (v2.0) hoặc hash cũ (v1.x) cho format cũ
        if (info.Signature.Length % 4 != 0)
        {
            // Quick shape test for base64: the length must be a multiple of 4 and the characters
            // letters, digits, '+', '/' or '='. char.IsLetterOrDigit also admits non-ASCII
            // letters, which FromBase64String then rejects by throwing, caught below.
            return false;
        }

        foreach (var c in info.Signature)
        {
            if (!char.IsLetterOrDigit(c) && c != '+' && c != '/' && c != '=')
            {
                return false;
            }
        }

        // 3.1 Trường hợp Base64 RSA signature trực tiếp (thường là format cũ V1)
        try
        {
            var rsaSignatureBytes = Convert.FromBase64String(info.Signature);

            // a. Thử kiểm tra với dữ liệu canonical cấu thành in chứa hardware field (V2.0)
            var canonicalDataStrV2 = LicenseCodec.GetCanonicalDataStringV2(info);
            // The newer canonical layout includes the scanner fields. On a match, the stored
            // serial is normalized so later comparisons use the same form.
            var dataBytesV2 = Encoding.UTF8.GetBytes(canonicalDataStrV2);
            if (VerifyRsaSignatureBytes(dataBytesV2, rsaSignatureBytes))
            {
                info.ScannerSerial = ScannerSerialNormalizer.Normalize(info.ScannerSerial);
                SyncQuotaStateWithTracker(info);
                return true;
            }

            // b. Thử kiểm tra với dữ liệu canonical gốc của format cũ (V1.3 - backward compatibility)
            var canonicalDataStrOld = LicenseCodec.GetCanonicalDataString(info);
            // On a match with the older layout, the scanner fields are cleared, so scanner data
            // from the file is not kept for a license verified this way.
            var dataBytesOld = Encoding.UTF8.GetBytes(canonicalDataStrOld);
            if (VerifyRsaSignatureBytes(dataBytesOld, rsaSignatureBytes))
            {
                info.ScannerSerial = null;
                info.ScannerModel = null;
                info.ScannerVendor = null;
                SyncQuotaStateWithTracker(info);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            // Đã qua kiểm tra Base64 ở trên, nếu vẫn lỗi tức bị lỗi RSA đặc thù
            _logger?.LogWarning(ex, "Lỗi khi xác thực chữ ký số: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// RSA verification with SHA-256 and PKCS#1 v1.5 padding against the embedded public key. A new
    /// RSA object is created and disposed on each call, and any exception, such as a malformed
    /// signature, yields false.
    /// </summary>
    private bool VerifyRsaSignatureBytes(byte[] dataBytes, byte[] signatureBytes)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(CurrentPublicRsaKeyXml);

            if (rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Sibling file that records the base address of the last server that gave a successful JSON
    /// answer for this license.
    /// </summary>
    private string ServerMarkerFilePath => _licenseFilePath + ".server";

    private string? TryReadBoundServerUrl()
    {
        try
        {
            if (File.Exists(ServerMarkerFilePath))
            {
                // Surrounding whitespace and trailing slashes are removed so the value compares
                // equal to the normalized primary base. A missing file, an empty file or a read
                // error all give null.
                var url = File.ReadAllText(ServerMarkerFilePath, Encoding.UTF8).Trim().TrimEnd('/');
                if (!string.IsNullOrWhiteSpace(url))
                {
                    return url;
                }
            }
        }
        catch { }
        return null;
    }

    private void SaveBoundServerUrl(string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl)) return;
        try
        {
            // Stored in the same trimmed form that TryReadBoundServerUrl returns. Write errors are
            // ignored, and the marker then simply keeps its old value.
            File.WriteAllText(ServerMarkerFilePath, serverUrl.Trim().TrimEnd('/'), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Returns true for an empty body, or when the first JSON-boolean flag found among isValid,
    /// IsValid, valid and Valid is false. A missing flag, a non-boolean value or unparsable JSON
    /// counts as not invalid. Example: {"valid":false} gives true.
    /// </summary>
    private static bool IsRefreshResponseInvalid(string jsonBody)
    {
        if (string.IsNullOrWhiteSpace(jsonBody))
        {
            return true;
        }

        try
        {
            using var doc = JsonDocument.Parse(jsonBody);
            var root = doc.RootElement;
            foreach (var propertyName in new[] { "isValid", "IsValid", "valid", "Valid" })
            {
                if (root.TryGetProperty(propertyName, out var validJson) &&
                    (validJson.ValueKind == JsonValueKind.True || validJson.ValueKind == JsonValueKind.False))
                {
                    return !validJson.GetBoolean();
                }
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Posts to a primary server and, if that does not yield a usable answer, to the built-in local
    /// default server. The tuple reports whether any JSON body was obtained, the status code, a
    /// ParsedResponse flag that RefreshOnlineAsync reads as "answer from a remote primary", the
    /// body, and an error text.
    /// </summary>
    private async Task<(bool RequestSucceeded, int StatusCode, bool ParsedResponse, string JsonBody, string? ErrorMessage)> PostLicenseApiWithFallbackAsync(
        HttpClient client, string serverUrl, string relativePath, string jsonPayload)
    {
        // For refresh calls, a 2xx body whose validity flag is false is not treated as a success,
        // so the fallback still gets a chance.
        bool isRefreshCall = relativePath.EndsWith("/refresh", StringComparison.OrdinalIgnoreCase);

        // Read historical bound server URL marker for this license file
        var boundServer = TryReadBoundServerUrl();
        // The primary is the given serverUrl, unless the marker names the local default server and
        // no client was injected; then the local server goes first. In that case the primary
        // already equals the fallback, so the given serverUrl is not tried at all.
        string primaryBase =
            (!string.IsNullOrWhiteSpace(boundServer) &&
             string.Equals(boundServer, "http://localhost:5100", StringComparison.OrdinalIgnoreCase) &&
             _customHttpClient == null)
                ? "http://localhost:5100"
                : serverUrl.Trim().TrimEnd('/');

        string primaryUrl = primaryBase + relativePath;
        string? lastError = null;
        string? primaryJsonBody = null;
        int primaryStatusCode = 0;

        // 1. Try primary target (bound server or configured serverUrl)
        try
        {
            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            using var resp = await client.PostAsync(primaryUrl, content);
            primaryStatusCode = (int)resp.StatusCode;
            var body = (await resp.Content.ReadAsStringAsync()).Trim();
            // Only bodies starting with "{" count as answers. Anything else, such as an error page
            // or an empty body, is recorded as an HTTP error text.
            if (body.StartsWith("{", StringComparison.Ordinal))
            {
                bool isRefreshError = isRefreshCall && IsRefreshResponseInvalid(body);
                if (resp.IsSuccessStatusCode && !isRefreshError)
                {
                    // A successful answer binds this base address in the marker file for later
                    // calls.
                    SaveBoundServerUrl(primaryBase);
                    return (true, primaryStatusCode, true, body, null);
                }
                else
                {
                    // A non-success JSON answer from the primary is kept, to be returned if the
                    // fallback has nothing better.
                    primaryJsonBody = body;
                }
            }
            else
            {
                lastError = $"HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase})";
            }
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
        }

        // 2. If the primary target did not succeed, try the local default server
        if (!string.Equals(primaryBase, "http://localhost:5100", StringComparison.OrdinalIgnoreCase))
        {
            // Skipped when the primary was already the local default server, so that server is
            // never posted to twice.
            try
            {
                string fallbackUrl = "http://localhost:5100" + relativePath;
                using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                using var resp = await client.PostAsync(fallbackUrl, content);
                int fallbackStatusCode = (int)resp.StatusCode;
                var body = (await resp.Content.ReadAsStringAsync()).Trim();
                if (body.StartsWith("{", StringComparison.Ordinal))
                {
                    bool isRefreshError = isRefreshCall && IsRefreshResponseInvalid(body);
                    bool isNotActivatedError = isRefreshCall && body.Contains("\"NotActivated\"", StringComparison.OrdinalIgnoreCase);
                    if (resp.IsSuccessStatusCode && !isRefreshError)
                    {
                        // A successful local answer rebinds the marker to the local default
                        // server.
                        SaveBoundServerUrl("http://localhost:5100");
                        return (true, fallbackStatusCode, true, body, null);
                    }
                    else if (primaryJsonBody == null || (!body.Contains("không tồn tại", StringComparison.OrdinalIgnoreCase) && !isNotActivatedError))
                    {
                        // A failed local answer wins over the primary's unless both exist and the
                        // local reply says the key does not exist (the literal "không tồn tại"
                        // text) or, for refresh calls, reports NotActivated. ParsedResponse false
                        // marks the answer as local.
                        return (true, fallbackStatusCode, false, body, null);
                    }

                    // The local backend does not know the token: keep the primary server's response.
                }
            }
            catch { }
        }

        if (primaryJsonBody != null)
        {
            // ParsedResponse is true unless the marker names the local default server. A remote
            // primary with no marker file therefore counts as remote.
            bool isPrimaryRemote = !string.Equals(boundServer, "http://localhost:5100", StringComparison.OrdinalIgnoreCase);
            return (true, primaryStatusCode, isPrimaryRemote, primaryJsonBody, null);
        }

        // No JSON was obtained from either server. The last network or HTTP error is passed back,
        // or a generic message if there is none.
        return (false, primaryStatusCode, false, string.Empty, lastError ?? "Máy chủ không phản hồi dữ liệu JSON hợp lệ.");
    }

    /// <summary>
    /// Kích hoạt trực tuyến bản quyền vĩnh viễn (Lifetime) thông qua Máy chủ Cấp phép RenreLin API.
    /// </summary>
    public async Task<(bool Success, string Message)> ActivateOnlineAsync(string serverUrl, string licenseKey, string? scannerSerial = null, string? scannerModel = null)
    {
        // Both the server address and the key are required before any network activity.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(licenseKey))
        {
            return (false, "Vui lòng nhập địa chỉ máy chủ và mã bản quyền.");
        }

        try
        {
            // The device ID is sent here, while other paths send the fingerprint. The machine
            // check in ActivateFromStringAsync accepts either.
            var deviceId = MachineFingerprint.GetDeviceId();

            // A typed serial that is valid and not already detected is put first in the list. The
            // primary serial sent is the typed text when given, otherwise the first detected
            // serial.
            var connectedSerials = ScannerHardwareDetector.GetConnectedUsbScannerSerials();
            if (!string.IsNullOrWhiteSpace(scannerSerial))
            {
                var normalizedManual = ScannerSerialNormalizer.Normalize(scannerSerial);
                if (!string.IsNullOrEmpty(normalizedManual) &&
                    ScannerHardwareDetector.IsValidHardwareSerial(normalizedManual) &&
                    !connectedSerials.Contains(normalizedManual, StringComparer.OrdinalIgnoreCase))
                {
                    connectedSerials.Insert(0, normalizedManual);
                }
            }

            // Gửi Serial nhập tay hoặc Serial đầu tiên phát hiện được
            string? effectivePrimarySerial = !string.IsNullOrWhiteSpace(scannerSerial)
                ? scannerSerial
                : connectedSerials.FirstOrDefault();

            var current = ValidateCurrentLicense();
            var normalizedInputKey = licenseKey.Trim();

            // Báo cáo số trang đã quét (theo mã bản quyền nhập vào) lên API khi kích hoạt.
            var trackedPages = TrialTracker.GetRecordedPages(normalizedInputKey);

            // Reported pages are the tracker count under the trimmed key, or the stored
            // DeviceUsedPages if that is larger and the current license has the same product key.
            // Example: tracker 12 and current DeviceUsedPages 20 for the same key give 20; for a
            // different key, 12.
            int reportedUsedPages = Math.Max(trackedPages, string.Equals(current.ProductKey, normalizedInputKey, StringComparison.OrdinalIgnoreCase) ? current.DeviceUsedPages : 0);

            // Created only when no client was injected, and disposed at the end of the method by
            // using.
            using var compatibility = _customHttpClient == null ? new HttpClient { Timeout = TimeSpan.FromSeconds(15) } : null;
            var client = _customHttpClient ?? compatibility!;

            var payload = new
            {
                ProductKey = normalizedInputKey,
                ProductCode = "RenreLin",
                MachineId = deviceId,
                ComputerName = Environment.MachineName,
                OsVersion = Environment.OSVersion.ToString(),
                AppVersion = GetCurrentVersion(),
                ScannerSerial = effectivePrimarySerial,
                ScannerModel = scannerModel,
                ConnectedScannerSerials = connectedSerials,
                UsedPages = reportedUsedPages
            };

            var jsonPayload = JsonSerializer.Serialize(payload);

            var result = await PostLicenseApiWithFallbackAsync(client, serverUrl, "/api/v1/license/activate", jsonPayload);
            if (!result.RequestSucceeded || string.IsNullOrWhiteSpace(result.JsonBody))
            {
                return (false, "Không thể kết nối máy chủ cấp phép (" + serverUrl + "): " + result.ErrorMessage);
            }

            var responseJson = result.JsonBody;
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;

            // Success may appear as Success or success.
            bool isSuccess = (root.TryGetProperty("Success", out var successJson) && successJson.GetBoolean()) ||
                             (root.TryGetProperty("success", out var successLower) && successLower.GetBoolean());

            string message = root.TryGetProperty("Message", out var msgJson) ? msgJson.GetString() ?? "" :
                             root.TryGetProperty("message", out var msgLower) ? msgLower.GetString() ?? "" : "";

            // When the server refuses with a mismatch message and several scanners are connected,
            // each other serial is tried in turn with no model. The first retry that succeeds and
            // carries a token is saved and returned. If none does, the original refusal message is
            // returned.
            if (!isSuccess)
            {
                // Nếu có nhiều máy scan đang cắm cùng lúc, thử lần lượt Serial của các thiết bị còn lại
                if (connectedSerials.Count > 1 && message.Contains("không khớp", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var serial in connectedSerials)
                    {
                        // The serial already sent in the first request is skipped.
                        if (ScannerSerialNormalizer.IsMatch(serial, effectivePrimarySerial))
                        {
                            continue;
                        }

                        // Thử kích hoạt với S/N thay thế
                        var payloadRetry = new
                        {
                            ProductKey = normalizedInputKey,
                            ProductCode = "RenreLin",
                            MachineId = deviceId,
                            ComputerName = Environment.MachineName,
                            OsVersion = Environment.OSVersion.ToString(),
                            AppVersion = GetCurrentVersion(),
                            ScannerSerial = serial,
                            ScannerModel = (string?)null,
                            ConnectedScannerSerials = connectedSerials,
                            UsedPages = reportedUsedPages
                        };
                        var jsonPayloadRetry = JsonSerializer.Serialize(payloadRetry);
                        var retryResult = await PostLicenseApiWithFallbackAsync(client, serverUrl, "/api/v1/license/activate", jsonPayloadRetry);
                        var retryResponse = retryResult.JsonBody;

                        if (retryResult.RequestSucceeded && !string.IsNullOrWhiteSpace(retryResponse))
                        {
                            using var retryDoc = JsonDocument.Parse(retryResponse);
                            var retryRoot = retryDoc.RootElement;
                            bool retrySuccess = (retryRoot.TryGetProperty("Success", out var rs) && rs.GetBoolean()) ||
                                                (retryRoot.TryGetProperty("success", out var rsl) && rsl.GetBoolean());

                            if (retrySuccess)
                            {
                                if (retryRoot.TryGetProperty("LicenseToken", out var rtJson) || retryRoot.TryGetProperty("licenseToken", out rtJson))
                                {
                                    var retryToken = rtJson.GetString();
                                    if (!string.IsNullOrEmpty(retryToken))
                                    {
                                        // Same order as the other token paths: clear counters on a
                                        // server zero, activate and save, then copy the server
                                        // quota fields into the saved file.
                                        ApplyServerQuotaFromResponse(retryRoot, retryToken, normalizedInputKey);
                                        var saveResult = await ActivateFromStringAsync(retryToken);
                                        if (saveResult.Success)
                                        {
                                            SyncSavedLicenseQuotaFromServerResponse(retryRoot);
                                        }
                                        // The save result is returned as is, even on failure, and
                                        // the remaining serials are not tried.
                                        return saveResult;
                                    }
                                }
                            }
                        }
                    }
                }

                return (false, string.IsNullOrEmpty(message) ? "Kích hoạt trực tuyến không thành công." : message);
            }

            // Đọc chuỗi Signed Token v1 và tự động lưu vào file bản quyền
            if (root.TryGetProperty("LicenseToken", out var tokenJson) || root.TryGetProperty("licenseToken", out tokenJson))
            {
                var signedToken = tokenJson.GetString();
                if (!string.IsNullOrEmpty(signedToken))
                {
                    // The input key is passed as the fallback tracking key, so a server zero also
                    // clears counts recorded under the key as typed.
                    ApplyServerQuotaFromResponse(root, signedToken, normalizedInputKey);
                    var saveResult = await ActivateFromStringAsync(signedToken);
                    if (saveResult.Success)
                    {
                        SyncSavedLicenseQuotaFromServerResponse(root);
                    }
                    return saveResult;
                }
            }

            // A success answer without a usable token changes nothing on disk.
            return (false, "Máy chủ không trả về mã token bản quyền hợp lệ.");
        }
        catch (Exception ex)
        {
            return (false, "Lỗi kết nối máy chủ bản quyền: " + ex.Message);
        }
    }

    /// <summary>
    /// Gia hạn/Xác thực làm mới bản quyền trực tuyến định kỳ.
    /// </summary>
    public async Task<(bool Success, string Message)> RefreshOnlineAsync(string serverUrl, string? scannerSerial = null)
    {
        // The license on disk decides what is sent and which tracker key is reported.
        var lic = ValidateCurrentLicense();

        if (lic.IsTrial)
        {
            // A local trial (TRIAL-LOCAL signature or no signed token) is never sent to the
            // server. Expired returns false and active returns true; any other state falls through
            // to the checks below.
            if (string.Equals(lic.Signature, "TRIAL-LOCAL", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(lic.RawSignedToken))
            {
                if (lic.Status == LicenseStatus.TrialExpired)
                {
                    return (false, "Bản quyền dùng thử đã hết hạn. Vui lòng nhập Product Key chính thức.");
                }
                if (lic.IsActive)
                {
                    return (true, "Bản quyền dùng thử cục bộ hợp lệ.");
                }
            }
        }

        // An expired license may still be refreshed so the server can send a renewed token.
        // Unlicensed, mismatched or badly signed ones stop here, as does a license without a
        // product key.
        if (!(lic.IsActive || lic.Status == LicenseStatus.Expired || lic.Status == LicenseStatus.TrialExpired) || string.IsNullOrEmpty(lic.ProductKey))
        {
            return (false, "Chưa có bản quyền hợp lệ để gia hạn.");
        }

        try
        {
            // A scanner-bundled wildcard is sent as "*". Otherwise the stored MachineId is sent,
            // with the current device ID as a last resort.
            var deviceId = lic.MachineId == "*" && lic.IsScannerBundled ? "*" :
                           !string.IsNullOrWhiteSpace(lic.MachineId) ? lic.MachineId :
                           MachineFingerprint.GetDeviceId();

            // Bundled licenses fall back to the licensed serial when none is given.
            string? effectiveSerial = lic.IsScannerBundled ? (scannerSerial ?? lic.ScannerSerial) : scannerSerial;

            // Gửi số trang đã sử dụng hiện tại lên API.
            var quotaKey = GetQuotaTrackingKey(lic);
            // Reports the larger of the file's device count and the tracker count under the
            // current quota key, which for daily licenses is today's count.
            var trackedPages = TrialTracker.GetRecordedPages(quotaKey);
            int reportedUsedPages = Math.Max(lic.DeviceUsedPages, trackedPages);

            using var compatibility = _customHttpClient == null ? new HttpClient { Timeout = TimeSpan.FromSeconds(15) } : null;
            var client = _customHttpClient ?? compatibility!;

            var payload = new
            {
                MachineId = deviceId,
                ProductKey = lic.ProductKey,
                AppVersion = GetCurrentVersion(),
                ScannerSerial = effectiveSerial,
                UsedPages = reportedUsedPages
            };

            var jsonPayload = JsonSerializer.Serialize(payload);

            var refreshResult = await PostLicenseApiWithFallbackAsync(client, serverUrl, "/api/v1/license/refresh", jsonPayload);
            // ParsedResponse is true only for JSON attributed to a remote primary. Only such
            // answers can remove or downgrade the local license below.
            var isPrimaryRemote = refreshResult.RequestSucceeded && refreshResult.ParsedResponse;
            var statusCode = refreshResult.StatusCode;

            if (!refreshResult.RequestSucceeded || string.IsNullOrWhiteSpace(refreshResult.JsonBody))
            {
                return (false, "Không thể kết nối máy chủ để đồng bộ (" + serverUrl + "): " + refreshResult.ErrorMessage);
            }

            var refreshResponse = refreshResult.JsonBody;
                using var doc = JsonDocument.Parse(refreshResponse);
                var root = doc.RootElement;

                // Valid if any of the four flag names holds true.
                bool isValid = (root.TryGetProperty("isValid", out var isValJson) && isValJson.GetBoolean()) ||
                               (root.TryGetProperty("IsValid", out var IsValJson) && IsValJson.GetBoolean()) ||
                               (root.TryGetProperty("valid", out var valJson) && valJson.GetBoolean()) ||
                               (root.TryGetProperty("Valid", out var ValJson) && ValJson.GetBoolean());

                string message = root.TryGetProperty("message", out var msgJson) ? msgJson.GetString() ?? "" :
                                 root.TryGetProperty("Message", out var msgJsonUpper) ? msgJsonUpper.GetString() ?? "" : "";

                string status = root.TryGetProperty("status", out var statusJson) ? statusJson.GetString() ?? "" :
                                root.TryGetProperty("Status", out var statusJsonUpper) ? statusJsonUpper.GetString() ?? "" : "";

                if (!isValid)
                {
                    // Destructive handling happens only for an HTTP 200 answer attributed to a
                    // remote primary. A refusal from the local fallback, or with any other status,
                    // only returns the message and leaves the file alone.
                    if (statusCode == 200 && isPrimaryRemote)
                    {
                        // Blocked, revoked or deactivated on the server: the license file, backup,
                        // temp file and server marker are removed.
                        if (status.Equals("Blocked", StringComparison.OrdinalIgnoreCase) ||
                            status.Equals("Revoked", StringComparison.OrdinalIgnoreCase) ||
                            status.Equals("SLOT_REVOKED", StringComparison.OrdinalIgnoreCase) ||
                            status.Equals("Deactivated", StringComparison.OrdinalIgnoreCase))
                        {
                            Deactivate();
                            return (false, string.IsNullOrEmpty(message) ? "Bản quyền của thiết bị này đã bị gỡ hoặc thu hồi trên máy chủ." : message);
                        }
                        else if (status.Equals("Expired", StringComparison.OrdinalIgnoreCase))
                        {
                            // Expired on the server: if a token comes back that parses and
                            // verifies, it is saved with an expired status, keeping the server's
                            // data on disk. Otherwise the local license is removed.
                            if (root.TryGetProperty("refreshedToken", out var expToken) || root.TryGetProperty("RefreshedToken", out expToken) ||
                                root.TryGetProperty("signedToken", out expToken) || root.TryGetProperty("SignedToken", out expToken))
                            {
                                if (expToken.ValueKind == JsonValueKind.String)
                                {
                                    var signedTokenExp = expToken.GetString();
                                    if (!string.IsNullOrWhiteSpace(signedTokenExp))
                                    {
                                        var parsed = LicenseCodec.ParseActivationToken(signedTokenExp);
                                        if (parsed != null && VerifyLicenseSignature(parsed))
                                        {
                                            parsed.Status = parsed.IsTrial ? LicenseStatus.TrialExpired : LicenseStatus.Expired;
                                            SaveLicense(parsed);
                                            return (false, string.IsNullOrEmpty(message) ? "Bản quyền đã hết hạn trên máy chủ. Vui lòng liên hệ Nhà cung cấp để gia hạn." : message);
                                        }
                                    }
                                }
                            }

                            Deactivate();
                            return (false, string.IsNullOrEmpty(message) ? "Bản quyền đã hết hạn trên máy chủ. Vui lòng liên hệ Nhà cung cấp để gia hạn." : message);
                        }
                    }

                    return (false, string.IsNullOrEmpty(message) ? "Không thể đồng bộ trạng thái trực tuyến với máy chủ." : message);
                }

                // Cập nhật token mới nhất nếu server trả về kèm theo refreshedToken
                if (root.TryGetProperty("refreshedToken", out var tokenJson) ||
                    root.TryGetProperty("RefreshedToken", out tokenJson) ||
                    root.TryGetProperty("signedToken", out tokenJson) ||
                    root.TryGetProperty("SignedToken", out tokenJson) ||
                    root.TryGetProperty("licenseToken", out tokenJson) ||
                    root.TryGetProperty("LicenseToken", out tokenJson))
                {
                    // A valid answer with a token under any of the six accepted names replaces the
                    // license through the normal activation path.
                    if (tokenJson.ValueKind == JsonValueKind.String)
                    {
                        var signedToken = tokenJson.GetString();
                        if (!string.IsNullOrEmpty(signedToken))
                        {
                            ApplyServerQuotaFromResponse(root, signedToken, quotaKey);
                            var saveResult = await ActivateFromStringAsync(signedToken);
                            if (saveResult.Success)
                            {
                                SyncSavedLicenseQuotaFromServerResponse(root);
                            }
                            return saveResult;
                        }
                    }
                }

                // Apply UsedPages and MaxPages from response if available (even if no refreshedToken)
                ApplyServerQuotaFromResponse(root, null, quotaKey);
                // With no token, only the quota fields from the answer are applied to the saved
                // license.
                SyncSavedLicenseQuotaFromServerResponse(root);

                return (true, "Đã kiểm tra bản quyền trực tuyến.");

        }
        catch (Exception ex)
        {
            // Network, JSON and flag-type errors all end here as a failure message. The file is
            // left as it was.
            return (false, "Không thể kết nối máy chủ để gia hạn: " + ex.Message);
        }
    }

    /// <summary>
    /// Hủy kích hoạt cục bộ: Xóa file bản quyền trên máy.
    /// </summary>
    public void Deactivate()
    {
        // Deletes the license, .bak, .tmp and server marker in that order. An exception stops the
        // remaining deletes silently, but the cache is cleared and listeners are notified in every
        // case.
        try
        {
            if (File.Exists(_licenseFilePath))
            {
                File.Delete(_licenseFilePath);
            }

            var bakPath = _licenseFilePath + ".bak";
            if (File.Exists(bakPath))
            {
                File.Delete(bakPath);
            }

            var tmpPath = _licenseFilePath + ".tmp";
            if (File.Exists(tmpPath))
            {
                File.Delete(tmpPath);
            }

            if (File.Exists(ServerMarkerFilePath))
            {
                File.Delete(ServerMarkerFilePath);
            }
        }
        catch { }

        InvalidateCache();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Hủy bản quyền trực tuyến và giải phóng slot trên Máy chủ Cấp phép RenreLin API.
    /// </summary>
    public async Task<(bool Success, string Message)> DeactivateOnlineAsync(string serverUrl)
    {
        // Only an active license is released. Otherwise nothing is sent or removed.
        var license = ValidateCurrentLicense();
        if (!license.IsActive)
        {
            return (false, "Phần mềm chưa kích hoạt bản quyền.");
        }

        try
        {
            var deviceId = MachineFingerprint.GetDeviceId();

            using var compatibility = _customHttpClient == null ? new HttpClient { Timeout = TimeSpan.FromSeconds(15) } : null;
            var client = _customHttpClient ?? compatibility!;

            var payload = new
            {
                MachineId = deviceId,
                ProductKey = license.ProductKey
            };

            var jsonPayload = JsonSerializer.Serialize(payload);
            // The server's answer is discarded. Local removal follows either way, and the result
            // is always reported as success.
            _ = await PostLicenseApiWithFallbackAsync(client, serverUrl, "/api/v1/license/deactivate", jsonPayload);
        }
        catch (Exception ex)
        {
            Deactivate();
            return (true, $"Đã gỡ bản quyền cục bộ (Lưu ý mạng: {ex.Message}).");
        }

        Deactivate();
        return (true, "Đã hủy kích hoạt và giải phóng slot thành công.");
    }

    /// <summary>
    /// Acts only when the server's effective page count is zero. It then clears every tracker key
    /// the local side may have counted under, so the server's reset is not undone by later
    /// max-based syncs. The count is taken from UsedPages or usedPages (negatives clamped to 0), or
    /// else from the token's own UsedPages.
    /// </summary>
    private static void ApplyServerQuotaFromResponse(JsonElement root, string? token, string? fallbackQuotaKey)
    {
        int? serverUsedPages = null;
        if (root.TryGetProperty("UsedPages", out var upJson) || root.TryGetProperty("usedPages", out upJson))
        {
            if (upJson.ValueKind == JsonValueKind.Number && upJson.TryGetInt32(out int up))
            {
                serverUsedPages = Math.Max(0, up);
            }
        }

        string? parsedTrackingKey = null;
        string? parsedLegacyTrackingKey = null;
        bool isParsedTrial = false;
        if (!string.IsNullOrWhiteSpace(token))
        {
            // The token is parsed only to learn which keys the new license will count under, and
            // whether it is a trial.
            var parsed = LicenseCodec.ParseActivationToken(token);
            if (parsed != null)
            {
                parsedLegacyTrackingKey = GetBaseQuotaTrackingKey(parsed);
                parsedTrackingKey = GetQuotaTrackingKey(parsed);
                isParsedTrial = parsed.IsTrial;
                if (!serverUsedPages.HasValue)
                {
                    serverUsedPages = parsed.UsedPages;
                }
            }
        }

        // Daily reset: If serverUsedPages is explicitly 0, wipe local tracking caches completely
        if (serverUsedPages.HasValue && serverUsedPages.Value == 0)
        {
            // Example: fallback key AB-12 with a daily token for AB-12 clears AB-12, and
            // AB-12:DAY: followed by today's date.
            var today = DateTime.UtcNow.ToString("yyyyMMdd");
            if (!string.IsNullOrWhiteSpace(fallbackQuotaKey))
            {
                TrialTracker.SetRecordedPages(fallbackQuotaKey, 0);
            }
            if (!string.IsNullOrWhiteSpace(parsedTrackingKey))
            {
                TrialTracker.SetRecordedPages(parsedTrackingKey, 0);
            }
            if (!string.IsNullOrWhiteSpace(parsedLegacyTrackingKey))
            {
                TrialTracker.SetRecordedPages(parsedLegacyTrackingKey, 0);
                TrialTracker.SetRecordedPages($"{parsedLegacyTrackingKey}:DAY:{today}", 0);
            }
            // Trial counters are cleared too when either the token or the fallback key marks a
            // trial.
            if (isParsedTrial || string.Equals(fallbackQuotaKey, "TRIAL-LOCAL", StringComparison.OrdinalIgnoreCase))
            {
                TrialTracker.SetRecordedPages("TRIAL-LOCAL", 0);
                TrialTracker.SetRecordedPages($"TRIAL-LOCAL:DAY:{today}", 0);
            }
        }
    }

    /// <summary>
    /// Copies server quota fields into the saved license: the daily flag, used pages and MaxPages.
    /// A zero count resets the tracker and both counters; a positive count goes to
    /// TrialTracker.SyncServerPages and raises UsedPages. It returns early when the answer has none
    /// of these and no fallback key is given, or when the current license is not active.
    /// </summary>
    private void SyncSavedLicenseQuotaFromServerResponse(JsonElement root, string? fallbackProductKey = null)
    {
        int? serverUsedPages = null;
        if (root.TryGetProperty("UsedPages", out var upJson) || root.TryGetProperty("usedPages", out upJson))
        {
            if (upJson.ValueKind == JsonValueKind.Number && upJson.TryGetInt32(out int up))
            {
                serverUsedPages = Math.Max(0, up);
            }
        }

        int? serverMaxPages = null;
        bool hasMaxPages = false;
        // The mere presence of a MaxPages key sets hasMaxPages. A non-positive or non-numeric
        // value then sets MaxPages to null below.
        if (root.TryGetProperty("MaxPages", out var mpJson) || root.TryGetProperty("maxPages", out mpJson))
        {
            hasMaxPages = true;
            if (mpJson.ValueKind == JsonValueKind.Number && mpJson.TryGetInt32(out int mp) && mp > 0)
            {
                serverMaxPages = mp;
            }
        }

        bool? serverIsDaily = null;
        if (root.TryGetProperty("IsDailyPageLimit", out var idJson) || root.TryGetProperty("isDailyPageLimit", out idJson))
        {
            if (idJson.ValueKind == JsonValueKind.True || idJson.ValueKind == JsonValueKind.False)
            {
                serverIsDaily = idJson.GetBoolean();
            }
        }

        if (!serverUsedPages.HasValue && !hasMaxPages && !serverIsDaily.HasValue && string.IsNullOrWhiteSpace(fallbackProductKey))
        {
            return;
        }

        // Re-reads the license just saved by activation, so the changes apply to what is on disk
        // now.
        var info = ValidateCurrentLicense();
        if (!info.IsActive)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(info.ProductKey) && !string.IsNullOrWhiteSpace(fallbackProductKey))
        {
            // Fills a missing product key from the fallback, such as the trial license code.
            info.ProductKey = fallbackProductKey.Trim();
        }


        // The daily flag is set before the keys are built, so the keys follow the new mode.
        if (serverIsDaily.HasValue)
        {
            info.IsDailyPageLimit = serverIsDaily.Value;
        }

        var baseKey = GetBaseQuotaTrackingKey(info);
        var quotaKey = GetQuotaTrackingKey(info);
        var today = DateTime.UtcNow.ToString("yyyyMMdd");

        if (serverUsedPages.HasValue)
        {
            if (serverUsedPages.Value == 0)
            {
                TrialTracker.SetRecordedPages(quotaKey, 0);
                TrialTracker.SetRecordedPages(baseKey, 0);
                TrialTracker.SetRecordedPages($"{baseKey}:DAY:{today}", 0);
                if (info.IsTrial)
                {
                    TrialTracker.SetRecordedPages("TRIAL-LOCAL", 0);
                    TrialTracker.SetRecordedPages($"TRIAL-LOCAL:DAY:{today}", 0);
                }
                info.DeviceUsedPages = 0;
                info.UsedPages = 0;
            }
            else
            {
                TrialTracker.SyncServerPages(quotaKey, serverUsedPages.Value);
                // UsedPages is raised to the server's count but never lowered. DeviceUsedPages is
                // left to the next tracker sync.
                info.UsedPages = Math.Max(info.UsedPages, serverUsedPages.Value);
            }
        }

        if (hasMaxPages)
        {
            info.MaxPages = serverMaxPages;
        }

        try
        {
            var updatedJson = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
            // The file is rewritten, then the cache is cleared and listeners are notified. A
            // failed write is only logged, and the tracker changes above remain.
            WriteLicenseAtomically(updatedJson);
            InvalidateCache();
            LicenseChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Không thể lưu đồng bộ hạn mức trang từ máy chủ: {Message}", ex.Message);
        }
    }
}
