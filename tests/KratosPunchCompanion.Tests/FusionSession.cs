using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Scene;
using UnityEngine;

namespace KratosPunchCompanion.Tests;

/// <summary>
/// A running Fusion session as the network sets it up: a server in a networked, loaded level, a
/// private lobby with friendly fire and mortality on and knockout off, the local player (who
/// hosts) and one remote player whose pose has arrived, each with a rig. Tests end it in Dispose
/// with NetworkInfo.Disconnect, which returns the stand-in to its no-server state.
/// </summary>
internal sealed class FusionSession
{
    public readonly PlayerID LocalId = new(0, "1001"), RemoteId = new(1, "1002");
    public readonly NetworkPlayer Local, Remote;
    public readonly LobbyInfo Lobby = new()
    {
        LobbyID = "lobby-1", LobbyCode = "CODE", LobbyHostID = "1001", Privacy = ServerPrivacy.PRIVATE,
        FriendlyFire = true, Mortality = true,
    };

    public FusionSession(RigManager localRig, RigManager remoteRig)
    {
        Local = new NetworkPlayer(LocalId, localRig);
        Remote = new NetworkPlayer(RemoteId, remoteRig) { HasReceivedPose = true };
        PlayerIDManager.LocalID = PlayerIDManager.HostID = LocalId;
        LobbyInfoManager.LobbyInfo = Lobby;
        NetworkSceneManager.IsLevelNetworked = true;
        NetworkInfo.HasServer = true;
    }

    /// <summary>Makes the NPC a pooled, networked scene prop owned by the given player.</summary>
    public static void Track(Npc npc, PlayerID owner)
    {
        npc.Puppet.gameObject.AddComponent<Poolee>();
        _ = new NetworkProp(new NetworkEntity { OwnerID = owner }, npc.Puppet.gameObject.AddComponent<MarrowEntity>());
    }
}

/// <summary>
/// A remote player's rig as this client shows it: health (max 100, current 80 unless given) and
/// a chest body whose collider's damage receiver holds that health.
/// </summary>
internal sealed class RemoteRig
{
    public readonly RigManager Rig;
    public readonly Collider Chest;

    public RemoteRig(float max = 100f, float current = 80f)
    {
        Rig = Build.Component<RigManager>("[RigManager (Remote)]");
        Rig.health = Rig.gameObject.AddComponent<Health>();
        Rig.health._rigManager = Rig;
        Rig.health.max_Health = max;
        Rig.health.curr_Health = current;
        var chest = Build.Component<Rigidbody>("Chest", Rig.transform);
        Chest = chest.gameObject.AddComponent<Collider>();
        chest.gameObject.AddComponent<PlayerDamageReceiver>().health = Rig.health;
    }
}
