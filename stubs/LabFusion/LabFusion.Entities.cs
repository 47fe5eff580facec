// Stand-in for LabFusion.Entities (with LabFusion.Senders): networked entities with their owner
// and state, the players in the session with their rigs, networked props, and prop creation.
// Creating a NetworkPlayer adds it to the session; creating a NetworkProp sets up its components.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;

namespace LabFusion.Entities
{
    public enum EntitySource { Scene, Player }

    /// <summary>A networked object: its id, source, owner and state, and the extenders that tie
    /// it to the game's components. The network numbers entities as it creates them.</summary>
    public class NetworkEntity
    {
        private static ushort lastId;
        internal readonly List<object> Extenders = new();

        public ushort ID { get; } = ++lastId;
        public EntitySource Source { get; set; }
        public PlayerID OwnerID { get; set; }
        /// <summary>The local player owns the entity when its owner is the local id.</summary>
        public bool IsOwner => OwnerID != null && OwnerID == PlayerIDManager.LocalID;
        public bool IsRegistered { get; set; } = true;
        public bool IsQueued { get; set; }
        public bool IsDestroyed { get; set; }

        public object GetExtender(Type type) { return Extenders.FirstOrDefault(type.IsInstanceOfType); }

        internal static void Reset() { lastId = 0; }
    }

    /// <summary>A player in the session with the rig this client shows for it, and an entity the
    /// player owns.</summary>
    public sealed class NetworkPlayer
    {
        public NetworkPlayer(PlayerID id, RigManager rig)
        {
            PlayerID = id;
            RigRefs = new RigRefs(rig);
            NetworkEntity = new NetworkEntity { Source = EntitySource.Player, OwnerID = id };
            NetworkEntity.Extenders.Add(this);
            NetworkPlayerManager.Players.Add(this);
        }

        public PlayerID PlayerID { get; }
        public NetworkEntity NetworkEntity { get; }
        public RigRefs RigRefs { get; }
        public bool HasRig => RigRefs.RigManager;
        /// <summary>Set when the player's first pose arrives.</summary>
        public bool HasReceivedPose { get; set; }
    }

    public sealed class RigRefs
    {
        public RigRefs(RigManager rig) { RigManager = rig; }
        public RigManager RigManager { get; }
    }

    public static class NetworkPlayerManager
    {
        /// <summary>The players in the session, the local one included.</summary>
        internal static readonly List<NetworkPlayer> Players = new();

        public static bool TryGetPlayer(RigManager rig, out NetworkPlayer player)
        {
            player = rig ? Players.FirstOrDefault(candidate => candidate.RigRefs.RigManager == rig) : null;
            return player != null;
        }

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            player = Players.FirstOrDefault(candidate => candidate.PlayerID.SmallID == smallId);
            return player != null;
        }
    }

    /// <summary>A networked prop: an entity and the MarrowEntity it moves.</summary>
    public sealed class NetworkProp
    {
        private readonly NetworkEntity entity;

        public NetworkProp(NetworkEntity entity, MarrowEntity marrowEntity)
        {
            this.entity = entity;
            MarrowEntity = marrowEntity;
            entity.Extenders.Add(this);
            InitializeComponents();
        }

        public MarrowEntity MarrowEntity { get; }

        /// <summary>Ties the entity to its MarrowEntity's components: each PuppetMaster and
        /// ObjectDestructible under it and the Poolee it belongs to.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeComponents()
        {
            foreach (var puppet in MarrowEntity.GetComponentsInChildren<PuppetMaster>(true))
                _ = new PuppetMasterExtender(entity, puppet);
            foreach (var destructible in MarrowEntity.GetComponentsInChildren<ObjectDestructible>(true))
                _ = new ObjectDestructibleExtender(entity, destructible);
            var poolee = MarrowEntity.GetComponentInParent<Poolee>();
            if (poolee) _ = new PooleeExtender(entity, poolee);
        }
    }
}

namespace LabFusion.Senders
{
    public static class PropSender
    {
        /// <summary>While a server runs, makes the MarrowEntity a networked prop of the scene that
        /// the local player owns, and hands the prop to onCreated. The stand-in creates it at once,
        /// whatever force says.</summary>
        public static void SendPropCreation(MarrowEntity marrowEntity, Action<NetworkProp> onCreated, bool force)
        {
            if (!NetworkInfo.HasServer || !marrowEntity) return;
            var prop = new NetworkProp(new NetworkEntity { OwnerID = PlayerIDManager.LocalID }, marrowEntity);
            onCreated?.Invoke(prop);
        }
    }
}
