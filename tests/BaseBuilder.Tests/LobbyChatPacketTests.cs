/*
 * Checks how a raw lobby chat entry is routed: a building signal from the expected lobby and
 * sender passes with its trailing NUL removed, other text is left to the game, and a signal
 * failing any check is rejected with an empty message.
 */
using System.Text;
using Xunit;

namespace BaseBuilder.Tests;

public class LobbyChatPacketTests
{
    /// <summary>
    /// Latin1 keeps one byte per character, so é stays a single byte; extra makes the declared
    /// length longer than the bytes.
    /// </summary>
    static LobbyChatRoute Decode(string text, out string message, ulong lobby = 5, ulong sender = 7, bool chat = true, int extra = 0)
    {
        var bytes = Encoding.Latin1.GetBytes(text);
        return LobbyChatPacket.Decode(bytes, bytes.Length + extra, lobby, 5, 5, 7, sender, chat, out message);
    }

    [Fact]
    public void OurSignalFromTheLobbyIsDecodedWithoutItsNul()
    {
        Assert.Equal(LobbyChatRoute.Building, Decode("S1BB{}\0", out var message));
        Assert.Equal("S1BB{}", message);
    }

    [Fact]
    public void OtherChatIsLeftToTheGame() => Assert.Equal(LobbyChatRoute.Unrelated, Decode("hello", out _));

    /// <summary>
    /// Rows in order: wrong lobby, wrong sender, not a chat entry, length one past the bytes, a
    /// non-ASCII byte, a NUL inside the message.
    /// </summary>
    [Theory]
    [InlineData(6L, 7UL, true, 0, "S1BB{}")]
    [InlineData(5L, 8UL, true, 0, "S1BB{}")]
    [InlineData(5L, 7UL, false, 0, "S1BB{}")]
    [InlineData(5L, 7UL, true, 1, "S1BB{}")]
    [InlineData(5L, 7UL, true, 0, "S1BB{\u00e9}")]
    [InlineData(5L, 7UL, true, 0, "S1BB{\0}")]
    public void ASignalFailingACheckIsRejected(long lobby, ulong sender, bool chat, int extra, string text)
    {
        Assert.Equal(LobbyChatRoute.Rejected, Decode(text, out var message, (ulong)lobby, sender, chat, extra));
        Assert.Equal("", message);
    }

    /// <summary>
    /// "S1BB" plus MaximumMessageBytes - 3 x's is one byte over the maximum.
    /// </summary>
    [Fact]
    public void ASignalOverTheMaximumIsRejected() =>
        Assert.Equal(LobbyChatRoute.Rejected, Decode("S1BB" + new string('x', LobbyChatPacket.MaximumMessageBytes - 3), out _));
}
