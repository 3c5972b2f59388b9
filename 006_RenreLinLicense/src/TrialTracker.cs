/*
 * Keeps one trial record per Windows user and machine fingerprint: activation date, trial length,
 * page cap, and pages scanned per key. Every public method takes _syncLock, loads the record,
 * changes it, recomputes the V3 checksum and saves it. Saving serializes the record to JSON and
 * encrypts it with DPAPI for the current user, using entropy built from the fingerprint. It then
 * writes a registry value and a hidden file. Loading tries the registry first, then the file, and
 * keeps the first copy whose fingerprint and checksum match. After ResetTrialForTesting runs, the
 * same paths read and write an in-memory record instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.IO;
using RenreLin.Shared;

namespace RenreLin.License;

/// <summary>
/// Quản lý file trial record bảo mật.
/// Lưu vào Registry và File, mã hóa DPAPI & SHA-256.
/// </summary>
public static class TrialTracker
{
    /// <summary>Giới hạn scan mặc định.</summary>
    public const int DefaultTrialMaxPages = 150;

    /// <summary>
    /// Guards every load-modify-save sequence. A C# lock is reentrant on one thread, so
    /// SyncServerPages can call GetRecordedPages and SetRecordedPages while it already holds this
    /// lock.
    /// </summary>
    private static readonly object _syncLock = new();

    private const string RegistrySubKey = @"Software\RenreLin\Security";
    private const string RegistryValueName = "TrialRecord";
    private const string TrialFileName = ".trial.dat";

    /// <summary>
    /// Serialized as JSON into both stores. Checksum is computed over the other fields, so any
    /// field change must be followed by recomputing it before saving, or the next load rejects the
    /// record.
    /// </summary>
    private class TrialRecord
    {
        public string MachineId { get; set; } = string.Empty;
        public DateTime ActivatedAt { get; set; }
        /// <summary>
        /// This default applies only when the JSON omits the value. CreateEmptyRecord sets 0, and
        /// readers fall back to 7 whenever it is not positive.
        /// </summary>
        public int TrialDays { get; set; } = 7;
        public int UsedPages { get; set; }
        public int MaxPages { get; set; } = DefaultTrialMaxPages;
        /// <summary>
        /// Latest UTC time seen by a write, and it only moves forward. A current time more than
        /// five minutes before it is treated as a backward clock change.
        /// </summary>
        public DateTime LastCheckedUtc { get; set; }

        /// <summary>Số trang đã dùng theo từng trial serial (key = serial normalized, value = số trang).</summary>
        public Dictionary<string, int> LicensePageCounts { get; set; } = new();

        /// <summary>
        /// Base64 SHA-256 over the other fields. ValidateRecord accepts it if it matches the V3, V2
        /// or V1 form.
        /// </summary>
        public string Checksum { get; set; } = string.Empty;
    }

    /// <summary>Khóa mặc định khi chưa có Trial Serial.</summary>
    private const string DefaultTrialKey = "TRIAL-LOCAL";

    /// <summary>
    /// Null or blank keys map to TRIAL-LOCAL, and other keys are trimmed and upper-cased, so "
    /// trial-local " and TRIAL-LOCAL share one counter. An already normalized key passes through
    /// unchanged.
    /// </summary>
    private static string NormalizeKey(string? key) =>
        string.IsNullOrWhiteSpace(key) ? DefaultTrialKey : key.Trim().ToUpperInvariant();

    // ─── Cơ chế lưu trữ thay thế cho môi trường Test (Độc lập hoàn toàn với máy) ───

    private static bool _useIsolatedTestStore;
    /// <summary>
    /// Used instead of the registry and the file once _useIsolatedTestStore is set. Null means
    /// there is no record.
    /// </summary>
    private static TrialRecord? _isolatedTestRecord;

    /// <summary>
    /// Binds the DPAPI encryption to the machine id. Data saved under one id fails to decrypt when
    /// loaded with another, and LoadTrialRecord then reports no record.
    /// </summary>
    private static byte[] GetEntropy(string machineId)
    {
        return Encoding.UTF8.GetBytes("RenreLin-Trial-Protection-Key-" + machineId);
    }

    /// <summary>
    /// Creates the license folder on every call, including reads, so the later File calls never
    /// meet a missing directory.
    /// </summary>
    private static string GetTrialFilePath()
    {
        var dir = AppPaths.LicenseRoot;
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, TrialFileName);
    }

    /// <summary>Kiểm tra máy này đã được cấp quyền dùng thử lần nào chưa (Tồn tại bất kỳ Trial Record nào).</summary>
    public static bool HasTrialBeenUsed()
    {
        lock (_syncLock)
        {
            var record = LoadTrialRecord();
            // A record whose ActivatedAt is MinValue does not count as a used trial.
            // CreateEmptyRecord makes such a record when pages are recorded before any activation.
            return record != null && record.ActivatedAt > DateTime.MinValue;
        }
    }

    /// <summary>Thời điểm kích hoạt Trial mới nhất.</summary>
    public static DateTime? GetTrialActivationDate()
    {
        lock (_syncLock)
        {
            var record = LoadTrialRecord();
            return record != null && record.ActivatedAt > DateTime.MinValue ? record.ActivatedAt : null;
        }
    }

    public static int GetTrialDays()
    {
        lock (_syncLock)
        {
            var record = LoadTrialRecord();
            // Falls back to 7 days when no activated record exists or its TrialDays is zero or
            // negative.
            return record != null && record.ActivatedAt > DateTime.MinValue && record.TrialDays > 0 ? record.TrialDays : 7;
        }
    }

    /// <summary>Trần scan Trial.</summary>
    public static int GetTrialMaxPages()
    {
        lock (_syncLock)
        {
            var record = LoadTrialRecord();
            // Unlike the day count, the cap is read even from a record that was never activated.
            return record is { MaxPages: > 0 } ? record.MaxPages : DefaultTrialMaxPages;
        }
    }

    public static int GetRecordedPages(string? key = DefaultTrialKey)
    {
        lock (_syncLock)
        {
            var record = LoadTrialRecord();
            return GetRecordedPagesUnsafe(NormalizeKey(key), record);
        }
    }

    /// <summary>
    /// Expects the caller to hold _syncLock and to have loaded the record already. Returns 0 when
    /// there is no record and a blocking count when the clock has moved back. Otherwise it returns
    /// the stored count for the key, with the two key-specific rules below.
    /// </summary>
    private static int GetRecordedPagesUnsafe(string normKey, TrialRecord? record)
    {
        if (record == null) return 0;

        // Anti-Bypass: A manipulated clock (set backwards by more than 5 minutes) triggers an absolute block.
        var now = DateTime.UtcNow;
        if (record.LastCheckedUtc > DateTime.MinValue && now < record.LastCheckedUtc.AddMinutes(-5))
        {
            // Half of int.MaxValue is above any page cap and still leaves room for a caller to add
            // to it without overflowing.
            return int.MaxValue / 2; // Hard block
        }

        int localPages = 0;
        if (record.LicensePageCounts != null && record.LicensePageCounts.TryGetValue(normKey, out var p))
        {
            // Negative stored values count as 0.
            localPages = Math.Max(0, p);
        }

        // Legacy serial / default: khớp UsedPages cũ
        if (normKey == DefaultTrialKey)
            localPages = Math.Max(localPages, Math.Max(0, record.UsedPages));
        // Trial theo ngày: cộng dồn các key cũ (DefaultTrialKey + nhiều slot :DAY: sau nhiều lần Trial-Reset) vẫn giữ giới hạn toàn kỳ
        else if (normKey.StartsWith($"{DefaultTrialKey}:DAY:", StringComparison.Ordinal) &&
                 record.LicensePageCounts != null)
        {
            // Example: TrialDays 7 and MaxPages 150 give a period limit of 1050. Once all day-slot
            // counts together reach 1050, the result is raised to at least 150, even for a fresh
            // day slot.
            var sumDayKeys = record.LicensePageCounts
                .Where(kv => kv.Key.StartsWith($"{DefaultTrialKey}:DAY:", StringComparison.Ordinal))
                .Sum(kv => Math.Max(0, kv.Value));
            var trialDays = record.TrialDays > 0 ? record.TrialDays : 7;
            var maxPg = record.MaxPages > 0 ? record.MaxPages : DefaultTrialMaxPages;
            if (sumDayKeys >= trialDays * maxPg)
                return Math.Max(localPages, maxPg);
        }

        return localPages;
    }

    /// <summary>Thêm số trang đã scan (Atomic: Load + Modify + Checksum + Save) và trả về tổng số trang mới.</summary>
    public static int RecordScannedPages(string? key, int delta = 1)
    {
        lock (_syncLock)
        {
            var normKey = NormalizeKey(key);
            var record = LoadTrialRecord();
            // A zero or negative delta only reads: nothing is saved, and LastCheckedUtc is not
            // advanced.
            if (delta <= 0) return GetRecordedPagesUnsafe(normKey, record);

            // Recording before any activation creates a record with ActivatedAt at MinValue, so
            // HasTrialBeenUsed stays false.
            record ??= CreateEmptyRecord();
            var now = DateTime.UtcNow;

            // Anti-Bypass: Prevent further scanning if the clock was set backwards by > 5 minutes
            if (record.LastCheckedUtc > DateTime.MinValue && now < record.LastCheckedUtc.AddMinutes(-5))
            {
                return int.MaxValue / 2;
            }

            // Only moves forward. A clock running up to five minutes behind passes the check above
            // but keeps the older value here.
            if (now > record.LastCheckedUtc)
                record.LastCheckedUtc = now;

            record.LicensePageCounts ??= new Dictionary<string, int>();

            // The day-slot period sum plays no part here. Only the default key also takes
            // UsedPages into account. Example: with key null, a stored TRIAL-LOCAL of 35,
            // UsedPages 40 and delta 3, the result is 43.
            int current = record.LicensePageCounts.TryGetValue(normKey, out var val) ? Math.Max(0, val) : 0;
            if (normKey == DefaultTrialKey)
                current = Math.Max(current, Math.Max(0, record.UsedPages));

            int next = current + delta;
            record.LicensePageCounts[normKey] = next;

            // Default and day-slot counts are mirrored into UsedPages and TRIAL-LOCAL, so
            // RecordTrialActivation resumes from this count. Other keys keep only their own entry.
            if (normKey == DefaultTrialKey || normKey.StartsWith($"{DefaultTrialKey}:DAY:", StringComparison.Ordinal))
            {
                record.UsedPages = next;
                record.LicensePageCounts[DefaultTrialKey] = next;
            }

            // Must run after every field change, because LastCheckedUtc and the counts are part of
            // the V3 hash.
            record.Checksum = ComputeChecksumV3(record);
            SaveTrialRecord(record);

            return next;
        }
    }

    /// <summary>Ghi đè tổng số trang của một license cụ thể.</summary>
    public static void SetRecordedPages(string? key, int pages)
    {
        // Overwrites rather than adds, storing negative pages as 0. No backward-clock check is
        // made here before writing.
        lock (_syncLock)
        {
            var normKey = NormalizeKey(key);
            int sanitized = Math.Max(0, pages);
            var record = LoadTrialRecord();
            record ??= CreateEmptyRecord();

            var now = DateTime.UtcNow;
            if (now > record.LastCheckedUtc)
                record.LastCheckedUtc = now;

            record.LicensePageCounts ??= new Dictionary<string, int>();
            record.LicensePageCounts[normKey] = sanitized;

            // Same mirroring as in RecordScannedPages.
            if (normKey == DefaultTrialKey || normKey.StartsWith($"{DefaultTrialKey}:DAY:", StringComparison.Ordinal))
            {
                record.UsedPages = sanitized;
                record.LicensePageCounts[DefaultTrialKey] = sanitized;
            }

            record.Checksum = ComputeChecksumV3(record);
            SaveTrialRecord(record);
        }
    }

    /// <summary>
    /// Đồng bộ tổng trang đã dùng từ server vào TrialRecord cục bộ.
    /// </summary>
    public static int SyncServerPages(string? key, int serverUsedPages)
    {
        // Merges by keeping the larger of the local and server counts, except that a server count
        // of 0 or less resets the local count to 0. Example: local 30 with server 45 stores 45,
        // and local 60 with server 45 keeps 60.
        lock (_syncLock)
        {
            var normKey = NormalizeKey(key);
            if (serverUsedPages <= 0)
            {
                SetRecordedPages(normKey, 0);
                return 0;
            }

            int current = GetRecordedPages(normKey);
            int merged = Math.Max(current, serverUsedPages);
            SetRecordedPages(normKey, merged);
            return merged;
        }
    }

    /// <summary>Cấu hình môi trường test cô lập hoàn toàn (Không đụng tới máy).</summary>
    public static void ResetTrialForTesting()
    {
        // Switches the whole class to the in-memory record for the rest of the process, and no
        // method here turns it back off. That record must still pass ValidateRecord, so it needs
        // the current fingerprint and a matching checksum.
        lock (_syncLock)
        {
            _useIsolatedTestStore = true;
            _isolatedTestRecord = null;
        }
    }

    /// <summary>
    /// Replaces the stored record but carries its page counts forward, so activating again does not
    /// restart counting. days is stored as given, while a non-positive maxPages becomes the
    /// default.
    /// </summary>
    public static void RecordTrialActivation(DateTime activationDate, int days = 7, int maxPages = DefaultTrialMaxPages)
    {
        lock (_syncLock)
        {
            var currentMachineId = MachineFingerprint.GetFingerprint();
            var existing = LoadTrialRecord();
            var counts = existing?.LicensePageCounts ?? new Dictionary<string, int>();

            // The day-slot key is TRIAL-LOCAL:DAY: followed by the activation date as yyyyMMdd,
            // which gives one counter per activation day.
            var daySlotKey = $"{DefaultTrialKey}:DAY:{activationDate:yyyyMMdd}";
            var pages = existing?.UsedPages ?? 0;
            // Resume đúng scan đang dở của ngày mới (nếu có).
            if (counts.TryGetValue(daySlotKey, out var currentDayPages))
                pages = Math.Max(pages, currentDayPages);
            else if (counts.TryGetValue(DefaultTrialKey, out var legacyPages))
                pages = Math.Max(pages, legacyPages);

            // The default key, the day slot and UsedPages all start from the resumed count. For
            // example, UsedPages 40 and an existing slot holding 55 give 55 for all three.
            counts[DefaultTrialKey] = pages;
            counts[daySlotKey] = pages;

            int sanitizedMaxPages = maxPages > 0 ? maxPages : DefaultTrialMaxPages;
            // Takes the later of the stored LastCheckedUtc and the activation date, so activating
            // cannot move the backward-clock reference into the past.
            var nowUtc = existing != null && existing.LastCheckedUtc > activationDate ? existing.LastCheckedUtc : activationDate;
            var newRecord = new TrialRecord
            {
                MachineId = currentMachineId,
                ActivatedAt = activationDate,
                TrialDays = days,
                UsedPages = pages,
                MaxPages = sanitizedMaxPages,
                LastCheckedUtc = nowUtc,
                LicensePageCounts = counts
            };
            newRecord.Checksum = ComputeChecksumV3(newRecord);
            SaveTrialRecord(newRecord);
        }
    }

    /// <summary>
    /// Builds a record for a machine with no trial yet: not activated, zero days and pages, and the
    /// default cap. Callers recompute the checksum after their own changes.
    /// </summary>
    private static TrialRecord CreateEmptyRecord()
    {
        var currentMachineId = MachineFingerprint.GetFingerprint();
        var newRecord = new TrialRecord
        {
            MachineId = currentMachineId,
            ActivatedAt = DateTime.MinValue,
            TrialDays = 0,
            UsedPages = 0,
            MaxPages = DefaultTrialMaxPages,
            LastCheckedUtc = DateTime.UtcNow,
            LicensePageCounts = new Dictionary<string, int>()
        };
        newRecord.Checksum = ComputeChecksumV3(newRecord);
        return newRecord;
    }

    private static void SaveTrialRecord(TrialRecord record)
    {
        // In test mode only the in-memory reference is replaced, and nothing reaches the registry
        // or the disk.
        if (_useIsolatedTestStore)
        {
            _isolatedTestRecord = record;
            return;
        }

        // Uses the stored machine id for the entropy when present, which matches what
        // LoadTrialRecord computes while the fingerprint stays the same.
        var machineId = !string.IsNullOrWhiteSpace(record.MachineId) ? record.MachineId : MachineFingerprint.GetFingerprint();
        var json = JsonSerializer.Serialize(record);
        var jsonBytes = Encoding.UTF8.GetBytes(json);
        var entropy = GetEntropy(machineId);
        // CurrentUser scope means only the same Windows user can decrypt. The registry gets base64
        // text, and the file gets the raw encrypted bytes.
        var protectedData = ProtectedData.Protect(jsonBytes, entropy, DataProtectionScope.CurrentUser);
        var base64 = Convert.ToBase64String(protectedData);

        // Ghi Registry
        try
        {
            // Each store is written in its own try block with errors discarded, so a failure in
            // one still leaves the other updated.
            using var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey, writable: true);
            key.SetValue(RegistryValueName, base64, RegistryValueKind.String);
        }
        catch { }

        // Ghi file giấu
        try
        {
            var filePath = GetTrialFilePath();
            if (File.Exists(filePath))
            {
                // Hidden is cleared first because File.WriteAllBytes throws
                // UnauthorizedAccessException when it overwrites a hidden file. The attribute is
                // set again after the write.
                try
                {
                    var fileInfo = new FileInfo(filePath);
                    fileInfo.Attributes &= ~FileAttributes.Hidden;
                }
                catch { }
            }

            File.WriteAllBytes(filePath, protectedData);

            var fileInfo2 = new FileInfo(filePath);
            if (fileInfo2.Exists)
                fileInfo2.Attributes |= FileAttributes.Hidden;
        }
        catch { }
    }

    private static TrialRecord? LoadTrialRecord()
    {
        var currentMachineId = MachineFingerprint.GetFingerprint();

        // The test record goes through the same validation as stored copies.
        if (_useIsolatedTestStore)
        {
            if (_isolatedTestRecord == null || !ValidateRecord(_isolatedTestRecord, currentMachineId)) return null;
            return _isolatedTestRecord;
        }

        var entropy = GetEntropy(currentMachineId);

        // Thử Registry
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey);
            var base64 = key?.GetValue(RegistryValueName) as string;
            if (!string.IsNullOrWhiteSpace(base64))
            {
                var protectedData = Convert.FromBase64String(base64);
                var jsonBytes = ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(jsonBytes);
                var record = JsonSerializer.Deserialize<TrialRecord>(json);
                // Any exception (missing key, bad base64, failed decryption or bad JSON) or a
                // failed validation falls through to the file copy.
                if (record != null && ValidateRecord(record, currentMachineId)) return record;
            }
        }
        catch { }

        // Thử file giấu
        try
        {
            var filePath = GetTrialFilePath();
            if (File.Exists(filePath))
            {
                var protectedData = File.ReadAllBytes(filePath);
                var jsonBytes = ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(jsonBytes);
                var record = JsonSerializer.Deserialize<TrialRecord>(json);
                if (record != null && ValidateRecord(record, currentMachineId)) return record;
            }
        }
        catch { }

        // Null when neither store holds a record that decrypts and validates for the current
        // fingerprint.
        return null;
    }

    /// <summary>
    /// Compares the machine id case-insensitively. It fills in MaxPages and LicensePageCounts
    /// before hashing, so the checksum is checked against those filled values and callers receive a
    /// usable record.
    /// </summary>
    private static bool ValidateRecord(TrialRecord record, string currentMachineId)
    {
        if (!string.Equals(record.MachineId, currentMachineId, StringComparison.OrdinalIgnoreCase))
            return false;

        if (record.MaxPages <= 0)
            record.MaxPages = DefaultTrialMaxPages;

        record.LicensePageCounts ??= new Dictionary<string, int>();

        var expectedChecksumV3 = ComputeChecksumV3(record);
        if (string.Equals(record.Checksum, expectedChecksumV3, StringComparison.Ordinal)) return true;

        // Older checksum forms are also accepted: V2 leaves out LastCheckedUtc, and V1 covers only
        // machine id, activation date and days. The next save rewrites the checksum in V3 form.
        var expectedChecksumV2 = ComputeChecksumV2(record);
        if (string.Equals(record.Checksum, expectedChecksumV2, StringComparison.Ordinal)) return true;

        var expectedChecksumV1 = ComputeChecksum(record.MachineId, record.ActivatedAt, record.TrialDays);
        return string.Equals(record.Checksum, expectedChecksumV1, StringComparison.Ordinal);
    }

    /// <summary>
    /// The date uses the round-trip o format, so the hash depends on the full tick value and on the
    /// DateTime kind.
    /// </summary>
    private static string ComputeChecksum(string machineId, DateTime date, int days)
    {
        var raw = $"{machineId}|{date:o}|{days}|RenreLin-Salt-Security";
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    private static string ComputeChecksumV2(TrialRecord record)
    {
        // Counts are sorted by ordinal key so dictionary order cannot change the hash. For
        // example, {B=2, A=5} becomes A=5;B=2, and an empty or null map gives an empty segment.
        var countsPart = record.LicensePageCounts != null && record.LicensePageCounts.Count > 0
            ? string.Join(";", record.LicensePageCounts.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key}={kv.Value}"))
            : string.Empty;

        var raw = $"{record.MachineId}|{record.ActivatedAt:o}|{record.TrialDays}|{record.UsedPages}|{record.MaxPages}|{countsPart}|RenreLin-Salt-Security-V2";
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Same layout as V2, with LastCheckedUtc inserted before the counts and a different trailing
    /// salt. Every save path in this class writes this form.
    /// </summary>
    private static string ComputeChecksumV3(TrialRecord record)
    {
        var countsPart = record.LicensePageCounts != null && record.LicensePageCounts.Count > 0
            ? string.Join(";", record.LicensePageCounts.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key}={kv.Value}"))
            : string.Empty;

        // Bao gồm LastCheckedUtc trong khối mã hóa chống giả mạo giờ (V3)
        var raw = $"{record.MachineId}|{record.ActivatedAt:o}|{record.TrialDays}|{record.UsedPages}|{record.MaxPages}|{record.LastCheckedUtc:o}|{countsPart}|RenreLin-Salt-Security-V3";
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
