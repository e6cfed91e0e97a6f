using Il2CppScheduleOne.Networking;

namespace BaseBuilder;

/// <summary>
/// The identity a lobby-data callback has to carry to be acted on as the current one:
/// the lobby this client is in, served by the same lobby service, with the same Steam id.
/// </summary>
internal static class NativeLobbyIdentity
{
    internal static ulong Id
    {
        get
        {
            var lobby = global::Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
            // Zero means no current lobby, both when not in one and when the service is not
            // Steam's.
            return lobby?.IsInLobby == true ? (lobby._lobbyService?.TryCast<SteamLobbyService>()?._lobbyID ?? 0) : 0;
        }
    }

    internal static bool Matches(SteamLobbyService service, ulong callbackId)
    {
        var lobby = global::Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
        // The service is matched by native pointer, since two interop wrappers of the same object
        // are distinct managed instances.
        return callbackId != 0 && lobby?.IsInLobby == true
            && ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)lobby._lobbyService)?.Pointer == service.Pointer
            && service._lobbyID == callbackId;
    }
}
