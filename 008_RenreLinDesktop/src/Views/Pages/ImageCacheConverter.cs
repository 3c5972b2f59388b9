/*
 * Caches decoded WPF bitmaps by file path and decode width so image bindings and direct callers
 * reuse one frozen BitmapImage instead of decoding the file again. Each bitmap is stored under a
 * "path|width" key as a weak reference. Two bounded most-recently-used lists keep strong
 * references to recent bitmaps, so those stay alive while older ones can be collected. A second
 * index maps each path to its keys, which lets InvalidateCache drop every width of one file.
 * Lookups fall back to other cached widths before a file is loaded from disk, and dead weak
 * entries are swept now and then after loads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace RenreLin.Views.Pages;

public class ImageCacheConverter : IValueConverter
{
    /// <summary>
    /// Width 0 or below counts as full resolution and goes to the small list of 3; any positive
    /// width goes to the thumbnail list of 40.
    /// </summary>
    private const int MaxStrongThumbEntries = 40;
    private const int MaxStrongFullResEntries = 3;
    private const int CachePruneInterval = 128;
    private const int CachePruneThreshold = 200;

    /// <summary>
    /// Counts calls to PruneDeadCacheEntriesIfNeeded; it is changed with Interlocked because
    /// conversions may run on several threads.
    /// </summary>
    private static int _cachePruneTick;

    private static readonly ConcurrentDictionary<string, WeakReference<BitmapImage>> _cache = new();
    private static readonly LinkedList<BitmapImage> _strongThumbs = new();
    private static readonly LinkedList<BitmapImage> _strongFullRes = new();
    private static readonly object _lruLock = new();
    /// <summary>
    /// Path to set of full keys; the byte value is ignored and the inner dictionary serves as a
    /// concurrent set.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _keysByPath = new();

    /// <summary>
    /// Returns the text before the first '|', so "C:\a.png|120" gives "C:\a.png"; a key with no '|'
    /// is returned whole.
    /// </summary>
    private static string PathPartOfKey(string key)
    {
        int separator = key.IndexOf('|');
        if (separator < 0)
        {
            return key;
        }

        return key.Substring(0, separator);
    }

    private static void IndexKey(string fullKey)
    {
        string path = PathPartOfKey(fullKey);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // GetOrAdd creates the per-path set on first use; TryAdd makes indexing the same key twice
        // harmless.
        _keysByPath.GetOrAdd(path, _ => new ConcurrentDictionary<string, byte>()).TryAdd(fullKey, 0);
    }

    private static void DeindexKey(string fullKey)
    {
        string path = PathPartOfKey(fullKey);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        if (_keysByPath.TryGetValue(path, out var keys))
        {
            keys.TryRemove(fullKey, out _);
            // Drops the path entry once its last key is gone, so the index does not keep empty
            // sets.
            if (keys.IsEmpty)
            {
                _keysByPath.TryRemove(path, out _);
            }
        }
    }

    private static void PruneDeadCacheEntriesIfNeeded()
    {
        int tick = Interlocked.Increment(ref _cachePruneTick);
        // A sweep runs when the cache holds more than 200 entries, and otherwise on every 128th
        // call; with 201 entries every call sweeps until enough dead entries are removed.
        if (_cache.Count <= CachePruneThreshold && tick % CachePruneInterval != 0)
        {
            return;
        }

        foreach (string key in _cache.Keys)
        {
            // Only entries whose bitmap has been collected are removed; live ones stay even when
            // they are not in either strong list.
            if (_cache.TryGetValue(key, out var reference) && !reference.TryGetTarget(out _))
            {
                _cache.TryRemove(key, out _);
                DeindexKey(key);
            }
        }
    }

    /// <summary>
    /// Strips any query after '?', turns '/' into '\' and trims, so "C:/img/a.png?v=2" becomes
    /// "C:\img\a.png" and both spellings share cache keys.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        int query = path.IndexOf('?');
        if (query >= 0)
        {
            path = path.Substring(0, query);
        }

        return path.Replace('/', '\\').Trim();
    }

    public static void InvalidateCache(string path)
    {
        string normalized = NormalizePath(path);
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        if (!_keysByPath.TryRemove(normalized, out var keys))
        {
            return;
        }

        // The set was already removed from the index, so keys added to it by other threads during
        // this loop are not re-indexed.
        foreach (string key in keys.Keys)
        {
            if (_cache.TryRemove(key, out var reference) && reference.TryGetTarget(out var bitmap))
            {
                lock (_lruLock)
                {
                    // Removing the bitmap from both lists drops the cache's strong hold; anything
                    // else still referencing it keeps it alive.
                    _strongThumbs.Remove(bitmap);
                    _strongFullRes.Remove(bitmap);
                }
            }
        }
    }

    public static void ClearCache()
    {
        _cache.Clear();
        _keysByPath.Clear();
        lock (_lruLock)
        {
            _strongThumbs.Clear();
            _strongFullRes.Clear();
        }
    }

    public static BitmapImage? GetCachedImage(string path, int preferredWidth = 1600, bool exactMatchOnly = false)
    {
        string normalized = NormalizePath(path);
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }

        // An exact width hit is tried first and is touched under the requested width.
        if (_cache.TryGetValue($"{normalized}|{preferredWidth}", out var reference) && reference.TryGetTarget(out var bitmap))
        {
            TouchLru(bitmap, preferredWidth);
            return bitmap;
        }

        // A request for full resolution, or for an exact match, never settles for a differently
        // sized image.
        if (preferredWidth == 0 | exactMatchOnly)
        {
            return null;
        }

        // Fallback order after a miss at, say, 400: full resolution (0), then 1600, 1200, 800 and
        // 120. The bitmap found is touched under the width it was stored at, so it may move
        // between the two lists.
        foreach (int width in new[] { preferredWidth, 0, 1600, 1200, 800, 120 })
        {
            if (width == preferredWidth)
            {
                continue;
            }

            if (_cache.TryGetValue($"{normalized}|{width}", out reference) && reference.TryGetTarget(out bitmap))
            {
                TouchLru(bitmap, width);
                return bitmap;
            }
        }

        // A bare path key without a width is the last fallback.
        if (_cache.TryGetValue(normalized, out reference) && reference.TryGetTarget(out bitmap))
        {
            TouchLru(bitmap, 0);
            return bitmap;
        }

        return null;
    }

    public static BitmapImage? LoadBitmapDirect(string path, int decodeWidth = 0)
    {
        string normalized = NormalizePath(path);
        if (string.IsNullOrEmpty(normalized) || !File.Exists(normalized))
        {
            return null;
        }

        try
        {
            var bitmap = new BitmapImage();
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (var stream = new FileStream(normalized, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                if (decodeWidth > 0)
                {
                    bitmap.DecodePixelWidth = decodeWidth;
                }

                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.None;
                bitmap.EndInit();
            }

            // Freezing makes the bitmap immutable and usable from threads other than the one that
            // loaded it.
            bitmap.Freeze();
            string key = $"{normalized}|{decodeWidth}";
            // The indexer replaces any older entry for the same key, and a negative width is
            // stored under its own key while the bitmap counts as full resolution.
            _cache[key] = new WeakReference<BitmapImage>(bitmap);
            IndexKey(key);
            TouchLru(bitmap, decodeWidth);
            return bitmap;
        }
        catch (Exception)
        {
            // A missing, locked or undecodable file yields null and nothing is cached.
            return null;
        }
    }

    public static BitmapImage? GetOrLoadImage(string path, int decodeWidth = 0)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        var cached = GetCachedImage(path, decodeWidth, false);
        if (cached is not null)
        {
            return cached;
        }

        return LoadBitmapDirect(path, decodeWidth);
    }

    private static void TouchLru(BitmapImage bitmap, int decodeWidth = 0)
    {
        // Moves the bitmap to the front of its list, first taking it out of the other list, then
        // trims the oldest entries beyond the limit.
        bool isFullRes = decodeWidth <= 0;
        lock (_lruLock)
        {
            var target = isFullRes ? _strongFullRes : _strongThumbs;
            (isFullRes ? _strongThumbs : _strongFullRes).Remove(bitmap);
            target.Remove(bitmap);
            target.AddFirst(bitmap);
            int limit = isFullRes ? MaxStrongFullResEntries : MaxStrongThumbEntries;
            while (target.Count > limit)
            {
                target.RemoveLast();
            }
        }
    }

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string? path = value as string;
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        int decodeWidth = 0;
        // A ConverterParameter such as "120" sets the decode width; a missing or non-integer
        // parameter leaves 0, meaning full resolution.
        if (parameter != null && int.TryParse(parameter.ToString(), out int parsed))
        {
            decodeWidth = parsed;
        }

        var cached = GetCachedImage(path, decodeWidth, false);
        if (cached is not null)
        {
            return cached;
        }

        var loaded = LoadBitmapDirect(path, decodeWidth);
        // The sweep runs after each load attempt, including failed ones, but not after cache hits.
        PruneDeadCacheEntriesIfNeeded();
        return loaded;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Binding.DoNothing keeps the binding from writing anything back to its source.
        return Binding.DoNothing;
    }
}
