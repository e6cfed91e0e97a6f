/*
 * Intercepts the lobby chat callback and re-reads the full chat entry from Steam into a 4096-byte
 * buffer. A decoder then decides whether the game's own handler runs, the packet is dropped with a
 * warning, or its text goes straight to the lobby message event. The prefix saves the shared
 * sender slot in __state and sets it while handling runs, and the finalizer puts the saved value
 * back once the call ends. Warnings are throttled to one per fifteen seconds.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BaseBuilder;

[HarmonyPatch(typeof(Il2CppScheduleOne.Networking.SteamLobbyService), nameof(Il2CppScheduleOne.Networking.SteamLobbyService.OnLobbyChatMessage))]
static class AuthenticatedBuildingMessagePatch
{
    const int BufferSize = 4096;

    static bool _reportedFullReader;
    /// <summary>
    /// Starting at -30 lets the first warning through at once, since the elapsed time is already at
    /// least 30 seconds.
    /// </summary>
    static float _lastReadWarning = -30;

    static bool Prefix(Il2CppScheduleOne.Networking.SteamLobbyService __instance, Il2CppSteamworks.LobbyChatMsg_t __0, out ulong __state)
    {
        __state = SteamMessageSender.Sender;
        bool currentLobby = NativeLobbyIdentity.Matches(__instance, __0.m_ulSteamIDLobby);
        // Messages from another lobby get sender zero, so nothing downstream ties them to a user.
        SteamMessageSender.Sender = currentLobby ? __0.m_ulSteamIDUser : 0;
        bool routed = false;
        try
        {
            var buffer = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(BufferSize);
            int bytes = Il2CppSteamworks.SteamMatchmaking.GetLobbyChatEntry(
                new Il2CppSteamworks.CSteamID(__0.m_ulSteamIDLobby),
                checked((int)__0.m_iChatID),
                out Il2CppSteamworks.CSteamID sender,
                buffer,
                BufferSize,
                out Il2CppSteamworks.EChatEntryType returned);
            var route = LobbyChatPacket.Decode(
                buffer.ToArray(),
                bytes,
                __0.m_ulSteamIDLobby,
                currentLobby ? NativeLobbyIdentity.Id : 0UL,
                __instance._lobbyID,
                __0.m_ulSteamIDUser,
                sender.m_SteamID,
                returned == Il2CppSteamworks.EChatEntryType.k_EChatEntryTypeChatMsg && __0.m_eChatEntryType == (int)Il2CppSteamworks.EChatEntryType.k_EChatEntryTypeChatMsg,
                out string text);
            if (route == LobbyChatRoute.DelegateToOriginal)
            {
                // Returning true lets the game's handler run with the sender slot still set from
                // the callback.
                return true;
            }

            routed = true;
            if (route == LobbyChatRoute.Rejected)
            {
                var observed = buffer.ToArray();
                int invalid = -1;
                // Finds the first byte above 7-bit ASCII or a zero before the last counted byte,
                // with -1 for none. With bytes=5, a zero at index 4 is not flagged.
                for (int i = 0; i < Math.Min(bytes, observed.Length); i++)
                {
                    if (observed[i] > 0x7F || (observed[i] == 0 && i < bytes - 1))
                    {
                        invalid = i;
                        break;
                    }
                }
                Warn($"Building lobby packet rejected: bytes={bytes}, currentLobby={currentLobby}, serviceLobby={__0.m_ulSteamIDLobby == __instance._lobbyID}, senderPresent={sender.m_SteamID != 0}, senderMatches={__0.m_ulSteamIDUser == sender.m_SteamID}, returnedType={(int)returned}, callbackType={__0.m_eChatEntryType}, invalidByte={invalid}.");
                return false;
            }

            // Once the packet is accepted, the sender comes from Steam's returned entry rather
            // than the callback.
            SteamMessageSender.Sender = sender.m_SteamID;
            if (!_reportedFullReader)
            {
                _reportedFullReader = true;
                BuilderMod.Instance?.Note("Multiplayer transport: complete building lobby packets enabled.");
            }
            __instance.OnLobbyMessage?.Invoke(text);
            return false;
        }
        catch (Exception exception)
        {
            SteamMessageSender.Sender = 0;
            Warn($"Building lobby packet read failed: {exception.Message}");
            // After routing the game's handler is skipped, so the packet is not handled twice.
            // Before routing it still runs.
            return !routed;
        }
    }

    static void Warn(string reason)
    {
        // A warning shown at 100s drops one at 110s and shows one at 116s.
        if (Time.realtimeSinceStartup - _lastReadWarning < 15f) return;
        _lastReadWarning = Time.realtimeSinceStartup;
        BuilderMod.Instance?.LoggerInstance.Warning(reason);
    }

    // The sender identity slot is shared with the vanilla callback.
    // Every exit must restore it.
    static Exception Finalizer(Exception __exception, ulong __state)
    {
        SteamMessageSender.Sender = __state;
        return __exception;
    }
}
