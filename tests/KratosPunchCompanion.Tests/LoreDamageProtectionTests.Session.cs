/*
 * Adds the Fusion session case to the Lore damage protection tests. A remote Lore player punched
 * for 25 by another player's rig takes nothing. When a game mode is active, the stock 25 goes
 * through and a log line says why.
 */
using LabFusion.Network;
using LabFusion.SDK.Gamemodes;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed partial class LoreDamageProtectionTests
{
    public override void Dispose()
    {
        // Ends the Fusion connection before the base cleanup, so it does not carry into the next
        // test.
        NetworkInfo.Disconnect();
        base.Dispose();
    }

    [Theory]
    [InlineData(false, 0f)]
    [InlineData(true, 25f)]
    public void InASessionAnotherPlayersPunchIsCancelledUnlessAGameModeIsActive(bool gamemode, float taken)
    {
        var attacker = new PlayerRig(barcode: "Someone.Else.Avatar");
        var lore = new PlayerRig(local: false);
        var chest = FusionDuel.Chest(lore);
        var session = new FusionSession(attacker.Rig, lore.Rig);
        if (gamemode) GamemodeManager.ActiveGamemode = new Gamemode();
        Start();

        Assert.True(attacker.Punch(chest, 25f));
        session.PlayRemote(lore.Rig);

        // The hit sent over the session is received here; the damage it deals is what gets
        // compared.
        Assert.Equal(taken, FusionDuel.ReceiveSentHit());
        Assert.Equal(gamemode, Log.Contains("Kratos Lore damage protection kept stock damage while a Fusion game mode is selected."));
    }
}
