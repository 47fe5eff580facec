/*
 * Checks the jump grunt, which runs once the engine jump and then a physical takeoff are seen.
 * With the KratosLandingGrunts clip set, a takeoff one frame after the jump plays the high-fall
 * clip once at volume 1, and the following landing plays nothing. With another clip set, only the
 * stock landing plays, at the grounder's 1.4 multiplier. With the Kratos set and a takeoff 0.4 s
 * after the jump, nothing plays at all.
 */
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class JumpGruntsTests : ModTest
{
    private readonly PlayerRig player;
    private readonly RemapRig remap;
    private readonly PhysGrounder grounder;

    /// <summary>The local Lore rig with its remap rig and a grounded grounder whose high-fall volume is 1.4.</summary>
    public JumpGruntsTests()
    {
        // The grounder and the physics rig are linked both ways, and the remap rig points back at
        // the rig manager.
        player = new PlayerRig();
        remap = Build.Component<RemapRig>("RemapRig", player.Rig.transform);
        remap.manager = player.Rig;
        player.Rig.remapHeptaRig = remap;
        grounder = player.Physics.gameObject.AddComponent<PhysGrounder>();
        grounder.physRig = player.Physics;
        grounder.highFallVolumeMult = 1.4f;
        player.Physics.physG = grounder;
    }

    private void Wear(string clipSet) => player.Avatar.highFallOntoFeet = new AudioVarianceData { name = clipSet };

    /// <summary>The engine jump, the physical takeoff after the given delay, then the landing.</summary>
    private void JumpAndLand(float takeoffAfter)
    {
        // The jump and the takeoff are separate steps: the grounder leaves the ground only after
        // the delay, and the collision one frame later lands it.
        remap.Jump();
        Frame(takeoffAfter);
        grounder.isGrounded = false;
        Frame();
        grounder.ProcessCollision(new Collision(), true);
    }

    [Fact]
    public void TakeoffPlaysTheGruntOnceAndTheLandingClipIsBlocked()
    {
        Wear("KratosLandingGrunts");
        Start();

        // 1/60 s, one frame at 60 Hz, is inside the takeoff window; the 0.4 s case is outside it.
        JumpAndLand(1f / 60f);

        Assert.Equal([1f], grounder.PlayedHighFallVolumes);
        Assert.True(grounder.isGrounded);
        // The grounder's own multiplier reads 1.4 again after the landing.
        Assert.Equal(1.4f, grounder.highFallVolumeMult);
    }

    [Fact]
    public void AnotherClipSetChangesNothing()
    {
        Wear("StockLandingVoice");
        Start();

        JumpAndLand(1f / 60f);

        Assert.Equal([1.4f], grounder.PlayedHighFallVolumes);
    }

    [Fact]
    public void TakeoffAfterTheWindowPlaysNoGrunt()
    {
        Wear("KratosLandingGrunts");
        Start();

        JumpAndLand(0.4f);

        Assert.Empty(grounder.PlayedHighFallVolumes);
    }
}
