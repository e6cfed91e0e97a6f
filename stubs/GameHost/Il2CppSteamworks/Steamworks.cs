// Stand-in for the Steam client API: lobbies with their owner, members, data and chat kept in memory, the chat callback run for the members; nothing goes over a network.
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

    // The game runs Steam's callbacks once a frame; a chat message reaches the chat callbacks of this PC's user
    // when that user was in the lobby as it was sent. Messages for other members belong to PCs not run here.
    public static class SteamAPI
    {
        internal static event Action<LobbyChatMsg_t> LobbyChatMsg;
        private static readonly List<(CSteamID Member, LobbyChatMsg_t Message)> Pending = new();

        internal static void Post(CSteamID member, LobbyChatMsg_t message) { lock (Pending) Pending.Add((member, message)); }

        public static void RunCallbacks()
        {
            (CSteamID Member, LobbyChatMsg_t Message)[] due;
            lock (Pending) { due = Pending.ToArray(); Pending.Clear(); }
            foreach (var (member, message) in due) if (member == SteamUser.GetSteamID()) LobbyChatMsg?.Invoke(message);
        }

        // The game's Steam client ends with the game: its callbacks run no more. Its user keeps its lobby places.
        public static void Shutdown() { LobbyChatMsg = null; lock (Pending) Pending.Clear(); }
    }

    public static class SteamMatchmaking
    {
        private sealed class Lobby
        {
            public CSteamID Owner;
            public readonly List<CSteamID> Members = new();
            public readonly Dictionary<string, string> Data = new();
            public readonly List<(CSteamID Sender, byte[] Body, EChatEntryType Type)> Chat = new();
        }

        private static readonly Dictionary<ulong, Lobby> Lobbies = new();
        private static ulong _lastLobby;
        private static Lobby Of(CSteamID lobby) { lock (Lobbies) return Lobbies.TryGetValue(lobby.m_SteamID, out var l) ? l : Lobbies[lobby.m_SteamID] = new Lobby(); }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) { var l = Of(steamIDLobby); lock (l) return l.Owner; }

        // A new lobby, owned by the local user and with it as its first member.
        public static CSteamID CreateLobby()
        {
            CSteamID id;
            lock (Lobbies) id = new CSteamID(++_lastLobby);
            var l = Of(id);
            lock (l) { l.Owner = SteamUser.GetSteamID(); l.Members.Add(l.Owner); }
            return id;
        }

        public static void JoinLobby(CSteamID steamIDLobby) { var l = Of(steamIDLobby); lock (l) if (!l.Members.Contains(SteamUser.GetSteamID())) l.Members.Add(SteamUser.GetSteamID()); }
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) { var l = Of(steamIDLobby); lock (l) return l.Members.Count; }
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) { var l = Of(steamIDLobby); lock (l) return iMember >= 0 && iMember < l.Members.Count ? l.Members[iMember] : default; }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) { var l = Of(steamIDLobby); lock (l) return l.Data.TryGetValue(pchKey, out var v) ? v : ""; }
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) { var l = Of(steamIDLobby); lock (l) l.Data[pchKey] = pchValue ?? ""; return true; }

        // Keeps the message in the lobby's chat and posts the chat callback, with the entry's id, to each member (the sender too).
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            var l = Of(steamIDLobby);
            lock (l)
            {
                var sender = SteamUser.GetSteamID();
                l.Chat.Add((sender, pvMsgBody.AsSpan(0, cubMsgBody).ToArray(), EChatEntryType.k_EChatEntryTypeChatMsg));
                foreach (var member in l.Members)
                    SteamAPI.Post(member, new LobbyChatMsg_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDUser = sender.m_SteamID,
                        m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg, m_iChatID = (uint)(l.Chat.Count - 1) });
            }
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
