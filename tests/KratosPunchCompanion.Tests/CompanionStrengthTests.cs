/*
 * Checks that the mod writes the level-five strength value into both avatar strength fields after
 * a frame, and writes it again after the game recalibrates the joints. Dropping the level to one
 * restores the avatar's native values. An unparsed level or a dead player leaves both fields
 * untouched.
 */
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class CompanionStrengthTests : ModTest
{
    public CompanionStrengthTests() : base(RuntimePlatform.Android) { }

    [Fact]
    public void LevelFiveStrengthIsWrittenAndWrittenAgainAfterACalibration()
    {
        var player = new PlayerRig();
        Start();

        Frame();

        // The default rig is at level five, which maps to 2E9 for both upper and lower strength.
        Assert.Equal((2E9f, 2E9f), (player.Avatar._strengthUpper, player.Avatar._strengthLower));

        // Simulates a recalibration resetting strength. The mod must notice on its next poll and
        // rewrite 2E9.
        player.Avatar._strengthUpper = player.Avatar._strengthLower = 100f;
        player.Physics.CalibrateJoints(player.Avatar);
        Thread.Sleep(300); // the poll runs four times a second
        Frame();

        Assert.Equal((2E9f, 2E9f), (player.Avatar._strengthUpper, player.Avatar._strengthLower));
    }

    [Fact]
    public void DroppingToLevelOneGivesTheAvatarBackItsNativeStrength()
    {
        var player = new PlayerRig();
        player.Avatar._strengthUpper = 300f;
        player.Avatar._strengthLower = 200f;
        Start();
        Frame();

        // Writes level 1 into the player's saved record. After the poll and a frame, the 300 and
        // 200 set before Start must come back.
        Build.Record(player.Island, "SelectedLevel", "1");
        Thread.Sleep(300);
        Frame();

        Assert.Equal((300f, 200f), (player.Avatar._strengthUpper, player.Avatar._strengthLower));
    }

    [Theory]
    [InlineData(" 3", true)]
    [InlineData("3", false)]
    public void UnparsedLevelOrDeadPlayerWritesNothing(string level, bool alive)
    {
        var player = new PlayerRig(level: level);
        player.Rig.health.alive = alive;
        player.Avatar._strengthUpper = player.Avatar._strengthLower = 100f;
        Start();

        Frame();

        Assert.Equal((100f, 100f), (player.Avatar._strengthUpper, player.Avatar._strengthLower));
    }
}
