// Stand-in for LabFusion.Network (with LabFusion.Utilities): whether a server runs and whether the
// local player hosts it, the lobby's settings, and the end of a session. The default is no
// server; a test starts a session by setting these members as the network would, and ends it, or
// returns the stand-in to its default state, with Disconnect.
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Patching;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.SDK.Gamemodes;
using LabFusion.Utilities;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; set; }
        /// <summary>The local player hosts when its id is the host's id.</summary>
        public static bool IsHost => HasServer && PlayerIDManager.LocalID != null && PlayerIDManager.LocalID == PlayerIDManager.GetHostID();

        /// <summary>Ends the session: a running one raises OnDisconnected while it can still be
        /// read, then every member of the stand-in returns to its default, no-server state.</summary>
        public static void Disconnect()
        {
            if (HasServer) MultiplayerHooking.Disconnected();
            HasServer = false;
            LobbyInfoManager.Reset();
            NetworkSceneManager.IsLevelNetworked = false;
            FusionSceneManager.Loading = false;
            LocalControls.DisableInteraction = false;
            PlayerIDManager.LocalID = PlayerIDManager.HostID = null;
            GamemodeManager.ActiveGamemode = null;
            NetworkPlayerManager.Players.Clear();
            NetworkEntity.Reset();
            PuppetMasterExtender.Cache.Clear();
            PooleeExtender.Cache.Clear();
            ObjectDestructibleExtender.Cache.Clear();
            PlayerDamageReceiverPatches.Sent.Clear();
        }
    }

    public static class LobbyInfoManager
    {
        private static LobbyInfo lobbyInfo;
        public static event Action OnLobbyInfoChanged;

        /// <summary>The lobby's settings as the host sent them; setting them raises
        /// OnLobbyInfoChanged.</summary>
        public static LobbyInfo LobbyInfo
        {
            get => lobbyInfo;
            set { lobbyInfo = value; OnLobbyInfoChanged?.Invoke(); }
        }

        internal static void Reset() { lobbyInfo = null; }
    }

    public enum ServerPrivacy { PUBLIC, PRIVATE }

    public class LobbyInfo
    {
        public string LobbyID { get; set; }
        public string LobbyCode { get; set; }
        /// <summary>The host's platform id.</summary>
        public string LobbyHostID { get; set; }
        public ServerPrivacy Privacy { get; set; }
        public bool FriendlyFire { get; set; }
        public bool Mortality { get; set; }
        public bool Knockout { get; set; }
    }
}

namespace LabFusion.Utilities
{
    public static class MultiplayerHooking
    {
        public static event Action OnDisconnected;
        internal static void Disconnected() { OnDisconnected?.Invoke(); }
    }
}
