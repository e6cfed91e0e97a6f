/*
 * Tests SettingRules, which turns typed settings into values and back. It reads prices with a
 * dollar sign, commas and rounding to cents. It checks key bindings against building keys and
 * against the other binding. It round-trips a HostBalance through Write and Read, with Read taking
 * a version number and clamping values. It snaps values to a step grid.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class SettingRulesTests
{
    /// <summary>
    /// Shown by these cases: "$25,5" reads its comma as a decimal point, while "1,234" reads it as
    /// thousands. " 0.996 " is trimmed and rounds up to 1.
    /// </summary>
    [Theory]
    [InlineData("$25,5", 25.5f)]
    [InlineData("1,234", 1234f)]
    [InlineData(" 0.996 ", 1f)]
    public void TryMoneyReadsDollarsAndCents(string text, float value)
    {
        Assert.True(SettingRules.TryMoney(text, out var read, out _));
        Assert.Equal(value, read);
    }

    [Fact]
    public void TryMoneyRefusesTextAndPricesOutOfRange()
    {
        Assert.False(SettingRules.TryMoney("cheap", out _, out var problem));
        Assert.Equal("Type a price in dollars, like 40.", problem);
        // 0.5 parses as a number but falls under the $1 floor, so the range message is returned
        // instead.
        Assert.False(SettingRules.TryMoney("0.5", out _, out problem));
        Assert.Equal("Prices go from $1 to $100,000.", problem);
    }

    [Fact]
    public void KeyProblemKeepsBuildingKeysAndTheOtherSetting()
    {
        Assert.StartsWith("Number keys", SettingRules.KeyProblem("Alpha1", "F7"));
        Assert.StartsWith("Q is already used while building", SettingRules.KeyProblem("Q", "F7"));
        Assert.Equal("F7 is already used by the other key setting.", SettingRules.KeyProblem("F7", "F7"));
        Assert.Null(SettingRules.KeyProblem("F6", "F7"));
    }

    [Fact]
    public void ABalanceReadsBackAsWrittenAndLimitsAreApplied()
    {
        var balance = new HostBalance([40.5f, 0.1f], 1.25f, 2f, 3f, 4, true, 2.5f, true);
        Assert.True(SettingRules.Same(balance, SettingRules.Read(SettingRules.Write(balance), 2)));
        // The same text read with 3 instead of 2 as the second argument gives null.
        Assert.Null(SettingRules.Read(SettingRules.Write(balance), 3));
        // A ground price of 99 written out comes back clamped to MaxGroundPrice.
        var wild = SettingRules.Read(SettingRules.Write(balance with { GroundPrice = 99f }), 2);
        Assert.Equal(SettingRules.MaxGroundPrice, wild.GroundPrice);
    }

    /// <summary>
    /// 1.3 snaps to 1.25 on the 0.25 grid, then one step up gives 1.5, which stays inside the range
    /// 0 to 10.
    /// </summary>
    [Fact]
    public void StepSnapsThenMovesOneStep() => Assert.Equal(1.5f, SettingRules.Step(1.3f, 0.25f, 1, 0, 10));
}
