/*
 * Unit tests for the page view's size, fit, zoom-step and percent arithmetic, and for the
 * byte-budgeted least-recently-used cache.
 */
using Xpdf.Core.Caching;
using Xpdf.Core.Viewing;

namespace Xpdf.Tests;

public sealed class ViewingTests
{
    [Fact]
    public void PageViewLayout_FitsPageAndWidth_StepsTheLadder_AndReadsAsPercent()
    {
        // A 612 x 792 point page turned 90 degrees is 1056 x 816 DIP.
        var size = PageViewLayout.BaseSize(612, 792, 90);
        Assert.Equal(new PageViewSize(1056, 816), size);

        // Width fit is 528 / 1056 = 0.5; page fit takes the smaller of 0.5 and 204 / 816 = 0.25.
        Assert.Equal(0.5, PageViewLayout.FitZoom(size, 528, 1000, PageZoomMode.FitWidth));
        Assert.Equal(0.25, PageViewLayout.FitZoom(size, 528, 204, PageZoomMode.FitPage));
        Assert.Equal(1.25, PageViewLayout.NextZoom(1.0004, 1));
        Assert.Equal(0.75, PageViewLayout.NextZoom(1, -1));
        Assert.Equal(PageViewLayout.MaximumZoom, PageViewLayout.NextZoom(8, 1));
        Assert.Equal(33, PageViewLayout.ToPercent(0.33));
        Assert.Equal(10, PageViewLayout.ToPercent(0));
    }

    [Fact]
    public void BoundedLruCache_EvictsTheLeastRecentlyRead_AndDropsAnOversizedValue()
    {
        var cache = new BoundedLruCache<string, byte[]>(10, value => value.Length);
        cache.Set("a", new byte[4]);
        cache.Set("b", new byte[4]);
        Assert.True(cache.TryGet("a", out _));

        // Reading a made b the least recent, so adding c over the budget of 10 evicts b, leaving
        // cost 8.
        cache.Set("c", new byte[4]);

        Assert.False(cache.TryGet("b", out _));
        Assert.True(cache.TryGet("a", out _));
        Assert.Equal(8, cache.Cost);

        // An 11-byte value exceeds the whole budget, so a is removed and not stored, leaving c's
        // 4.
        cache.Set("a", new byte[11]);
        Assert.False(cache.TryGet("a", out _));
        Assert.Equal(4, cache.Cost);
    }
}
