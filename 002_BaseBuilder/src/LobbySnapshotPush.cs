using System;
using System.Text;

namespace BaseBuilder;

/// <summary>
/// One pushed layout, carrying the packed form and its hash.
/// </summary>
internal sealed class LobbySnapshotEnvelope
{
    public int Revision { get; set; }
    public int Protocol { get; set; } = Codec.Protocol;
    public string Session { get; set; } = "";
    public string Packed { get; set; } = "";
    public string Hash { get; set; } = "";
}

/// <summary>
/// Host-authored layout push over Steam's lobby-message path. Unlike a missed lobby-data
/// callback, a received chat message does not depend on the receiver polling for change.
/// </summary>
internal static class LobbySnapshotPush
{
    internal const string Prefix = "S1BB9S";
    internal const int MaximumMessageCharacters = 60_000;

    internal static bool TryEncode(string session, int revision, string packed, string hash, out string message)
    {
        message = "";
        // The session must be a 32-digit hex GUID and the hash exactly 64 characters, the same
        // shape TryRead demands, so the host never sends what clients refuse.
        if (!Guid.TryParseExact(session, "N", out _) || revision < 0 || string.IsNullOrEmpty(packed)
            || packed.Length > MaximumMessageCharacters || hash == null || hash.Length != 64) return false;
        var envelope = new LobbySnapshotEnvelope { Session = session, Revision = revision, Packed = packed, Hash = hash };
        var encoded = Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(Codec.Encode(envelope)));
        // The base64 text grows by about a third, so a packed layout under the limit can still
        // exceed it once encoded.
        if (encoded.Length > MaximumMessageCharacters) return false;
        message = encoded;
        return true;
    }

    internal static bool TryRead(string message, bool receiverIsHost, bool senderIsHost,
        bool clientReady, string activeSession, int currentRevision, out World state)
    {
        state = null;
        // Only a ready client accepts, and only from the host; the host never applies its own
        // push.
        if (receiverIsHost || !senderIsHost || !clientReady || string.IsNullOrEmpty(message)
            || message.Length > MaximumMessageCharacters || !message.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        try
        {
            var raw = Convert.FromBase64String(message.Substring(Prefix.Length));
            // A fixed ceiling, so what is accepted does not depend on this machine's settings.
            var env = Codec.Decode<LobbySnapshotEnvelope>(Encoding.UTF8.GetString(raw), 1_048_576);
            // The revision must be strictly newer, so a replayed or reordered push cannot roll the
            // layout back.
            if (env.Protocol != Codec.Protocol || env.Session != activeSession || !Guid.TryParseExact(env.Session, "N", out _)
                || env.Revision <= currentRevision || string.IsNullOrEmpty(env.Packed)
                || env.Packed.Length > MaximumMessageCharacters || env.Hash == null || env.Hash.Length != 64
                || Codec.Hash(env.Packed) != env.Hash) return false;
            var unpacked = Codec.Unpack(env.Packed);
            // The unpacked world must carry the same revision as its envelope, so a valid packed
            // layout cannot be relabelled as newer.
            if (unpacked.Revision != env.Revision) return false;
            state = unpacked;
            return true;
        }
        catch { return false; }
    }
}
