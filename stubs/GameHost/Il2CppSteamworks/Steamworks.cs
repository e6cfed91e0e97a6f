// Stand-in for the Steam client API: lobbies with their owner, data and chat kept in memory; nothing is sent.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSteamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) => m_SteamID = id;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public enum EChatEntryType { k_EChatEntryTypeInvalid, k_EChatEntryTypeChatMsg }

    // The callback a lobby member's chat message raises.
    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUser;
        public byte m_eChatEntryType;
        public uint m_iChatID;
    }

    public static class SteamUser
    {
        // The local user's id, set by the start program.
        public static CSteamID Local { get; set; }
        public static CSteamID GetSteamID() => Local;
    }

    public static class SteamMatchmaking
    {
        private sealed class Lobby
        {
            public CSteamID Owner;
            public readonly Dictionary<string, string> Data = new();
            public readonly List<(CSteamID Sender, byte[] Body, EChatEntryType Type)> Chat = new();
        }

        private static readonly Dictionary<ulong, Lobby> Lobbies = new();
        private static Lobby Of(CSteamID lobby) { lock (Lobbies) return Lobbies.TryGetValue(lobby.m_SteamID, out var l) ? l : Lobbies[lobby.m_SteamID] = new Lobby(); }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) { var l = Of(steamIDLobby); lock (l) return l.Owner; }
        public static bool SetLobbyOwner(CSteamID steamIDLobby, CSteamID steamIDNewOwner) { var l = Of(steamIDLobby); lock (l) l.Owner = steamIDNewOwner; return true; }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) { var l = Of(steamIDLobby); lock (l) return l.Data.TryGetValue(pchKey, out var v) ? v : ""; }
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) { var l = Of(steamIDLobby); lock (l) l.Data[pchKey] = pchValue ?? ""; return true; }

        // Keeps the message in the lobby's chat; the returned id is what GetLobbyChatEntry reads back.
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            var l = Of(steamIDLobby);
            lock (l) l.Chat.Add((SteamUser.GetSteamID(), pvMsgBody.AsSpan(0, cubMsgBody).ToArray(), EChatEntryType.k_EChatEntryTypeChatMsg));
            return true;
        }

        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, Il2CppStructArray<byte> pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            var l = Of(steamIDLobby);
            lock (l)
            {
                if (iChatID < 0 || iChatID >= l.Chat.Count) { pSteamIDUser = default; peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid; return 0; }
                var (sender, body, type) = l.Chat[iChatID];
                int count = Math.Min(Math.Min(body.Length, cubData), pvData.Length);
                for (int i = 0; i < count; i++) pvData[i] = body[i];
                pSteamIDUser = sender; peChatEntryType = type;
                return count;
            }
        }
    }
}
