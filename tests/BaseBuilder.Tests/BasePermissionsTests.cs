/*
 * Checks BasePermissions.Allows on a base owned by player "1" that trusts players "2" and "3",
 * with building for trusted players, painting for everyone and removing for the owner only.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class BasePermissionsTests
{
    static readonly Anchor Owned = new() { OwnerCode = "1", TrustedPlayers = "2,3", BuildAccess = BaseAccess.Trusted, PaintAccess = BaseAccess.Everyone, RemoveAccess = BaseAccess.Owner };

    [Theory]
    [InlineData("1", "access", false, true)]
    [InlineData("9", "rename", true, true)]
    [InlineData("9", "automatic", false, false)]
    [InlineData("2", "place", false, true)]
    [InlineData("9", "place", false, false)]
    [InlineData("9", "paint", false, true)]
    [InlineData("2", "restore", false, false)]
    public void AllowsByOwnerHostAndAccessLevel(string code, string action, bool host, bool allowed) =>
        Assert.Equal(allowed, BasePermissions.Allows(Owned, code, action, host));

    /// <summary>
    /// A base with no owner code lets a stranger in even though building there is owner-only.
    /// </summary>
    [Fact]
    public void AnUnownedBaseIsOpenToAll() => Assert.True(BasePermissions.Allows(new Anchor { BuildAccess = BaseAccess.Owner }, "9", "access"));
}
