/*
 * Tests support sizing: how many bays a length needs, the saved depth limit for each piece kind,
 * and the cut-off for a tall support.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class SupportRulesTests
{
    [Fact]
    public void BaysRoundUpButNotOnAnExactMultiple()
    {
        // Zero still needs one bay. 5.2 needs two and 5.3 needs three, so the bay length lies
        // between 2.6 and 2.65 and an exact multiple does not round up.
        Assert.Equal((1, 2, 3), (SupportRules.Bays(0), SupportRules.Bays(5.2f), SupportRules.Bays(5.3f)));
    }

    [Fact]
    public void SavedDepthLimitsFollowTheKind()
    {
        Assert.Equal((SupportRules.SavedLimit, 1.5f, 4f), (SupportRules.SavedMax(PieceKind.Foundation), SupportRules.SavedMax(PieceKind.Driveway), SupportRules.SavedMax(PieceKind.EntranceSteps)));
        Assert.False(SupportRules.Tall(SupportRules.BlockDepth));
        Assert.True(SupportRules.Tall(SupportRules.BlockDepth + .01f));
    }
}
