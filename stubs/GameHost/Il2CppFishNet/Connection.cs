// Stand-in for FishNet's client connection: an id and the flags set on it; Kick only marks it inactive.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Serializing;

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection : Il2CppSystem.Object
    {
        public NetworkConnection(int clientId, bool isLocalClient = false) { ClientId = clientId; IsLocalClient = isLocalClient; }
        public int ClientId { get; }
        public bool IsLocalClient { get; }
        public bool Authenticated { get; set; }
        public bool IsActive { get; private set; } = true;
        public bool IsValid => ClientId >= 0;

        /// <summary>
        /// Unlike FishNet's Kick, which disconnects the client, this stub only clears IsActive and
        /// ignores every argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kick(KickReason kickReason, LoggingType loggingType = LoggingType.Common, string log = "") => IsActive = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kick(Reader reader, KickReason kickReason, LoggingType loggingType = LoggingType.Common, string log = "") => IsActive = false;

        public override string ToString() => "Id [" + ClientId + "]";
    }
}
