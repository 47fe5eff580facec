using BoneLib;
using Il2CppSLZ.Marrow;
using LabFusion.Patching;
using LabFusion.Player;
using UnityEngine;

namespace KratosPunchCompanion.Tests;

/// <summary>
/// Both players of a FusionSession in one process: the test plays the first player (the attacker)
/// first, then the second player's client by making that player and its rig the local ones.
/// </summary>
internal static class FusionDuel
{
    /// <summary>A chest body on the player's physics rig whose collider's receiver feeds the rig's
    /// health.</summary>
    public static Collider Chest(PlayerRig player)
    {
        var body = Build.Component<Rigidbody>("Chest", player.Physics.transform);
        var receiver = body.gameObject.AddComponent<PlayerDamageReceiver>();
        receiver.bodyPart = PlayerDamageReceiver.BodyPart.Chest;
        receiver.health = player.Rig.health;
        return body.gameObject.AddComponent<Collider>();
    }

    /// <summary>The second player's client: its id and rig are the local ones, and the first
    /// player's pose has arrived there.</summary>
    public static void PlayRemote(this FusionSession session, RigManager rig)
    {
        PlayerIDManager.LocalID = session.RemoteId;
        Player.RigManager = rig;
        session.Local.HasReceivedPose = true;
    }

    /// <summary>The one hit Fusion sent arrives at the local player; returns the health it took.</summary>
    public static float ReceiveSentHit()
    {
        var health = Player.RigManager.health;
        var before = health.curr_Health;
        LocalHealth.ReceiveAttack(PlayerDamageReceiverPatches.Sent.Single());
        return before - health.curr_Health;
    }
}
