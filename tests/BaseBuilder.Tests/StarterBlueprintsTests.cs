/*
 * Checks that there are four starter blueprints, that each key carries the starter prefix, and
 * that each blueprint passes Blueprints.Check.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class StarterBlueprintsTests
{
    [Fact]
    public void EveryStarterLoadsAndPassesCheck()
    {
        Assert.Equal(4, StarterBlueprints.All.Count);
        foreach (var (key, blueprint) in StarterBlueprints.All)
        {
            Assert.StartsWith(StarterBlueprints.Prefix, key);
            Assert.True(Blueprints.Check(blueprint, out var reason), reason);
        }
    }
}
