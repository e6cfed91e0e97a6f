/*
 * Keeps a sender ID per thread, since ThreadStatic gives each thread its own copy.
 */
using System;

namespace BaseBuilder;

internal static class SteamMessageSender
{
    [ThreadStatic] internal static ulong Sender;
}
