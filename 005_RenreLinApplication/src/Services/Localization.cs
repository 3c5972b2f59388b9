/*
 * Keeps the selected UI language in _sharedLanguage and turns translation keys into text for it.
 * Setting CurrentLanguage normalizes the code against _supportedLanguages, applies it as the
 * process and thread culture, and writes it to a JSON settings file. It then raises a static
 * event, which every constructed instance relays as PropertyChanged and LanguageChanged so that
 * indexer bindings refresh. Lookups fall back from the current language to DefaultLanguage, then
 * EnglishLanguage, then the key itself. Language packs can be registered in code or loaded from
 * JSON strings, files or locale folders, and they merge into the static Dictionaries. A template
 * in the loader's nested format can be exported from the default language's entries, and all shown
 * access to Dictionaries and _supportedLanguages takes SyncLock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using RenreLin.Domain.Enums;
using RenreLin.Shared;

namespace RenreLin.Application.Services;

/// <summary>
/// Dịch vụ Bản địa hóa (Localization).
/// - Sử dụng lock an toàn trên _sharedLanguage và GetString để đảm bảo Thread-Safety.
/// </summary>
public partial class LocalizationService : INotifyPropertyChanged
{
    public string CurrentLanguage
    {
        get => _sharedLanguage;
        set
        {
            // Normalization runs before the lock and before the comparison, so a differently cased
            // or partial code that maps to the current language is a no-op.
            var normalized = NormalizeLanguageCode(value);
            bool shouldNotify = false;
            // Only the compare-and-assign runs under the lock; the culture change, file write and
            // events run after it is released, so handlers and disk I/O do not hold SyncLock.
            lock (SyncLock)
            {
                if (_sharedLanguage != normalized)
                {
                    _sharedLanguage = normalized;
                    shouldNotify = true;
                }
            }

            if (shouldNotify)
            {
                ApplyCulture(normalized);
                SaveLanguagePreference(normalized);
                // The static event has a null sender and reaches every instance subscribed in the
                // constructor, and each re-raises its own notifications; when the value is
                // unchanged, nothing is applied, saved or raised.
                SharedLanguageChanged?.Invoke(null, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// This is a prefix test in any case, so any code starting with vi counts; GetEnumText and
    /// BuildDocsUrl branch on these two flags.
    /// </summary>
    public bool IsVietnamese => CurrentLanguage.StartsWith("vi", StringComparison.OrdinalIgnoreCase);

    public bool IsEnglish => CurrentLanguage.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LanguageChanged;
    private static event EventHandler? SharedLanguageChanged;

    public LocalizationService()
    {
        // Only the first instance constructed is kept in _instance, and RegisterLanguage notifies
        // that instance directly.
        if (_instance == null)
        {
            _instance = this;
        }

        // The saved preference is normalized and applied as culture but not saved back, so an
        // unsupported saved code stays in the file. NormalizeLanguageCode takes SyncLock again on
        // the same thread, which lock allows because it is re-entrant.
        lock (SyncLock)
        {
            _sharedLanguage = NormalizeLanguageCode(LoadLanguagePreference());
            ApplyCulture(_sharedLanguage);
        }
        // Each instance subscribes to the static event, so one language change fans out to all of
        // them.
        SharedLanguageChanged += (_, _) => NotifyLanguageChanged();
    }

    public void SetLanguage(string langCode)
    {
        CurrentLanguage = langCode;
    }

    private void NotifyLanguageChanged()
    {
        // A null property name tells binding clients that every property changed, and Item[]
        // refreshes bindings made through the string indexer; the named properties follow for
        // listeners that filter by name.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguageInfo)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SupportedLanguages)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVietnamese)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnglish)));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string NormalizeLanguageCode(string langCode)
    {
        // Null, empty or whitespace input maps straight to DefaultLanguage.
        if (string.IsNullOrWhiteSpace(langCode))
        {
            return DefaultLanguage;
        }

        var trimmed = langCode.Trim();
        lock (SyncLock)
        {
            // A case-insensitive exact match returns the list's own spelling; for example, EN-us
            // becomes en-US if that entry exists.
            var exact = _supportedLanguages.FirstOrDefault(l => string.Equals(l.Code, trimmed, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact.Code;
            }

            // The first partial match in list order wins: either a supported code that begins with
            // the input (en finds en-US) or an input that begins with a supported code's part
            // before the dash (en-GB also finds en-US). Anything unmatched falls through to
            // DefaultLanguage.
            var partial = _supportedLanguages.FirstOrDefault(l =>
                l.Code.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith(l.Code.Split('-')[0], StringComparison.OrdinalIgnoreCase));
            if (partial != null)
            {
                return partial.Code;
            }
        }

        return DefaultLanguage;
    }

    /// <summary>
    /// Áp dụng ngôn ngữ và định dạng khu vực cho toàn bộ Thread hiện tại và mặc định của tiến trình.
    /// </summary>
    private static void ApplyCulture(string langCode)
    {
        try
        {
            // A culture built with the constructor is writable, so its date and time patterns can
            // be overridden below; an unknown name throws, the exception is swallowed, and the
            // previous culture stays in place.
            var culture = new CultureInfo(langCode);
            // Only the exact DefaultLanguage string gets day-first dates and 24-hour times, and
            // both date patterns are set to the same short form.
            if (langCode == DefaultLanguage)
            {
                culture.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
                culture.DateTimeFormat.LongDatePattern = "dd/MM/yyyy";
                culture.DateTimeFormat.ShortTimePattern = "HH:mm";
                culture.DateTimeFormat.LongTimePattern = "HH:mm:ss";
            }

            // Both the process-wide defaults and the calling thread are set, covering formatting
            // (CurrentCulture) as well as resource lookup (CurrentUICulture).
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch
        {
            // Bỏ qua nếu mã ngôn ngữ không hợp lệ
        }
    }

    private static string GetSettingsFilePath()
    {
        // The settings file may hold keys other than Language, and SaveLanguagePreference keeps
        // them.
        return Path.Combine(AppPaths.DataRoot, "user_settings.json");
    }

    /// <summary>
    /// Returns the raw saved string without normalizing it. A missing file, a missing or blank
    /// Language property, a non-string value or malformed JSON all yield DefaultLanguage.
    /// </summary>
    public static string LoadLanguagePreference()
    {
        try
        {
            var settingsFile = GetSettingsFilePath();
            if (File.Exists(settingsFile))
            {
                var json = File.ReadAllText(settingsFile!);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("Language", out var lang))
                {
                    var savedLang = lang.GetString();
                    if (!string.IsNullOrWhiteSpace(savedLang))
                    {
                        return savedLang;
                    }
                }
            }
        }
        catch { /* Bỏ qua lỗi đọc settings */ }
        return DefaultLanguage;
    }

    /// <summary>
    /// Errors at any step are swallowed, so a failed write leaves the preference unsaved without
    /// telling the caller.
    /// </summary>
    public static void SaveLanguagePreference(string langCode)
    {
        try
        {
            var settingsFile = GetSettingsFilePath();
            var dir = Path.GetDirectoryName(settingsFile);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            Dictionary<string, object?> settings = [];
            if (File.Exists(settingsFile))
            {
                try
                {
                    var existingJson = File.ReadAllText(settingsFile!);
                    // Existing values are read back as JsonElement and written out unchanged, so
                    // only Language is replaced; if the file cannot be parsed, it is rewritten
                    // with Language alone.
                    var existingSettings = JsonSerializer.Deserialize<Dictionary<string, object?>>(existingJson);
                    if (existingSettings != null)
                    {
                        settings = existingSettings;
                    }
                }
                catch { }
            }

            settings["Language"] = langCode;
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(settingsFile!, json);
        }
        catch { /* Bỏ qua lỗi ghi settings */ }
    }

    private class LocalUserSettings
    {
        public string? Language { get; set; }
        public string? ThemeMode { get; set; }
        public string? LastDatabasePath { get; set; }
    }

    public string this[string key]
    {
        // The indexer reads through GetString, and its setter discards any assigned value.
        get => GetString(key);
        set { }
    }

    public string BuildDocsUrl(string relativePath)
    {
        // Null counts as empty and surrounding slashes are trimmed, so /guide/ and guide give the
        // same address. Vietnamese gets no language segment, every other language gets en/, and an
        // empty path returns the site root.
        var normalized = (relativePath ?? string.Empty).Trim('/');
        var languageSegment = IsVietnamese ? string.Empty : "en/";

        return string.IsNullOrEmpty(normalized)
            ? $"https://docs.product.example/{languageSegment}"
            : $"https://docs.product.example/{languageSegment}docs/{normalized}/";
    }

    public string GetString(string key)
    {
        // A null or empty key returns an empty string rather than the key.
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        lock (SyncLock)
        {
            // The lookup order is current language, then DefaultLanguage, then EnglishLanguage,
            // and at every step an empty or whitespace entry counts as missing. For example, a key
            // present only in the English dictionary still shows in English while a third language
            // is selected.
            if (Dictionaries.TryGetValue(_sharedLanguage, out var dict) && dict.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val))
            {
                return val;
            }

            // 2. Nếu không dịch, thử dùng Tiếng Việt (Ngôn ngữ gốc mặc định)
            if (!string.Equals(_sharedLanguage, DefaultLanguage, StringComparison.OrdinalIgnoreCase) &&
                Dictionaries.TryGetValue(DefaultLanguage, out var viDict) &&
                viDict.TryGetValue(key, out var viVal) &&
                !string.IsNullOrWhiteSpace(viVal))
            {
                return viVal;
            }

            // 3. Nếu vẫn không có, thử dùng Tiếng Anh
            if (!string.Equals(_sharedLanguage, EnglishLanguage, StringComparison.OrdinalIgnoreCase) &&
                Dictionaries.TryGetValue(EnglishLanguage, out var enDict) &&
                enDict.TryGetValue(key, out var enVal) &&
                !string.IsNullOrWhiteSpace(enVal))
            {
                return enVal;
            }
        }

        // When no dictionary has usable text, the key itself is shown, so a missing translation
        // appears as its key rather than as blank text.
        return key;
    }

    /// <summary>
    /// Kiểm tra sự hiện diện của từ khóa bản dịch.
    /// </summary>
    public bool HasTranslation(string key, bool checkFallbacks = false)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        lock (SyncLock)
        {
            // Without checkFallbacks only the current language counts. With it, the same
            // dictionaries GetString falls back to are checked, so true means GetString returns
            // translated text rather than the key.
            if (Dictionaries.TryGetValue(_sharedLanguage, out var dict) && dict.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val))
            {
                return true;
            }

            if (checkFallbacks)
            {
                if (Dictionaries.TryGetValue(DefaultLanguage, out var viDict) && viDict.TryGetValue(key, out var viVal) && !string.IsNullOrWhiteSpace(viVal))
                {
                    return true;
                }
                if (Dictionaries.TryGetValue(EnglishLanguage, out var enDict) && enDict.TryGetValue(key, out var enVal) && !string.IsNullOrWhiteSpace(enVal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public string Format(string key, params object[] args)
    {
        // A key without a translation becomes its own format string.
        var format = GetString(key);
        try
        {
            // string.Format throws on a malformed placeholder or an index beyond args, and then
            // the unformatted text is returned: "{0} of {1}" with args (3) yields "{0} of {1}",
            // while with (3, 10) it yields "3 of 10".
            return string.Format(format, args);
        }
        catch
        {
            return format;
        }
    }

    /// <summary>
    /// Lấy chuỗi dịch của một Enum: ưu tiên khóa "Enum.&lt;TypeName&gt;.&lt;Value&gt;" trong từ điển,
    /// sau đó dùng bảng dịch sẵn cho các trạng thái của Domain.
    /// </summary>
    public string GetEnumText(object? value)
    {
        // Null gives an empty string, and non-enum values go straight to ToString at the end.
        if (value == null)
        {
            return string.Empty;
        }

        var type = value.GetType();

        // 1. Phương án sử dụng đa kiểu tổng quát (generic Enum.<TypeName>.<Value>)
        if (type.IsEnum)
        {
            var val = value.ToString();
            if (!string.IsNullOrEmpty(val))
            {
                // ProjectStatus.Draft gives the key Enum.ProjectStatus.Draft; only the type's
                // short Name is used, so same-named enums in different namespaces share keys.
                var key = "Enum." + type.Name + "." + val;
                // Checking with fallbacks first stops GetString from returning the bare key, which
                // would otherwise bypass the built-in tables below.
                if (HasTranslation(key, true))
                {
                    return GetString(key);
                }
            }
        }

        // 2. Phương án sử dụng bảng dịch riêng cho từng kiểu trạng thái
        var isEn = IsEnglish;

        // The built-in tables have only two sides: English when the code starts with en, and
        // Vietnamese for every other language, including packs registered at runtime. A value
        // outside a table falls back to its enum name.
        if (value is Domain.Enums.ProjectStatus ps)
        {
            return isEn ? ps switch
            {
                Domain.Enums.ProjectStatus.Draft => "Draft",
                Domain.Enums.ProjectStatus.Active => "Active",
                Domain.Enums.ProjectStatus.Paused => "Paused",
                Domain.Enums.ProjectStatus.Completed => "Completed",
                Domain.Enums.ProjectStatus.Archived => "Archived",
                _ => ps.ToString()
            } : ps switch
            {
                Domain.Enums.ProjectStatus.Draft => "Nháp",
                Domain.Enums.ProjectStatus.Active => "Hoạt động",
                Domain.Enums.ProjectStatus.Paused => "Tạm dừng",
                Domain.Enums.ProjectStatus.Completed => "Hoàn thành",
                Domain.Enums.ProjectStatus.Archived => "Lưu trữ",
                _ => ps.ToString()
            };
        }
        if (value is Domain.Enums.BatchStatus bs)
        {
            return isEn ? bs switch
            {
                Domain.Enums.BatchStatus.New => "New",
                Domain.Enums.BatchStatus.Scanning => "Scanning",
                Domain.Enums.BatchStatus.Processing => "Processing",
                Domain.Enums.BatchStatus.OcrProcessing => "OCR Processing",
                Domain.Enums.BatchStatus.QcChecking => "QC Checking",
                Domain.Enums.BatchStatus.Approved => "Approved",
                Domain.Enums.BatchStatus.Exported => "Exported",
                Domain.Enums.BatchStatus.Completed => "Completed",
                _ => bs.ToString()
            } : bs switch
            {
                Domain.Enums.BatchStatus.New => "Mới tạo",
                Domain.Enums.BatchStatus.Scanning => "Đang quét",
                Domain.Enums.BatchStatus.Processing => "Đang xử lý",
                Domain.Enums.BatchStatus.OcrProcessing => "Đang OCR",
                Domain.Enums.BatchStatus.QcChecking => "Đang QC",
                Domain.Enums.BatchStatus.Approved => "Đã duyệt",
                Domain.Enums.BatchStatus.Exported => "Đã xuất",
                Domain.Enums.BatchStatus.Completed => "Hoàn thành",
                _ => bs.ToString()
            };
        }
        if (value is Domain.Enums.CaptureStatus cs)
        {
            return isEn ? cs switch
            {
                Domain.Enums.CaptureStatus.New => "New",
                Domain.Enums.CaptureStatus.Capturing => "Capturing",
                Domain.Enums.CaptureStatus.PendingQC => "Pending QC",
                Domain.Enums.CaptureStatus.Rejected => "Rejected",
                Domain.Enums.CaptureStatus.Approved => "Approved",
                _ => cs.ToString()
            } : cs switch
            {
                Domain.Enums.CaptureStatus.New => "Mới tạo",
                Domain.Enums.CaptureStatus.Capturing => "Đang quét/nhập",
                Domain.Enums.CaptureStatus.PendingQC => "Chờ duyệt",
                Domain.Enums.CaptureStatus.Rejected => "Từ chối",
                Domain.Enums.CaptureStatus.Approved => "Đã duyệt",
                _ => cs.ToString()
            };
        }
        if (value is Domain.Enums.ProcessingStatus ps2)
        {
            return isEn ? ps2 switch
            {
                Domain.Enums.ProcessingStatus.Unprocessed => "Unprocessed",
                Domain.Enums.ProcessingStatus.OcrPending => "Pending OCR",
                Domain.Enums.ProcessingStatus.OcrProcessing => "OCR Running",
                Domain.Enums.ProcessingStatus.OcrCompleted => "OCR Done",
                Domain.Enums.ProcessingStatus.OcrFailed => "OCR Failed",
                Domain.Enums.ProcessingStatus.Extracting => "Extracting",
                Domain.Enums.ProcessingStatus.Extracted => "Extracted",
                Domain.Enums.ProcessingStatus.PendingQC => "Pending QC",
                Domain.Enums.ProcessingStatus.QcRejected => "QC Rejected",
                Domain.Enums.ProcessingStatus.Completed => "Completed",
                _ => ps2.ToString()
            } : ps2 switch
            {
                Domain.Enums.ProcessingStatus.Unprocessed => "Chưa xử lý",
                Domain.Enums.ProcessingStatus.OcrPending => "Chờ OCR",
                Domain.Enums.ProcessingStatus.OcrProcessing => "Đang OCR",
                Domain.Enums.ProcessingStatus.OcrCompleted => "OCR xong",
                Domain.Enums.ProcessingStatus.OcrFailed => "OCR lỗi",
                Domain.Enums.ProcessingStatus.Extracting => "Đang trích xuất",
                Domain.Enums.ProcessingStatus.Extracted => "Đã bóc tách",
                Domain.Enums.ProcessingStatus.PendingQC => "Chờ duyệt",
                Domain.Enums.ProcessingStatus.QcRejected => "Từ chối QC",
                Domain.Enums.ProcessingStatus.Completed => "Hoàn tất",
                _ => ps2.ToString()
            };
        }
        if (value is Domain.Enums.OcrStatus os)
        {
            return isEn ? os switch
            {
                Domain.Enums.OcrStatus.NotOcrd => "Not OCR'd",
                Domain.Enums.OcrStatus.Pending => "Pending",
                Domain.Enums.OcrStatus.Processing => "Processing",
                Domain.Enums.OcrStatus.Completed => "Completed",
                Domain.Enums.OcrStatus.Failed => "OCR Error",
                _ => os.ToString()
            } : os switch
            {
                Domain.Enums.OcrStatus.NotOcrd => "Chưa OCR",
                Domain.Enums.OcrStatus.Pending => "Đang chờ",
                Domain.Enums.OcrStatus.Processing => "Đang xử lý",
                Domain.Enums.OcrStatus.Completed => "Hoàn thành",
                Domain.Enums.OcrStatus.Failed => "Lỗi OCR",
                _ => os.ToString()
            };
        }
        if (value is Domain.Enums.QcStatus qs)
        {
            return isEn ? qs switch
            {
                Domain.Enums.QcStatus.Pending => "Pending QC",
                Domain.Enums.QcStatus.NeedsReview => "Needs Review",
                Domain.Enums.QcStatus.Approved => "Approved",
                Domain.Enums.QcStatus.Rejected => "Rejected",
                _ => qs.ToString()
            } : qs switch
            {
                Domain.Enums.QcStatus.Pending => "Chờ duyệt",
                Domain.Enums.QcStatus.NeedsReview => "Cần xem xét",
                Domain.Enums.QcStatus.Approved => "Đã duyệt",
                Domain.Enums.QcStatus.Rejected => "Từ chối",
                _ => qs.ToString()
            };
        }
        if (value is Domain.Enums.RepositoryStatus rs)
        {
            return isEn ? rs switch
            {
                Domain.Enums.RepositoryStatus.Unpublished => "Unpublished",
                Domain.Enums.RepositoryStatus.Published => "Published",
                Domain.Enums.RepositoryStatus.Archived => "Archived",
                _ => rs.ToString()
            } : rs switch
            {
                Domain.Enums.RepositoryStatus.Unpublished => "Chưa lưu kho",
                Domain.Enums.RepositoryStatus.Published => "Đã lưu kho",
                Domain.Enums.RepositoryStatus.Archived => "Lưu trữ lâu dài",
                _ => rs.ToString()
            };
        }

        // 3. Trả về chuỗi gốc mặc định
        return value.ToString() ?? string.Empty;
    }

    // ====================================================================
    // Khả năng mở rộng đa ngôn ngữ (Dynamic Language Packs)
    // ====================================================================

    /// <summary>
    /// Đăng ký ngôn ngữ mới từ <see cref="LanguageInfo"/> cùng từ điển dịch thuật.
    /// Nếu mã ngôn ngữ đã tồn tại, cập nhật/ghi đè (tùy theo cờ <paramref name="overwrite"/>).
    /// </summary>
    public static bool RegisterLanguage(LanguageInfo language, IDictionary<string, string>? translations, bool overwrite = true)
    {
        // A null language or a blank code is rejected. The existing entry is found by the trimmed
        // code ignoring case, so " EN-us " replaces an en-US entry when overwrite is true.
        if (language == null || string.IsNullOrWhiteSpace(language.Code))
        {
            return false;
        }

        var code = language.Code.Trim();

        lock (SyncLock)
        {
            var existingIndex = _supportedLanguages.FindIndex(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                if (!overwrite)
                {
                    // With overwrite false, an existing language and its dictionary are left
                    // untouched and false is returned.
                    return false;
                }
                _supportedLanguages[existingIndex] = language;
            }
            else
            {
                _supportedLanguages.Add(language);
            }

            // Translations merge into any existing dictionary for the trimmed code: keys absent
            // from the new set keep their old text, and supplied keys take the new text. A new
            // dictionary compares keys ordinally, so keys are case-sensitive.
            if (!Dictionaries.TryGetValue(code, out var dict))
            {
                dict = new Dictionary<string, string>(StringComparer.Ordinal);
                Dictionaries[code] = dict;
            }

            if (translations != null)
            {
                foreach (var kv in translations)
                {
                    // Blank keys and null values are skipped; empty strings are stored, but
                    // GetString treats them as missing.
                    if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null)
                    {
                        dict[kv.Key] = kv.Value;
                    }
                }
            }
        }

        // Notification runs after the lock is released and reaches only the instance kept in
        // _instance; registering never changes the current language.
        _instance?.NotifyLanguageChanged();

        return true;
    }

    /// <summary>
    /// Nạp dữ liệu ngôn ngữ (JSON) từ chuỗi. Hỗ trợ cả định dạng có khối `translations`
    /// và định dạng phẳng (flat) kèm khối `_meta`.
    /// </summary>
    public static bool LoadLanguagePackFromJson(string json, string? defaultCode = null)
    {
        // Blank input, parse errors and a non-object root all return false instead of throwing.
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            // Trailing commas and comments are tolerated, so hand-edited pack files still parse.
            var options = new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            };

            using var doc = JsonDocument.Parse(json, options);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var code = string.Empty;
            var nativeName = string.Empty;
            var englishName = string.Empty;
            var flagIcon = string.Empty;
            var translations = new Dictionary<string, string>(StringComparer.Ordinal);

            // Format với từ khóa "translations"
            if (root.TryGetProperty("translations", out var trans) && trans.ValueKind == JsonValueKind.Object)
            {
                // A translations object selects the nested format, with metadata at the root
                // beside it and property names matched case-sensitively. A non-string code or name
                // throws, and the whole load then returns false.
                if (root.TryGetProperty("code", out var codeEl))
                {
                    code = codeEl.GetString() ?? string.Empty;
                }

                if (root.TryGetProperty("nativeName", out var nativeEl))
                {
                    nativeName = nativeEl.GetString() ?? string.Empty;
                }

                if (root.TryGetProperty("englishName", out var engEl))
                {
                    englishName = engEl.GetString() ?? string.Empty;
                }

                if (root.TryGetProperty("flagIcon", out var flagEl))
                {
                    flagIcon = flagEl.GetString() ?? string.Empty;
                }

                // Only string values are taken: numbers, nulls and nested objects are ignored, and
                // a repeated key keeps its last value.
                foreach (var prop in trans.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        translations[prop.Name] = prop.Value.GetString() ?? string.Empty;
                    }
                }
            }
            // Format cấu trúc phẳng có khối _meta + Key-Value
            else
            {
                // In the flat format, an optional _meta object carries the metadata and every
                // other top-level string property is a translation.
                if (root.TryGetProperty("_meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
                {
                    if (meta.TryGetProperty("code", out var codeEl))
                    {
                        code = codeEl.GetString() ?? string.Empty;
                    }

                    if (meta.TryGetProperty("nativeName", out var nativeEl))
                    {
                        nativeName = nativeEl.GetString() ?? string.Empty;
                    }

                    if (meta.TryGetProperty("englishName", out var engEl))
                    {
                        englishName = engEl.GetString() ?? string.Empty;
                    }

                    if (meta.TryGetProperty("flagIcon", out var flagEl))
                    {
                        flagIcon = flagEl.GetString() ?? string.Empty;
                    }
                }

                foreach (var prop in root.EnumerateObject())
                {
                    // The metadata block is never added as a translation key.
                    if (string.Equals(prop.Name, "_meta", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        translations[prop.Name] = prop.Value.GetString() ?? string.Empty;
                    }
                }
            }

            // A code from the metadata wins over defaultCode; for example, a flat file fr-FR.json
            // without _meta registers as fr-FR with both names set to fr-FR. With neither code,
            // the pack is rejected.
            if (string.IsNullOrWhiteSpace(code))
            {
                code = defaultCode ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(code))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(nativeName))
            {
                nativeName = code;
            }

            if (string.IsNullOrWhiteSpace(englishName))
            {
                englishName = code;
            }

            var lang = new LanguageInfo(code, nativeName, englishName, flagIcon, false);
            // Registration uses overwrite true, so loading the same code again merges into and
            // updates the existing language.
            return RegisterLanguage(lang, translations);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Nạp gói ngôn ngữ (<c>*.json</c>) từ đường dẫn.
    /// </summary>
    public static bool LoadLanguagePackFromFile(string filePath)
    {
        // A blank path or a missing file returns false, and read errors are caught as well.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(filePath);
            // The file name without its extension supplies the code when the JSON does not.
            var nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            return LoadLanguagePackFromJson(json, nameWithoutExt);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Quét và nạp tự động các tệp ngôn ngữ bên ngoài (*.json) trong thư mục cài đặt / AppData.
    /// </summary>
    public static void LoadExternalLanguagePacks()
    {
        // LocalesRoot is scanned first and the install folder's locales directory second; the
        // second is skipped when it is the same path ignoring case.
        var directories = new List<string>();

        try
        {
            if (!string.IsNullOrWhiteSpace(AppPaths.LocalesRoot))
            {
                directories.Add(AppPaths.LocalesRoot);
            }
        }
        catch { }
        try
        {
            var baseLocales = Path.Combine(AppContext.BaseDirectory, "locales");
            if (!directories.Contains(baseLocales, StringComparer.OrdinalIgnoreCase))
            {
                directories.Add(baseLocales);
            }
        }
        catch { }

        // Later loads overwrite matching keys for the same code, so install-folder packs win over
        // LocalesRoot packs wherever both define a key. Failures are isolated per directory and
        // per file, and only top-level .json files are read.
        foreach (var dir in directories)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    var files = Directory.GetFiles(dir, "*.json", SearchOption.TopDirectoryOnly);
                    foreach (var file in files)
                    {
                        LoadLanguagePackFromFile(file);
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Tạo Template gói ngôn ngữ chuẩn (dương bản) để dịch giả sử dụng và phát triển thêm ngôn ngữ đa dạng mà KHÔNG cần biên dịch mã nguồn.
    /// </summary>
    public static string ExportLanguagePackTemplate(string targetCode, string nativeName, string englishName, string flagIcon = "", bool includeVietnameseReference = true)
    {
        // The root follows the nested format that LoadLanguagePackFromJson reads; description and
        // version are written for translators, and the loader ignores them.
        var doc = new Dictionary<string, object?>
        {
            ["code"] = targetCode,
            ["nativeName"] = nativeName,
            ["englishName"] = englishName,
            ["flagIcon"] = flagIcon,
            ["description"] = $"Gói ngôn ngữ {englishName} ({targetCode}) cho giải pháp OCR Document",
            ["version"] = "1.0.0"
        };

        // Ordinal sorting gives a stable key order from one export to the next.
        var sortedTranslations = new SortedDictionary<string, string>(StringComparer.Ordinal);

        // Entries are copied under the lock so serialization runs without holding it; with no
        // DefaultLanguage dictionary, the translations object is empty.
        lock (SyncLock)
        {
            if (Dictionaries.TryGetValue(DefaultLanguage, out var defaultDict))
            {
                foreach (var kv in defaultDict)
                {
                    // With includeVietnameseReference false every value is empty, and a pack
                    // loaded back this way still falls back for each key because empty entries
                    // count as missing.
                    sortedTranslations[kv.Key] = includeVietnameseReference ? kv.Value : string.Empty;
                }
            }
        }

        doc["translations"] = sortedTranslations;

        return JsonSerializer.Serialize(doc, new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
    }

    /// <summary>
    /// Xuất và lưu Template gói ngôn ngữ ra tệp tin vật lý trên đĩa.
    /// </summary>
    public static void ExportLanguagePackTemplateToFile(string outputPath, string targetCode, string nativeName, string englishName, string flagIcon = "", bool includeVietnameseReference = true)
    {
        // Unlike SaveLanguagePreference, this method does not catch I/O errors, so they reach the
        // caller; the target folder is created before the write.
        var json = ExportLanguagePackTemplate(targetCode, nativeName, englishName, flagIcon, includeVietnameseReference);
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllText(outputPath, json);
    }
}
