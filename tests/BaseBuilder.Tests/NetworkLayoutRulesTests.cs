/*
 * Tests NetworkLayoutRules on strings of the form count|count|number|hash. Two layouts match when
 * both counts and the hash agree, ignoring the hash's letter case, while the third field may
 * differ.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class NetworkLayoutRulesTests
{
    static readonly string Hash = new('a', 64);

    [Fact]
    public void LayoutsMatchOnCountsAndHashButNotTotal()
    {
        Assert.True(NetworkLayoutRules.Same($"12|3|15|{Hash}", $"12|3|99|{Hash.ToUpperInvariant()}"));
        Assert.False(NetworkLayoutRules.Same($"12|3|15|{Hash}", $"12|4|15|{Hash}"));
        // A zero first count makes the string fail to parse.
        Assert.False(NetworkLayoutRules.TryParse($"0|3|15|{Hash}", out _, out _, out _, out _));
    }

    /// <summary>
    /// Key b changed value and key c appears in one list only, so both are reported; the entry with
    /// an empty id is ignored.
    /// </summary>
    [Fact]
    public void DifferentModelsListsEveryIdThatDiffers() =>
        Assert.Equal(["b", "c"], NetworkLayoutRules.DifferentModels("a=1;b=2;=9", "a=1;b=3;c=1"));
}
