/*
 * Checks the layout a host pushes through the lobby: TryEncode wraps a packed world with session,
 * revision and hash, and TryRead takes it only when every condition holds.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class LobbySnapshotPushTests
{
    static readonly string Session = Guid.NewGuid().ToString("N");

    static string Push(World w, int revision)
    {
        var packed = Codec.Pack(w);
        Assert.True(LobbySnapshotPush.TryEncode(Session, revision, packed, Codec.Hash(packed), out var message));
        return message;
    }

    [Fact]
    public void AReadyClientTakesOnlyANewerLayoutFromTheHost()
    {
        var w = RulesApplyTests.Base().World;
        w.Revision = 4;
        var message = Push(w, 4);
        // At revision 3 the reader gets the revision-4 layout back intact; at 4, with the second
        // flag false or with the first flag true, it refuses.
        Assert.True(LobbySnapshotPush.TryRead(message, false, true, true, Session, 3, out var state));
        Assert.Equal(Codec.Encode(w), Codec.Encode(state));
        Assert.False(LobbySnapshotPush.TryRead(message, false, true, true, Session, 4, out _));
        Assert.False(LobbySnapshotPush.TryRead(message, false, false, true, Session, 3, out _));
        Assert.False(LobbySnapshotPush.TryRead(message, true, true, true, Session, 3, out _));
    }

    [Fact]
    public void ALayoutRelabelledAsNewerIsRefused()
    {
        var w = RulesApplyTests.Base().World;
        // Labelled revision 5 while the world itself was not set to 5, the push is refused and no
        // state comes out.
        Assert.False(LobbySnapshotPush.TryRead(Push(w, 5), false, true, true, Session, 3, out var state));
        Assert.Null(state);
        // TryEncode can refuse too, and then there is nothing to send.
        Assert.False(LobbySnapshotPush.TryEncode("session", 1, "x", new string('0', 64), out _));
    }
}
