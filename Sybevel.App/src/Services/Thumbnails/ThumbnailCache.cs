using System.Collections.Specialized;

namespace Sybevel.App.Services.Thumbnails;

/// <summary>
/// The identity of a thumbnail. A document that has not changed since its thumbnail was cached
/// keeps its key; one that has is a different key, so a stale preview is never served.
/// </summary>
internal readonly record struct ThumbnailKey(string Path, DateTime LastWriteUtc, long Length, int SizePx)
{
    public static ThumbnailKey? For(string path, int sizePx)
    {
        var info = new FileInfo(path);
        // The full path keeps two spellings of one file on one key. The size is part of the key,
        // so each requested size is cached separately.
        return info.Exists ? new ThumbnailKey(info.FullName, info.LastWriteTimeUtc, info.Length, sizePx) : null;
    }
}

/// <summary>
/// A small, thread-safe least-recently-used cache of values.
/// </summary>
internal sealed class ThumbnailCache<TValue>(int capacity)
{
    private readonly OrderedDictionary<ThumbnailKey, TValue> _items = new();
    private readonly object _gate = new();

    public int Count
    {
        get
        {
            lock (_gate) return _items.Count;
        }
    }

    /// <summary>Returns the value and marks it most recently used.</summary>
    public bool TryGet(ThumbnailKey key, out TValue value)
    {
        lock (_gate)
        {
            // Remove then Add moves the key to the end. The order runs from least to most recently
            // used.
            if (!_items.Remove(key, out value!)) return false;
            _items.Add(key, value);
            return true;
        }
    }

    public void Set(ThumbnailKey key, TValue value)
    {
        lock (_gate)
        {
            _items.Remove(key);
            _items.Add(key, value);
            // Evicts from the front. With capacity 64, the 65th distinct key drops whichever entry
            // was touched longest ago.
            while (_items.Count > capacity)
                _items.RemoveAt(0);
        }
    }
}
