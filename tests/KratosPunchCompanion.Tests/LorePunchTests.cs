/*
 * Checks the Lore punch kill on an NPC. At the default level, a 0.2 punch on a living NPC queues
 * its death after stock damage takes main HP from 1 to 0.8. The punch is gated at level four, by a
 * second owned profile, or by a SelfRef naming something other than the worn avatar. Level four's
 * gate is logged once across two punches.
 */
using Il2CppSLZ.Marrow.PuppetMasta;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class LorePunchTests : ModTest
{
    [Fact]
    public void StockPunchOnLivingNpcKillsIt()
    {
        var player = new PlayerRig();
        var npc = new Npc();
        Start();

        Assert.True(player.Punch(npc.LimbCollider, 0.2f));

        Assert.Equal(PuppetMaster.State.Dead, npc.Puppet.state);
        Assert.Contains("Lore punch: native NPC death queued after stock main HP 1 to 0.8", Log);
    }

    [Fact]
    public void LevelFourLogsTheGateOnceAndTheNpcLives()
    {
        var player = new PlayerRig(level: "4");
        var npc = new Npc();
        Start();

        player.Punch(npc.LimbCollider, 0.2f);
        player.Punch(npc.LimbCollider, 0.2f);

        Assert.Equal(PuppetMaster.State.Alive, npc.Puppet.state);
        Assert.Equal(1, Logged("Lore punch unavailable: Lore profile has not selected level five"));
    }

    [Fact]
    public void SecondOwnedProfileDisablesTheKill()
    {
        var player = new PlayerRig();
        // A second level-five profile on the same rig means ownership is no longer unique.
        player.AddIsland("5");
        var npc = new Npc();
        Start();

        player.Punch(npc.LimbCollider, 0.2f);

        Assert.Equal(PuppetMaster.State.Alive, npc.Puppet.state);
        Assert.Contains("Lore punch unavailable: Lore has no unique owned profile for this physics rig", Log);
    }

    [Fact]
    public void AProfileThatNamesAnotherObjectGatesThePunchUntilItNamesTheWornOne()
    {
        var player = new PlayerRig();
        var npc = new Npc();
        // A SelfRef naming the NPC's puppet fails the ownership check. Rewriting it to the worn
        // avatar lifts the gate without another Start.
        Build.Record(player.Island, "SelfRef", Build.Reference(npc.Puppet));
        Start();

        player.Punch(npc.LimbCollider, 0.2f);
        Assert.Equal(PuppetMaster.State.Alive, npc.Puppet.state);
        Assert.Contains("Lore punch unavailable: Lore has no unique owned profile for this physics rig", Log);

        Build.Record(player.Island, "SelfRef", Build.Reference(player.Avatar));
        player.Punch(npc.LimbCollider, 0.2f);

        Assert.Equal(PuppetMaster.State.Dead, npc.Puppet.state);
    }
}
