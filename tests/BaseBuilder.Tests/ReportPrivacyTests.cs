/*
 * Tests ReportPrivacy. The user name, PC name and user folder become fixed tags, while listed or
 * learned players and Steam ids get numbered tags in the order first seen.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class ReportPrivacyTests
{
    [Fact]
    public void NamesFoldersAndSteamIdsAreMaskedConsistently()
    {
        var privacy = new ReportPrivacy("alice", "DESKTOP-9", ["Bob", "admin", "Al"]);
        privacy.Learn("player name data: Carol Ann (76561198000000001)");
        // Some listed names and longer words containing a listed name stay as they are.
        Assert.Equal("<user> on <pc>: C:\\Users\\<user>\\x, <player-1> and <player-2> <steam-id-1> admin Al Bobby",
            privacy.Clean("Alice on desktop-9: C:\\Users\\someone\\x, bob and Carol Ann 76561198000000001 admin Al Bobby"));
        Assert.Equal("<steam-id-2> <steam-id-1>", privacy.Clean("76561198000000002 76561198000000001"));
    }
}
