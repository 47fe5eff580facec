// Stand-in for LabFusion.Player: player ids, each the same object for as long as the player is in
// the session, with metadata that every client reads and the player's own client can drop its copy
// of; the local player's id, controls and health; and who may attack whom. The network (a test)
// sets the local and host ids.
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Entities;
using LabFusion.Network;
using UnityEngine;

namespace LabFusion.Player
{
    public class PlayerID
    {
        public PlayerID(byte smallId, string platformId)
        {
            SmallID = smallId;
            PlatformID = platformId;
            Metadata = new PlayerMetadata(this);
        }

        /// <summary>Raised on every client when a player's metadata changes.</summary>
        public static event Action<PlayerID, string, string> OnMetadataChangedEvent;
        public byte SmallID { get; }
        public string PlatformID { get; }
        public bool IsValid { get; set; } = true;
        public PlayerMetadata Metadata { get; }

        internal static void MetadataChanged(PlayerID player, string key, string value)
        {
            OnMetadataChangedEvent?.Invoke(player, key, value);
        }
    }

    public class PlayerMetadata
    {
        public PlayerMetadata(PlayerID player) { Metadata = new NetworkMetadata(player); }
        public NetworkMetadata Metadata { get; }
    }

    /// <summary>One player's key-value metadata as the network holds it for every client; the
    /// player's own client drops its local copy of a key through ForceRemoveLocalMetadata.</summary>
    public class NetworkMetadata
    {
        private readonly PlayerID player;
        private readonly Dictionary<string, string> values = new();
        private readonly HashSet<string> dropped = new();

        public NetworkMetadata(PlayerID player) { this.player = player; }

        /// <summary>The value as the local client (PlayerIDManager.LocalID) holds it.</summary>
        public string GetMetadata(string key)
        {
            return player == PlayerIDManager.LocalID && dropped.Contains(key) ? null : values.GetValueOrDefault(key);
        }

        /// <summary>Sends the value while a server runs. In this one-process session the network
        /// applies it at once: every client reads it and OnMetadataChangedEvent is raised.</summary>
        public bool TrySetMetadata(string key, string value)
        {
            if (!NetworkInfo.HasServer) return false;
            values[key] = value;
            dropped.Remove(key);
            PlayerID.MetadataChanged(player, key, value);
            return true;
        }

        /// <summary>Drops the player's own client's local copy of a value; other clients keep
        /// theirs.</summary>
        public void ForceRemoveLocalMetadata(string key) { dropped.Add(key); }
    }

    public static class PlayerIDManager
    {
        /// <summary>The local player's id.</summary>
        public static PlayerID LocalID { get; set; }
        /// <summary>The host's id, which GetHostID returns.</summary>
        public static PlayerID HostID { get; set; }
        public static PlayerID GetHostID() { return HostID; }
    }

    public static class LocalPlayer
    {
#pragma warning disable CS0067 // raised by the network when it applies initial metadata; no test plays that
        public static event Action OnApplyInitialMetadata;
#pragma warning restore CS0067
        /// <summary>The local player's own metadata.</summary>
        public static PlayerMetadata Metadata => PlayerIDManager.LocalID?.Metadata;
    }

    public static class LocalControls
    {
        public static bool DisableInteraction { get; set; }
    }

    public static class LocalHealth
    {
        public static event Action<Attack, PlayerDamageReceiver.BodyPart, PlayerID> OnAttackedByPlayer;

        /// <summary>Another player's damage arrives for the local player: the local rig's health
        /// takes it as one attack, then OnAttackedByPlayer is raised with that same attack.</summary>
        public static void ReceiveAttack(PlayerDamage damage)
        {
            var rig = BoneLib.Player.RigManager;
            if (!rig || !rig.health) return;
            var attack = new Attack
            {
                damage = damage.Damage, attackType = damage.Type, origin = damage.Origin,
                direction = damage.Direction, normal = damage.Normal,
            };
            rig.health.OnReceivedDamage(attack, damage.Part);
            OnAttackedByPlayer?.Invoke(attack, damage.Part, damage.Attacker);
        }
    }

    /// <summary>The damage one player's attack sends to another player's client.</summary>
    public sealed record PlayerDamage(PlayerID Attacker, PlayerID Target, float Damage, AttackType Type,
        Vector3 Origin, Vector3 Direction, Vector3 Normal, PlayerDamageReceiver.BodyPart Part);

    public static class NetworkCombatManager
    {
        /// <summary>While a server runs, any other player with a rig may be attacked.</summary>
        public static bool CanAttack(NetworkPlayer player)
        {
            return NetworkInfo.HasServer && player != null && player.PlayerID != PlayerIDManager.LocalID && player.HasRig;
        }
    }
}
