/*
 * Checks the fist punch on another Fusion player. With friendly fire on, the damage Fusion sends
 * is boosted to twice the target's max HP, while the local game applies only the stock hit. With
 * friendly fire off, the sent damage stays stock and the gate is logged.
 */
using Il2CppSLZ.Marrow.AI;
using LabFusion.Network;
using LabFusion.Patching;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class FusionPlayerPunchTests : ModTest
{
    private readonly PlayerRig player;
    private readonly RemoteRig remote;
    private readonly FusionSession session;

    public FusionPlayerPunchTests() : base(RuntimePlatform.Android)
    {
        player = new PlayerRig();
        // The fist's attacks name the local rig through the proxy above them.
        player.Rig.gameObject.AddComponent<TriggerRefProxy>();
        remote = new RemoteRig(max: 100f, current: 80f);
        session = new FusionSession(player.Rig, remote.Rig);
    }

    public override void Dispose()
    {
        NetworkInfo.Disconnect();
        base.Dispose();
    }

    [Fact]
    public void FusionSendsTwiceTheTargetsHealthAndTheGameKeepsTheStockHit()
    {
        Start();

        Assert.True(player.Punch(remote.Chest, 5f));

        // 200 is twice the max HP of 100, not the current 80. The local copy of the remote's
        // health drops only by the stock 5, from 80 to 75.
        Assert.Equal(200f, Assert.Single(PlayerDamageReceiverPatches.Sent).Damage);
        Assert.Equal(75f, remote.Rig.health.curr_Health);
        Assert.Contains("Kratos Fusion player punch boosted: raw=200, maxHP=100, currentHP=80.", Log);
    }

    [Fact]
    public void FriendlyFireOffKeepsStockDamageAndLogsTheGate()
    {
        session.Lobby.FriendlyFire = false;
        Start();

        player.Punch(remote.Chest, 5f);

        Assert.Equal(5f, Assert.Single(PlayerDamageReceiverPatches.Sent).Damage);
        // The single sent hit stays at the stock 5, and the log names the host's disabled friendly
        // fire as the reason.
        Assert.Contains("Lore punch unavailable: Fusion player punch: host friendly fire is disabled", Log);
    }
}
