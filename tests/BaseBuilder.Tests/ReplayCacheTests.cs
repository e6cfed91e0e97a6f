/*
 * ReplayCache holds two keys with answers that expire after 10 units. The test expects that
 * rewriting "a" at 9 does not renew it, so "a" expires at 10 while "b", set at 5, remains.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class ReplayCacheTests
{
    [Fact]
    public void FullCacheAdmitsNoNewKeyUntilAnswersExpire()
    {
        var cache = new ReplayCache<int>(2, 10f);
        cache.Set("a", 1, 0f);
        cache.Set("b", 2, 5f);
        Assert.False(cache.HasRoom(9f));
        cache.Set("a", 3, 9f);
        Assert.True(cache.TryGetValue("a", out var a) && a == 3);
        Assert.True(cache.HasRoom(10f));
        Assert.False(cache.TryGetValue("a", out _));
        Assert.True(cache.TryGetValue("b", out _));
    }
}
