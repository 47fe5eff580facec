/*
 * Checks the Lore punch against an NPC in a Fusion session. It kills an NPC whose network owner is
 * the local player. For an NPC owned by the remote player it leaves the NPC alive and logs the
 * ownership gate. The constructor sets up the session, and Dispose disconnects so that state does
 * not leak between tests.
 */
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Network;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class FusionNpcPunchTests : ModTest
{
    private readonly PlayerRig player;
    private readonly FusionSession session;

    public FusionNpcPunchTests()
    {
        player = new PlayerRig();
        // The remote rig only fills the session's second player slot; these tests never target it.
        session = new FusionSession(player.Rig, new RemoteRig().Rig);
    }

    public override void Dispose()
    {
        NetworkInfo.Disconnect();
        base.Dispose();
    }

    [Fact]
    public void LorePunchKillsAnNpcTheLocalPlayerOwns()
    {
        var npc = new Npc();
        // Registers the NPC as a networked prop owned by the local id, which is the case where the
        // native death is allowed.
        FusionSession.Track(npc, session.LocalId);
        Start();

        Assert.True(player.Punch(npc.LimbCollider, 0.2f));

        Assert.Equal(PuppetMaster.State.Dead, npc.Puppet.state);
        // The stock 0.2 punch takes main HP from 1 to 0.8 before the death is queued.
        Assert.Contains("Lore punch: native NPC death queued after stock main HP 1 to 0.8", Log);
    }

    [Fact]
    public void NpcOwnedByAnotherPlayerLivesAndTheGateIsLogged()
    {
        var npc = new Npc();
        FusionSession.Track(npc, session.RemoteId);
        Start();

        player.Punch(npc.LimbCollider, 0.2f);

        Assert.Equal(PuppetMaster.State.Alive, npc.Puppet.state);
        Assert.Contains("Lore punch unavailable: NPC is owned by another Fusion player", Log);
    }
}
