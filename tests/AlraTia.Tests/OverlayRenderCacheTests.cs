/*
 * Tests the overlay render cache, keyed by photo and geometry. Equal geometry returns the same
 * gray and edge arrays without recomputing, while changed geometry recomputes. Once the byte
 * budget is exceeded, the photo cached first is evicted and must be computed again.
 */
using AlraTia.App.Services;

namespace AlraTia.Tests;

public class OverlayRenderCacheTests
{
    /// <summary>
    /// A 4×4 geometry at scale 1, so each map is 16 doubles, 128 bytes.
    /// </summary>
    private static readonly OverlayGeometry Small = new(4, 4, 1, 0, 0, 0, 0);

    /// <summary>
    /// Records every call of the gray and edge factories in computed, so tests can tell cache hits
    /// from recomputation.
    /// </summary>
    private static (double[,] Gray, double[,]? Edges) Get(
        OverlayRenderCache<object> cache, object photo, OverlayGeometry geometry, List<string> computed) =>
        cache.Get(photo, geometry, "가늘게",
            () => { computed.Add("gray"); return new double[geometry.Height, geometry.Width]; },
            (gray, style) => { computed.Add(style); return new double[geometry.Height, geometry.Width]; });

    [Fact]
    public void EqualGeometryReturnsTheCachedMapsAndAnotherGeometryComputesAnew()
    {
        var cache = new OverlayRenderCache<object>(1024 * 1024, 2);
        var photo = new object();
        var computed = new List<string>();

        var first = Get(cache, photo, Small, computed);
        // with { } makes a distinct but equal record, so a hit shows the cache compares geometry
        // by value, not by reference.
        var again = Get(cache, photo, Small with { }, computed);
        Assert.Same(first.Gray, again.Gray);
        Assert.Same(first.Edges, again.Edges);
        Assert.Equal(["gray", "가늘게"], computed);

        var moved = Get(cache, photo, Small with { OffsetX = 3 }, computed);
        Assert.NotSame(first.Gray, moved.Gray);
        // Four computations: gray and edges for the first geometry, then both again for the moved
        // one.
        Assert.Equal(4, computed.Count);
    }

    [Fact]
    public void EntriesPastTheByteBudgetAreEvicted()
    {
        // One entry (gray and edge map of 4×4 doubles) takes 256 bytes; the budget holds two.
        var cache = new OverlayRenderCache<object>(512, 2);
        // Three entries of 256 bytes go into a 512-byte budget, so one has to leave.
        var photos = new[] { new object(), new object(), new object() };
        var computed = new List<string>();
        foreach (var photo in photos) Get(cache, photo, Small, computed);
        computed.Clear();

        Get(cache, photos[2], Small, computed);
        Assert.Empty(computed);
        Get(cache, photos[0], Small, computed);
        Assert.Equal(["gray", "가늘게"], computed);
    }
}
