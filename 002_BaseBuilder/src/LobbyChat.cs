using System;

namespace BaseBuilder;

internal enum LobbyChatRoute
{
    Unrelated = 0,
    Rejected = 1,
    Building = 2,
}

internal static class SteamMessageSender
{
    /// <summary>
    /// Per-thread, so a message handled on one thread can't see the sender of another.
    /// </summary>
    [ThreadStatic] internal static ulong Sender;
}
