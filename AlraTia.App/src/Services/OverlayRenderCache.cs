namespace AlraTia.App.Services;

/// <summary>
/// The size and placement that a photo is aligned to before its grayscale and edge maps are built.
/// Alignment values are already clamped.
/// </summary>
public readonly record struct OverlayGeometry(
    int Width,
    int Height,
    double RealToIr,
    double OffsetX,
    double OffsetY,
    double OverlayAlignmentX,
    double OverlayAlignmentY);

/// <summary>
/// Thread-safe cache of the aligned grayscale map and the edge maps (one per lining width) of a
/// photo at a geometry. Photos are held weakly and compared by identity; the least recently used
/// entries go once the maps' bytes pass the budget or a photo holds more geometries than allowed.
/// Maps are computed outside the lock, so two threads asking at once may both compute them.
/// </summary>
public sealed class OverlayRenderCache<TSource> where TSource : class
{
    private sealed class Entry(TSource source, OverlayGeometry geometry, double[,] gray)
    {
        public WeakReference<TSource> Source { get; } = new(source);
        public OverlayGeometry Geometry { get; } = geometry;
        public double[,] Gray { get; } = gray;
        public Dictionary<string, double[,]> Edges { get; } = new(StringComparer.Ordinal);
        public long Bytes => (Gray.LongLength + Edges.Values.Sum(static map => map.LongLength)) * sizeof(double);

        public bool Matches(TSource source, OverlayGeometry geometry) =>
            Geometry == geometry && Source.TryGetTarget(out var target) && ReferenceEquals(target, source);
    }

    private readonly long _byteBudget;
    private readonly int _geometriesPerSource;
    private readonly object _gate = new();
    // Most recently used first.
    private readonly LinkedList<Entry> _entries = new();

    public OverlayRenderCache(long byteBudget, int geometriesPerSource)
    {
        _byteBudget = byteBudget;
        _geometriesPerSource = geometriesPerSource;
    }

    /// <summary>
    /// Returns the cached maps of the photo at this geometry, building what is missing. A null
    /// edge style asks for no edge map.
    /// </summary>
    public (double[,] Gray, double[,]? Edges) Get(
        TSource source,
        OverlayGeometry geometry,
        string? edgeStyle,
        Func<double[,]> createGray,
        Func<double[,], string, double[,]> createEdges)
    {
        double[,]? gray = null;
        lock (_gate)
        {
            if (Find(source, geometry) is { } cached)
            {
                gray = cached.Gray;
                if (edgeStyle is null) return (gray, null);
                if (cached.Edges.TryGetValue(edgeStyle, out var cachedEdges)) return (gray, cachedEdges);
            }
        }

        gray ??= createGray();
        var edges = edgeStyle is null ? null : createEdges(gray, edgeStyle);
        lock (_gate)
        {
            var entry = Find(source, geometry);
            if (entry is null)
            {
                entry = new Entry(source, geometry, gray);
                _entries.AddFirst(entry);
            }
            if (edgeStyle is not null) entry.Edges[edgeStyle] = edges!;
            Trim(source, entry);
            return (entry.Gray, edges);
        }
    }

    private Entry? Find(TSource source, OverlayGeometry geometry)
    {
        for (var node = _entries.First; node is not null; node = node.Next)
        {
            if (!node.Value.Matches(source, geometry)) continue;
            _entries.Remove(node);
            _entries.AddFirst(node);
            return node.Value;
        }
        return null;
    }

    /// <summary>
    /// Drops entries of collected photos, the photo's oldest geometries past its limit, and then
    /// the least recently used entries until the budget holds. The newest entry always stays.
    /// </summary>
    private void Trim(TSource source, Entry newest)
    {
        var total = 0L;
        var geometries = 0;
        for (var node = _entries.First; node is not null;)
        {
            var next = node.Next;
            var entry = node.Value;
            var alive = entry.Source.TryGetTarget(out var target);
            if (alive && ReferenceEquals(target, source) && ++geometries > _geometriesPerSource || !alive)
                _entries.Remove(node);
            else
                total += entry.Bytes;
            node = next;
        }
        while (total > _byteBudget && _entries.Last is { } last && !ReferenceEquals(last.Value, newest))
        {
            total -= last.Value.Bytes;
            _entries.RemoveLast();
        }
    }
}
