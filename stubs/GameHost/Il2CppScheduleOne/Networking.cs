// Stand-in for the game's lobby and lobby services (data, members and chat through the in-memory Steam lobby) and the join replication queue.
using System.Runtime.CompilerServices;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSteamworks;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.Networking
{
    // A service without a transport keeps no data, has no members and sends nothing.
    public class ILobbyService : Il2CppSystem.Object
    {
        public Il2CppSystem.Action<string> OnLobbyMessage { get; set; }
        public virtual List<string> GetPlayerIds() => new();
        public virtual string GetLobbyData(string key) => "";
        public virtual void SetLobbyData(string key, string value) { }
        public virtual void SendMessage(string message) { }
    }

    // Lobby data, members and chat go through the Steam lobby _lobbyID; Steam's chat callback raises OnLobbyMessage with the entry's text.
    public class SteamLobbyService : ILobbyService
    {
        private const int MaxMessage = 4096;
        public SteamLobbyService() => SteamAPI.LobbyChatMsg += OnLobbyChatMessage;
        public ulong _lobbyID { get; set; }
        private CSteamID Lobby => new(_lobbyID);
        public override List<string> GetPlayerIds()
        {
            var ids = new List<string>();
            for (int i = 0; i < SteamMatchmaking.GetNumLobbyMembers(Lobby); i++) ids.Add(SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i).ToString());
            return ids;
        }
        public override string GetLobbyData(string key) => SteamMatchmaking.GetLobbyData(Lobby, key);
        public override void SetLobbyData(string key, string value) => SteamMatchmaking.SetLobbyData(Lobby, key, value);
        public override void SendMessage(string message)
        {
            var body = Encoding.UTF8.GetBytes(message + "\0");
            SteamMatchmaking.SendLobbyChatMsg(Lobby, body, body.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLobbyChatMessage(LobbyChatMsg_t result)
        {
            if (result.m_ulSteamIDLobby != _lobbyID) return;
            var buffer = new Il2CppStructArray<byte>(MaxMessage);
            int length = SteamMatchmaking.GetLobbyChatEntry(Lobby, (int)result.m_iChatID, out _, buffer, MaxMessage, out var type);
            if (length <= 0 || type != EChatEntryType.k_EChatEntryTypeChatMsg) return;
            OnLobbyMessage?.Invoke(Encoding.UTF8.GetString(buffer.ToArray(), 0, length).TrimEnd('\0'));
        }
    }

    public class Lobby : Singleton<Lobby>
    {
        public ILobbyService _lobbyService { get; set; }
        public bool IsInLobby { get; set; }
        public bool IsHost { get; set; }
        public void SetLobbyData(string key, string value) => _lobbyService?.SetLobbyData(key, value);
    }

    public class ReplicationQueue : NetworkSingleton<ReplicationQueue>
    {
        public string CurrentReplicationTask { get; set; } = "";
        public bool ReplicationDoneForLocalPlayer { get; set; }
        public bool LocalPlayerReplicationTimedOut { get; set; }
    }
}
