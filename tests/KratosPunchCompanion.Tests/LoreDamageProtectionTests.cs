/*
 * Checks local damage protection for a Lore player on the Android platform. At the default level
 * five, a 25-point attack on the chest receiver leaves health at 100, whether or not a
 * Player_Health was added. At level four the same attack takes health to 75.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed partial class LoreDamageProtectionTests : ModTest
{
    public LoreDamageProtectionTests() : base(RuntimePlatform.Android) { }

    /// <summary>The player's chest receiver on the rig, fed by the given health.</summary>
    private static PlayerDamageReceiver Chest(PlayerRig player, bool playerHealth)
    {
        // With playerHealth false, the receiver is fed whatever health the rig already has. With
        // true, a Player_Health tied back to the rig replaces it first.
        if (playerHealth)
        {
            player.Rig.health = player.Rig.gameObject.AddComponent<Player_Health>();
            player.Rig.health._rigManager = player.Rig;
        }
        var chest = Build.Component<PlayerDamageReceiver>("Chest", player.Physics.transform);
        chest.health = player.Rig.health;
        return chest;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SoloLevelFiveCancelsTheLocalPlayersDamage(bool playerHealth)
    {
        var player = new PlayerRig();
        var chest = Chest(player, playerHealth);
        Start();

        chest.ReceiveAttack(new Attack { damage = 25f });

        Assert.Equal(100f, player.Rig.health.curr_Health);
        // The readiness line must appear in both health setups.
        Assert.Contains("Kratos Lore Accurate local solo/Fusion sandbox damage protection is ready.", Log);
    }

    [Fact]
    public void LevelFourTakesTheDamage()
    {
        var player = new PlayerRig(level: "4");
        var chest = Chest(player, true);
        Start();

        chest.ReceiveAttack(new Attack { damage = 25f });

        Assert.Equal(75f, player.Rig.health.curr_Health);
    }
}
