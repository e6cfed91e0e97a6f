/*
 * Checks the ground-shaping rules against terrain that is flat at zero: how a patch holds and
 * blends its height, which patches are valid, how values snap to the tool grid, and how changed
 * ground is measured and costed.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class GroundworkRulesTests
{
    /// <summary>
    /// Terrain that is 0 everywhere, so any height the rules return comes from the patches alone.
    /// </summary>
    static float Flat(float x, float z) => 0f;
    /// <summary>
    /// Each patch gets a fresh Guid id, so it passes the id check in Valid unless a test sets
    /// another id.
    /// </summary>
    static GroundPatch Patch(float height = 2f, bool restore = false) => new() { Id = Guid.NewGuid().ToString(), Height = height, Restore = restore };

    [Fact]
    public void APatchHoldsItsHeightInsideAndBlendsOutAcrossItsFringe()
    {
        var raise = Patch();
        Assert.Equal(2f, GroundworkRules.Height(1.9f, 0, Flat, [raise]));
        // The point halfway across the fringe, whose width Edge(2f) gives, should sit near half
        // the raised height of 2.
        var mid = GroundworkRules.Height(2f + GroundworkRules.Edge(2f) / 2, 0, Flat, [raise]);
        Assert.InRange(mid, 0.9f, 1.1f);
        Assert.Equal(0f, GroundworkRules.Height(2f + GroundworkRules.Edge(2f), 0, Flat, [raise]));
        // With a restore patch in the list, the centre reads the terrain's own 0 again despite the
        // raise.
        Assert.Equal(0f, GroundworkRules.Height(0, 0, Flat, [raise, Patch(restore: true)]));
    }

    [Fact]
    public void ValidNeedsAnIdAndARadiusInRange()
    {
        Assert.True(GroundworkRules.Valid(Patch()));
        Assert.False(GroundworkRules.Valid(new GroundPatch { Id = Guid.Empty.ToString() }));
        // A radius of 5.5 is out of range, while Snap below clamps 5.3 down to 5.
        Assert.False(GroundworkRules.Valid(new GroundPatch { Id = Guid.NewGuid().ToString(), Radius = 5.5f }));
    }

    [Fact]
    public void SnapRoundsToTheToolGridAndClampsTheRadius()
    {
        // X 1.26 becomes 1.25, a height of 0.123 becomes 0.12, and a radius of 5.3 is clamped to
        // 5.
        var s = GroundworkRules.Snap(new GroundPatch { X = 1.26f, Height = 0.123f, Radius = 5.3f });
        Assert.Equal((1.25f, 0.12f, 5f), (s.X, s.Height, s.Radius));
    }

    [Fact]
    public void MeasureCountsOnlyChangedGroundAndCostRoundsIt()
    {
        // A rise of only 0.01 counts as no changed ground at all.
        Assert.Equal(0f, GroundworkRules.ChangedArea(Patch(0.01f), Flat, []));
        var change = GroundworkRules.Measure(Patch(), Flat, []);
        // A height-2 patch changes more than a radius-2 circle's area of π·4, and its deepest
        // change is the full 2.
        Assert.True(change.Area > MathF.PI * 4 && change.Deepest == 2f);
        // Cost(2.5, 1) gives 2, and a NaN input gives 0.
        Assert.Equal((2f, 0f), (GroundworkRules.Cost(2.5f, 1f), GroundworkRules.Cost(float.NaN, 1f)));
    }
}
