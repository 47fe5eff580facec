/*
 * Checks a held Chaos Blade stab against another player in a Fusion session. On the attacker's
 * side the test reads the damage Fusion sends. It then switches to the victim's client and replays
 * that hit to measure the health it takes. Each test disconnects in Dispose so the next one starts
 * with no server.
 */
using LabFusion.Network;
using LabFusion.Patching;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed partial class ChaosBladeDamageTests
{
    public override void Dispose()
    {
        // Disconnect before the base cleanup so the server state set up by FusionSession does not
        // carry into the next test.
        NetworkInfo.Disconnect();
        base.Dispose();
    }

    [Theory]
    [InlineData("5", 200f)]
    [InlineData("2", 20f)]
    public void InASessionTheStabOnAnotherPlayerCarriesTheLevelsDamageToThatPlayer(string level, float damage)
    {
        // Level 5 sends 200, twice the remote's 100 max HP rather than its 80 current HP. Level 2
        // sends 20, four times the stock 5 that the friendly-fire test sees for the same stab.
        var (blade, remote, session) = Duel(level);
        Start();

        blade.Stab(remote.Chest, 5f);
        Assert.Equal(damage, PlayerDamageReceiverPatches.Sent.Single().Damage);

        // Switches the local id and rig to the remote player before the hit is received, so the
        // damage lands on that player's health.
        session.PlayRemote(remote.Rig);
        Assert.Equal(damage, FusionDuel.ReceiveSentHit());
    }

    [Fact]
    public void WithFriendlyFireOffTheStabOnAnotherPlayerIsStock()
    {
        var (blade, remote, session) = Duel("5");
        // With friendly fire off, the level-5 boost must not apply and the sent damage stays at
        // the stock 5.
        session.Lobby.FriendlyFire = false;
        Start();

        blade.Stab(remote.Chest, 5f);

        Assert.Equal(5f, PlayerDamageReceiverPatches.Sent.Single().Damage);
    }

    /// <summary>A player holding the left blade at the level, and another player of the session
    /// with 100 max and 80 current HP.</summary>
    private static (Blade, RemoteRig, FusionSession) Duel(string level)
    {
        var player = new PlayerRig(level: level);
        var blade = new Blade(player, held: true);
        var remote = new RemoteRig(max: 100f, current: 80f);
        return (blade, remote, new FusionSession(player.Rig, remote.Rig));
    }
}
