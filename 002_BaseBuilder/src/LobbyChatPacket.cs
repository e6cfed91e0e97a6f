using System;
using System.Text;

namespace BaseBuilder;

/// <summary>
/// How the host decided about one inbound lobby chat message.
/// </summary>
internal enum LobbyChatRoute
{
    /// <summary>Not one of our signals - pass it to the reader the game had installed.</summary>
    Unrelated,
    /// <summary>Ours and authentic - the installed reader must not see it.</summary>
    Building,
    /// <summary>Looks like ours but failed a check on its size, sender, lobby or bytes.</summary>
    Rejected,
    /// <summary>The patch's name for Unrelated: the game's own reader runs.</summary>
    DelegateToOriginal = Unrelated,
}

/// <summary>
/// One inbound lobby chat message, decided on its own. The building signals are recognised
/// by their leading bytes; the copied length and the lobby and sender identities are then
/// checked, because the buffer is reused and Steam names the sender.
/// </summary>
internal static class LobbyChatPacket
{
    /// <summary>The buffer <c>LobbyTransport._steamBuffer</c> is allocated with.</summary>
    internal const int BufferBytes = 4096;
    // The longest building signal accepted, in bytes, without Steam's trailing NUL.
    internal const int MaximumMessageBytes = 4000;

    internal static LobbyChatRoute Decode(
        ReadOnlySpan<byte> buffer, int copied, ulong callbackLobby, ulong currentLobby,
        ulong serviceLobby, ulong callbackSender, ulong entrySender, bool chatMessage, out string message)
    {
        message = "";
        if (copied < 4 || buffer.Length < 4 || buffer[0] != (byte)'S' || buffer[1] != (byte)'1'
            || buffer[2] != (byte)'B' || buffer[3] != (byte)'B') return LobbyChatRoute.Unrelated;
        // The length is checked against the buffer as well, because Steam's reported size is not
        // proof the buffer holds that many bytes.
        if (copied > buffer.Length || copied > MaximumMessageBytes + 1) return LobbyChatRoute.Rejected;
        // A present lobby, with the callback, this client's service object and the entry
        // the game will read in agreement - otherwise these bytes are not ours, and a
        // message that looked like ours is still not decoded as one.
        if (callbackLobby == 0 || callbackLobby != currentLobby || callbackLobby != serviceLobby
            || callbackSender == 0 || callbackSender != entrySender || !chatMessage) return LobbyChatRoute.Rejected;
        // Steam's copy may end in a NUL; with the maximum of 4000, a copy of 4001 bytes is only
        // accepted if its last byte is that NUL.
        int n = copied;
        if (buffer[n - 1] == 0) n--;
        if (n > MaximumMessageBytes) return LobbyChatRoute.Rejected;
        // One-byte text only, with no NUL inside it.
        for (int i = 0; i < n; i++) if (buffer[i] == 0 || buffer[i] > 127) return LobbyChatRoute.Rejected;
        message = Encoding.ASCII.GetString(buffer[..n]);
        return LobbyChatRoute.Building;
    }
}
