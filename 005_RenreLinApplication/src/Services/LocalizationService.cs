/*
 * Keeps one lazily created shared instance with a fixed two-language list and per-language string
 * tables in static state; the language list and current-language lookups take a shared lock and
 * return copies or fallbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace RenreLin.Application.Services;

public partial class LocalizationService : INotifyPropertyChanged
{
    private static LocalizationService _instance;
    public static LocalizationService Instance => _instance ??= new LocalizationService();

    public const string DefaultLanguage = "vi-VN";
    public const string EnglishLanguage = "en-US";

    private static readonly object SyncLock = new();
    private static readonly List<LanguageInfo> _supportedLanguages = new()
    {
        new LanguageInfo(DefaultLanguage, "Tiếng Việt", "Vietnamese"),
        new LanguageInfo(EnglishLanguage, "English", "English")
    };
    
    /// <summary>
    /// Language codes match ignoring case, so "EN-us" finds the English table, but keys inside each
    /// table match exactly.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Dictionaries = new(StringComparer.OrdinalIgnoreCase)
    {
        [DefaultLanguage] = new(StringComparer.Ordinal),
        [EnglishLanguage] = new(StringComparer.Ordinal)
    };
    private static string _sharedLanguage = DefaultLanguage;
    /// <summary>
    /// These aliases point at the same table objects, so entries added through either are visible
    /// through the other.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishDictionary = Dictionaries[EnglishLanguage];
    private static readonly Dictionary<string, string> VietnameseDictionary = Dictionaries[DefaultLanguage];

    public static IReadOnlyList<LanguageInfo> SupportedLanguages
    {
        get
        {
            // Returns a copy, so callers cannot change the shared list.
            lock (SyncLock)
                return _supportedLanguages.ToList();
        }
    }

    public LanguageInfo CurrentLanguageInfo
    {
        get
        {
            // An unlisted code such as "fr-FR" yields a fallback whose names are "fr-FR".
            lock (SyncLock)
                return _supportedLanguages.FirstOrDefault(l => string.Equals(l.Code, CurrentLanguage, StringComparison.OrdinalIgnoreCase))
                       ?? new LanguageInfo(CurrentLanguage, CurrentLanguage, CurrentLanguage, string.Empty, false);
        }
    }
}
