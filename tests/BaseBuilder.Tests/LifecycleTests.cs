using Xunit;

namespace BaseBuilder.Tests;

// M1-M3: start-up, scenes and the frame supervisor, through the mod's start.
public class LifecycleTests
{
    [Fact]
    public void StartsLoadsTheSaveAndEntersBuilding()
    {
        using var game = new Game();
        Assert.Same(game.Mod, BuilderMod.Instance);
        Assert.True(game.Mod.WorldReady);
        game.Press(UnityEngine.KeyCode.F7);
        Assert.True(game.Mod.Active);
    }
}
